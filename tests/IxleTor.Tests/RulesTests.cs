/*
 * Checks driver logic directly without the shared system fixture: version comparison, room
 * topology listing, room subscription readiness, detection of source changes and the discovery
 * query bytes. Each test builds its object, feeds it parsed JSON or flags, and checks what it
 * reports. The assembly attribute makes all test classes run one after another, because the
 * fixture-based classes drive static state such as CPHub and Tools.session.
 */
using Crestron.ZaltaLio;
using IxleTor;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxleTor.Tests
{
    public class RulesTests
    {
        [Theory]
        [InlineData("4.2.0", 1)]
        [InlineData("4.1.37", 0)]
        [InlineData("4.1.9", -1)]
        [InlineData("4.1", -1)]
        public void CompareVersionOrdersDigitGroups(string gatewayVersion, int expected)
        {
            // Digit groups compare as numbers: 9 is below 37, giving -1, though "9" sorts after
            // "37" as text; the shorter "4.1" also counts as lower.
            Assert.Equal(expected, Tools.CompareVersion(gatewayVersion, "4.1.37"));
        }

        [Fact]
        public void TopologyListsLeadRoomsListenersGroupsAndKustomZones()
        {
            var topology = new Topology();
            string message = @"{""data"":{""rooms"":[
                {""name"":""Lounge"",""udn"":""u1"",""Listeners"":[""Den""]},
                {""name"":""Den"",""udn"":""u2""},
                {""name"":""Hall"",""udn"":""u3"",""Listeners"":[""Porch"",""Zone A""],""StaticZoneReceivers"":[""Zone A""]},
                {""name"":""Porch"",""udn"":""u4""},
                {""name"":""Zone A"",""udn"":""u5""},
                {""name"":""Office"",""udn"":""u6""}]}}";
            // The same message a second time reports no new state.
            Assert.True(topology.CheckForNewState(JObject.Parse(message)));
            Assert.False(topology.CheckForNewState(JObject.Parse(message)));
            topology.ParseTopology();

            var items = new System.Collections.Generic.List<string>();
            for (int i = 0; i < topology.RoomListItemsCount(); i++)
            {
                items.Add($"{topology.GetRoomListItemIndentationLevel(i)}:{topology.GetRoomListItemName(i)}"
                    + (topology.IsRoomListItemListening(i) ? " listening" : "")
                    + (topology.IsRoomListItemRepeatedStream(i) ? " repeated" : "")
                    + (topology.IsRoomListItemStreamGroupLead(i) ? $" group({topology.GetRoomListItemNumberOfListeners(i)})" : ""));
            }

            // Den listens to Lounge and is listed under it. Hall leads Porch and the receiver Zone
            // A, so it gets a group row with 2 listeners, then a repeated listening Hall row at
            // level 2 with Zone A under it at level 3, then Porch at level 2. Office stands alone.
            Assert.Equal(new[] { "1:Lounge", "2:Den listening", "1:Hall group(2)", "2:Hall listening repeated",
                "3:Zone A listening", "2:Porch listening", "1:Office" }, items);
            // Lounge counts one listener even though its row is not marked a group lead.
            Assert.Equal(1, topology.GetRoomListItemNumberOfListeners(0));
            Assert.True(topology.IsRoomKustomZone("Zone A"));
        }

        [Fact]
        public void ARoomTurnedListenerClosesItsOtherSubscriptionsAndReadinessFollowsWhatIsOpen()
        {
            // The client gets null arguments and the callback does nothing; only the subscription
            // flags are under test.
            var room = new RoomData(new GatewayClient(null, null), "Den", false, false, () => { });
            room.ProductSubscribed = true;
            room.VolumeSubscribed = true;
            room.TransportSubscribed = true;

            // Becoming a listener drops the transport subscription; with product and volume still
            // open the room is ready, and closing volume makes it not ready.
            room.SetRoomListeningState(true);
            Assert.False(room.TransportSubscribed);
            Assert.True(room.Ready);
            room.VolumeSubscribe(false);
            Assert.False(room.Ready);
        }

        [Fact]
        public void SourcesHaveChangedOnlyWhenTheVisibleSourcesDiffer()
        {
            var sources = new Sources();
            // Doubled braces are literal JSON braces for string.Format; {0} takes the visible
            // source objects and {1} the current source name.
            string state = @"{{""room"":""Office"",""data"":{{""visible_sources"":[{0}],""current_source"":{{""system_name"":""{1}""}}}}}}";
            sources.StoreState(JObject.Parse(string.Format(state, @"{""system_name"":""Radio""}", "Radio")));
            Assert.True(sources.HaveAvailableSourcesChanged("Office"));
            sources.StoreState(JObject.Parse(string.Format(state, @"{""system_name"":""Radio""},{""system_name"":""Playlist""}", "Radio")));
            // Adding Playlist to the visible sources counts as a change.
            Assert.True(sources.HaveAvailableSourcesChanged("Office"));
            sources.StoreState(JObject.Parse(string.Format(state, @"{""system_name"":""Radio""},{""system_name"":""Playlist""}", "Playlist")));
            // Only the current source differs here, so no change is reported.
            Assert.False(sources.HaveAvailableSourcesChanged("Office"));
        }

        [Theory]
        [InlineData(GATEWAY_TYPE.ON_DEVICE, "zaltalio-ds.local")]
        [InlineData(GATEWAY_TYPE.KAZOO_SERVER, "zaltalio.local")]
        [InlineData(GATEWAY_TYPE.ANY, "gateway-peldevio.local")]
        public void DiscoveryQueryAsksForThePointerOfTheTypesName(GATEWAY_TYPE type, string name)
        {
            byte[] query = new GatewayDiscovery().GetMulticastQuery(type);
            var labels = new System.Collections.Generic.List<string>();
            // Skips the 12-byte DNS header; the name follows as length-prefixed labels ending in a
            // zero byte, which the loop joins with dots.
            int at = 12;
            while (query[at] != 0)
            {
                labels.Add(System.Text.Encoding.ASCII.GetString(query, at + 1, query[at]));
                at += query[at] + 1;
            }
            Assert.Equal(name, string.Join(".", labels));
            // Checks the four bytes that follow the name's terminating zero.
            Assert.Equal(new byte[] { 0x00, 0x0c, 0x80, 0x01 }, System.Linq.Enumerable.Skip(query, at + 1));
        }
    }
}
