/*
 * Drives the version checker and the point server against LocalHttpServer. For the version check,
 * the system-wide web proxy is pointed at the local server and a remoting proxy stands in for the
 * plugin manager. The point server tests read the recorded request targets to see which queries
 * carry the token fetched for the current user.
 */
using System;
using System.Linq;
using System.Net;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Text;
using System.Threading;
using AllaRo.api;
using AllaRo.plugin;
using Xunit;

namespace Tests
{
    public class NetworkTests
    {
        /// <summary>A manager that only answers getVersion, as VersionChecker asks no more of it.</summary>
        private class VersionOnlyManager : RealProxy
        {
            private readonly string version;

            public VersionOnlyManager(string version) : base(typeof(PluginManagerInterface))
            {
                this.version = version;
            }

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                Assert.Equal("getVersion", call.MethodName);
                // Returns the stored version with no out arguments.
                return new ReturnMessage(version, null, 0, call.LogicalCallContext, call);
            }
        }

        [Fact]
        public void VersionCheckerReportsNewerVersionOnceThroughProxy()
        {
            IWebProxy before = WebRequest.DefaultWebProxy;
            using (var server = new LocalHttpServer(target => Encoding.ASCII.GetBytes("2.1.3.0")))
            {
                try
                {
                    // With the default proxy aimed at the local server, the checker's request
                    // arrives as its absolute URL, whatever host that URL names.
                    WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + server.Port);
                    var manager = (PluginManagerInterface)new VersionOnlyManager("2.1.2.5").GetTransparentProxy();

                    Assert.True(VersionChecker.checkVersion(manager));
                    Assert.Equal(new[] { "http://www.updates.example/downloads/software.ver" }, server.Targets);
                    // once per process: a second call neither asks nor reports
                    Assert.False(VersionChecker.checkVersion(manager));
                    Assert.Single(server.Targets);
                }
                finally
                {
                    WebRequest.DefaultWebProxy = before;
                }
            }
        }

        [Fact]
        public void PointServerAppliesTokenFromUserToLaterQueries()
        {
            // 300 bytes whose values wrap past 255, so a truncated or reordered body fails the
            // comparison.
            byte[] data = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
            using (var server = new LocalHttpServer(target =>
                target.Contains("?user=") ? Encoding.ASCII.GetBytes("tok0123456789")
                : target.Contains("points") ? data : Encoding.ASCII.GetBytes("info:" + target)))
            {
                var pointServer = new PointServer("http://127.0.0.1:" + server.Port + "/cloud");

                // The constructor fetches the token at once, sending the user name.
                Assert.Equal("/cloud?user=" + Environment.UserName, server.Targets[0]);
                // The server echoes the target, which shows that the token is appended after the
                // caller's query.
                Assert.Equal("info:/cloud?info=1&token=tok0123456789", pointServer.getServerStringData("info=1"));
                Assert.Equal(data, pointServer.getServerData("points=7", data.Length));
                Assert.Equal("/cloud?points=7&token=tok0123456789", server.Targets[2]);
            }
        }

        [Fact]
        public void PointServerDropsShortTokenAndAddsScheme()
        {
            // Here the token is "short". Being shorter than the 13-character token of the test
            // above, it is not appended.
            using (var server = new LocalHttpServer(target => Encoding.ASCII.GetBytes(target.Contains("?user=") ? "short" : "ok")))
            {
                // No scheme is given, yet the request still reaches the server, so one is added.
                var pointServer = new PointServer("127.0.0.1:" + server.Port + "/cloud");

                Assert.Equal("ok", pointServer.getServerStringData("info=1"));
                // Targets[0] is the token request; the query goes out without a token.
                Assert.Equal("/cloud?info=1", server.Targets[1]);
            }
        }

        [Fact]
        public void PointServerRequestsKeepTheTokenWhileTheTimerRefreshesIt()
        {
            int users = 0;
            var refreshed = new ManualResetEventSlim();
            using (var server = new LocalHttpServer(target =>
            {
                if (!target.Contains("?user=")) return Encoding.ASCII.GetBytes("ok");
                // The second user request is the timer's refresh. It is held for a second while
                // queries keep going.
                if (Interlocked.Increment(ref users) == 2)
                {
                    Thread.Sleep(1000); // the timer's refresh, 30 s on, is answered slowly
                    refreshed.Set();
                }
                return Encoding.ASCII.GetBytes("tok0123456789");
            }))
            {
                var pointServer = new PointServer("http://127.0.0.1:" + server.Port + "/cloud");
                // Polls every 20 ms, at most 3000 times, until the delayed refresh has been
                // answered.
                for (int i = 0; i < 3000 && !refreshed.IsSet; i++)
                {
                    pointServer.getServerStringData("info=1");
                    Thread.Sleep(20);
                }
                Assert.True(refreshed.IsSet);
                // The serving thread may still be adding targets, so the list is read under its
                // lock.
                lock (server.Targets)
                {
                    // Every query keeps the token, including those sent while the refresh was
                    // pending.
                    Assert.All(server.Targets.Where(t => t.Contains("info=1")), t => Assert.EndsWith("&token=tok0123456789", t));
                }
            }
        }
    }
}
