using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Example;
using Xunit;
using ZaltaLioGateway;

namespace IxleTor.Tests
{
    /// <summary>The gateway stand-in in-process and the program started as the example starts it, by discovery.</summary>
    public class SystemFixture : IDisposable
    {
        public GatewayServer Gateway { get; private set; }
        public readonly Host Host = new Host();
        private readonly List<string> signals = new List<string>();
        private readonly Dictionary<string, string> latest = new Dictionary<string, string>();

        public SystemFixture()
        {
            Environment.SetEnvironmentVariable("CRESTRON_MULTICAST_TARGET", "127.0.0.1");
            Gateway = new GatewayServer(GatewayServer.LoadSeed());
            Gateway.Start(GatewayServer.FreePort());

            Host.Signal += (signal, index, value) =>
            {
                lock (signals)
                {
                    string key = index == 0 ? signal : $"{signal}[{index}]";
                    signals.Add($"{key} = {value}");
                    latest[key] = value;
                    Monitor.PulseAll(signals);
                }
            };
            Host.Start("", "", 20, 10);
            WaitFor("panel.HeaderStatus", "Room Not Selected", 30);
        }

        /// <summary>Stops the gateway and starts a new one on the same port from the seed, changed as given.</summary>
        public void Restart(Action<Newtonsoft.Json.Linq.JObject> change = null)
        {
            Gateway.Stop();
            var seed = GatewayServer.LoadSeed();
            change?.Invoke(seed);
            int port = Gateway.Port;
            Gateway = new GatewayServer(seed);
            Gateway.Start(port);
        }

        public string Latest(string key)
        {
            lock (signals)
            {
                return latest.TryGetValue(key, out string value) ? value : null;
            }
        }

        public List<string> Signals()
        {
            lock (signals)
            {
                return signals.ToList();
            }
        }

        /// <summary>The position of the next signal, for WaitAfter.</summary>
        public int Mark()
        {
            lock (signals)
            {
                return signals.Count;
            }
        }

        /// <summary>Waits until "signal = value" is raised at or after the mark.</summary>
        public void WaitAfter(int mark, string entry, int seconds = 10)
        {
            Until(() => signals.IndexOf(entry, Math.Min(mark, signals.Count)) >= 0, seconds, entry);
        }

        public void Call(string line)
        {
            Host.Call(line);
        }

        /// <summary>Waits until the signal's latest value is the one given.</summary>
        public void WaitFor(string key, string value, int seconds = 10)
        {
            Until(() => latest.TryGetValue(key, out string now) && now == value, seconds, $"{key} = {value} (is {Latest(key)})");
        }

        /// <summary>Waits until the condition holds; it is checked under the signal lock after every signal.</summary>
        public void Until(Func<bool> condition, int seconds, string what)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
            lock (signals)
            {
                while (!condition())
                {
                    TimeSpan left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                    {
                        Assert.Fail($"Timed out waiting for {what}");
                    }
                    Monitor.Wait(signals, left < TimeSpan.FromMilliseconds(200) ? left : TimeSpan.FromMilliseconds(200));
                }
            }
        }

        public void Dispose()
        {
            Gateway.Stop();
        }
    }

    [CollectionDefinition("system")]
    public class SystemCollection : ICollectionFixture<SystemFixture>
    {
    }
}
