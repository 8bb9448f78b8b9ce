// Starts the stand-in for the endpoint web service and the event hub (see StandInServer.cs).
using System;
using System.Threading;

namespace Stubs.Server
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.Error.WriteLine("usage: Server.exe <port> <apiKey> <secret> <file for the messages received>");
                return 2;
            }

            using (var server = new StandInServer(int.Parse(args[0]), args[1], args[2], args[3]))
            {
                server.Start();
                Console.WriteLine("Stand-in server listening on 127.0.0.1:{0}", args[0]);
                Thread.Sleep(Timeout.Infinite);
            }

            return 0;
        }
    }
}
