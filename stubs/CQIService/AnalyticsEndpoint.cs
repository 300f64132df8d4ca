// Stand-in for the analytics collection endpoint, on this machine: it answers every hit with
// 200 OK and logs its path and body, one line a hit.
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace Obrotro.CQIService
{
    internal class AnalyticsEndpoint : IDisposable
    {
        private readonly HttpListener mListener = new HttpListener();
        private readonly string mLogFile;

        /// <param name="prefix">where it listens, e.g. http://127.0.0.1:8765/</param>
        public AnalyticsEndpoint(string prefix, string logFile)
        {
            mLogFile = logFile;
            mListener.Prefixes.Add(prefix);
            mListener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = mListener.GetContext();
                }
                catch (Exception)
                {
                    return; // closed
                }
                using (var reader = new StreamReader(context.Request.InputStream))
                {
                    File.AppendAllText(mLogFile, string.Format("{0:u} {1} {2}{3}", DateTime.UtcNow,
                        context.Request.Url.AbsolutePath, reader.ReadToEnd(), Environment.NewLine));
                }
                context.Response.StatusCode = (int)HttpStatusCode.OK;
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            mListener.Close();
        }
    }
}
