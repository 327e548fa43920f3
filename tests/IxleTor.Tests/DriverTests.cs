/*
 * Checks the driver as a whole against the fixture's gateway. It covers the loaded room list and
 * its indentation, discovery both with a given address and through UDP replies, LPEC macros
 * reaching a room's player, the LPEC client's reading and retrying, session teardown on disable,
 * room standby, and errors with their countdown and recovery. Most checks read the fixture's
 * signal log by index: Signals returns the whole log, and Mark gives a position in it that IndexOf
 * and Skip then start from. Restart can take an edit of the gateway's seed, used here to change
 * the version or add rooms.
 */
using System.Collections.Generic;
using System.Linq;
using Crestron.ZaltaLio;
using Xunit;

namespace IxleTor.Tests
{
    [Collection("system")]
    public class DriverTests
    {
        private readonly SystemFixture system;

        public DriverTests(SystemFixture system)
        {
            this.system = system;
        }

        [Fact]
        public void StartAndConnectLoadsTheRoomList()
        {
            // Once the fixture has started, the driver is on and connected, with six rooms.
            Assert.Equal("1", system.Latest("driver.DriverStatus"));
            Assert.Equal("1", system.Latest("driver.GatewayConnectionStatus"));
            Assert.Equal("6", system.Latest("driver.NumberOfRooms"));

            // Six &nbsp; entities indent the rooms that follow another room. Kitchen's "(2)"
            // matches the two indented rooms below it, Patio and Garden.
            string indent = string.Concat(System.Linq.Enumerable.Repeat("&nbsp;", 6));
            string[] names = { "Living Room", indent + "Dining Room", "Kitchen (2)", indent + "Patio", indent + "Garden", "Office" };
            for (int i = 0; i < names.Length; i++)
            {
                Assert.Equal(names[i], system.Latest($"driver.RoomName[{i + 1}]"));
                // Only Patio is in standby, which shows as 0; every other room shows 1.
                Assert.Equal(names[i].EndsWith("Patio") ? "0" : "1", system.Latest($"driver.RoomStandbyStatus[{i + 1}]"));
            }
            // The first main-panel header starting with R must be Room Not Selected, since no room
            // is chosen at start.
            Assert.Equal("panel.HeaderStatus = Room Not Selected", system.Signals().First(s => s.StartsWith("panel.HeaderStatus = R")));
            // At least one LPEC connection is expected per room; reconnects can add more, so the
            // check is a lower bound.
            Assert.True(system.Signals().Count(s => s == "gateway.LpecConnected") >= names.Length);

            // A second driver cannot register while the fixture's driver stays registered.
            Assert.Throws<DriverAlreadyRegisteredException>(() => new PeldevioDriver().Register());
            Assert.True(system.Host.Driver.Registered);
        }

        [Fact]
        public void DriverGivenNoAddressDiscoversTheGatewayAndConnects()
        {
            List<string> signals = system.Signals();
            // The fixture's driver is given no address, so the searching header must come before
            // the connection status becomes 1.
            int searching = signals.IndexOf("panel.HeaderStatus = Searching for Gateway API...");

            Assert.True(searching >= 0);
            Assert.True(signals.IndexOf("driver.GatewayConnectionStatus = 1") > searching);
        }

        [Fact]
        public void DiscoveryUsesAValidAddressAsGivenAndStopsCleanly()
        {
            var discovery = new GatewayDiscovery();

            // With an address and a port given, Begin succeeds and uses the port given.
            Assert.Equal(DISCOVERY_RESULT_CODES.DISCOVERY_SUCCESS, discovery.Begin("127.0.0.1", "8080", GATEWAY_TYPE.ANY));
            Assert.Equal(8080, discovery.GatewayPort);
            discovery.Stop();
            Assert.False(discovery.ValidatePort("80"));
            Assert.False(discovery.ValidateIPv4("127.0.0.256"));
        }

        [Fact]
        public void DiscoveryDiscardsOtherTrafficAndReadsTheReplyAfterIt()
        {
            var discovery = new GatewayDiscovery();
            System.Environment.SetEnvironmentVariable("CRESTRON_MULTICAST_TARGET", "127.0.0.2"); // no gateway answers there
            try
            {
                // Begin runs on a task because it waits for a reply. Meanwhile this thread sends
                // ten unrelated datagrams to loopback port 54542, 50 ms apart, and then a JSON
                // reply with port 8123, which must be the one read.
                var result = System.Threading.Tasks.Task.Run(() => discovery.Begin("", "", GATEWAY_TYPE.ANY));
                using (var sender = new System.Net.Sockets.UdpClient())
                {
                    var receiver = new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 54542);
                    byte[] other = System.Text.Encoding.ASCII.GetBytes("other mDNS traffic");
                    for (int i = 0; i < 10; i++)
                    {
                        sender.Send(other, other.Length, receiver);
                        System.Threading.Thread.Sleep(50);
                    }
                    byte[] reply = System.Text.Encoding.ASCII.GetBytes(@"{""service"":""zaltalio-ds"",""address"":""127.0.0.1"",""port"":8123}");
                    sender.Send(reply, reply.Length, receiver);
                }
                bool replied = result.Wait(5000);
                discovery.Stop();

                Assert.True(replied);
                Assert.Equal(DISCOVERY_RESULT_CODES.DISCOVERY_SUCCESS, result.Result);
                Assert.Equal(8123, discovery.GatewayPort);
                Assert.True(discovery.OnDevice);
            }
            finally
            {
                // The multicast target is set back to loopback even if an assertion fails, so that
                // later discovery is not pointed at 127.0.0.2.
                System.Environment.SetEnvironmentVariable("CRESTRON_MULTICAST_TARGET", "127.0.0.1");
            }
        }

        [Fact]
        public void MacroReachesTheRoomsPlayerAndBadMacrosSendNothing()
        {
            var received = new List<string>();
            // The handler adds under a lock because lines arrive while the test thread reads the
            // list.
            system.Gateway.LpecReceived += line => { lock (received) { received.Add(line); } };

            // Neither macro may send anything: the first has a room name without angle brackets,
            // and the second names an unknown room.
            system.Call("driver MacroCommands Office Ds/Product 1 Standby");
            system.Call("driver MacroCommands <Attic> Ds/Product 1 Standby");
            // The players' connections open once the rooms are loaded; until then a macro is refused, so press again
            for (int attempt = 0; attempt < 20 && received.Count == 0; attempt++)
            {
                // There are up to 20 tries, each waiting for up to 1 for a line. The FailException
                // from Until on a timeout is swallowed so that the loop presses again.
                system.Call("driver MacroCommands <Office> Ds/Volume 1 SetVolume \"30\"");
                try
                {
                    system.Until(() => { lock (received) { return received.Count > 0; } }, 1, "the LPEC command");
                }
                catch (Xunit.Sdk.FailException)
                {
                }
            }

            lock (received)
            {
                // Exactly one line must arrive, the volume command, so neither bad macro sent
                // anything.
                Assert.Equal(new[] { "Ds/Volume 1 SetVolume \"30\"" }, received);
            }
        }

        [Fact]
        public void LpecClientKeepsReadingAfterTheGreetingAndSeesThePlayerClose()
        {
            var player = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Parse("127.0.0.3"), 23);
            player.Start();
            try
            {
                var client = new Crestron.PelsaLix.LpecClient("Test", "127.0.0.3");
                client.Connect();
                using (System.Net.Sockets.TcpClient connection = player.AcceptTcpClient())
                {
                    System.Net.Sockets.NetworkStream stream = connection.GetStream();
                    byte[] alive = System.Text.Encoding.ASCII.GetBytes("ALIVE Ds\r\n");
                    stream.Write(alive, 0, alive.Length);
                    // After the ALIVE greeting, the client must write at least two bytes back. An
                    // EVENT line is then sent, and disposing the connection closes it from the
                    // player's side.
                    Assert.Equal(2, stream.Read(new byte[2], 0, 2));
                    byte[] notice = System.Text.Encoding.ASCII.GetBytes("EVENT Ds/Volume 1 Volume \"30\"\r\n");
                    stream.Write(notice, 0, notice.Length);
                }
                // The close must show in Connected within 5, which means the client was still
                // reading after the greeting.
                system.Until(() => !client.Connected(), 5, "the player's close seen");

                // Connected again after a disconnect, a failed connection is retried
                client.Disconnect();
                // With the listener stopped, Connect is refused. The listener restarts a second
                // later, and the client must open a new connection within 10000 ms.
                player.Stop();
                client.Connect();
                System.Threading.Thread.Sleep(1000); // the refused attempt has nothing to await
                player.Start();
                System.Threading.Tasks.Task<System.Net.Sockets.TcpClient> retried = player.AcceptTcpClientAsync();
                Assert.True(retried.Wait(10000), "the connection retried");
                retried.Result.Dispose();
            }
            finally
            {
                player.Stop();
            }
        }

        [Fact]
        public void DisableDestroysEverySessionAndEnableOrRefreshConnectsAgain()
        {
            var destroyed = new List<string>();
            system.Gateway.RequestReceived += request =>
            {
                // The tag of each /session/destroy request is recorded, so the order can be
                // compared with the sessions listed before disabling.
                if ((string)request["requestPath"] == "/session/destroy") { lock (destroyed) { destroyed.Add((string)request["tag"]); } }
            };
            var sessions = new List<string>();
            for (int i = 0; i < Tools.session.Count(); i++)
            {
                sessions.Add(Tools.session.GetTagByIndex(i));
            }

            int mark = system.Mark();
            system.Call("driver DriverToggle");
            system.WaitAfter(mark, "panel.HeaderStatus = Disconnected");
            Assert.Equal("0", system.Latest("driver.DriverStatus"));
            Assert.Contains("crestron", sessions);
            // Every session listed must be destroyed, and in the same order as Tools.session lists
            // them, including "crestron".
            system.Until(() => { lock (destroyed) { return destroyed.Count == sessions.Count; } }, 10, "every session destroyed");
            lock (destroyed)
            {
                Assert.Equal(sessions, destroyed);
            }

            mark = system.Mark();
            system.Call("driver DriverToggle");
            // Enabling again must load six rooms within 20. A refresh first drops the connection
            // status to 0 and then reloads.
            system.WaitAfter(mark, "driver.NumberOfRooms = 6", 20);
            system.WaitLoaded(mark);
            Assert.Equal("1", system.Latest("driver.DriverStatus"));

            mark = system.Mark();
            system.Call("driver DriverRefresh");
            system.WaitAfter(mark, "driver.GatewayConnectionStatus = 0");
            system.WaitAfter(mark, "driver.NumberOfRooms = 6", 20);
            system.WaitLoaded(mark);
        }

        [Fact]
        public void RoomStandbyToggleFlipsTheRoomInTheGateway()
        {
            int mark = system.Mark();
            // Room 6 is the Office. A status of 0 means the gateway's standby is true, and 1 means
            // false.
            system.Call("driver RoomStandbyToggle 6");
            system.WaitAfter(mark, "driver.RoomStandbyStatus[6] = 0");
            Assert.True((bool)system.Gateway.Room("Office")["standby"]);

            system.Call("driver RoomStandbyToggle 6");
            system.WaitAfter(mark, "driver.RoomStandbyStatus[6] = 1");
            Assert.False((bool)system.Gateway.Room("Office")["standby"]);
        }

        [Fact]
        public void ErrorsShowTheirMessageCountDownAndRecover()
        {
            int mark = system.Mark();
            // With the gateway stopped, the header and the error message show the cause, the
            // reconnect countdown starts at 59 seconds, and the message is hidden within 7.
            system.Gateway.Stop();
            system.WaitAfter(mark, "panel.HeaderStatus = Error: Gateway Disconnected");
            system.WaitAfter(mark, "panel.ErrorMessage = Gateway Disconnected");
            system.WaitAfter(mark, "panel.SubHeaderStatus = Attempting reconnect in 59 seconds");
            system.WaitAfter(mark, "panel.ErrorMessageVisible = 0", 7);

            // The driver refuses version 4.1.9, so the reconnect at the end of the countdown,
            // allowed up to 75, shows Incorrect Gateway Version.
            system.Restart(seed => seed["version"] = "4.1.9");
            system.WaitAfter(mark, "panel.HeaderStatus = Error: Incorrect Gateway Version", 75);
            system.WaitAfter(mark, "panel.ErrorMessage = Incorrect Gateway Version");

            system.Restart(seed =>
            {
                // Fifteen more rooms on top of the six in the seed gives 21, which the driver
                // reports as Max Rooms Exceeded once it is enabled again.
                for (int i = 1; i <= 15; i++)
                {
                    ((Newtonsoft.Json.Linq.JArray)seed["rooms"]).Add(new Newtonsoft.Json.Linq.JObject { ["name"] = $"Room {i}", ["udn"] = $"uuid-room-{i}", ["Location"] = "127.0.0.1" });
                }
            });
            mark = system.Mark();
            system.Call("driver DriverToggle");
            system.WaitAfter(mark, "driver.DriverStatus = 0");
            system.WaitAfter(mark, "panel.HeaderStatus = Disconnected");
            int stopped = system.Mark();
            system.Call("driver DriverToggle");
            system.WaitAfter(mark, "panel.HeaderStatus = Error: Max Rooms Exceeded", 20);
            List<string> signals = system.Signals();
            int error = signals.IndexOf("panel.HeaderStatus = Error: Max Rooms Exceeded", stopped);
            // Between the second toggle and the error, at most one "Attempting reconnect"
            // subheader may appear.
            Assert.True(signals.Skip(stopped).Take(error - stopped).Count(signal => signal.StartsWith("panel.SubHeaderStatus = Attempting")) <= 1);

            // A restart with no edit goes back to the usual seed of six rooms, and turning the
            // driver off and on must load them again.
            system.Restart();
            mark = system.Mark();
            system.Call("driver DriverToggle");
            system.WaitAfter(mark, "driver.DriverStatus = 0");
            system.Call("driver DriverToggle");
            system.WaitAfter(mark, "driver.NumberOfRooms = 6", 20);
            system.WaitLoaded(mark);
        }
    }
}
