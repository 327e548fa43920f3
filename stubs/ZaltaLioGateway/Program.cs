// Stand-in for the streaming system's gateway server and its players: the console program.
// Usage: dotnet run --project stubs/ZaltaLioGateway [port [version]]   (a free port when none is given; the
// version replaces the seed's, e.g. an older one that the driver refuses)
using System;
using System.Threading;

namespace ZaltaLioGateway
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var seed = GatewayServer.LoadSeed();
            if (args.Length > 1)
            {
                seed["version"] = args[1];
            }
            var server = new GatewayServer(seed);
            server.Start(args.Length > 0 ? int.Parse(args[0]) : GatewayServer.FreePort());
            Console.WriteLine($"Gateway stand-in serving ws://127.0.0.1:{server.Port}/ (LPEC on 127.0.0.1:23, discovery on 127.0.0.1:5353)");

            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            stop.WaitOne();
            server.Stop();
        }
    }
}
