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
        private readonly List<Newtonsoft.Json.Linq.JObject> requests = new List<Newtonsoft.Json.Linq.JObject>();

        public SystemFixture()
        {
            Environment.SetEnvironmentVariable("CRESTRON_MULTICAST_TARGET", "127.0.0.1");
            Gateway = new GatewayServer(GatewayServer.LoadSeed());
            Gateway.RequestReceived += Record;
            Gateway.LpecConnected += LpecConnected;
            Gateway.Start(GatewayServer.FreePort());

            Host.Signal += (signal, index, value) =>
            {
                lock (signals)
                {
                    // Index 0 gives the bare name; index 3 of "panel.X" gives "panel.X[3]".
                    string key = index == 0 ? signal : $"{signal}[{index}]";
                    signals.Add($"{key} = {value}");
                    latest[key] = value;
                    // Wakes any Until waiting on this lock to re-check its condition.
                    Monitor.PulseAll(signals);
                }
            };
            Host.Add("locked", new IxleTor.Modules.ControlPointModule { DeviceLock = "Kitchen" }, "Panel2");
            Host.Add("udnlocked", new IxleTor.Modules.ControlPointModule { DeviceLock = "uuid-office" }, "Panel3");
            Host.Add("lost", new IxleTor.Modules.ControlPointModule { DeviceLock = "Attic" }, "Panel4");
            Host.Start("", "", 20, 10);
            // Mark 0 waits on every signal since the host started.
            WaitLoaded(0);
        }

        /// <summary>Stops the gateway and starts a new one on the same port from the seed, changed as given.</summary>
        public void Restart(Action<Newtonsoft.Json.Linq.JObject> change = null)
        {
            // Stopping first frees the port for the new server.
            Gateway.Stop();
            var seed = GatewayServer.LoadSeed();
            change?.Invoke(seed);
            // The port is read from the stopped server before the field is replaced.
            int port = Gateway.Port;
            Gateway = new GatewayServer(seed);
            // The handlers go on the new instance; otherwise its requests and connections go
            // unrecorded.
            Gateway.RequestReceived += Record;
            Gateway.LpecConnected += LpecConnected;
            Gateway.Start(port);
        }

        private void LpecConnected()
        {
            lock (signals)
            {
                signals.Add("gateway.LpecConnected");
                Monitor.PulseAll(signals);
            }
        }

        private void Record(Newtonsoft.Json.Linq.JObject request)
        {
            lock (signals)
            {
                requests.Add(request);
                Monitor.PulseAll(signals);
            }
        }

        /// <summary>The requests the gateway received from the given one on (see RequestMark), with that path.</summary>
        public List<Newtonsoft.Json.Linq.JObject> Requests(int mark, string path)
        {
            lock (signals)
            {
                return requests.Skip(mark).Where(r => (string)r["requestPath"] == path).ToList();
            }
        }

        /// <summary>Waits until the driver has handled every answer to what it asked for: the gateway answers in order, so
        /// once the panel shows the push that follows a volume request, all earlier answers are in. It asks again until a
        /// round brings no other request. Without a selected room there is nothing to wait for.</summary>
        public void Settle()
        {
            string room = Latest("panel.SubHeaderStatus");
            room = string.IsNullOrEmpty(room) ? Latest("panel.HeaderStatus") : room;
            // A null or empty status, or text that is not a gateway room, means no room is
            // selected.
            if (Gateway.RoomNames().All(name => name != room))
            {
                return;
            }
            int before;
            do
            {
                before = RequestMark();
                int volume = (int)Gateway.Room(room)["volume"];
                int mark = Mark();
                Call($"panel VolumeAbs {volume}");
                WaitAfter(mark, $"panel.VolumeStatus = {volume}");
            }
            while (RequestPaths(before).Any(path => path != "/V2/volume/set_vol"));
        }

        /// <summary>Makes the call, then "panel Play" as a barrier, and asserts that the call sent no request with that path.</summary>
        public void AssertRefused(string call, string path)
        {
            int requests = RequestMark();
            Call(call);
            Call("panel Play");
            // The play request arriving shows the driver has finished with the call before it.
            WaitRequest(requests, "/V2/transport/play");
            Assert.Empty(Requests(requests, path));
        }

        public List<string> RequestPaths(int mark)
        {
            lock (signals)
            {
                return requests.Skip(mark).Select(r => (string)r["requestPath"]).ToList();
            }
        }

        public int RequestMark()
        {
            lock (signals)
            {
                return requests.Count;
            }
        }

        /// <summary>Waits until the gateway received a request with that path at or after the mark, and returns it.</summary>
        public Newtonsoft.Json.Linq.JObject WaitRequest(int mark, string path, int seconds = 10)
        {
            // Until evaluates this under the signal lock, and Record adds under the same lock, so
            // the list can be read directly.
            Until(() => requests.Skip(mark).Any(r => (string)r["requestPath"] == path), seconds, path);
            // When several match, the earliest at or after the mark is returned.
            return Requests(mark, path).First();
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
            // IndexOf throws when the start index exceeds the count, so a mark beyond the list is
            // clamped to its end.
            Until(() => signals.IndexOf(entry, Math.Min(mark, signals.Count)) >= 0, seconds, entry);
        }

        /// <summary>Waits until, after the mark, the driver has loaded the rooms, the panel shows its room or none, the
        /// players' connections are open and every answer to what the load asked for is in.</summary>
        public void WaitLoaded(int mark)
        {
            string[] passing = { "Loading...", "Searching for Gateway API...", "Disconnected", "" };
            // These statuses only pass while loading. An "Error" status does not count as loaded
            // either.
            Until(() => signals.Skip(mark).Any(s => s.StartsWith("panel.HeaderStatus = ") && !passing.Contains(s.Substring("panel.HeaderStatus = ".Length))
                && !s.StartsWith("panel.HeaderStatus = Error")), 30, "the rooms loaded");
            // Only connections after the mark count, so those from an earlier load or gateway are
            // ignored.
            Until(() => signals.Skip(mark).Count(s => s == "gateway.LpecConnected") >= 6, 10, "the players connected");
            Settle();
        }

        public List<string> SignalsAfter(int mark)
        {
            lock (signals)
            {
                return signals.Skip(mark).ToList();
            }
        }

        public void Call(string line)
        {
            Host.Call(line);
        }

        /// <summary>Waits until the signal's latest value is the one given.</summary>
        public void WaitFor(string key, string value, int seconds = 10)
        {
            Until(() => latest.TryGetValue(key, out string now) && now == value, seconds, () => $"{key} = {value} (is {Latest(key)})");
        }

        /// <summary>Waits until the condition holds; it is checked under the signal lock after every signal.</summary>
        public void Until(Func<bool> condition, int seconds, string what)
        {
            Until(condition, seconds, () => what);
        }

        /// <summary>As Until, saying what it waited for as things stand when it times out.</summary>
        private void Until(Func<bool> condition, int seconds, Func<string> what)
        {
            // The deadline is fixed before taking the lock, so time spent waiting for the lock
            // counts against it.
            DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
            lock (signals)
            {
                while (!condition())
                {
                    TimeSpan left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                    {
                        // Assert.Fail throws, which ends the loop and releases the lock.
                        Assert.Fail($"Timed out waiting for {what()}");
                    }
                    // Waking at least every 200 ms re-checks the condition and the deadline even
                    // when nothing pulses. The wait releases the lock so the handlers can record.
                    Monitor.Wait(signals, left < TimeSpan.FromMilliseconds(200) ? left : TimeSpan.FromMilliseconds(200));
                }
            }
        }

        public void Dispose()
        {
            Gateway.Stop();
        }
    }

    /// <summary>
    /// Tests in this collection share one fixture, so they compare marks rather than whole lists.
    /// </summary>
    [CollectionDefinition("system")]
    public class SystemCollection : ICollectionFixture<SystemFixture>
    {
    }
}
