using System;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Timers;

namespace AllaRo.plugin
{
    /// <summary>
    /// Helper class to handle input and output streams from a pointclound server
    /// </summary>
    public class PointServer
    {
        private string token = null; //used to validate user is in session
        private string url;

        /// <summary>
        /// Pointserver Constructor
        /// </summary>
        public PointServer(string _url)
        {
            url = _url;
            string lowerUrl = url.ToLower();
            if (!lowerUrl.Contains("http://") && !lowerUrl.Contains("https://"))
            {
                url = "http://" + url;
            }

            //validate user
            validateUser();

            //setup watchdog timer to account for token expiry
            System.Timers.Timer tokenTimeoutTimer = new System.Timers.Timer();
            // Elapsed fires on a thread-pool thread, so validateUser can run alongside requests.
            // The Synchronized attribute serializes it with applyToken.
            tokenTimeoutTimer.Elapsed += new ElapsedEventHandler(OnTimedEvent);
            tokenTimeoutTimer.Interval = 30000; // set to 30 seconds
            tokenTimeoutTimer.Enabled = true;
        }

        /// <summary>
        /// Used to refresh user token
        /// </summary>
        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            validateUser();
        }

        /// <summary>
        /// Query server for string based data
        /// </summary>
        public string getServerStringData(string query)
        { 
            WebResponse response = null;
            try
            {
                // The query is appended unescaped after "?", and applyToken adds "&token=..." when
                // a token is held. Callers therefore pass ready key=value pairs.
                response = WebRequest.Create(url + "?" + applyToken(query)).GetResponse();
                Stream dataStream = response.GetResponseStream();

                // Open the stream using a StreamReader for easy access.
                StreamReader buffer = new StreamReader(dataStream);

                // Read the content.
                string responseFromServer = buffer.ReadToEnd();

                // Cleanup the streams and the response.
                buffer.Close();
                dataStream.Close();
                response.Close();

                return responseFromServer;
            }
            catch (Exception)
            { 
            }
            finally
            {
                // This runs on both paths, so the response is released even when reading throws.
                if (response != null)
                {
                    response.Close();
                }
            }

            // Any failure, including WebException for an error status, gives an empty string
            // instead of an exception.
            return "";
        }

        /// <summary>
        /// Query server for binary based data
        /// </summary>
        public byte[] getServerData(string query, int size)
        {
            // Get the response.
            WebResponse response = WebRequest.Create(url + "?" + applyToken(query)).GetResponse();
            Stream dataStream = response.GetResponseStream();

            //pre-allocate buffer
            byte[] buffer = new byte[size];

            // Reads until the stream ends or size bytes are filled. If the server sends fewer
            // bytes, the rest stay zero; bytes past size are never read. Errors reach the caller,
            // unlike in getServerStringData.
            int pos = 0;
            int retVal = 0;
            try
            {
                while ((retVal = dataStream.Read(buffer, pos, size - pos)) > 0)
                {
                    pos += retVal;
                }
            }
            finally
            {
                // Cleanup the streams and the response.
                dataStream.Close();
                response.Close();
            }

            return buffer;
        }

        /// <summary>
        /// Used to add token to request
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private string applyToken(string request)
        {
            // A null or empty token means no session, so the request goes out without a token
            // parameter.
            if (this.token != null && this.token.Length > 0)
            {
                return request + "&token=" + this.token;
            }
            return request;
        }

        /// <summary>
        /// Helper method to validate user and maintain token; requests wait for it to finish
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void validateUser()
        {
            // Clearing the token first makes the user lookup itself go out without a stale token.
            this.token = "";
            string sName = System.Environment.UserName;
            // getServerStringData calls applyToken, which locks this same instance. Monitor locks
            // are re-entrant, so this nested call does not deadlock.
            token = getServerStringData("user=" + sName);
            // Replies shorter than 10 characters are treated as no token. This includes the empty
            // string returned on failure.
            if(this.token != null && this.token.Length < 10)
            {
                this.token = "";
            }
        }
    }
}
