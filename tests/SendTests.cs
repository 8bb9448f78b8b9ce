/*
 * Tests that drive QueueMessageClient through the Harness and inspect what the server received or
 * what was queued offline. AssertEnriched is the shared check that every delivered message carries
 * the device and application profile. The tests cover the synchronous and async send forms,
 * argument rejection, endpoint caching and expiry, the offline queue cap, and proxy handling. Most
 * tests call h.Connect() before sending, and many call h.Client.Clear() before connecting again to
 * simulate a new client instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using Newtonsoft.Json.Linq;
using Torritix.Pla.P1.MessageClient.Exceptions;
using Xunit;

namespace Torritix.Pla.P1.MessageClient.Tests
{
    /// <summary>
    /// The jobs that send at once, through QueueMessageClient against the stand-in server.
    /// </summary>
    public class SendTests
    {
        /// <summary>
        /// Checks the fixed profile fields every delivered message must carry, and checks that the
        /// three internal flags were stripped before sending. It returns the same message so
        /// callers can chain into reading EV or DAID.
        /// </summary>
        internal static JObject AssertEnriched(JObject message, string eventType, string telemetryType)
        {
            Assert.Equal(eventType, (string)message["ET"]);
            Assert.Equal(telemetryType, (string)message["ETT"]);
            Assert.Equal("SN-0001-EXAMPLE", (string)message["SN"]);
            Assert.Equal("ST-0001-EXAMPLE", (string)message["ST"]);
            Assert.Equal("Example Manufacturer", (string)message["MFR"]);
            Assert.Equal("Example Model 7000", (string)message["PN"]);
            Assert.Equal("10.0.19045", (string)message["OSVer"]);
            Assert.Equal("48", (string)message["OSSku"]);
            Assert.Equal(Harness.ApiKey, (string)message["AppKey"]);
            Assert.Equal("2.0.1", (string)message["AppVersion"]);
            Assert.Equal("1.0.0.0", (string)message["SV"]);
            Assert.StartsWith("SDK-", (string)message["SRC"]);
            Assert.NotNull(message["LC"]);
            // Guid.Parse throws on a non-GUID DAID, which fails the test, so no explicit assertion
            // is needed.
            Guid.Parse((string)message["DAID"]);
            Assert.Null(message["IsEncryptionSupported"]);
            Assert.Null(message["IsComplexEvent"]);
            Assert.Null(message["isEvEmpty"]);
            return message;
        }

        [Fact]
        public void HeartbeatIsSentWithDeviceAndApplicationProfile()
        {
            using (var h = new Harness())
            {
                h.Connect().Heartbeat();
                AssertEnriched(Assert.Single(h.Received()), "HB", "SW");
            }
        }

        [Fact]
        public void OneTimePingKeepsTheDeviceApplicationIdAcrossInstances()
        {
            using (var h = new Harness())
            {
                h.Connect().OneTimePing();
                // The second ping goes through Clear and a fresh Connect, so the equality below
                // only holds if the DAID survives outside the cleared client.
                h.Client.Clear();
                h.Connect().OneTimePing();

                List<JObject> received = h.Received();
                Assert.Equal(2, received.Count);
                Assert.Equal((string)AssertEnriched(received[0], "OTP", "SW")["DAID"], (string)received[1]["DAID"]);
            }
        }

        [Fact]
        public void CounterEventCarriesItsTagAndRefusesAnEmptyOne()
        {
            using (var h = new Harness())
            {
                h.Connect().LogEvent("AppStarted");
                // The empty tag is refused before anything is sent, which is why Assert.Single
                // still finds exactly one message.
                Assert.Throws<ArgumentException>(() => h.Client.LogEvent(string.Empty));
                AssertEnriched(Assert.Single(h.Received()), "AppStarted", "SW");
            }
        }

        [Fact]
        public void MetricEventsSendTheirValue()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            using (var h = new Harness())
            {
                try
                {
                    // Under de-DE a double would format as 1,5; the expected 1.5 below shows the
                    // value is written culture-invariantly.
                    Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                    h.Connect().LogEvent("Name", "secret");
                    h.Client.LogEvent("Dark", true);
                    h.Client.LogEvent("Seconds", 1.5);
                    Assert.Throws<ArgumentException>(() => h.Client.LogEvent(null, "x"));
                }
                finally
                {
                    // Restored in finally so the changed culture cannot leak into other tests on
                    // this thread.
                    Thread.CurrentThread.CurrentCulture = culture;
                }

                List<JObject> received = h.Received();
                // The string value is expected back as dec(secret) while the bool and double come
                // back unwrapped, so only string values take that path; each message is checked
                // against its own ET.
                Assert.Equal(new[] { "dec(secret)", "True", "1.5" }, received.Select(m => (string)AssertEnriched(m, (string)m["ET"], "SW")["EV"]));
            }
        }

        [Fact]
        public void ComplexEventSendsAnObjectOfDecryptedPairs()
        {
            using (var h = new Harness())
            {
                // The pair with an empty value is accepted and sent as an empty string, unlike the
                // empty list and the empty key below.
                h.Connect().LogEvent("Settings", new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("Theme", "dark"),
                    new KeyValuePair<string, string>("Note", string.Empty),
                });
                Assert.Throws<ArgumentException>(() => h.Client.LogEvent("Settings", new List<KeyValuePair<string, string>>()));
                Assert.Throws<ArgumentException>(() => h.Client.LogEvent("Settings", new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>(string.Empty, "v") }));

                // Complex events use the telemetry type SWC instead of SW.
                JObject message = AssertEnriched(Assert.Single(h.Received()), "Settings", "SWC");
                Assert.Equal(JObject.Parse("{\"Theme\":\"dec(dark)\",\"Note\":\"\"}"), message["EV"]);
            }
        }

        [Fact]
        public void DdvEventsSendTheGzippedFile()
        {
            using (var h = new Harness())
            {
                string file = Path.Combine(h.Folder, "ddv.xml");
                File.WriteAllText(file, "<Ddv>\n  <Alert Code=\"7\" />\n</Ddv>");
                h.Connect().LogEventDdvAlert(file);
                h.Client.LogEventDdvSummary(file);
                // A missing file produces no message and no exception here, which is why only two
                // messages arrive.
                h.Client.LogEventDdvAlert(Path.Combine(h.Folder, "missing.xml"));

                List<JObject> received = h.Received();
                Assert.Equal(2, received.Count);
                AssertEnriched(received[0], "DdvAlert", "HW");
                AssertEnriched(received[1], "DdvSummaryDaily", "HW");

                var xml = new XmlDocument();
                xml.Load(file);
                using (var gzip = new GZipStream(new MemoryStream(Convert.FromBase64String((string)received[1]["EV"])), CompressionMode.Decompress))
                {
                    // The expected text comes from XmlDocument.OuterXml, which drops the newline
                    // and indentation of the written file, so the payload is the loaded XML rather
                    // than the raw file bytes.
                    Assert.Equal(xml.OuterXml, new StreamReader(gzip, Encoding.UTF8).ReadToEnd());
                }
            }
        }

        [Fact]
        public void AsyncFormsSendTheSameEvents()
        {
            using (var h = new Harness())
            {
                string file = Path.Combine(h.Folder, "ddv.xml");
                File.WriteAllText(file, "<Ddv />");
                QueueMessageClient client = h.Connect();
                client.HeartbeatAsync().Wait();
                client.OneTimePingAsync().Wait();
                client.LogEventAsync("Tag").Wait();
                client.LogEventAsync("Bool", false).Wait();
                client.LogEventAsync("Double", 2.25).Wait();
                client.LogEventAsync("Text", "t").Wait();
                client.LogEventAsync("Pairs", new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("K", "v") }).Wait();
                client.LogEventDdvAlertAsync(file).Wait();
                client.LogEventDdvSummaryAsync(file).Wait();
                // LogEventAsync must not throw synchronously; the ArgumentException has to surface
                // through the faulted task, which Wait wraps in an AggregateException.
                Assert.IsType<ArgumentException>(Assert.Throws<AggregateException>(() => client.LogEventAsync(string.Empty).Wait()).InnerException);

                Assert.Equal(
                    new[] { "HB|", "OTP|", "Tag|", "Bool|False", "Double|2.25", "Text|dec(t)", "Pairs|{\"K\":\"dec(v)\"}", "DdvAlert|gzip", "DdvSummaryDaily|gzip" },
                    h.Received().Select(Describe));
            }
        }

        /// <summary>
        /// Reduces a message to ET|value for compact comparison. An object EV is serialized without
        /// formatting, an empty or null value becomes an empty string, and values with the H4sI
        /// prefix collapse to gzip, matching the DDV payloads.
        /// </summary>
        private static string Describe(JObject message)
        {
            JToken ev = message["EV"];
            string value = ev.Type == JTokenType.Object ? ev.ToString(Newtonsoft.Json.Formatting.None) : (string)ev ?? string.Empty;
            return message["ET"] + "|" + (value.StartsWith("H4sI") ? "gzip" : value);
        }

        [Fact]
        public void EndpointIsKeptEncryptedAndReusedUntilItExpires()
        {
            using (var h = new Harness())
            {
                h.Connect().Heartbeat();
                // The name telemetry must not appear in the saved bytes, which proves the profile
                // is stored encrypted.
                Assert.Equal("telemetry", h.Client.EventHubInfo.EventHubName);

                string file = Path.Combine(h.ApiFolder, "eventhubprofile.xml");
                byte[] saved = File.ReadAllBytes(file);
                Assert.DoesNotContain("telemetry", Encoding.UTF8.GetString(saved));

                h.Client.Clear();
                h.Connect().Heartbeat();
                // Reconnecting after Clear must reuse the cached endpoint: the file is left
                // byte-for-byte unchanged and the client holds the saved token.
                Assert.Equal(saved, File.ReadAllBytes(file));
                Assert.Equal(FileHelper.GetEndPointInfoFromFile(file).Token, h.Client.EventHubInfo.Token);

                // Once it has expired, a new one is fetched and saved.
                var expired = FileHelper.GetEndPointInfoFromFile(file);
                // Set one minute in the past so the next Connect sees the endpoint as expired and
                // fetches and saves a new token.
                expired.ExpiresUtc = DateTime.UtcNow.AddMinutes(-1);
                FileHelper.SaveEndPointDataFile(file, expired);
                h.Client.Clear();
                h.Connect().Heartbeat();
                Assert.NotEqual(expired.Token, FileHelper.GetEndPointInfoFromFile(file).Token);
                // All three heartbeats, including the one after expiry, are expected to be
                // delivered.
                Assert.Equal(3, h.Received().Count);
            }
        }

        [Fact]
        public void RefusedEndpointRequestQueuesTheEvent()
        {
            using (var h = new Harness())
            {
                // With the wrong secret the endpoint request is refused, so the heartbeat is
                // queued and no endpoint profile is written.
                h.Connect(h.Configuration("wrong-secret")).Heartbeat();
                Assert.Empty(h.Received());
                Assert.Equal("HB", (string)Assert.Single(h.Queued())["ET"]);
                Assert.False(File.Exists(Path.Combine(h.ApiFolder, "eventhubprofile.xml")));
            }
        }

        [Fact]
        public void OfflineQueueKeepsTheNewestEventsEncrypted()
        {
            // Caps the offline queue at two so that three events force the oldest one out.
            using (var h = new Harness(false, "MaxStoredMessages=2"))
            {
                h.Connect();
                foreach (string tag in new[] { "first", "second", "third" })
                {
                    h.Client.LogEvent(tag);
                }

                // Queue files live in a subfolder named by the current UTC date as MMddyyyy.
                string[] files = Directory.GetFiles(Path.Combine(h.ApiFolder, DateTime.UtcNow.ToString("MMddyyyy")));
                Assert.Equal(2, files.Length);
                // None of the files may contain the plain "ET" key, which shows the queued events
                // are stored encrypted.
                Assert.All(files, f => Assert.DoesNotContain("\"ET\"", Encoding.UTF8.GetString(File.ReadAllBytes(f))));
                // first was dropped, so the cap keeps the newest events.
                Assert.Equal(new[] { "second", "third" }, h.Queued().Select(m => (string)m["ET"]));
            }
        }

        [Fact]
        public void ProxyIsUsedAndItsFaultReachesExceptionEvent()
        {
            using (var h = new Harness())
            {
                // The server is up, so only the proxy, a closed port, can make the send fail.
                var configuration = h.Configuration();
                var proxy = new ClosedProxy();
                configuration.UserProxy = new ProxySettings { Proxy = proxy };
                h.Connect(configuration);

                // A second handler hears the fault too.
                h.Client.ExceptionEvent += (sender, e) => { lock (h.Exceptions) h.Exceptions.Add(e.ExceptionDetails); };
                h.Client.Heartbeat();

                // More than one entry is needed: the handler added above records the fault
                // alongside the harness's own, and both must see ProxySettingException.
                Harness.WaitFor(() => h.Exceptions.Count > 1);
                // The proxy was consulted for the endpoint-info request, which shows the
                // configured proxy is actually used.
                Assert.Contains(new Uri(configuration.WebSvcEndPoint + "api/v2/GetEndpointInfo"), proxy.Asked);
                Assert.All(h.Exceptions, e => Assert.IsType<ProxySettingException>(e));
                Assert.Empty(h.Received());
                Assert.Single(h.Queued());
            }
        }

        [Fact]
        public void IncompleteProxySettingsAreNotUsed()
        {
            using (var h = new Harness())
            {
                // No proxy address, then an address (a closed port) without credentials.
                var configuration = h.Configuration();
                // Credentials without a proxy address are ignored, so this heartbeat goes out
                // directly.
                configuration.UserProxy = new ProxySettings { Username = "user", Password = "pass" };
                h.Connect(configuration).Heartbeat();
                // The setting is changed on the same configuration object after Connect. An
                // address without credentials must also be ignored, otherwise the closed port
                // would cause a failure and queue the event.
                configuration.UserProxy = new ProxySettings { ProxyUri = new Uri("http://127.0.0.1:" + Harness.FreePort()) };
                h.Client.Heartbeat();

                Assert.Equal(2, h.Received().Count);
                Assert.Empty(h.Queued());
            }
        }
    
        /// <summary>A proxy on a closed port that also bypasses nothing on this machine.</summary>
        private sealed class ClosedProxy : IWebProxy
        {
            /// <summary>
            /// Every destination passed to GetProxy, in call order, so tests can check which
            /// requests were routed through the proxy.
            /// </summary>
            internal readonly List<Uri> Asked = new List<Uri>();

            public ICredentials Credentials { get; set; }

            public Uri GetProxy(Uri destination)
            {
                Asked.Add(destination);
                // Each call returns a fresh free port with nothing listening, so any request
                // routed here fails to connect.
                return new Uri("http://127.0.0.1:" + Harness.FreePort());
            }

            /// <summary>
            /// Never bypassing forces every request, including local ones, through GetProxy.
            /// </summary>
            public bool IsBypassed(Uri host) => false;
        }
    }
}
