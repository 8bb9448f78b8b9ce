// Stand-in for the Microsoft.ServiceBus event hub client, which does not run under Mono: it sends a
// batch over the event hub's HTTP interface. Only the members that the client calls.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace Microsoft.ServiceBus
{
    public static class ServiceBusConnectionStringBuilder
    {
        public static string CreateUsingSharedAccessSignature(Uri endpoint, string entityPath, string publisher, string sharedAccessSignature)
        {
            return new DbConnectionStringBuilder
            {
                { "Endpoint", endpoint.ToString() },
                { "EntityPath", entityPath },
                { "Publisher", publisher },
                { "SharedAccessSignature", sharedAccessSignature },
            }.ConnectionString;
        }
    }
}

namespace Microsoft.ServiceBus.Messaging
{
    public class EventData
    {
        private readonly byte[] _body;

        public EventData(byte[] body)
        {
            _body = body;
        }

        /// <summary>
        /// Counts only the body bytes; the Service Bus library's value also includes serialization
        /// overhead, so sizes come out smaller here.
        /// </summary>
        public long SerializedSizeInBytes
        {
            get { return _body.Length; }
        }

        internal string BodyText
        {
            get { return Encoding.UTF8.GetString(_body); }
        }
    }

    public class EventHubSender
    {
        private readonly string _address;
        private readonly string _token;
        private bool _closed;

        private EventHubSender(string address, string token)
        {
            _address = address;
            _token = token;
        }

        public static EventHubSender CreateFromConnectionString(string connectionString)
        {
            var parts = new DbConnectionStringBuilder { ConnectionString = connectionString };
            string endpoint = (string)parts["Endpoint"];
            if (!endpoint.EndsWith("/"))
            {
                endpoint += "/";
            }

            return new EventHubSender(string.Format("{0}{1}/publishers/{2}/messages", endpoint, parts["EntityPath"], parts["Publisher"]), (string)parts["SharedAccessSignature"]);
        }

        /// <summary>
        /// Posts the batch; a refused or failed post throws.
        /// </summary>
        public void SendBatch(IEnumerable<EventData> eventDataList)
        {
            if (_closed)
            {
                throw new ObjectDisposedException(nameof(EventHubSender));
            }

            string body = JsonConvert.SerializeObject(eventDataList.Select(e => new { Body = e.BodyText }));
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.Authorization] = _token;
                client.Headers[HttpRequestHeader.ContentType] = "application/vnd.microsoft.servicebus.json";
                client.Encoding = Encoding.UTF8;
                // Posts the batch to the event hub's HTTP endpoint through WebClient, so a refused
                // post throws a WebException; the library itself sends over AMQP.
                client.UploadString(_address, "POST", body);
            }
        }

        /// <summary>
        /// Closes the sender; a closed sender sends nothing more.
        /// </summary>
        public void Close()
        {
            _closed = true;
        }
    }
}
