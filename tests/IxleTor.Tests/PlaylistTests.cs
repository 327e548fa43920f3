/*
 * Drives the panel's playlist page against the simulated gateway of the shared system fixture,
 * covering paging, playing an entry, favourites, edit moves, deletes and clearing. Each test sends
 * panel or playlist commands through the fixture, waits on the panel's signal log, and polls the
 * gateway's room queue until it reflects the change. Mark and WaitAfter look only at signals
 * logged after the mark, so a mark is taken before each command whose result is awaited. Loaded
 * follows each step that starts a page or edit load, so the next command goes out with none
 * pending. Most tests use the Living Room, whose queue the paging checks expect to fill three
 * pages of five.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IxleTor.Tests
{
    /// <summary>
    /// Tests in the "system" collection share one SystemFixture and its gateway and run one at a
    /// time, so each test sees what earlier ones left; that is why ids and indexes are read from
    /// the queue rather than assumed.
    /// </summary>
    [Collection("system")]
    public class PlaylistTests
    {
        private readonly SystemFixture system;

        public PlaylistTests(SystemFixture system)
        {
            this.system = system;
        }

        /// <summary>A queue entry's name as the panel shows it.</summary>
        private static string Shown(JToken entry)
        {
            // The panel shows names HTML-encoded, so an apostrophe arrives as &#39; and the
            // expected text is encoded the same way before comparing.
            return System.Net.WebUtility.HtmlEncode((string)entry["name"]);
        }

        private JArray Queue(string room)
        {
            // Tests call this again after each change rather than reuse an array read before it.
            return (JArray)system.Gateway.Room(room)["queue"];
        }

        /// <summary>Waits until the panel's playlist has taken the last page or edit it asked for.</summary>
        private void Loaded()
        {
            // Polls both flags together, so a pending edit keeps the wait going even when no page
            // is loading.
            system.Until(() => !CPHub.PlaylistPage.IsPageLoading(Example.Host.PanelName) && !CPHub.PlaylistPage.IsEditLoading(Example.Host.PanelName), 10, "the playlist page");
        }

        /// <summary>Selects the room and waits for the first page of its playlist.</summary>
        private void ShowFirstPage(int room, string name)
        {
            // Taking the mark before the call makes the waits below ignore header and page signals
            // logged by earlier tests.
            int mark = system.Mark();
            system.Call($"panel RoomSelect {room}");
            system.WaitAfter(mark, $"panel.HeaderStatus = {name}");
            // Pages of five, rounded up: a queue of 11 gives (11 + 4) / 5 = 3, and a queue of 10
            // gives 2.
            int pages = (Queue(name).Count + 4) / 5;
            system.WaitAfter(mark, $"playlist.PageInfo = Page 1 of {pages}");
            system.WaitFor("playlist.ListLine1[1]", Shown(Queue(name)[0]));
            Loaded();
        }

        [Fact]
        public void PagesThroughTheRoomsPlaylist()
        {
            ShowFirstPage(1, "Living Room");
            JArray queue = Queue("Living Room");
            // A room with no position counts as playing entry 0.
            int playing = (int?)system.Gateway.Room("Living Room")["position"] ?? 0;
            // Only entries 0 to 4 have a row on the first page, and rows are one-based, so entry 2
            // is row 3.
            if (playing < 5)
            {
                Assert.Equal("1", system.Latest($"playlist.ListSelected[{playing + 1}]"));
            }

            int mark = system.Mark();
            system.Call("playlist NextPage");
            // Page 2 starts at entry 5, so its first row shows queue[5].
            system.WaitAfter(mark, "playlist.PageInfo = Page 2 of 3");
            system.WaitFor("playlist.ListLine1[1]", Shown(queue[5]));
            Assert.Equal("1", system.Latest("playlist.PrevPageAvailable"));
            Loaded();

            system.Call("playlist PrevPage");
            // The same mark still works: the only "Page 1 of 3" logged after it comes from this
            // PrevPage.
            system.WaitAfter(mark, "playlist.PageInfo = Page 1 of 3");
            system.WaitFor("playlist.ListLine1[1]", Shown(queue[0]));
            Loaded();
            system.Call("playlist PrevPage");
            // PrevPage on the first page must start no load.
            Assert.False(CPHub.PlaylistPage.IsPageLoading(Example.Host.PanelName));
        }

        [Fact]
        public void NextPageAtTheLastPageAsksForNothing()
        {
            ShowFirstPage(1, "Living Room");
            JArray queue = Queue("Living Room");
            int mark = system.Mark();
            system.Call("playlist NextPage");
            // Each NextPage moves the first row on by five entries: 5, then 10.
            system.WaitAfter(mark, $"playlist.ListLine1[1] = {Shown(queue[5])}");
            Loaded();
            system.Call("playlist NextPage");
            system.WaitAfter(mark, $"playlist.ListLine1[1] = {Shown(queue[10])}");
            Loaded();
            Assert.Equal("Page 3 of 3", system.Latest("playlist.PageInfo"));
            // At page 3 of 3 the next-page flag is 0, and another NextPage must send no browse
            // request.
            Assert.Equal("0", system.Latest("playlist.NextPageAvailable"));

            system.AssertRefused("playlist NextPage", "/V2/playlist/browse");
            mark = system.Mark();
            system.Call("playlist PrevPage");
            system.WaitAfter(mark, "playlist.PageInfo = Page 2 of 3");
        }

        [Fact]
        public void ListSelectPlaysTheItemAndFavouriteToggleFlipsIt()
        {
            ShowFirstPage(1, "Living Room");
            // Row 3 is entry 2, which becomes the gateway position and the panel's now-playing
            // line.
            system.Call("playlist ListSelect 3");
            system.WaitFor("panel.MetadataLine1", Shown(Queue("Living Room")[2]));
            Assert.Equal(2, (int)system.Gateway.Room("Living Room")["position"]);

            // A missing flag counts as not favourite; toggling row 2 works on entry 1, and both
            // the panel status and the gateway flag must flip.
            bool favourite = (bool?)Queue("Living Room")[1]["isFavourite"] ?? false;
            system.Call("playlist ListFavouriteToggle 2");
            system.WaitFor("playlist.ListFavouriteStatus[2]", favourite ? "0" : "1");
            system.Until(() => ((bool?)Queue("Living Room")[1]["isFavourite"] ?? false) != favourite, 10, "the favourite");
        }

        /// <summary>Makes the edit, waits until the gateway's queue shows it and the panel keeps the item chosen on its row.</summary>
        private void Edit(string edit, System.Func<JArray, bool> done, int row)
        {
            system.Call($"playlist {edit}");
            system.Until(() => done(Queue("Living Room")), 10, edit);
            // The row is where the moved item now sits on the page, so the selection has followed
            // it.
            system.WaitFor($"playlist.EditSelected[{row}]", "1");
            Loaded();
        }

        [Fact]
        public void EditMovesAndDeletesTheChosenItem()
        {
            ShowFirstPage(1, "Living Room");
            // The item is tracked by id because its index changes with every move; it starts at
            // index 2, row 3.
            string moved = (string)Queue("Living Room")[2]["id"];
            system.Call("playlist EditToggle");
            system.WaitFor("playlist.EditActive", "1");
            system.Call("playlist ListSelect 3");
            system.WaitFor("playlist.EditSelected[3]", "1");

            // Each move shifts it by one and the selected row follows: index 1 row 2, index 0 row
            // 1, then back to index 1 row 2.
            Edit("MoveUp", queue => (string)queue[1]["id"] == moved, 2);
            Edit("MoveUp", queue => (string)queue[0]["id"] == moved, 1);
            Edit("MoveDown", queue => (string)queue[1]["id"] == moved, 2);
            system.Call("playlist MoveToEnd");
            system.Until(() => (string)Queue("Living Room").Last["id"] == moved, 10, "the move to end");

            // MoveToEnd takes the item off this page, so no row stays selected.
            system.WaitFor("playlist.EditSelectedAny", "0");
            system.WaitFor("playlist.ListLine1[4]", Shown(Queue("Living Room")[3]));
            Loaded();
            // Row 4 is entry 3, which is moved to the top and then deleted; the delete is checked
            // by its id being gone from the whole queue.
            string deleted = (string)Queue("Living Room")[3]["id"];
            system.Call("playlist ListSelect 4");
            system.WaitFor("playlist.EditSelected[4]", "1");
            Edit("MoveToTop", queue => (string)queue[0]["id"] == deleted, 1);
            system.Call("playlist Delete");
            system.Until(() => Queue("Living Room").All(entry => (string)entry["id"] != deleted), 10, "the delete");
            Loaded();

            system.Call("playlist NextPage");
            system.WaitFor("playlist.ListLine1[1]", Shown(Queue("Living Room")[5]));
            Loaded();
            // Row 1 of page 2 is entry 5; moving it up puts it at entry 4, the last row of page 1.
            moved = (string)Queue("Living Room")[5]["id"];
            system.Call("playlist ListSelect 1");
            system.WaitFor("playlist.EditSelected[1]", "1");
            system.Call("playlist MoveUp");
            // Right after this move across pages no edit load is pending.
            Assert.False(CPHub.PlaylistPage.IsEditLoading(Example.Host.PanelName));
            system.Until(() => (string)Queue("Living Room")[4]["id"] == moved, 10, "the move up to the page before");
            system.Call("playlist EditToggle");
            system.WaitFor("playlist.EditActive", "0");
        }

        [Fact]
        public void EditsAreRefusedWithEditModeOffOrNoItemChosen()
        {
            ShowFirstPage(1, "Living Room");
            // Starts with edit mode off, whatever an earlier test left.
            if (system.Latest("playlist.EditActive") == "1")
            {
                system.Call("playlist EditToggle");
            }
            int requests = system.RequestMark();
            // With edit mode off, neither of these may send a playlist request.
            system.Call("playlist MoveUp");
            system.Call("playlist Delete");
            system.Call("playlist EditToggle");
            system.WaitFor("playlist.EditActive", "1");
            // Edit mode is on but no row is chosen, so MoveToTop must send nothing either.
            system.Call("playlist MoveToTop");
            system.Call("playlist EditToggle");
            // Play sends a transport request; waiting for it gives the earlier calls their chance
            // to send before checking that none reached a /V2/playlist/ path.
            system.Call("panel Play");
            system.WaitRequest(requests, "/V2/transport/play");
            Assert.DoesNotContain(system.RequestPaths(requests), path => path.StartsWith("/V2/playlist/"));
        }

        [Fact]
        public void DeleteAllEmptiesThePlaylist()
        {
            // Clears the Office queue rather than the Living Room one the other tests page and
            // edit.
            ShowFirstPage(6, "Office");
            system.Call("panel SourceSelect 1");
            system.WaitFor("panel.SourceStatus", "Playlist");

            int mark = system.Mark();
            system.Call("playlist DeleteAll");
            system.Until(() => Queue("Office").Count == 0, 10, "the clear");
            // With the queue empty the now-playing line reads Playlist Empty and the page info is
            // cleared.
            system.WaitAfter(mark, "panel.MetadataLine1 = Playlist Empty");
            system.WaitFor("playlist.PageInfo", "");
        }
    }
}
