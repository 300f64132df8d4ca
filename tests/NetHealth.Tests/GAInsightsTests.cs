/*
 * RecordingGA keeps each post's address and body instead of sending it and answers with a status
 * or exception the test sets, with fixed client and device IDs so that bodies can be compared
 * whole. The tests cover the field order of a hit, the split of custom dimensions across two
 * tracking IDs, the batching of pushed hits, which send failures are retried, and the custom data
 * collected for a session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using CommonLib;
using Obrotro.Health.api;
using Xunit;

namespace Obrotro.NetHealth.Tests
{
    public class GAInsightsTests
    {
        /// <summary>
        /// GAInsights with its posts recorded instead of sent
        /// </summary>
        private class RecordingGA : GAInsights
        {
            public readonly List<KeyValuePair<string, string>> Posts = new List<KeyValuePair<string, string>>();
            public Func<HttpStatusCode> Answer = () => HttpStatusCode.OK;

            public RecordingGA(string trackIdExt = null) : base("UA-1", "CQI", "7.15", trackIdExt, 1)
            {
            }

            public override string GetClientId() { return "client"; }
            public override string GetDeviceId() { return "device"; }

            internal override HttpStatusCode HttpPost(string address, string data, int timeout = 10000)
            {
                Posts.Add(new KeyValuePair<string, string>(address, data));
                return Answer();
            }
        }

        /// <summary>
        /// Every hit here has category CQI, action Service and label Collect; the pairs are name
        /// and value in turn and add to or overwrite that dictionary, so "el" can replace the
        /// label.
        /// </summary>
        private static IDictionary<string, string> Event(RecordingGA ga, params string[] pairs)
        {
            // The culture's "ul" and "geoid" are left out.
            var kv = ga.GetEventDictionary("CQI", "Service", "Collect").Where(item => item.Key != "ul" && item.Key != "geoid")
                .ToDictionary(item => item.Key, item => item.Value);
            for (int i = 0; i < pairs.Length; i += 2)
            {
                kv[pairs[i]] = pairs[i + 1];
            }
            return kv;
        }

        [Fact]
        public void ASingleTrackIdSendsOneHitAndReportsSuccess()
        {
            var ga = new RecordingGA();
            // A blank category gives no dictionary at all.
            Assert.Null(ga.GetEventDictionary(" ", "Service"));

            Assert.Equal(string.Empty, ga.SendDataPoint(Event(ga, "cd5", "220")));
            Assert.Single(ga.Posts);
            Assert.EndsWith("/collect", ga.Posts[0].Key);
            // An empty string means success; the body joins the fields as name=value with & in
            // insertion order, with the added cd5 last.
            Assert.Equal("v=1&tid=UA-1&cid=client&an=CQI&av=7.15&t=event&ec=CQI&ea=Service&el=Collect&cd5=220", ga.Posts[0].Value);
        }

        [Fact]
        public void TwoTrackIdsSplitTheCustomDimensions()
        {
            var ga = new RecordingGA("UA-2");
            Assert.Equal(HttpStatusCode.OK, ga.TrackEvent(Event(ga, "cd5", "220", "extcd9", "24", "cm1", "3")));

            Assert.Equal(2, ga.Posts.Count);
            // The first tracking ID gets cd20 but not extcd9; the second also gets ci and the
            // extcd9 value renamed to cd9, while cd5 and cm1 go to both.
            Assert.Equal("v=1&tid=UA-1&cid=client&an=CQI&av=7.15&cd20=client&t=event&ec=CQI&ea=Service&el=Collect&cd5=220&cm1=3", ga.Posts[0].Value);
            Assert.Equal("v=1&tid=UA-2&cid=client&an=CQI&av=7.15&ci=device&cd20=client&t=event&ec=CQI&ea=Service&el=Collect&cd5=220&cd9=24&cm1=3", ga.Posts[1].Value);
            // Pushing is refused once two tracking IDs are set.
            Assert.Throws<ArgumentException>(() => ga.PushEvent(Event(ga)));
        }

        [Fact]
        public void PushedHitsGoInBatchesOfTwenty()
        {
            var ga = new RecordingGA();
            for (int i = 0; i < 19; i++)
            {
                ga.PushEvent(Event(ga, "cd9", i.ToString()));
            }
            Assert.Empty(ga.Posts);
            ga.PushEvent(Event(ga, "cd9", "19"));
            // By the 21st push one batch of 20 hits, one per line, has gone to /batch;
            // SendPushedEvent then posts the leftover hit.
            ga.PushEvent(Event(ga, "cd9", "20"));

            Assert.Single(ga.Posts);
            Assert.EndsWith("/batch", ga.Posts[0].Key);
            Assert.Equal(20, ga.Posts[0].Value.Split('\n').Count(line => line.Length > 0));
            Assert.Equal(string.Empty, ga.SendPushedEvent());
            Assert.Equal(2, ga.Posts.Count);
            Assert.EndsWith("cd9=20\n", ga.Posts[1].Value);
        }

        [Fact]
        public void FailedSendsAreRetriedOnlyForTransportErrors()
        {
            var ga = new RecordingGA();
            // A value holding & makes the send fail before any post is made.
            Assert.NotEqual(string.Empty, ga.SendDataPoint(Event(ga, "el", "a&b")));
            Assert.Empty(ga.Posts);

            ga.Answer = () => { throw new WebException("refused", WebExceptionStatus.ConnectFailure); };
            Assert.Equal("refused", ga.SendDataPoint(Event(ga)));
            // A connection failure is tried three times and the exception's message is returned.
            Assert.Equal(3, ga.Posts.Count);

            ga.Answer = () => { throw new WebException("bad request", WebExceptionStatus.ProtocolError); };
            Assert.Equal("bad request", ga.SendDataPoint(Event(ga)));
            // A protocol error is not retried: only one more post.
            Assert.Equal(4, ga.Posts.Count);
        }

        [Fact]
        public void TheServiceSendsThePolicyAndTheSessionMetrics()
        {
            // The namespace key parses to root\CIMV2, and its Version is what cd2 carries.
            TestHost.UseHostData("ICA", "{ \"root\\\\CIMV2\": { \"Win32_OperatingSystem\": [ { \"Version\": \"10.0.17763\" } ] } }");
            TestHost.SeedSession(1);
            try
            {
                var kv = new Dictionary<string, string>();
                // cd13 takes the rtt and cd18 the state name, while cd5 comes from the policy
                // rather than the session.
                GAUtil.getCustomData(kv, new CQIMetrics { InstanceName = "ICA-CGP 0 (user1)", rtt = 180, Latency = 160, ICAState = SessionState.Weak });

                Assert.Equal("user1", kv["username"]);
                Assert.Equal("7.15.0.0", kv["cd1"]);
                Assert.Equal("10.0.17763", kv["cd2"]);
                Assert.Equal(PolicyConfiguration.Instance.HighLatencyLowerRange.ToString(), kv["cd5"]);
                Assert.Equal("180", kv["cd13"]);
                Assert.Equal(SessionState.Weak.ToString(), kv["cd18"]);
            }
            finally
            {
                TestHost.RemoveSession();
            }
        }
    }
}
