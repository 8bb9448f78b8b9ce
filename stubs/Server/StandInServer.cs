// Stand-in for the two servers the client talks to, which can't be had here: the endpoint web
// service (POST api/v2/GetEndpointInfo) and the event hub (POST {hub}/publishers/{publisher}/messages).
// It listens on 127.0.0.1 and writes each message it receives as one line to a file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torritix.Pla.P1.Common.Dto;
using Torritix.Pla.P1.Common.Security;

namespace Stubs.Server
{
    public sealed class StandInServer : IDisposable
    {
        private static readonly TimeSpan TokenLifetime = TimeSpan.FromHours(1);

        private readonly HttpListener _listener = new HttpListener();
        private readonly object _writeLock = new object();
        private readonly Dictionary<string, DateTime> _tokens = new Dictionary<string, DateTime>();
        private readonly int _port;
        private readonly string _apiKey;
        private readonly string _secret;
        private readonly string _outFile;

        public StandInServer(int port, string apiKey, string secret, string outFile)
        {
            _port = port;
            _apiKey = apiKey;
            _secret = secret;
            _outFile = outFile;
            _listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
        }

        /// <summary>Batch posts answered so far.</summary>
        public int BatchesReceived { get; private set; }

        /// <summary>Batch posts past this many are answered 503, while single messages are still taken.</summary>
        public int BatchesToAccept { get; set; } = int.MaxValue;

        public void Start()
        {
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                try
                {
                    Handle(context);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                    context.Response.StatusCode = 400;
                }

                context.Response.Close();
            }
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            Match hub = Regex.Match(request.Url.AbsolutePath, "^/([^/]+)/publishers/([^/]+)/messages$");

            if (request.HttpMethod != "POST")
            {
                context.Response.StatusCode = 405;
            }
            else if (request.Url.AbsolutePath == "/api/v2/GetEndpointInfo")
            {
                var endPointRequest = JsonConvert.DeserializeObject<EndPointInfoRequest>(body);
                if (request.Headers["PlatinumAuthorizationKey"] != _apiKey
                    || request.Headers["PlatinumHmac"] != HmacHelper.GenerateHmac(_secret, endPointRequest.ToNameValueCollection()))
                {
                    context.Response.StatusCode = 401;
                    return;
                }

                Respond(context, 200, JsonConvert.SerializeObject(new[] { MakeEndPoint("backup", 2), MakeEndPoint("telemetry", 1) }));
            }
            else if (hub.Success)
            {
                DateTime expires;
                string token = request.Headers["Authorization"] ?? string.Empty;
                lock (_tokens)
                {
                    // Only tokens that this server issued itself pass, until they expire; Event
                    // Hubs instead checks the signature inside the SharedAccessSignature token.
                    if (!_tokens.TryGetValue(token, out expires) || expires <= DateTime.UtcNow)
                    {
                        context.Response.StatusCode = 401;
                        return;
                    }
                }

                // A batch is a list of {"Body": ...}; anything else is a single message.
                bool isBatch = (request.ContentType ?? string.Empty).StartsWith("application/vnd.microsoft.servicebus.json");
                // A counter set by tests; Event Hubs answers 503 when it is busy, not after a
                // fixed number of batches.
                if (isBatch && BatchesReceived >= BatchesToAccept)
                {
                    context.Response.StatusCode = 503;
                    return;
                }

                // Only each item's Body is read; Event Hubs batch items can also carry
                // UserProperties and BrokerProperties.
                List<string> messages = isBatch ? JArray.Parse(body).Select(item => (string)item["Body"]).ToList() : new List<string> { body };

                lock (_writeLock)
                {
                    File.AppendAllLines(_outFile, messages.Select(m => m.Replace("\r", " ").Replace("\n", " ")));
                    BatchesReceived += isBatch ? 1 : 0;
                    Console.WriteLine("received {0} message(s){1}", messages.Count, isBatch ? " in a batch" : string.Empty);
                }

                context.Response.StatusCode = 201;
            }
            else
            {
                context.Response.StatusCode = 404;
            }
        }

        private EndPointInfo MakeEndPoint(string eventHubName, int priority)
        {
            var endPoint = new EndPointInfo
            {
                NamespaceUrl = string.Format("http://127.0.0.1:{0}/", _port),
                EventHubName = eventHubName,
                Publisher = "device",
                Token = "SharedAccessSignature " + HmacHelper.MakeRandomString(),
                Priority = priority,
                CreatedUtc = DateTime.UtcNow,
                ExpiresUtc = DateTime.UtcNow + TokenLifetime,
            };

            lock (_tokens)
            {
                _tokens[endPoint.Token] = endPoint.ExpiresUtc;
            }

            return endPoint;
        }

        private static void Respond(HttpListenerContext context, int status, string json)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
