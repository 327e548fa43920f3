// The start: runs the driver and one panel as the SIMPL+ program does, prints every event the modules raise,
// and reads typed lines "<module> <Method> [arg]" (module: driver, panel, playlist, airable, tidal, qobuz).
// Usage: dotnet run --project example -- [gatewayIP gatewayPort [maxRooms [deviceLock]]]   (none: the driver discovers the gateway;
// deviceLock: the room name or UDN Panel1 is locked to, default none)
using System;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var host = new Host(args.Length > 3 ? args[3] : "none");
            host.Signal += (signal, index, value) => Console.WriteLine(index == 0 ? $"{signal} = {value}" : $"{signal}[{index}] = {value}");
            host.Start(args.Length > 0 ? args[0] : "", args.Length > 1 ? args[1] : "", args.Length > 2 ? int.Parse(args[2]) : 20, 10);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length == 0)
                {
                    continue;
                }
                try
                {
                    host.Call(line);
                }
                catch (Exception e)
                {
                    Console.WriteLine($"error: {(e.InnerException ?? e).Message}");
                }
            }
        }
    }
}
