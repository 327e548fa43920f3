/*
 * Drives the panel's room, source, transport, volume, standby, pin and seek joins, and checks both
 * the panel's signals and the room state in the fixture's gateway. Select picks a room and presses
 * a source only when it is not already in place, so each test can start from whatever earlier
 * tests left. ShowsPlaying works out the expected first metadata line from the gateway's queue
 * entry at the current position. A press that must be refused is checked with AssertRefused
 * against the request path it would have sent.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IxleTor.Tests
{
    [Collection("system")]
    public class ControlPointTests
    {
        private readonly SystemFixture system;

        public ControlPointTests(SystemFixture system)
        {
            this.system = system;
        }

        /// <summary>Selects the room and the source (1-based), waiting until the panel shows both.</summary>
        private void Select(int room, string header, int source, string sourceStatus)
        {
            int mark = system.Mark();
            system.Call($"panel RoomSelect {room}");
            system.WaitAfter(mark, $"panel.HeaderStatus = {header}");
            // The source is pressed only when it is not already both selected and showing the
            // expected status. The two waits that follow hold in either case.
            if (system.Latest($"panel.SourceSelected[{source}]") != "1" || system.Latest("panel.SourceStatus") != sourceStatus)
            {
                system.Call($"panel SourceSelect {source}");
            }
            system.WaitFor("panel.SourceStatus", sourceStatus);
            system.WaitFor($"panel.SourceSelected[{source}]", "1");
        }

        private void ShowsPlaying(string room)
        {
            JObject state = system.Gateway.Room(room);
            // A missing position counts as 0. The queue item's name is HTML-encoded before it is
            // compared, so a name containing & is expected on the panel as &amp;.
            system.WaitFor("panel.MetadataLine1", System.Net.WebUtility.HtmlEncode((string)state["queue"][(int?)state["position"] ?? 0]["name"]));
        }

        [Fact]
        public void LockedPanelsSelectTheirRoomByNameOrUdnAndAnUnknownLockIsShown()
        {
            // These three panels are locked by room name, by UDN and by an unknown room, Attic,
            // and their headers appear without any press.
            system.WaitFor("locked.HeaderStatus", "Kitchen");
            system.WaitFor("udnlocked.HeaderStatus", "Office");
            system.WaitFor("lost.HeaderStatus", "Room 'Attic' Not Found");
        }

        [Fact]
        public void RoomSelectShowsTheRoom()
        {
            Select(1, "Living Room", 1, "Playlist");

            Assert.Equal("1", system.Latest("panel.RoomSelected[1]"));
            Assert.Equal("5", system.Latest("panel.NumberOfSources"));
            // Source 3's text starts with two &nbsp; entities, and pin 6, having no content, shows
            // "Empty".
            Assert.Equal("&nbsp;&nbsp;Turntable", system.Latest("panel.SourceText[3]"));
            Assert.Equal("Empty", system.Latest("panel.PinName[6]"));
            ShowsPlaying("Living Room");
            system.WaitFor("panel.VolumeStatus", (string)system.Gateway.Room("Living Room")["volume"]);
        }

        [Fact]
        public void ListeningRoomIsShownUnderItsLeadAndTheVolumeActsOnIt()
        {
            // Room 2 is Dining Room, which follows Living Room. The header shows the lead room and
            // the subheader the selected room.
            int mark = system.Mark();
            system.Call("panel RoomSelect 2");
            system.WaitAfter(mark, "panel.SubHeaderStatus = Dining Room");
            Assert.Equal("Living Room", system.Latest("panel.HeaderStatus"));
            // The lead's volume is read before the change so that the test can show VolumeAbs sets
            // only Dining Room's level.
            int lead = (int)system.Gateway.Room("Living Room")["volume"];

            system.Call("panel VolumeAbs 12");
            system.WaitAfter(mark, "panel.VolumeStatus = 12");
            Assert.Equal(12, (int)system.Gateway.Room("Dining Room")["volume"]);
            Assert.Equal(lead, (int)system.Gateway.Room("Living Room")["volume"]);
        }

        [Fact]
        public void SourceSelectSwitchesTheSourceAndExternalSourcesShowTheirArtwork()
        {
            // Source 3 is External, with Analog1 as the gateway source, and each external source
            // has its own artwork URI.
            Select(1, "Living Room", 3, "External");
            Assert.Equal("Analog1", (string)system.Gateway.Room("Living Room")["source"]);
            system.WaitFor("panel.MetadataArtworkUri", "http://panel.local/analog.png");

            system.Call("panel SourceSelect 4");
            system.WaitFor("panel.SourceSelected[4]", "1");
            system.WaitFor("panel.MetadataArtworkUri", "http://panel.local/spdif.png");
        }

        [Fact]
        public void TransportPlaysPausesSkipsShufflesAndRepeats()
        {
            Select(1, "Living Room", 1, "Playlist");

            int mark = system.Mark();
            system.Call("panel Play");
            system.WaitAfter(mark, "panel.PlayStatus = 1");
            // The mark is taken again so that the PauseStatus line must come after playback has
            // started, rather than from a pause recorded earlier.
            mark = system.Mark();
            system.Call("panel PlayPauseToggle");
            system.WaitAfter(mark, "panel.PauseStatus = 1");
            Assert.Equal("pause", (string)system.Gateway.Room("Living Room")["transport_state"]);

            // A missing position counts as 0. The test skips next from the first item and previous
            // from any other, then waits for the gateway position to change.
            int position = (int?)system.Gateway.Room("Living Room")["position"] ?? 0;
            system.Call(position == 0 ? "panel SkipNext" : "panel SkipPrev");
            system.Until(() => ((int?)system.Gateway.Room("Living Room")["position"] ?? 0) != position, 10, "the skip");
            ShowsPlaying("Living Room");

            // Both states are read before toggling, and the expected values are their opposites,
            // so either starting state works.
            string shuffle = system.Latest("panel.ShuffleStatus");
            string repeat = system.Latest("panel.RepeatStatus");
            system.Call("panel ShuffleToggle");
            system.Call("panel RepeatToggle");
            system.WaitFor("panel.ShuffleStatus", shuffle == "1" ? "0" : "1");
            system.WaitFor("panel.RepeatStatus", repeat == "1" ? "0" : "1");
        }

        [Fact]
        public void SkipIsRefusedForARadioSource()
        {
            // Office source 2 is Radio, where skip_track must not be requested.
            Select(6, "Office", 2, "Radio");
            system.AssertRefused("panel SkipNext", "/V2/transport/skip_track");
        }

        [Fact]
        public void VolumeSetsRampsAndMutes()
        {
            Select(6, "Office", 1, "Playlist");

            int mark = system.Mark();
            system.Call("panel VolumeAbs 40");
            system.WaitAfter(mark, "panel.VolumeStatus = 40");
            // From 40, one VolumeInc is expected to reach 42, and VolumeStop then ends it before
            // the request mark is taken.
            system.Call("panel VolumeInc");
            system.WaitAfter(mark, "panel.VolumeStatus = 42");
            system.Call("panel VolumeStop");
            int requests = system.RequestMark();
            system.Call("panel MuteToggle");
            system.WaitFor("panel.MuteStatus", "1");
            // Muting must leave the level alone, so the panel's volume and the gateway's must
            // still be equal.
            Assert.Equal(system.Latest("panel.VolumeStatus"), (string)system.Gateway.Room("Office")["volume"]);

            system.Call("panel MuteToggle");
            system.WaitFor("panel.MuteStatus", "0");
            var paths = system.RequestPaths(requests);
            // No step_vol may follow the first set_mute request. If set_mute is absent, IndexOf
            // returns -1, Skip(-1) skips nothing, and the whole list is checked.
            Assert.DoesNotContain("/V2/volume/step_vol", paths.Skip(paths.IndexOf("/V2/volume/set_mute")));
        }

        [Fact]
        public void StandbyTogglesThePanelsStandbyState()
        {
            Select(6, "Office", 1, "Playlist");

            system.Call("panel StandbyToggle");
            // Standby on shows "Standby On" with StandbyStatus 0, and toggling back gives 1 and a
            // gateway standby of false.
            system.WaitFor("panel.MetadataLine1", "Standby On");
            system.WaitFor("panel.StandbyStatus", "0");
            system.Call("panel StandbyToggle");
            system.WaitFor("panel.StandbyStatus", "1");
            Assert.False((bool)system.Gateway.Room("Office")["standby"]);
        }

        [Fact]
        public void PinLoadsItsSourceAndAnEmptyPinIsRefused()
        {
            Select(6, "Office", 1, "Playlist");
            int requests = system.RequestMark();
            // Pin 4 is the empty pin. It must send no /room/select, so the single request found is
            // Pin 1's, carrying the Jazz FM media id.
            system.Call("panel Pin 4");

            int mark = system.Mark();
            system.Call("panel Pin 1");
            // The source status passes through Loading... before it settles on Radio.
            system.WaitAfter(mark, "panel.SourceStatus = Loading...");
            system.WaitAfter(mark, "panel.SourceStatus = Radio");
            system.WaitFor("panel.MetadataLine1", "Jazz FM");
            Assert.Equal("airable-station-jazz", (string)system.WaitRequest(requests, "/room/select")["media_id"]);
            Assert.Single(system.Requests(requests, "/room/select"));
        }

        [Fact]
        public void SeekMovesThePositionAndIsRefusedWhenNotSeekable()
        {
            Select(1, "Living Room", 1, "Playlist");
            JObject room = system.Gateway.Room("Living Room");
            // MediaSeek takes a value from 0 to 255. For example, with a duration of 200 the value
            // 128 gives an elapsed time of (int)(128/255*200) = 100, and the progress read back is
            // (int)(100/200*255) = 127.
            int duration = (int)room["queue"][(int?)room["position"] ?? 0]["duration"];

            system.Call("panel MediaSeek 128");
            system.Until(() => (int?)system.Gateway.Room("Living Room")["elapsed"] == (int)(128 / 255f * duration), 10, "the seek");
            system.WaitFor("panel.MediaProgress", ((int)((float)(int)(128 / 255f * duration) / duration * 255f)).ToString());

            // A Radio source cannot seek, so set_position must not be requested.
            Select(6, "Office", 2, "Radio");
            system.AssertRefused("panel MediaSeek 100", "/V2/seek/set_position");
        }
    }
}
