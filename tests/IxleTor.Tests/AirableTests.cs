/*
 * Drives the airable browse and search pages end to end through the shared system fixture. Each
 * test first reselects the Office so that its Radio container loads. It then presses panel and
 * module joins with Call and waits for signal lines recorded after a mark, or for the room and
 * media state held by the fixture's gateway. Loaded blocks until neither page reports a load in
 * progress, so that the next press is never issued while a page is still loading. Every test reads
 * state that earlier tests may have changed, so each one first resets the room and container it
 * depends on.
 */
using System.Linq;
using IxleTor.Modules;
using Xunit;

namespace IxleTor.Tests
{
    /// <summary>
    /// The "system" collection puts these tests on the one shared SystemFixture, and xUnit runs
    /// tests in a collection one at a time, so what one test leaves behind is what the next one
    /// starts from.
    /// </summary>
    [Collection("system")]
    public class AirableTests
    {
        private readonly SystemFixture system;

        public AirableTests(SystemFixture system)
        {
            this.system = system;
        }

        private void Loaded()
        {
            // Both loading flags are read for the panel named by Example.Host.PanelName, and the
            // condition is retried up to the limit of 10 before the test fails with "the airable
            // page".
            system.Until(() => !CPHub.AirableBrowse.IsPageLoading(Example.Host.PanelName) && !CPHub.AirableSearch.IsPageLoading(Example.Host.PanelName), 10, "the airable page");
        }

        /// <summary>Selects the Office afresh, so that its Radio container opens on its own.</summary>
        private void BrowseRadio()
        {
            // Room 1 is selected first only when the Office is already showing, so that selecting
            // room 6 afterwards is a real change of room.
            if (system.Latest("panel.HeaderStatus") == "Office")
            {
                Open(1, "Living Room");
            }
            Open(6, "Office");
        }

        private void Open(int room, string name)
        {
            // The mark is taken before the press so that lines left by an earlier selection cannot
            // satisfy the waits, since WaitAfter only looks at lines recorded after the mark.
            int mark = system.Mark();
            system.Call($"panel RoomSelect {room}");
            system.WaitAfter(mark, $"panel.HeaderStatus = {name}");
            system.WaitAfter(mark, "airable.BrowseListLine1[5] = Rock Radio");
            Loaded();
        }

        private void Searched(string text, string lastLine)
        {
            int mark = system.Mark();
            // Search opens the search page before SearchNew sends the text, and the caller passes
            // the line expected last so that the wait covers the whole result list.
            system.Call("airable Search");
            system.Call($"airable SearchNew {text}");
            system.WaitAfter(mark, lastLine);
            Loaded();
        }

        [Fact]
        public void BrowsesPagesOpensListsReturnsAndPlays()
        {
            BrowseRadio();
            int mark = system.Mark();
            system.Call("airable BrowseNextPage");
            system.WaitAfter(mark, "airable.BrowseListLine1[2] = Soul Radio");
            Assert.Equal("Page 2 of 2", system.Latest("airable.BrowsePageInfo"));
            Loaded();
            // On page 2 of 2 the next press is expected to change nothing, so only the prev press
            // reloads page 1; its Rock Radio line comes after the mark and differs from the one
            // shown before the mark.
            system.Call("airable BrowseNextPage");
            system.Call("airable BrowsePrevPage");
            system.WaitAfter(mark, "airable.BrowseListLine1[5] = Rock Radio");
            Loaded();
            system.Call("airable BrowsePrevPage");
            // A prev press on page 1 must not start a load at all, so the flag is checked straight
            // after the call.
            Assert.False(CPHub.AirableBrowse.IsPageLoading(Example.Host.PanelName));

            // Item 1 of the Radio list is a container, Jazz Stations, so selecting it opens a
            // sublist and sets BrowseReturnAvailable to 1; returning to Radio sets it back to 0.
            system.Call("airable BrowseListSelect 1");
            system.WaitAfter(mark, "airable.BrowseListLine1[2] = Smooth Jazz Radio");
            Assert.Equal("Jazz Stations", system.Latest("airable.BrowseHeader"));
            Assert.Equal("1", system.Latest("airable.BrowseReturnAvailable"));
            Loaded();
            system.Call("airable BrowseReturn");
            system.WaitAfter(mark, "airable.BrowseHeader = Radio");
            system.WaitFor("airable.BrowseListLine1[3]", "Classic FM");
            Assert.Equal("0", system.Latest("airable.BrowseReturnAvailable"));

            // After the return, item 3 is the station Classic FM, so selecting it plays it rather
            // than opening a list, and the gateway's Office room takes its media id.
            system.Call("airable BrowseListSelect 3");
            system.WaitFor("panel.MetadataLine1", "Classic FM");
            Assert.Equal("airable-station-classic", (string)system.Gateway.Room("Office")["station"]);
        }

        [Fact]
        public void APageChangeAfterAReturnPagesTheListReturnedTo()
        {
            BrowseRadio();
            int mark = system.Mark();
            system.Call("airable BrowseListSelect 1");
            system.WaitAfter(mark, "airable.BrowseListLine1[2] = Smooth Jazz Radio");
            Loaded();
            system.Call("airable BrowseReturn");
            system.WaitAfter(mark, "airable.BrowseHeader = Radio");
            system.Call("airable BrowseNextPage");
            system.WaitAfter(mark, "airable.BrowseListLine1[2] = Soul Radio");
            Loaded();

            // A new mark, so that the Rock Radio line shown earlier cannot satisfy this wait.
            mark = system.Mark();
            system.Call("airable BrowsePrevPage");
            system.WaitAfter(mark, "airable.BrowseListLine1[5] = Rock Radio");
            Loaded();
            system.Call("airable BrowseListSelect 1");
            system.WaitAfter(mark, "airable.BrowseListLine1[2] = Smooth Jazz Radio");
            Loaded();
            // Marked again, so that this return must itself bring back page 1 of Radio, the page
            // it left from, rather than page 2 where the earlier return had moved.
            mark = system.Mark();
            system.Call("airable BrowseReturn");
            system.WaitAfter(mark, "airable.BrowseListLine1[5] = Rock Radio");
        }

        [Fact]
        public void SearchFindsMatchesOpensListsAndPlays()
        {
            BrowseRadio();
            Searched("jazz", "airable.SearchListLine1[4] = Jazz History");
            Assert.Equal(new[] { "Jazz Stations", "Jazz FM", "Smooth Jazz Radio" },
                Enumerable.Range(1, 3).Select(i => system.Latest($"airable.SearchListLine1[{i}]")));

            int mark = system.Mark();
            // Search result 1 is a container opened within the search page, and SearchReturn
            // brings the four results back.
            system.Call("airable SearchListSelect 1");
            system.WaitAfter(mark, "airable.SearchHeader = Jazz Stations");
            system.WaitFor("airable.SearchListLine1[2]", "Smooth Jazz Radio");
            Loaded();
            system.Call("airable SearchReturn");
            system.WaitAfter(mark, "airable.SearchListLine1[4] = Jazz History");

            system.Call("airable SearchListSelect 3");
            system.WaitFor("panel.MetadataLine1", "Smooth Jazz Radio");
        }

        [Fact]
        public void SearchPagesAndAnEmptyOrUnmatchedSearchShowsNothing()
        {
            BrowseRadio();
            Searched("a", "airable.SearchListLine1[5] = Classic FM");
            int mark = system.Mark();
            system.Call("airable SearchPrevPage");
            system.Call("airable SearchNextPage");
            system.WaitAfter(mark, "airable.SearchListLine1[1] = News Radio");
            Loaded();
            system.Call("airable SearchNextPage");
            system.WaitFor("airable.SearchPageInfo", "Page 3 of 3");
            Loaded();
            // A next press on page 3 of 3 must not start a load.
            system.Call("airable SearchNextPage");
            Assert.False(CPHub.AirableSearch.IsPageLoading(Example.Host.PanelName));

            // Requests only returns the gateway requests made after this request mark, filtered by
            // path.
            int requests = system.RequestMark();
            ((AirableModule)system.Host.Modules["airable"]).SearchNew("");
            // An empty text passed straight to the module must send no /media/match request, while
            // "zzz" must send exactly one with the text as its match field and leave the first
            // line blank.
            Assert.Empty(system.Requests(requests, "/media/match"));

            system.Call("airable SearchNew zzz");
            Loaded();
            Assert.Equal("zzz", (string)system.Requests(requests, "/media/match").Single()["match"]);
            Assert.Equal("", system.Latest("airable.SearchListLine1[1]"));
        }

        [Fact]
        public void ActionsPlayFavouriteAndPinTheItem()
        {
            BrowseRadio();
            // The favourite flag is read first, with a missing value taken as false, so that the
            // toggle is expected to flip whatever state earlier runs left.
            bool favourite = (bool?)system.Gateway.Media("airable-station-jazz")["isFavourite"] ?? false;
            int mark = system.Mark();
            // Item 2 of the first Radio page is Jazz FM, and its actions page names it on
            // ActionsLine1.
            system.Call("airable BrowseListAction 2");
            system.WaitAfter(mark, "airable.ActionsLine1 = Jazz FM");

            system.Call("airable ActionsFavouriteToggle");
            system.WaitAfter(mark, $"airable.ActionsFavouriteStatus = {(favourite ? 0 : 1)}");
            system.Until(() => ((bool?)system.Gateway.Media("airable-station-jazz")["isFavourite"] ?? false) != favourite, 10, "the favourite");

            // Panel pins count from 1 and the gateway's pins array from 0, so pin 5 is index 4.
            system.Call("airable ActionsSetToPin 5");
            system.WaitAfter(mark, "panel.PinName[5] = Jazz FM");
            Assert.Equal("airable-station-jazz", (string)system.Gateway.Room("Office")["pins"][4]["id"]);

            // Play Now is checked in the gateway's Office station as well as in the panel
            // metadata.
            system.Call("airable ActionsPlayNow");
            system.Until(() => (string)system.Gateway.Room("Office")["station"] == "airable-station-jazz", 10, "the station");
            system.WaitFor("panel.MetadataLine1", "Jazz FM");
            system.Call("airable ActionsReturn");
        }
    }
}
