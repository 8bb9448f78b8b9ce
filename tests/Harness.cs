using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using Stubs.Server;
using Torritix.Pla.P1.MessageClient;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torritix.Pla.P1.MessageClient.Tests
{
    /// <summary>
    /// One test's world: a folder, the stand-in server on a free port (started or not), the
    /// Platinum.config settings, and the shared client made through GetInstance.
    /// </summary>
    internal sealed class Harness : IDisposable
    {
        internal const string ApiKey = "test-key";
        internal const string Secret = "test-secret";

        /// <summary>
        /// A new Guid per harness keeps one test's queued files out of the next test's queue.
        /// </summary>
        internal readonly string Folder = Path.Combine(Path.GetTempPath(), "mc-test-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The port is chosen once at construction, so a later StartServer reuses it and the
        /// configuration's WebSvcEndPoint stays valid.
        /// </summary>
        internal readonly int Port = FreePort();
        /// <summary>
        /// Filled by the ExceptionEvent handler under a lock, because the handler may run off the
        /// test thread.
        /// </summary>
        internal readonly List<Exception> Exceptions = new List<Exception>();
        internal StandInServer Server;
        internal QueueMessageClient Client;

        private readonly string _received;

        internal Harness(bool serverUp = true, params string[] settings)
        {
            Directory.CreateDirectory(Folder);
            _received = Path.Combine(Folder, "received.txt");
            WriteSettings(settings);
            if (serverUp)
            {
                StartServer();
            }
        }

        /// <summary>
        /// Queued events are stored in subfolders under the ApiKey folder inside FolderPath, and
        /// Queued() reads them from here.
        /// </summary>
        internal string ApiFolder => Path.Combine(Folder, ApiKey);

        internal MessageClientConfiguration Configuration(string secret = Secret) => new MessageClientConfiguration
        {
            WebSvcEndPoint = "http://127.0.0.1:" + Port,
            ApiKey = ApiKey,
            SecretKey = secret,
            ApplicationVersion = "2.0.1",
            FolderPath = Folder,
        };

        internal QueueMessageClient Connect(MessageClientConfiguration configuration = null)
        {
            // The callback turns each value into dec(value), which is what the asserts look for in
            // the messages that were sent.
            Client = QueueMessageClient.GetInstance(configuration ?? Configuration(), value => "dec(" + value + ")");
            Client.ExceptionEvent += (sender, e) => { lock (Exceptions) Exceptions.Add(e.ExceptionDetails); };
            return Client;
        }

        internal void StartServer()
        {
            Server = new StandInServer(Port, ApiKey, Secret, _received);
            Server.Start();
        }

        /// <summary>Settings as "Name=value", written to Platinum.config in the working folder.</summary>
        internal static void WriteSettings(params string[] settings)
        {
            // The file is written to the current directory, so every test rewrites the same file
            // and Dispose deletes it.
            File.WriteAllText("Platinum.config", "<configuration><appSettings>"
                + string.Concat(settings.Select(s => s.Split('=')).Select(s => string.Format("<add key=\"{0}\" value=\"{1}\" />", s[0], s[1])))
                + "</appSettings></configuration>");
        }

        internal List<JObject> Received()
        {
            // The server writes one JSON object per line; a missing file means nothing has been
            // received yet.
            return File.Exists(_received) ? File.ReadAllLines(_received).Select(JObject.Parse).ToList() : new List<JObject>();
        }

        /// <summary>The events waiting on disk, oldest first, decrypted.</summary>
        internal List<JObject> Queued()
        {
            // Files are ordered by creation time across all subfolders, and each is decrypted
            // through FileHelper before parsing.
            return Directory.Exists(ApiFolder)
                ? Directory.GetDirectories(ApiFolder).SelectMany(Directory.GetFiles).OrderBy(File.GetCreationTimeUtc)
                    .Select(f => JObject.Parse(FileHelper.GetEncryptedMessageFromFile(f))).ToList()
                : new List<JObject>();
        }

        internal static void WaitFor(Func<bool> condition, int seconds = 15)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                // Fails the test once the deadline has passed; the condition is checked every 100
                // ms until then.
                Assert.True(DateTime.UtcNow < end, "timed out");
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            // Clear releases the shared client, so the next test's GetInstance takes its own
            // configuration.
            Client?.Clear();
            Server?.Dispose();
            File.Delete("Platinum.config");
            // The short pause gives background work time to release files before the delete; an
            // IOException still leaves the folder in place.
            Thread.Sleep(200);
            try
            {
                Directory.Delete(Folder, true);
            }
            catch (IOException)
            {
            }
        }

        internal static int FreePort()
        {
            // Port 0 lets the OS choose a free port, which is released again so the server can
            // bind to it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
