/*
 * Turns Qobuz gateway browse and search responses into per-control-processor UI state held in
 * CPHub.Qobuz, on top of the shared StreamingService base. A tabs response is cached and its tab
 * ids recorded; the Discover, Genres and My Qobuz actions then pass those ids to LoadTab. List,
 * browse, collection and match responses are each routed by the class string of the data object,
 * or of its first child, to the base's container, collection, item, artist, album or search
 * handlers. Totals are stored only while CPHub.Qobuz reports polling, and most paths end by
 * calling FinishPageLoading on the relevant page.
 */
using Newtonsoft.Json.Linq;
using Crestron.ZaltaLio;
using System;
using Crestron.SimplSharp.Net;
using System.Linq;

namespace IxleTor
{
    public class QobuzService : StreamingService
    {
        private const string name = "Qobuz";

        /// <summary>
        /// Hands the gateway client, the service name and the CPHub.Qobuz state to
        /// StreamingService; the same name prefixes most log lines here.
        /// </summary>
        public QobuzService (GatewayClient gwClient) : base(gwClient, name, CPHub.Qobuz) {}

        public override void BrowseTabsReceived(string cpId, JObject browseObj)
        {
            // Cached before validation, so LoadPreviousTabs replays whatever arrived last,
            // including a response that the check below rejects.
            CPHub.Qobuz.tabs.prevResponse = browseObj;

            // Throw exception if received response is not expected
            if ((string)browseObj["data"]["class"] != "md.qobuz")
            {
                // Any class other than md.qobuz stops processing here, before the browse state is
                // reset or any tab id changes; the caller receives the exception.
                throw new Exception("Qobuz browse tabs received response with incorrect class");
            }
            
            // Get tabs from data
            JToken tabs = browseObj["data"]["children"];
            
            // Clear browse
            CPHub.Qobuz.browse.Reset(cpId);
            // Count() is the LINQ extension from System.Linq, counting the children of the JToken.
            int count = tabs.Count();

            // Log total received tabs
            Tools.log?.PrintCP(cpId, name, string.Format("Receveived data for {0} {1} tabs", count, name));

            // Iterate through received data and store tab
            for (var i = 0; i < count; i++)
            {
                // Class and id are read as strings; a child without a class yields null, which
                // falls through to the default case.
                string tabClass = (string)tabs[i]["class"];
                string tabId = (string)tabs[i]["id"];
                // Each child is matched by its class to one of three tab slots. If two children
                // share a class, the later id overwrites the earlier one, and unmatched classes
                // are only logged.
                switch (tabClass)
                {
                    case "md.qobuz.discover":
                        CPHub.Qobuz.tabs.SetDiscoverId(cpId, tabId);
                        break;

                    case "md.qobuz.genres":
                        CPHub.Qobuz.tabs.SetGenresId(cpId, tabId);
                        break;
                    
                    case "md.qobuz.myqobuz":
                        CPHub.Qobuz.tabs.SetMyQobuzId(cpId, tabId);
                        break;
                    
                    default:
                        Tools.log?.PrintCP(cpId, name, "Unknown class received from tabs browse request");
                        break;
                }
            }
        }

        /// <summary>
        /// Rebuilds the tab ids from the cached response without a new gateway request, and does
        /// nothing if no tabs response has arrived yet. The cache sits on CPHub.Qobuz.tabs with no
        /// cpId, so every control processor replays the same response.
        /// </summary>
        public override void LoadPreviousTabs(string cpId)
        {
            JObject previousResponse = CPHub.Qobuz.tabs.prevResponse;
            if (previousResponse != null)
            {
                BrowseTabsReceived(cpId, previousResponse);
            }
        }

        /// <summary>
        /// Each tab action passes the id that the last tabs response recorded for this cpId, plus a
        /// class and a label, to the base LoadTab.
        /// </summary>
        public void Discover(string cpId)
        {
            LoadTab(cpId, CPHub.Qobuz.tabs.GetDiscoverId(cpId), "audio.discover", "Discover");
        }

        public void Genres(string cpId)
        {
            LoadTab(cpId, CPHub.Qobuz.tabs.GetGenresId(cpId), "audio.genres", "Genres");
        }

        public void MyQobuz(string cpId)
        {
            LoadTab(cpId, CPHub.Qobuz.tabs.GetMyQobuzId(cpId), "audio.myqobuz", "My Qobuz");
        }

        /// <summary>
        /// Handles a tab's top-level list: every child is shown as a container, then the class of
        /// the data object decides what follows.
        /// </summary>
        public override void ListBrowseReceived(string cpId, JObject listObj)
        {
            string tabClass = (string)listObj["data"]["class"];
            JToken containers = listObj["data"]["children"];
            int count = containers.Count();
            ContainersReceived(cpId, count, containers);
            // For Discover, the first container is selected straight away, with no user press.
            if (tabClass == "md.qobuz.discover")
            {
                BrowseContainerSelect(cpId, 0);
            }
            
            // Set up genres stack for future clicks on genres
            CPHub.Qobuz.browse.SetGenresActive(cpId, (tabClass == "md.qobuz.genres" || tabClass == "md.qobuz.myqobuz"), listObj);
            
            // Reached on every path, including Discover after its container select has been
            // issued.
            CPHub.Qobuz.browse.FinishPageLoading(cpId);
        }

        /// <summary>
        /// Handles a drill-down inside a tab. The first child's class is checked before the parent
        /// class, so a playlist first child makes the page show collections whatever the parent is.
        /// </summary>
        public override void BrowseBrowseReceived(string cpId, JObject browseObj)
        {
            // Stored before any check, so empty responses are kept too.
            CPHub.Qobuz.browse.SetLastBrowseResponse(cpId, browseObj);
            
            // Get element detail from data
            string parentClass = (string)browseObj["data"]["class"];
            JToken collections = browseObj["data"]["children"];
            int index = (int)browseObj["data"]["index"];
            int count = (int)browseObj["data"]["count"];
            
            // If total count is 0, there are no browse elements. Mark last page loaded
            if (count == 0)
            {
                // An empty page ends loading without touching the list or its total.
                CPHub.Qobuz.browse.FinishPageLoading(cpId);
                return;
            }
            
            // Returning playlist
            if (collections[0]["class"].ToString() == "md.playlist.qobuz")
            {
                if(CPHub.Qobuz.IsPolling(cpId))
                {
                    CPHub.Qobuz.browse.ListSetTotal(cpId, (int)browseObj["data"]["total"]);
                }
                CollectionsReceived(cpId, index, count, collections);
                CPHub.Qobuz.browse.FinishPageLoading(cpId);
                return;
            }
            // Album and playlist containers list their children as collections. A genre, or a
            // plain container whose first child is named Albums, is a further level of containers
            // and is pushed onto the genres stack with return enabled.
            switch (parentClass)
            {
                case "md.container.qobuz.album":
                    if(CPHub.Qobuz.IsPolling(cpId))
                    {
                        CPHub.Qobuz.browse.ListSetTotal(cpId, (int)browseObj["data"]["total"]);
                    }
                    CollectionsReceived(cpId, index, count, collections);
                    break;

                case "md.container.qobuz.playlist":
                    if(CPHub.Qobuz.IsPolling(cpId))
                    {
                        CPHub.Qobuz.browse.ListSetTotal(cpId, (int)browseObj["data"]["total"]);
                    }
                    CollectionsReceived(cpId, index, count, collections);
                    break;

                case "md.container":
                    // Only the first child's name is tested, so a container counts as a sub-menu
                    // only when its first entry is exactly "Albums".
                    if (collections[0]["name"].ToString() == "Albums")
                    {
                        CPHub.Qobuz.browse.UnhighlightContainers(cpId);
                        CPHub.Qobuz.browse.AddToGenresStack(cpId, browseObj);
                        CPHub.Qobuz.browse.SetContainerReturnAvailable(cpId, true);
                        ContainersReceived(cpId, count, collections);
                        break;
                    }
                    // Plain containers holding albums or further containers are shown as
                    // collections; any other first-child class goes to ItemsReceived.
                    if (collections[0]["class"].ToString() == "md.container.qobuz.album" || collections[0]["class"].ToString() == "md.container")
                    {
                        if (CPHub.Qobuz.IsPolling(cpId))
                        {
                            CPHub.Qobuz.browse.ListSetTotal(cpId, (int)browseObj["data"]["total"]);
                        }
                        CollectionsReceived(cpId, index, count, collections);
                        CPHub.Qobuz.browse.FinishPageLoading(cpId);
                    }
                    else
                    {
                        if (CPHub.Qobuz.IsPolling(cpId))
                        {
                            CPHub.Qobuz.browse.ListSetTotal(cpId, (int)browseObj["data"]["total"]);
                        }
                        ItemsReceived(cpId, index, count, collections);
                    }
                    break;

                // Received genre, so show its containers
                case "md.container.qobuz.genre":
                    CPHub.Qobuz.browse.UnhighlightContainers(cpId);
                    CPHub.Qobuz.browse.AddToGenresStack(cpId, browseObj);
                    CPHub.Qobuz.browse.SetContainerReturnAvailable(cpId, true);
                    ContainersReceived(cpId, count, collections);
                    break;

                default:
                    Tools.log?.PrintCP(cpId, name, "Unknown class received from browse request");
                    break;
            }

            // Runs after every switch branch, including the default that only logs an unknown
            // class.
            CPHub.Qobuz.browse.FinishPageLoading(cpId);
        }

        /// <summary>
        /// Two passes keep the container slots contiguous while dropping entries named "Artist":
        /// the first counts the slots to initialize, the second fills them. For example, the names
        /// Albums, Artist, Playlists give a count of 2, with Albums at index 0 and Playlists at
        /// index 1.
        /// </summary>
        public override void ContainersReceived(string cpId, int count, JToken containers)
        {
            Tools.log?.PrintCP(cpId, name, string.Format("Received data for {0} containers", count));

            // Get number of non-artist elements
            int nonArtistCount = 0;
            for (var i = 0; i < count; i++)
            {
                if ((string)containers[i]["name"] != "Artist")
                {
                    nonArtistCount++;
                }
            }
            CPHub.Qobuz.browse.ContainersInitialize(cpId, nonArtistCount);
            
            // Iterate through received data and set
            int toIndex = 0;
            for (var i = 0; i < count; i++)
            {
                JToken container = containers[i];
                // The name is HTML-encoded before the comparison, and encoding leaves "Artist"
                // unchanged, so both passes skip the same entries.
                string name = HttpUtility.HtmlEncode((string)container["name"]);
                if (name != "Artist")
                {
                    string id = (string)container["id"];
                    string cls = (string)container["class"];
                    CPHub.Qobuz.browse.SetContainer(cpId, id, name, cls, toIndex);
                    toIndex++;
                }
            }
            Tools.log?.PrintCP(cpId, name, "Finished setting containers");
        }

        /// <summary>
        /// Handles the contents of one opened collection. The parent class picks the base handler:
        /// albums, playlists and plain containers share CollectionReceived, artists go to
        /// ArtistReceived and album containers go to AlbumsReceived.
        /// </summary>
        public override void BrowseCollectionReceived(string cpId, JObject browseObj)
        {
            string parentClass = (string)browseObj["data"]["class"];
            JToken items = browseObj["data"]["children"];
            int index = (int)browseObj["data"]["index"];
            int count = (int)browseObj["data"]["count"];

            // Check class is as expected and set status to ready
            switch (parentClass)
            {
                case "md.album.qobuz":
                    if(CPHub.Qobuz.IsPolling(cpId))
                    {
                        CPHub.Qobuz.collection.SetTotal(cpId, (int)browseObj["data"]["total"]);
                    }
                    CollectionReceived(cpId, index, count, items);
                    break;

                case "md.playlist.qobuz":
                    if(CPHub.Qobuz.IsPolling(cpId))
                    {
                        CPHub.Qobuz.collection.SetTotal(cpId, (int)browseObj["data"]["total"]);
                    }
                    CollectionReceived(cpId, index, count, items);
                    break;

                case "md.container":
                    if(CPHub.Qobuz.IsPolling(cpId))
                    {
                        CPHub.Qobuz.collection.SetTotal(cpId, (int)browseObj["data"]["total"]);
                    }
                    CollectionReceived(cpId, index, count, items);
                    break;

                case "md.artist.qobuz":
                    if(CPHub.Qobuz.IsPolling(cpId))
                    {
                        CPHub.Qobuz.collection.SetTotal(cpId, (int)browseObj["data"]["total"]);
                    }
                    ArtistReceived(cpId, index, count, items);
                    break;

                case "md.container.qobuz.album":
                    if(CPHub.Qobuz.IsPolling(cpId))
                    {
                        CPHub.Qobuz.collection.SetTotal(cpId, (int)browseObj["data"]["total"]);
                    }
                    AlbumsReceived(cpId, index, count, items);
                    break;
                
                default:
                    Tools.log?.PrintCP(cpId, name, "Unknown class received from browse request");
                    break;
            }

            // Runs for every class, including unknown ones that fill nothing, so collection
            // loading always ends here.
            service.collection.FinishPageLoading(cpId);
        }

        /// <summary>
        /// The search result type is taken from the first match only, so the whole page is handled
        /// as that class.
        /// </summary>
        public override void MatchSearchReceived(string cpId, JObject matchObj)
        {
            // Get match results from data
            JToken matches = matchObj["data"]["children"];
            int index = (int)matchObj["data"]["index"];
            int count = (int)matchObj["data"]["count"];

            // Stored while polling even when count is zero, so an empty page still records the
            // server's total.
            if(CPHub.Qobuz.IsPolling(cpId))
            {
                CPHub.Qobuz.search.ListSetTotal(cpId, (int)matchObj["data"]["total"]);
            }

            // Exit method if no search results were given
            if (count == 0)
            {
                // With no results, loading ends but SetTypesAvailable is not called.
                Tools.log?.PrintCP(cpId, "No search results");
                service.search.FinishPageLoading(cpId);
                return;
            }

            switch (matches[0]["class"].ToString())
            {
                case "md.artist.qobuz":
                    SearchArtistsReceived(cpId, index, count, matches);
                    break;
                
                case "md.track.qobuz":
                    SearchTracksReceived(cpId, index, count, matches);
                    break;
                
                case "md.album.qobuz":
                    SearchAlbumsReceived(cpId, index, count, matches);
                    break;
                
                case "md.playlist.qobuz":
                    SearchPlaylistsReceived(cpId, index, count, matches);
                    break;
                
                default:
                    // An unrecognised class throws before SetTypesAvailable and FinishPageLoading
                    // run, so the search page's loading state is left as it was.
                    throw new Exception("Unrecognised class in /media/match response");
            }

            // Result type selection is enabled only after a non-empty page has been dispatched.
            service.search.SetTypesAvailable(cpId, true);
            service.search.FinishPageLoading(cpId);
        }
    }
}
