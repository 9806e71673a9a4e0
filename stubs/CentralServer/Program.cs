// Stand-in for the central server: serves a folder over net.tcp until it is stopped (Ctrl+C).
using System;
using System.Diagnostics;
using System.Threading;

namespace CentralServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port;
            if (args.Length != 2 || !int.TryParse(args[1], out port))
            {
                Console.Error.WriteLine("usage: CentralServer <central folder> <port>");
                return 2;
            }
            Trace.Listeners.Add(new ConsoleTraceListener());
            CentralServerHost host = new CentralServerHost(args[0], port);
            host.Start();
            Console.WriteLine("Serving " + args[0] + " at net.tcp://localhost:" + host.Port + "/DataService/DataService.svc/netTcp (Ctrl+C stops it)");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
