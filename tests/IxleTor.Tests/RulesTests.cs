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
        public void CompareVersionOrdersDigitGroups(string gatewayVersion, int expected)
        {
            Assert.Equal(expected, Tools.CompareVersion(gatewayVersion, "4.1.37"));
        }

        [Fact]
        public void TopologyListsLeadRoomsListenersGroupsAndKustomZones()
        {
            var topology = new Topology();
            topology.CheckForNewState(JObject.Parse(@"{""data"":{""rooms"":[
                {""name"":""Lounge"",""udn"":""u1"",""Listeners"":[""Den""]},
                {""name"":""Den"",""udn"":""u2""},
                {""name"":""Hall"",""udn"":""u3"",""Listeners"":[""Porch"",""Zone A""],""StaticZoneReceivers"":[""Zone A""]},
                {""name"":""Porch"",""udn"":""u4""},
                {""name"":""Zone A"",""udn"":""u5""},
                {""name"":""Office"",""udn"":""u6""}]}}"));
            topology.ParseTopology();

            var items = new System.Collections.Generic.List<string>();
            for (int i = 0; i < topology.RoomListItemsCount(); i++)
            {
                items.Add($"{topology.GetRoomListItemIndentationLevel(i)}:{topology.GetRoomListItemName(i)}"
                    + (topology.IsRoomListItemListening(i) ? " listening" : "")
                    + (topology.IsRoomListItemRepeatedStream(i) ? " repeated" : "")
                    + (topology.IsRoomListItemStreamGroupLead(i) ? $" group({topology.GetRoomListItemNumberOfListeners(i)})" : ""));
            }

            Assert.Equal(new[] { "1:Lounge", "2:Den listening", "1:Hall group(2)", "2:Hall listening repeated",
                "3:Zone A listening", "2:Porch listening", "1:Office" }, items);
            Assert.Equal(1, topology.GetRoomListItemNumberOfListeners(0));
            Assert.True(topology.IsRoomKustomZone("Zone A"));
        }
    }
}
