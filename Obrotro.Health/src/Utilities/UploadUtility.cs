using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;

namespace Obrotro.Health.Utilities
{
    public class UploadUtility

    {
        //Hard coded value of credentials Bandwidth signing key.
        private const String credPubKey = "YOUR_CREDENTIAL_PUBLIC_KEY";

        public delegate String Delegate_SendAndReceive(String address, String request, int timeout);
        /// <summary>
        /// A public field that callers may replace. The static constructor points it at
        /// sendAndReceive, and each call uses whatever the field holds at that moment.
        /// </summary>
        public static Delegate_SendAndReceive SendAndReceive;

        static UploadUtility()
        {
            SendAndReceive = sendAndReceive;    // delegate target is assigned in the static constructor
        }

        /// <summary>
        /// Send data to given URI in JSON format and get the response
        /// </summary>
        /// <param name="address"></param>
        /// <param name="request">Data in JSON format to serve as the http request body</param>
        /// <param name="timeout"></param>
        /// <returns>Http response string or null</returns>
        private static string sendAndReceive(string address, string request, int timeout)
        {
            // The protocol is set before the request stream opens the connection.
            SetSecurityProtocol();

            HttpWebRequest webRequest = WebRequest.Create(new Uri(address)) as HttpWebRequest;
            // With a null or empty request the call is a plain GET, without the Authorization
            // header and with the default timeout. Only a non-empty body sets POST, the JSON
            // content type, the header and a custom timeout.
            if (string.IsNullOrEmpty(request) == false)
            {
                webRequest.Method = "POST";
                webRequest.ContentType = "application/json";

                webRequest.Headers["Authorization"] = string.Format("PK {0}", credPubKey);
                // timeout is in milliseconds; zero or a negative value keeps the HttpWebRequest
                // default of 100 seconds.
                if (timeout > 0)
                    webRequest.Timeout = timeout;

                using (Stream requestStream = webRequest.GetRequestStream())
                {
                    // The body is sent as UTF-8 without a byte-order mark.
                    byte[] requestArray = Encoding.UTF8.GetBytes(request);
                    requestStream.Write(requestArray, 0, requestArray.Length);
                }
            }

            // A non-success status code makes GetResponse throw WebException instead of returning
            // a body.
            HttpWebResponse response = webRequest.GetResponse() as HttpWebResponse;

            using (StreamReader sr = new StreamReader(response.GetResponseStream()))
            {
                return sr.ReadToEnd();
            }
        }

        public static void SetSecurityProtocol()
        {
            try
            {
                // Assignment replaces the whole process-wide protocol set for later connections
                // rather than adding to it. If TLS 1.2 is rejected, 1.1 is tried. If both fail the
                // method only logs, keeps the previous setting and never throws.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                Logger.TraceVerbose(MethodBase.GetCurrentMethod().Name, "SecurityProtocol is set to be Tls1.2 successfully.");
            }
            catch
            {
                try
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11;
                    Logger.TraceVerbose(MethodBase.GetCurrentMethod().Name, "SecurityProtocol is set to be Tls1.1 successfully.");
                }
                catch
                {
                    Logger.TraceWarning(MethodBase.GetCurrentMethod().Name, "SecurityProtocol cannot be set to Tls1.2 and Tls1.1 and CIS Server side does not support lower version.");
                    Logger.TraceErr(MethodBase.GetCurrentMethod().Name, "Failed to set TLS SecurityProtocol to TLS 1.1/1.2. TLS is either disabled in registry or not supported by Operating System.");
                }
            }
        }
    }
}
