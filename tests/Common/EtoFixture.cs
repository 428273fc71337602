using System;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Plays the host's part for Eto: one Gtk application, run on a thread of its own, shared by every test.
    /// </summary>
    public class EtoFixture
    {
        private static readonly object gate = new object();
        private static bool started;

        public EtoFixture()
        {
            lock (gate)
            {
                // Eto keeps its platform per thread, set on first look: no Eto call may come before the start.
                if (started)
                {
                    return;
                }
                started = true;
                var ready = new ManualResetEventSlim();
                var thread = new Thread(() =>
                {
                    var app = new Eto.Forms.Application(Eto.Platforms.Gtk);
                    app.Initialized += (s, e) => ready.Set();
                    app.Run();
                });
                thread.IsBackground = true;
                thread.Start();
                if (!ready.Wait(TimeSpan.FromSeconds(60)))
                {
                    throw new TimeoutException("Eto did not start");
                }
            }
        }

        /// <summary>
        /// The licence check as the hosts' starts make it, on the Eto thread; it must stay refused.
        /// </summary>
        public static void checkLicenceRefused()
        {
            Eto.Forms.Application.Instance.Invoke(() =>
            {
                try
                {
                    AllaRo.license.LicenseChecker.checkLicense(true);
                }
                catch (TypeLoadException)
                {
                    // the sign-in page it opens is a WPF panel here
                }
            });
            if (AllaRo.license.LicenseChecker.getLicenseLevel())
            {
                throw new InvalidOperationException("The licence must stay refused.");
            }
        }
    }

    [CollectionDefinition("Eto")]
    public class EtoCollection : ICollectionFixture<EtoFixture>
    {
    }
}
