/*
 * Drives the panel's tidal and qobuz streaming modules through the shared system fixture with the
 * Office selected, checking tabs, containers, paging, searches, artist collections, the actions
 * page and the queue changes they cause at the simulated gateway. A test opens a tab or runs a
 * search, then steps on with Press, which marks the signal log, calls the module, waits for one
 * expected signal after the mark and then for the module's browse, search and collection loads to
 * end. Results are read from the panel's latest signals and from the gateway's Office queue,
 * position, pins and media favourites. Because the fixture is shared, InOffice and Tab start from
 * whatever room and tab an earlier test left.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IxleTor.Tests
{
    [Collection("system")]
    public class StreamingTests
    {
        private readonly SystemFixture system;

        public StreamingTests(SystemFixture system)
        {
            this.system = system;
        }

        private static CPHub.StreamingService Service(string module)
        {
            // Any module other than "tidal" maps to the qobuz service.
            return module == "tidal" ? (CPHub.StreamingService)CPHub.Tidal : CPHub.Qobuz;
        }

        private void Loaded(string module)
        {
            CPHub.StreamingService service = Service(module);
            string panel = Example.Host.PanelName;
            // Browse, search and collection must all be idle for this panel before Settle is
            // called; a load on any one keeps the wait going.
            system.Until(() => !service.browse.IsPageLoading(panel) && !service.search.IsPageLoading(panel) && !service.collection.IsPageLoading(panel), 10, $"the {module} page");
            system.Settle();
        }

        /// <summary>Calls the module and waits until it shows the entry and has no page load left.</summary>
        private void Press(string module, string call, string entry)
        {
            int mark = system.Mark();
            system.Call($"{module} {call}");
            // The entry is matched as "signal = value" text among signals logged after the mark.
            system.WaitAfter(mark, $"{module}.{entry}");
            Loaded(module);
        }

        /// <summary>Selects the Office and waits until both services have their tabs.</summary>
        private void InOffice()
        {
            // Skips the room select and the tab wait when the header already shows the Office.
            if (system.Latest("panel.HeaderStatus") == "Office")
            {
                return;
            }
            // Each service's tab signal is expected once after the mark when it has no earlier
            // tabs answer, and twice when it has one.
            int tidalTabs = CPHub.Tidal.tabs.prevResponse == null ? 1 : 2;
            int qobuzTabs = CPHub.Qobuz.tabs.prevResponse == null ? 1 : 2;
            int mark = system.Mark();
            system.Call("panel RoomSelect 6");
            system.Until(() => system.SignalsAfter(mark).Count(s => s == "tidal.WhatsNewAvailable = 1") >= tidalTabs
                && system.SignalsAfter(mark).Count(s => s == "qobuz.DiscoverAvailable = 1") >= qobuzTabs, 10, "the tabs");
        }

        /// <summary>Opens the tab afresh (another tab first when it is open already) and waits for the entry.</summary>
        private void Tab(string module, string tab, string tabName, string other, string entry)
        {
            InOffice();
            Loaded(module);
            // When the tab is already open, another tab is pressed first, so selecting this one
            // logs its name again after the mark.
            if (system.Latest($"{module}.BrowseActiveTabName") == tabName)
            {
                // Only MyTidal and Genres are passed as the other tab; these are their shown
                // names.
                Press(module, other, "BrowseActiveTabName = " + (other == "MyTidal" ? "My TIDAL" : "Genres"));
            }
            int mark = system.Mark();
            system.Call($"{module} {tab}");
            system.WaitAfter(mark, $"{module}.BrowseActiveTabName = {tabName}");
            system.WaitAfter(mark, $"{module}.{entry}");
            Loaded(module);
        }

        private int QueueLength()
        {
            return ((JArray)system.Gateway.Room("Office")["queue"]).Count;
        }

        private string Playing()
        {
            JObject room = system.Gateway.Room("Office");
            JArray queue = (JArray)room["queue"];
            int position = (int?)room["position"] ?? 0;
            // Null unless the Office plays from its playlist with the position inside the queue;
            // names here are the gateway's, not HTML-encoded.
            return (string)room["source"] == "Playlist" && position < queue.Count ? (string)queue[position]["name"] : null;
        }

        /// <summary>Searches the artists matching the text and waits for the entry.</summary>
        private void Search(string module, string text, string entry)
        {
            InOffice();
            Loaded(module);
            // The search text is set and its loads awaited before artists are asked for.
            system.Call($"{module} Search");
            system.Call($"{module} SearchNew {text}");
            Loaded(module);
            Press(module, "SearchArtists", entry);
        }

        [Fact]
        public void TidalTabsBrowsePageAndPlay()
        {
            Tab("tidal", "WhatsNew", "What's New", "MyTidal", "BrowseListCollectionLine1[1] = Kind of Blue");
            // What's New shows three containers, read by their one-based rows.
            Assert.Equal(new[] { "New Albums", "New Tracks", "New Playlists" }, Enumerable.Range(1, 3).Select(i => system.Latest($"tidal.BrowseContainerName[{i}]")));

            // Container 2 lists tracks over two pages; row 2 of page 2 is then played.
            Press("tidal", "BrowseContainerSelect 2", "BrowseListItemLine1[5] = Flamenco Sketches");
            Assert.Equal("Page 1 of 2", system.Latest("tidal.BrowsePageInfo"));
            Press("tidal", "BrowseNextPage", "BrowseListItemLine1[2] = Goodbye Pork Pie Hat");
            Assert.Equal("Page 2 of 2", system.Latest("tidal.BrowsePageInfo"));
            system.Call("tidal BrowseListItemSelect 2");
            system.Until(() => Playing() == "Goodbye Pork Pie Hat", 10, "the track playing");

            int length = QueueLength();
            system.Call("tidal BrowseActivePlayLater");
            // PlayLater adds nine entries to the queue.
            system.Until(() => QueueLength() == length + 9, 10, "the list queued");
            // NextPage on the last page goes without a wait; PrevPage must still reach page 1, and
            // PrevPage there starts no load.
            system.Call("tidal BrowseNextPage");
            Press("tidal", "BrowsePrevPage", "BrowseListItemLine1[5] = Flamenco Sketches");
            system.Call("tidal BrowsePrevPage");
            Assert.False(CPHub.Tidal.browse.IsPageLoading(Example.Host.PanelName));

            Tab("tidal", "MyMixes", "My Mixes", "MyTidal", "BrowseContainerName[1] = My Daily Discovery");

            // The tabs load when their session is the last one answered
            Tools.session.Remove(CPHub.Tidal.GetTabsTag(Example.Host.PanelName));
            // Selecting another room must load the tabs again after their stored session is
            // removed.
            int mark = system.Mark();
            system.Call("panel RoomSelect 1");
            system.WaitAfter(mark, "tidal.WhatsNewAvailable = 1");
        }

        [Fact]
        public void TidalGenresOpenSubContainersAndReturn()
        {
            Tab("tidal", "Genres", "Genres", "MyTidal", "BrowseContainerName[2] = Blues");
            // Container 1 opens a level of sub-containers, so a return is offered; its first opens
            // an album list, and Return goes back to the genre list.
            Press("tidal", "BrowseContainerSelect 1", "BrowseContainerName[2] = Jazz Playlists");
            Assert.Equal("1", system.Latest("tidal.BrowseContainerReturnAvailable"));
            Press("tidal", "BrowseContainerSelect 1", "BrowseListCollectionLine1[2] = Mingus Ah Um");
            Press("tidal", "BrowseContainerReturn", "BrowseContainerName[2] = Blues");

            // A container named "What's New" is renamed; an empty album list shows as such and ends its load
            Press("tidal", "BrowseContainerSelect 2", "BrowseContainerName[1] = Top Albums");
            Press("tidal", "BrowseContainerSelect 1", "BrowseListCollectionsVisible = 1");
        }

        [Fact]
        public void TidalSearchesEachKindAndPlays()
        {
            Search("tidal", "miles", "SearchListCollectionLine1[1] = Miles Davis");
            Press("tidal", "SearchAlbums", "SearchListCollectionLine1[1] = Kind of Blue");
            // Row 5 of the tracks is shown before row 4 is played.
            Press("tidal", "SearchTracks", "SearchListItemLine1[5] = Flamenco Sketches");
            system.Call("tidal SearchListItemSelect 4");
            system.Until(() => Playing() == "All Blues", 10, "the track playing");
            // A new text keeps the search page open; its loads are awaited before playlists are
            // asked for.
            system.Call("tidal SearchNew cool");
            Loaded("tidal");
            Press("tidal", "SearchPlaylists", "SearchListCollectionLine1[1] = Cool Jazz");
        }

        [Fact]
        public void TidalArtistCollectionOpensAlbumsAndQueuesThem()
        {
            Search("tidal", "miles", "SearchListCollectionLine1[1] = Miles Davis");
            Press("tidal", "SearchListCollectionSelect 1", "CollectionItemLine1[2] = Albums");
            // An empty third row shows the artist collection has two entries.
            Assert.Equal("", system.Latest("tidal.CollectionItemLine1[3]"));
            Press("tidal", "CollectionItemSelect 2", "CollectionItemLine1[1] = Kind of Blue");
            Press("tidal", "CollectionItemSelect 1", "CollectionItemLine1[5] = Flamenco Sketches");
            // The album has five tracks, as the queue growth below shows, and paging either way
            // starts no load.
            system.Call("tidal CollectionNextPage");
            system.Call("tidal CollectionPrevPage");
            Assert.False(CPHub.Tidal.collection.IsPageLoading(Example.Host.PanelName));

            int length = QueueLength();
            system.Call("tidal CollectionActivePlayLater");
            system.Until(() => QueueLength() == length + 5, 10, "the album queued");
            system.Call("tidal CollectionActiveClearAndPlay");
            // ClearAndPlay leaves only the album in the queue and plays its first track.
            system.Until(() => QueueLength() == 5 && Playing() == "So What", 10, "the album alone");

            // A collection answer beyond two pages shows its last part
            var tracks = new JArray(Enumerable.Range(1, 11).Select(i => new JObject { ["id"] = $"x{i}", ["class"] = "md.track.tidal", ["name"] = $"Track {i}" }));
            // Hands an answer of 11 tracks at offset 0 straight to the driver module for this
            // panel, with no gateway request.
            DriverHub.DriverModule.tidalService.CollectionReceived(Example.Host.PanelName, 0, 11, tracks);
            Assert.Equal("Track 11", system.Latest("tidal.CollectionItemLine1[1]"));
        }

        [Fact]
        public void AnEmptyAlbumListShowsNoResultsAndIgnoresItsClick()
        {
            Search("tidal", "mingus", "SearchListCollectionLine1[1] = Charles Mingus");
            Press("tidal", "SearchListCollectionSelect 1", "CollectionItemLine1[2] = Top Tracks");
            int mark = system.Mark();
            system.Call("tidal CollectionItemSelect 1");
            // The empty album list shows a single row.
            system.WaitAfter(mark, "tidal.CollectionPageSize = 1");
            Loaded("tidal");
            // Clicking that row must send no /media/browse request.
            system.AssertRefused("tidal CollectionItemSelect 1", "/media/browse");
        }

        [Fact]
        public void TidalActionsQueueFavouriteAndPin()
        {
            Tab("tidal", "MyTidal", "My TIDAL", "Genres", "BrowseListCollectionLine1[1] = Hard Bop Essentials");
            // The panel shows the apostrophe HTML-encoded.
            Press("tidal", "BrowseContainerSelect 3", "BrowseListItemLine1[2] = Moanin&#39;");
            Press("tidal", "BrowseListAction 2", "ActionsLine2 = Art Blakey");

            bool favourite = (bool?)system.Gateway.Media("t15")["isFavourite"] ?? false;
            system.Call("tidal ActionsFavouriteToggle");
            system.Until(() => ((bool?)system.Gateway.Media("t15")["isFavourite"] ?? false) != favourite, 10, "the favourite");
            // Pin 6 is pins[5] at the gateway.
            system.Call("tidal ActionsSetToPin 6");
            system.Until(() => (string)system.Gateway.Room("Office")["pins"][5]["id"] == "t15", 10, "the pin");
            system.Call("tidal ActionsClearAndPlay");
            // ClearAndPlay leaves one entry; PlayLater and PlayNext each add it again, giving
            // three.
            system.Until(() => QueueLength() == 1 && Playing() == "Moanin'", 10, "the track alone");
            system.Call("tidal ActionsPlayLater");
            system.Call("tidal ActionsPlayNext");
            system.Until(() => QueueLength() == 3, 10, "the track queued twice");
            system.Call("tidal ActionsReturn");

            int mark = system.Mark();
            // BrowseActiveAction opens actions for the whole list, titled with the tab and
            // container.
            system.Call("tidal BrowseActiveAction");
            system.WaitAfter(mark, "tidal.ActionsLine1 = My TIDAL - Tracks");
            int requests = system.RequestMark();
            system.Call("tidal ActionsFavouriteToggle");
            system.Call("tidal ActionsPlayNow");
            // PlayNow's room select is waited on so the favourite toggle called before it has had
            // its turn; for a list it must send no favourite request.
            system.WaitRequest(requests, "/room/select");
            Assert.Empty(system.Requests(requests, "/media/favourite"));
        }

        /// <summary>Toggles the item's favourite on its actions page, returns and opens the page again: it shows the new status.</summary>
        private void FavouriteKept(string action, string name)
        {
            Press("tidal", action, $"ActionsLine1 = {name}");
            // The status is read before the toggle and compared after reopening, so the check
            // holds whichever way the favourite started.
            string status = system.Latest("tidal.ActionsFavouriteStatus");
            system.Call("tidal ActionsFavouriteToggle");
            system.Call("tidal ActionsReturn");
            Press("tidal", action, $"ActionsLine1 = {name}");
            Assert.NotEqual(status, system.Latest("tidal.ActionsFavouriteStatus"));
        }

        [Fact]
        public void AFavouriteSetFromACollectionOrASearchCollectionIsKept()
        {
            InOffice();
            Loaded("tidal");
            system.Call("tidal Search");
            system.Call("tidal SearchNew kind");
            Loaded("tidal");
            Press("tidal", "SearchAlbums", "SearchListCollectionLine1[1] = Kind of Blue");
            FavouriteKept("SearchListAction 1", "Kind of Blue");
            // The album opened from the search shows its tracks, and the favourite is toggled on
            // one of them.
            system.Call("tidal SearchListCollectionSelect 1");
            Loaded("tidal");
            system.WaitFor("tidal.CollectionItemLine1[2]", "Freddie Freeloader");
            FavouriteKept("CollectionItemAction 2", "Freddie Freeloader");
        }

        [Fact]
        public void QobuzTabsBrowsePageAndPlay()
        {
            // Discover shows its albums over two pages.
            Tab("qobuz", "Discover", "Discover", "Genres", "BrowseListCollectionLine1[5] = Blue Train");
            Assert.Equal("Page 1 of 2", system.Latest("qobuz.BrowsePageInfo"));
            Press("qobuz", "BrowseNextPage", "BrowseListCollectionLine1[1] = Waltz for Debby");

            Press("qobuz", "BrowseContainerSelect 3", "BrowseListItemLine1[1] = Take Five");
            system.Call("qobuz BrowseListItemSelect 3");
            // Row 3 of container 3 is played, then ClearAndPlay leaves the list's 11 tracks alone,
            // starting with its first.
            system.Until(() => Playing() == "Strange Meadow Lark", 10, "the track playing");
            system.Call("qobuz BrowseActiveClearAndPlay");
            system.Until(() => QueueLength() == 11 && Playing() == "Take Five", 10, "the list alone");
            Press("qobuz", "BrowseNextPage", "BrowseListItemLine1[1] = Cousin Mary");
            // With 11 tracks, page 3 starts at track 11; NextPage there must send no browse
            // request.
            Press("qobuz", "BrowseNextPage", "BrowseListItemLine1[1] = Waltz for Debby");
            system.AssertRefused("qobuz BrowseNextPage", "/media/browse");
        }

        [Fact]
        public void QobuzMyQobuzOpensSubContainersAndPlaylists()
        {
            Tab("qobuz", "MyQobuz", "My Qobuz", "Genres", "BrowseContainerName[2] = My Playlists");
            // My Qobuz container 1 opens sub-containers, with a return offered back to the top
            // level.
            Press("qobuz", "BrowseContainerSelect 1", "BrowseContainerName[2] = Tracks");
            Assert.Equal("1", system.Latest("qobuz.BrowseContainerReturnAvailable"));
            Press("qobuz", "BrowseContainerSelect 1", "BrowseListCollectionLine1[1] = Giant Steps");
            Press("qobuz", "BrowseContainerReturn", "BrowseContainerName[2] = My Playlists");
            Press("qobuz", "BrowseContainerSelect 2", "BrowseListCollectionLine1[1] = Late Night Jazz");
        }

        [Fact]
        public void QobuzSearchesEachKindPagesAndPlays()
        {
            Search("qobuz", "coltrane", "SearchListCollectionLine1[1] = John Coltrane");
            Press("qobuz", "SearchAlbums", "SearchListCollectionLine1[2] = Blue Train");
            // A new text kept on the album kind shows two pages of results.
            Press("qobuz", "SearchNew e", "SearchPageInfo = Page 1 of 2");
            Press("qobuz", "SearchTracks", "SearchListItemLine1[5] = Naima");
            // PrevPage on page 1 is called without a wait, before paging on.
            system.Call("qobuz SearchPrevPage");
            Press("qobuz", "SearchNextPage", "SearchListItemLine1[1] = Cousin Mary");
            Press("qobuz", "SearchNextPage", "SearchListItemLine1[1] = Waltz for Debby");
            // NextPage on the last page is called without a wait; PrevPage must still reach page
            // 2.
            system.Call("qobuz SearchNextPage");
            Press("qobuz", "SearchPrevPage", "SearchListItemLine1[1] = Cousin Mary");
            system.Call("qobuz SearchListItemSelect 1");
            system.Until(() => Playing() == "Cousin Mary", 10, "the track playing");
            Press("qobuz", "SearchPlaylists", "SearchListCollectionLine1[1] = Late Night Jazz");
        }

        [Fact]
        public void QobuzArtistCollectionOpensAlbumsAndQueuesThem()
        {
            Search("qobuz", "coltrane", "SearchListCollectionLine1[1] = John Coltrane");
            Press("qobuz", "SearchListCollectionSelect 1", "CollectionItemLine1[2] = Top Tracks");
            // An empty third row shows the artist collection has two entries.
            Assert.Equal("", system.Latest("qobuz.CollectionItemLine1[3]"));
            Press("qobuz", "CollectionItemSelect 1", "CollectionItemLine1[2] = Blue Train");
            // Selecting the album row shows the album's own title line.
            Press("qobuz", "CollectionItemSelect 2", "CollectionLine1 = Blue Train");
            Loaded("qobuz");
            system.WaitFor("qobuz.CollectionItemLine1[1]", "Blue Train");

            int length = QueueLength();
            system.Call("qobuz CollectionActivePlayLater");
            // PlayLater adds one entry to the queue.
            system.Until(() => QueueLength() == length + 1, 10, "the album queued");
            Press("qobuz", "CollectionItemAction 1", "ActionsLine1 = Blue Train");
            system.Call("qobuz ActionsPlayNow");
            system.Until(() => Playing() == "Blue Train", 10, "the track playing");
        }

        [Fact]
        public void QobuzActionsQueueFavouriteAndPin()
        {
            InOffice();
            Loaded("qobuz");
            system.Call("qobuz Search");
            system.Call("qobuz SearchNew late");
            Loaded("qobuz");
            Press("qobuz", "SearchPlaylists", "SearchListCollectionLine1[1] = Late Night Jazz");
            Press("qobuz", "SearchListAction 1", "ActionsLine1 = Late Night Jazz");

            bool favourite = (bool?)system.Gateway.Media("qobuz-pl-late")["isFavourite"] ?? false;
            system.Call("qobuz ActionsFavouriteToggle");
            system.Until(() => ((bool?)system.Gateway.Media("qobuz-pl-late")["isFavourite"] ?? false) != favourite, 10, "the favourite");
            system.Call("qobuz ActionsSetToPin 6");
            system.Until(() => (string)system.Gateway.Room("Office")["pins"][5]["id"] == "qobuz-pl-late", 10, "the pin");
            system.Call("qobuz ActionsClearAndPlay");
            // ClearAndPlay leaves the playlist's three tracks alone and plays its first.
            system.Until(() => QueueLength() == 3 && Playing() == "Waltz for Debby", 10, "the playlist alone");
            system.Call("qobuz ActionsPlayNext");
            system.Call("qobuz ActionsPlayLater");
            // PlayNext and PlayLater each add the three tracks again, giving nine.
            system.Until(() => QueueLength() == 9, 10, "the playlist queued twice");
            system.Call("qobuz ActionsReturn");
        }
    }
}
