using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Newtonsoft.Json.Linq;
using Torritix.Pla.P1.MessageClient.Exceptions;
using Xunit;

namespace Torritix.Pla.P1.MessageClient.Tests
{
    /// <summary>
    /// The scheduled jobs, started and stopped through QueueMessageClient.
    /// </summary>
    public class ScheduleTests
    {
        /// <summary>
        /// A one-second delayed start, a zero send threshold and batches of two, so three queued
        /// events go out as two batches (2 + 1).
        /// </summary>
        private static readonly string[] Quick = { "DelayedStartInSeconds=1", "SendThresholdInSeconds=0", "BatchSize=2" };

        /// <summary>Queues a string metric, a complex event and a heartbeat while the server is down.</summary>
        private static void QueueThree(Harness h)
        {
            // The server hasn't been started yet, so every event stays on disk, which the count of
            // three confirms.
            h.Connect().LogEvent("Name", "secret");
            h.Client.LogEvent("Pairs", new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("K", "v") });
            h.Client.Heartbeat();
            Assert.Equal(3, h.Queued().Count);
        }

        private static void AssertSentFromDisk(Harness h)
        {
            Harness.WaitFor(() => h.Received().Count == 3 && h.Queued().Count == 0);
            // Keying on ET assumes each event type arrives exactly once; a duplicate would make
            // ToDictionary throw.
            Dictionary<string, JObject> received = h.Received().ToDictionary(m => (string)m["ET"]);
            // The metric's value went through the decrypt callback, so it arrives as dec(secret).
            Assert.Equal("dec(secret)", (string)SendTests.AssertEnriched(received["Name"], "Name", "SW")["EV"]);
            // The complex event's pairs arrive as a nested object, each value decrypted.
            Assert.Equal(JObject.Parse("{\"K\":\"dec(v)\"}"), SendTests.AssertEnriched(received["Pairs"], "Pairs", "SWC")["EV"]);
            SendTests.AssertEnriched(received["HB"], "HB", "SW");
        }

        [Fact]
        public void SendJobSendsStoredEventsInBatches()
        {
            using (var h = new Harness(false, Quick))
            {
                QueueThree(h);
                h.StartServer();
                h.Client.ScheduleStart();

                AssertSentFromDisk(h);
                // Three events at BatchSize 2 make two batches, and none of them was refused.
                Assert.Equal(2, h.Server.BatchesReceived);

                // After the send job, the listener loads the endpoint it fetched into the client.
                Harness.WaitFor(() => h.Client.EventHubInfo != null);
            }
        }

        [Fact]
        public void RefusedBatchIsSentOneByOne()
        {
            using (var h = new Harness(false, Quick))
            {
                QueueThree(h);
                h.StartServer();

                // The first batch of two goes through; the second is refused and sent over HTTP.
                h.Server.BatchesToAccept = 1;
                h.Client.ScheduleStart();

                AssertSentFromDisk(h);
                // Only the first batch of two counts; the second, holding one event, was answered
                // 503, yet all three events still arrived.
                Assert.Equal(1, h.Server.BatchesReceived);
            }
        }

        [Fact]
        public void ProfileJobRebuildsAStaleProfileAndTheClientReloadsIt()
        {
            using (var h = new Harness(true, "DelayedStartInSeconds=1", "ProfileExpirationInSeconds=60"))
            {
                // The saved timestamp is two minutes old, past the 60-second
                // ProfileExpirationInSeconds, so the profile job treats the file as stale.
                string file = Path.Combine(h.ApiFolder, "profile.xml");
                DeviceProfile device = DeviceProfileHelper.GetProfile();
                device.Model = "Stale";
                FileHelper.SaveSettings(new Profile { Device = device, lastSavedDateTime = DateTime.UtcNow.AddMinutes(-2).ToString("yyyy-MM-dd HH:mm:ss.fff") }, file);

                h.Connect().Heartbeat();
                h.Client.ScheduleStart();
                Harness.WaitFor(() => FileHelper.GetDeviceProfileFromFile(file)?.Device.Model == "Example Model 7000");
                // The pause gives the client time to load the rebuilt profile before the second
                // heartbeat.
                Thread.Sleep(1000);
                h.Client.Heartbeat();

                // The first heartbeat carries the stale model in PN and the second carries the
                // rebuilt one, which shows that the client reloaded the file.
                Assert.Equal(new[] { "Stale", "Example Model 7000" }, h.Received().Select(m => (string)m["PN"]));
            }
        }

        [Fact]
        public void ScheduledFaultsReachExceptionEvent()
        {
            using (var h = new Harness(true, Quick))
            {
                // The endpoint service refuses a wrong secret: the event waits, the job rethrows.
                h.Connect(h.Configuration("wrong-secret")).LogEvent("Waiting");
                Assert.Empty(h.Exceptions);
                h.Client.ScheduleStart();
                Harness.WaitFor(() => h.Exceptions.Count > 0);
                // GetBaseException unwraps the fault down to the WebException from the refused
                // endpoint request.
                Assert.IsType<WebException>(h.Exceptions[0].GetBaseException());
                // Clear releases the shared client, so the next Connect takes a new configuration.
                h.Client.Clear();

                // A folder path that can't be made fails the delayed start.
                MessageClientConfiguration configuration = h.Configuration();
                // The path runs through received.txt, which the next line creates as a plain file,
                // so no folder can be made beneath it.
                configuration.FolderPath = Path.Combine(h.Folder, "received.txt", "sub");
                File.WriteAllText(Path.Combine(h.Folder, "received.txt"), string.Empty);
                // Earlier faults are removed so the next wait sees only the folder error.
                h.Exceptions.Clear();
                h.Connect(configuration).ScheduleStart();
                Harness.WaitFor(() => h.Exceptions.Count > 0);
                // Unlike the wrapped WebException, this fault reaches ExceptionEvent as the
                // FolderPathException itself.
                Assert.IsType<FolderPathException>(h.Exceptions[0]);
            }
        }

        [Fact]
        public void ScheduleStopStopsTheJobsAndStartRunsThemAgain()
        {
            using (var h = new Harness(false, "DelayedStartInSeconds=1", "SendThresholdInSeconds=0", "BatchSendIntervalInSeconds=1"))
            {
                // Queued after the first run, the event goes out with a later one.
                h.Connect().ScheduleStart();
                // The two seconds let the first scheduled run pass while nothing is queued.
                Thread.Sleep(2000);
                h.Client.LogEvent("Interval");
                h.StartServer();
                Harness.WaitFor(() => h.Queued().Count == 0);

                h.Client.ScheduleStop();
                // With the jobs stopped and the server down, Late can't be sent when it is logged;
                // the new server listens on the same port.
                h.Server.Dispose();
                h.Client.LogEvent("Late");
                h.StartServer();
                Thread.Sleep(3000);
                // After three seconds, three send intervals, Late is still on disk, so no job ran
                // after ScheduleStop.
                Assert.Single(h.Queued());

                h.Client.ScheduleStart();
                Harness.WaitFor(() => h.Queued().Count == 0);
                // One message each, in queue order.
                Assert.Equal(new[] { "Interval", "Late" }, h.Received().Select(m => (string)m["ET"]));
            }
        }

        [Fact]
        public void GetInstanceSharesOneInstanceAndRefusesAnIncompleteConfiguration()
        {
            using (var h = new Harness(false))
            {
                // Each change blanks one required setting; null, whitespace and empty all count as
                // missing and make GetInstance throw ArgumentException.
                foreach (Action<MessageClientConfiguration> spoil in new Action<MessageClientConfiguration>[] { c => c.ApiKey = null, c => c.WebSvcEndPoint = " ", c => c.SecretKey = null, c => c.ApplicationVersion = string.Empty })
                {
                    MessageClientConfiguration configuration = h.Configuration();
                    spoil(configuration);
                    Assert.Throws<ArgumentException>(() => QueueMessageClient.GetInstance(configuration, null));
                }

                MessageClientConfiguration first = h.Configuration();
                QueueMessageClient client = h.Connect(first);
                // A second GetInstance with another configuration returns the same client, which
                // keeps the first configuration.
                Assert.Same(client, QueueMessageClient.GetInstance(h.Configuration(), null));
                Assert.Same(first, client.Configuration);
            }
        }

        [Fact]
        public void ClearAndDisposeLetTheNextGetInstanceTakeANewConfiguration()
        {
            using (var h = new Harness(false))
            {
                QueueMessageClient first = h.Connect();
                // Dispose releases the shared instance, so the next GetInstance builds a new
                // client from the new configuration.
                first.Dispose();

                MessageClientConfiguration second = h.Configuration();
                QueueMessageClient client = QueueMessageClient.GetInstance(second, null);
                Assert.NotSame(first, client);
                Assert.Same(second, client.Configuration);

                // Clear releases the instance as well, so the third configuration is taken.
                client.Clear();
                MessageClientConfiguration third = h.Configuration();
                Assert.Same(third, h.Connect(third).Configuration);
            }
        }
    }
}
