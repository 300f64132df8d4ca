using System;
using System.IO;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Text;
using System.Net;
using System.Security.Principal;
using System.Security.Cryptography;

namespace CommonLib
{
    /// <summary>
    /// Holds one identity per process: the client id is a hash of Windows user plus host name, the
    /// device id a hash of host name only, so two users on one machine share a device id but not a
    /// client id.
    /// </summary>
    public class GAInsights
    {
        private string v, tid1, tid2, cid,did, appName, appVersion;
        private static GAInsights mGA = null;
        // App settings GACollectAddress and GABatchAddress point the hits elsewhere, e.g. at this machine.
        static readonly string gaAddress = ConfigurationManager.AppSettings["GACollectAddress"] ?? "https://www.google-analytics.com/collect";
        static readonly string gaBatchAddress = ConfigurationManager.AppSettings["GABatchAddress"] ?? "https://www.google-analytics.com/batch";
        static readonly int MAX_SIZE_OF_SINGLE_PAYLOAD = 8 * 1024;
        static readonly int MAX_SIZE_OF_ALL_PAYLOAD = 8 * 2 * 1024;
        static readonly int MAX_BATCH_COUNT = 20;

        public static GAInsights GetGAInsights(string trackId, string appName, string appVersion, string trackIdExt = null, int version = 1)
        {
            // Only the first call's arguments take effect. Later calls get the existing instance,
            // even with a different track id or app name.
            if (mGA == null)
            {
                mGA = new GAInsights(trackId, appName, appVersion, trackIdExt, version);
            }
            return mGA;
        }

        internal GAInsights(string trackId, string appName, string appVersion, string trackIdExt, int version)
        {
            tid1 = trackId.Trim();
            // A non-null trackIdExt turns on dual push: every hit builds a second payload for this
            // id, and PushEvent refuses to run.
            if (trackIdExt != null)
            {
                tid2 = trackIdExt.Trim();
            }
            cid = GetClientId();
            did = GetDeviceId();
            this.appName = appName;
            this.appVersion = appVersion;
            v = version.ToString();
        }

        public enum HitType : int
        {
            PageView,       // pageview
            ScreenView,     // screenview
            Event,          // event
            Transaction,    // transaction
            Item,           // item
            Social,         // social
            Exception,      // exception
            Timing,         // timing
        }

        /// <summary>
        /// Returns dictionary of 'Event'. Uses 'System.Globalization.CultureInfo.CurrentUICulture.Name' and 'System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName' for additional info
        /// </summary>
        /// <param name="eventCategory">Event Category. Varriable that indicates hit type</param>
        /// <param name="eventAction">Event Action</param>
        /// <param name="eventLabel">Event Label</param>
        /// <param name="eventValue">Event value</param>
        /// <returns>Dictionary with <ParamName,ParamValue> pair</returns>
        public IDictionary<string, string> GetEventDictionary(string eventCategory, string eventAction, string eventLabel = null, string eventValue = null)
        {
            // Category and action are required by GetRawBodyData, so a blank one yields null here
            // rather than an unusable dictionary.
            if (eventCategory == null || eventCategory.Trim().Length <= 0 || eventAction == null || eventAction.Trim().Length <= 0)
            {
                return null;
            }

            IDictionary<string, string> headers = new Dictionary<string, string>();
            // Yields "event", the lowercase hit type name the endpoint expects in "t".
            headers["t"] = HitType.Event.ToString().ToLower();
            headers["ec"] = eventCategory.Trim();
            headers["ea"] = eventAction.Trim();
            if (eventLabel != null && eventLabel.Trim().Length > 0)
            {
                headers["el"] = eventLabel.Trim();
            }
            if (eventValue != null && eventValue.Trim().Length > 0)
            {
                headers["ev"] = eventValue.Trim();
            }

            headers["ul"] = System.Globalization.CultureInfo.CurrentUICulture.Name;
            headers["geoid"] = System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName;

            return headers;
        }

        internal virtual HttpStatusCode HttpPost(string address, string data, int timeout = 10000)
        {
            HttpWebRequest loader;
            loader = WebRequest.Create(new Uri(address)) as HttpWebRequest;
            loader.Method = "POST";
            // A timeout of zero or less keeps the HttpWebRequest default.
            if (timeout > 0)
            {
                loader.Timeout = timeout;
            }
            using (Stream stream = loader.GetRequestStream())
            {
                byte[] dataBytes = System.Text.Encoding.UTF8.GetBytes(data);
                stream.Write(dataBytes, 0, dataBytes.Length);
            }
            // A non-success status makes GetResponse throw a WebException with status
            // ProtocolError instead of returning. The retry loops depend on this to stop early.
            HttpWebResponse response = loader.GetResponse() as HttpWebResponse;
            var statusCode = response.StatusCode;
            response.Close();

            return statusCode;
        }

        #region Client and Device Id
        /// <summary>
        /// Returns local machine's windows user id + local host name's SHA256 hash value
        /// </summary>
        /// <returns>local machine's windows user id + local host name's SHA256 hash value</returns>
        public virtual string GetClientId()
        {
            var currentUser = string.Empty;
            // The user name is joined to the host name before hashing, so the same account on
            // another machine gets a different client id.
            currentUser = WindowsIdentity.GetCurrent().Name + Dns.GetHostEntry("LocalHost").HostName;

            currentUser = sha256_hash(currentUser);
            return currentUser;
        }

        public virtual string GetDeviceId()
        {
            var did = string.Empty;
            did = Dns.GetHostEntry("LocalHost").HostName;

            did = sha256_hash(did);
            return did;
        }

        private string sha256_hash(string value)
        {
            using (SHA256 hash = SHA256.Create())
            {
                // Gives 64 lowercase hex characters, two per byte of the 32-byte digest.
                return String.Concat(hash
                  .ComputeHash(Encoding.UTF8.GetBytes(value))
                  .Select(item => item.ToString("x2")));
            }
        }
        #endregion

        List<string> batchBody = new List<string>();
        /// <summary>
        /// Push Event. This Api doesn't directly send the request to the GA endpoint. It adds to the batch list and return immediately
        /// If batch body contains more than 20 items, it'll just throw it and return
        /// The max number of a batch body is 20
        /// </summary>
        /// <param name="datapoints">The dictionary that has parameter names and parameter values. T and EC parameters are required</param>
        public void PushEvent(IDictionary<string, string> datapoints)
        {
            if (tid2 != null)
            {
                // NOT support dual GA push
                throw new ArgumentException("Found 2 tid, Batch mode doesn't support data blend");
            }

            string body = GetRawBodyData(datapoints)[0];
            string currentBatch = "";
            // The length check counts characters, not encoded bytes. With the limits, a single hit
            // may have up to 8192 characters and a batch up to 16384.
            if (body.Count() > MAX_SIZE_OF_SINGLE_PAYLOAD)
            {
                throw new ArgumentException("No single hit payload can be greater than 8K bytes.");
            }
            lock (this)
            {
                batchBody.Add(body);
                // Sending only starts once 20 hits are queued. Below that, PushEvent only queues
                // and returns.
                if (batchBody.Count() >= MAX_BATCH_COUNT)
                {
                    int count = 0;
                    // Takes hits from the front, each followed by a newline, until the next one
                    // would pass 16384 characters or 20 hits are taken. Hits that don't fit stay
                    // queued for the next send.
                    foreach (var batch in batchBody)
                    {
                        body = currentBatch + batch + "\n";
                        if (body.Count() > MAX_SIZE_OF_ALL_PAYLOAD)
                        {
                            break;
                        }
                        count++;
                        currentBatch = body;
                        if (count >= MAX_BATCH_COUNT)
                        {
                            break;
                        }
                    }
                    // Errors here are swallowed so PushEvent never fails on the network. The hits
                    // then stay queued for the next push or for SendPushedEvent.
                    try
                    {
                        if (HttpPost(gaBatchAddress, currentBatch, 10000) == HttpStatusCode.OK)
                        {
                            // Only the hits actually sent are removed. Anything queued past count
                            // is kept.
                            batchBody.RemoveRange(0, count);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        public string SendPushedEvent(int retry = 3)
        {
            string err = string.Empty;
            // A non-OK return or a transport WebException leads to another attempt. A protocol
            // error or any other exception ends the loop at once.
            for (int i = 0; i < retry; i++)
            {
                try
                {
                    if (SendBatchBody() == HttpStatusCode.OK)
                    {
                        return string.Empty;
                    }
                }
                catch (WebException w)
                {
                    err = w.Message;
                    if (w.Status == WebExceptionStatus.ProtocolError)
                    {
                        // GA doesn't handle empty batch request properly. Returns HTTP 400 always
                        // We should break and try again for any other cases
                        break;
                    }
                }
                catch (Exception e)
                {
                    err = e.Message;
                    break;
                }
            }
            // The queue is emptied whatever the outcome, so hits that still failed after the
            // retries are dropped, not kept for later.
            lock (this)
            {
                batchBody.Clear();
            }

            return err;
        }

        private HttpStatusCode SendBatchBody()
        {
            HttpStatusCode statusCode = HttpStatusCode.OK;
            lock (this)
            {
                // Drains the queue in chunks of at most 20 hits and 16384 characters, repeating
                // until it is empty or a send fails. Holding the lock throughout keeps PushEvent
                // from adding hits mid-drain.
                while (batchBody.Count() > 0)
                {
                    int count = 0;
                    string newBody = "";
                    string currentBatch = "";
                    foreach (var batch in batchBody)
                    {
                        newBody = currentBatch + batch + "\n";
                        if (newBody.Count() > MAX_SIZE_OF_ALL_PAYLOAD)
                        {
                            break;
                        }
                        count++;
                        currentBatch = newBody;
                        if (count >= MAX_BATCH_COUNT)
                        {
                            break;
                        }
                    }

                    // We'll try it more than once. But we'll drop it if it failed more than 3 times
                    statusCode = HttpPost(gaBatchAddress, currentBatch, 10000);
                    if (statusCode != HttpStatusCode.OK)
                    {
                        break;
                    }
                    // Removal follows a successful send, so a failed chunk stays at the front and
                    // is sent again first on retry.
                    batchBody.RemoveRange(0, count);
                }
            }
            return statusCode;
        }

        /// <summary>
        /// This Api sends the requset to the GA endpoint. It returns when it's waiting for the response
        /// </summary>
        /// <param name="datapoints">The dictionary that has parameter names and parameter values. T and EC parameters are required</param>
        /// <param name="timeout">The request timeout</param>
        public HttpStatusCode TrackEvent(IDictionary<string, string> datapoints, int timeout = 10000)
        {
            string[] bodies = GetRawBodyData(datapoints);
            HttpStatusCode code = HttpStatusCode.OK;
            // Sends each payload in turn and stops at the first non-OK status, so the second
            // payload is only sent if the first succeeded. A single track id has no second payload.
            foreach (string body in bodies.Where(b => b != null))
            {
                code = HttpPost(gaAddress, body, timeout);
                if (code != HttpStatusCode.OK)
                {
                    break;
                }
            }
            return code;
        }

        /// <summary>
        /// Returns Payload body for payload and fake payload(for dual push)
        /// </summary>
        /// <param name="datapoints">The dictionary that has parameter names and parameter values. T and EC parameters are required</param>
        /// <returns>string[] {real data, fake data}</returns>
        private string[] GetRawBodyData(IDictionary<string, string> datapoints)
        {
            // Fails before building anything, so a dictionary from GetEventDictionary that came
            // back null is rejected here.
            if (datapoints == null || !datapoints.ContainsKey("t") || !datapoints.ContainsKey("ec") || !datapoints.ContainsKey("ea"))
            {
                throw new ArgumentException("Doesn't contains all of the required parameters");
            }

            StringBuilder sb = new StringBuilder();
            sb.Append("v=");
            sb.Append(v);
            sb.Append("&tid=");
            sb.Append(tid1);
            sb.Append("&cid=");
            sb.Append(cid);
            sb.Append("&an=");
            sb.Append(appName);
            sb.Append("&av=");
            sb.Append(appVersion);

            // The second payload carries the device id as "ci", and both payloads carry the client
            // id as "cd20", so hits in the two accounts can be matched.
            StringBuilder sb2 = new StringBuilder();
            if (tid2 != null)
            {
                sb2.Append("v=");
                sb2.Append(v);
                sb2.Append("&tid=");
                sb2.Append(tid2);
                sb2.Append("&cid=");
                sb2.Append(cid);
                sb2.Append("&an=");
                sb2.Append(appName);
                sb2.Append("&av=");
                sb2.Append(appVersion);
                sb2.Append("&ci=");
                sb2.Append(did);
                sb2.Append("&cd20=");
                sb2.Append(cid);

                sb.Append("&cd20=");
                sb.Append(cid);
            }

            foreach (KeyValuePair<string, string> item in datapoints)
            {
                // Values are appended without URL encoding, so any & or = would split or corrupt a
                // parameter. Key and value are checked together.
                if ((item.Key + item.Value).Contains("&") || (item.Key + item.Value).Contains("="))
                    throw new ArgumentException("Datapoint name and datapoint value can't contain & and =");

                // With a single track id every datapoint, including any "extcd" key, goes
                // unchanged into the one payload.
                if (tid2 == null)
                {
                    sb.Append("&");
                    sb.Append(item.Key);
                    sb.Append("=");
                    sb.Append(item.Value);
                }
                // if cd prefix is 'extcd', they are dimensions used in GA1 only. We build fake data for them for GA2.
                else if (item.Key.StartsWith("extcd"))
                {
                    sb2.Append("&");
                    sb2.Append(item.Key.Substring(3));
                    sb2.Append("=");
                    sb2.Append(item.Value);
                }
                // Every other datapoint goes into both payloads. If cd prefix is 'cd' or 'cm', they are dimensions or matrics used for both GA1, 2. It won't have prefix in the param names on sending data to GA2
                else
                {
                    sb.Append("&");
                    sb.Append(item.Key);
                    sb.Append("=");
                    sb.Append(item.Value);
                    sb2.Append("&");
                    sb2.Append(item.Key);
                    sb2.Append("=");
                    sb2.Append(item.Value);
                }
            }
            string[] body = new string[2];
            body[0] = sb.ToString();
            // With a single track id the second slot stays null.
            if (tid2 != null)
            {
                body[1] = sb2.ToString();
            }
            return body;
        }

        public string SendDataPoint(IDictionary<string, string> kv, int retry = 3)
        {
            string err = string.Empty;
            // The retry logic matches SendPushedEvent: a transport failure is retried, a protocol
            // error or other exception is not. An empty string means success, anything else is the
            // last error message.
            for (int i = 0; i < retry; i++)
            {
                try
                {
                    if (TrackEvent(kv) == HttpStatusCode.OK)
                    {
                        return string.Empty;
                    }
                }
                catch (WebException w)
                {
                    err = w.Message;
                    if (w.Status == WebExceptionStatus.ProtocolError)
                    {
                        break;
                    }
                }
                catch (Exception e)
                {
                    err = e.Message;
                    break;
                }
            }
            return err;
        }
    }
}
