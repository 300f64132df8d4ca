/*
 * Checks UploadUtility.SendAndReceive against a one-request HttpListener on a free loopback port.
 * The server task records what arrived and answers with fixed JSON.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Obrotro.Health.Utilities;
using Xunit;

namespace Obrotro.NetHealth.Tests
{
    public class UploadUtilityTests
    {
        [Fact]
        public void SendAndReceivePostsTheJsonAndReturnsTheAnswer()
        {
            // Port 0 makes the OS pick a free port; the socket is closed so HttpListener can
            // register that port under /upload/.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            string address = string.Format("http://127.0.0.1:{0}/upload/", ((IPEndPoint)port.LocalEndpoint).Port);
            port.Stop();

            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(address);
                listener.Start();
                // Serves exactly one request and returns its method, content type, Authorization
                // header and body joined by spaces.
                Task<string> server = Task.Run(() =>
                {
                    HttpListenerContext context = listener.GetContext();
                    string request;
                    using (var reader = new StreamReader(context.Request.InputStream))
                    {
                        request = string.Join(" ", context.Request.HttpMethod, context.Request.ContentType,
                            context.Request.Headers["Authorization"], reader.ReadToEnd());
                    }
                    using (var writer = new StreamWriter(context.Response.OutputStream))
                    {
                        writer.Write("{\"status\":\"ok\"}");
                    }
                    return request;
                });

                Assert.Equal("{\"status\":\"ok\"}", UploadUtility.SendAndReceive(address, "{\"cqi\":1}", 5000));
                // Result blocks until the server task has handled the request; the JSON body must
                // arrive unchanged after the header fields.
                Assert.Equal("POST application/json PK YOUR_CREDENTIAL_PUBLIC_KEY {\"cqi\":1}", server.Result);
            }
        }
    }
}
