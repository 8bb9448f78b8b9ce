// The shortest host program: it sends one event of each kind, then lets the scheduled jobs run
// for a few seconds, sending what an earlier run had to leave on disk.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Threading;
using Torritix.Pla.P1.MessageClient;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            var configuration = new MessageClientConfiguration
            {
                WebSvcEndPoint = ConfigurationManager.AppSettings["WebSvcEndPoint"],
                ApiKey = ConfigurationManager.AppSettings["ApiKey"],
                SecretKey = ConfigurationManager.AppSettings["SecretKey"],
                ApplicationVersion = ConfigurationManager.AppSettings["ApplicationVersion"],
            };

            // The host's own secrets come back through this callback before they are sent.
            QueueMessageClient client = QueueMessageClient.GetInstance(configuration, value => value.Replace("encrypted:", string.Empty));
            client.ExceptionEvent += (sender, e) => Console.WriteLine("Exception event: " + e.ExceptionDetails.Message);

            client.Heartbeat();
            client.OneTimePing();
            client.LogEvent("AppStarted");
            client.LogEvent("DarkMode", true);
            client.LogEvent("LoadSeconds", 1.5);
            client.LogEvent("UserName", "encrypted:example user");
            client.LogEvent("Settings", new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("Theme", "encrypted:dark"),
                new KeyValuePair<string, string>("Language", "encrypted:en-US"),
            });
            Console.WriteLine("Sent one event of each kind.");

            client.ScheduleStart();
            Thread.Sleep(TimeSpan.FromSeconds(8));
            client.ScheduleStop();
            client.Dispose();
            Console.WriteLine("Scheduled jobs stopped.");
        }
    }
}
