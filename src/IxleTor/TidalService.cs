/*
 * Turns Tidal tab, list, browse, collection and search responses from the gateway into calls on
 * the shared CPHub.Tidal state and the StreamingService base, all scoped by control point id. Tab
 * responses map each child's class to a stored tab id, and the tab methods load by those ids. The
 * list, browse, collection and search handlers read class, index, count and children from the
 * response's data object. They record the total only while polling, dispatch to a typed handler
 * chosen by class, and then finish the page load.
 */
using Crestron.ZaltaLio;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;

namespace IxleTor
{
    public class TidalService : StreamingService
    {
        /// <summary>
        /// The service name can be passed to the base constructor here because a const member is
        /// static.
        /// </summary>
        public TidalService(GatewayClient gwClient) : base(gwClient, name, CPHub.Tidal) { }

        public override void BrowseTabsReceived(string cpId, JObject browseObj)
        {
            // The response is cached before the class check, so LoadPreviousTabs can replay it
            // later for any control point.
            CPHub.Tidal.tabs.prevResponse = browseObj;
            // Any response whose data class is not exactly "md.tidal" throws.
            if (((string)browseObj["data"]["class"]) != "md.tidal")
                throw new Exception("Tidal browse tabs received response with incorrect class");
            JToken tabs = browseObj["data"]["children"];
            // Clears this control point's browse state before the tab ids are reassigned.
            CPHub.Tidal.browse.Reset(cpId);
            int count = tabs.Count();
            Tools.log?.PrintCP(cpId, name, $"Receveived data for {count} tabs");
            for (int i = 0; i < count; i++)
            {
                string theClass = (string)tabs[i]["class"];
                string id = (string)tabs[i]["id"];
                switch (theClass)
                {
                    // Each known child class sets one tab id for this control point. Unknown
                    // classes are logged and skipped, so their tab ids stay as they were.
                    case "md.tidal.whatsnew":
                        CPHub.Tidal.tabs.SetWhatsNewId(cpId, id);
                        break;
                    case "md.tidal.mymixes":
                        CPHub.Tidal.tabs.SetMyMixesId(cpId, id);
                        break;
                    case "md.tidal.rising":
                        CPHub.Tidal.tabs.SetTidalRisingId(cpId, id);
                        break;
                    case "md.tidal.genres":
                        CPHub.Tidal.tabs.SetGenresId(cpId, id);
                        break;
                    case "md.tidal.playlists":
                        // The "md.tidal.playlists" class feeds the Moods tab.
                        CPHub.Tidal.tabs.SetMoodsId(cpId, id);
                        break;
                    case "md.tidal.mytidal":
                        CPHub.Tidal.tabs.SetMyTidalId(cpId, id);
                        break;
                    default:
                        Tools.log?.PrintCP(cpId, name, "Unknown class received from tabs browse request");
                        break;
                }
            }
        }

        public override void LoadPreviousTabs(string cpId)
        {
            JObject prevResponse = CPHub.Tidal.tabs.prevResponse;
            // Replays the cached tab response for another control point. It does nothing until a
            // tab response has been received at least once.
            if (prevResponse != null)
                BrowseTabsReceived(cpId, prevResponse);
        }

        /// <summary>
        /// Each tab method passes the stored id for this control point, a type string and a header
        /// title to the base LoadTab. Moods is the only one that uses "playlist.playlist" instead
        /// of an "audio." type.
        /// </summary>
        public void WhatsNew(string cpId)
            => LoadTab(cpId, CPHub.Tidal.tabs.GetWhatsNewId(cpId), "audio.whatsnew", "What's New");

        public void MyMixes(string cpId)
            => LoadTab(cpId, CPHub.Tidal.tabs.GetMyMixesId(cpId), "audio.mymixes", "My Mixes");

        public void TidalRising(string cpId)
            => LoadTab(cpId, CPHub.Tidal.tabs.GetTidalRisingId(cpId), "audio.rising", "TIDAL Rising");

        public void Genres(string cpId)
            => LoadTab(cpId, CPHub.Tidal.tabs.GetGenresId(cpId), "audio.genre", "Genres");

        public void Moods(string cpId)
            => LoadTab(cpId, CPHub.Tidal.tabs.GetMoodsId(cpId), "playlist.playlist", "Moods");

        public void MyTidal(string cpId)
            => LoadTab(cpId, CPHub.Tidal.tabs.GetMyTidalId(cpId), "audio.mytidal", "My TIDAL");

        /// <summary>
        /// Every list response is shown as containers first. The page load is finished only after
        /// selection and the genres flag are set.
        /// </summary>
        public override void ListBrowseReceived(string cpId, JObject listObj)
        {
            string theClass = (string)listObj["data"]["class"];
            JToken containers = listObj["data"]["children"];
            int count = containers.Count();
            ContainersReceived(cpId, count, containers);
            // For these four classes, the first container is opened at once. Genres lists are not
            // opened automatically.
            if (theClass == "md.tidal.whatsnew" || theClass == "md.tidal.rising" || theClass == "md.tidal.playlists" || theClass == "md.tidal.mytidal")
                BrowseContainerSelect(cpId, 0);
            // Passes true only for the genres class, along with the full response.
            CPHub.Tidal.browse.SetGenresActive(cpId, theClass == "md.tidal.genres", listObj);
            CPHub.Tidal.browse.FinishPageLoading(cpId);
        }

        /// <summary>
        /// Chooses how to show a browse page. If the first child is a Tidal playlist, the page is
        /// shown as collections whatever the container class is. Otherwise the container class
        /// decides.
        /// </summary>
        public override void BrowseBrowseReceived(string cpId, JObject browseObj)
        {
            // The whole response is saved before any parsing, so it is kept even for unknown
            // classes.
            CPHub.Tidal.browse.SetLastBrowseResponse(cpId, browseObj);
            string theClass = (string)browseObj["data"]["class"];
            JToken elements = browseObj["data"]["children"];
            int index = (int)browseObj["data"]["index"];
            int count = (int)browseObj["data"]["count"];
            // The count is checked first, so an empty page never reads children[0].
            if (count > 0 && elements[0]["class"].ToString() == "md.playlist.tidal")
            {
                // The total is written only while this control point is polling.
                if (CPHub.Tidal.IsPolling(cpId))
                    CPHub.Tidal.browse.ListSetTotal(cpId, (int)browseObj["data"]["total"]);
                CollectionsReceived(cpId, index, count, elements);
                CPHub.Tidal.browse.FinishPageLoading(cpId);
                return;
            }
            // Album and playlist containers become collections, a plain container becomes items,
            // and a genre container becomes a further level of containers.
            switch (theClass)
            {
                case "md.container.tidal.album":
                case "md.container.tidal.playlist":
                    if (CPHub.Tidal.IsPolling(cpId))
                        CPHub.Tidal.browse.ListSetTotal(cpId, (int)browseObj["data"]["total"]);
                    CollectionsReceived(cpId, index, count, elements);
                    break;
                case "md.container":
                    if (CPHub.Tidal.IsPolling(cpId))
                        CPHub.Tidal.browse.ListSetTotal(cpId, (int)browseObj["data"]["total"]);
                    ItemsReceived(cpId, index, count, elements);
                    break;
                // A sub-genre is pushed onto the genres stack with return enabled, so the user can
                // step back up. It is then drawn as a fresh container list.
                case "md.container.tidal.genre":
                    CPHub.Tidal.browse.UnhighlightContainers(cpId);
                    CPHub.Tidal.browse.AddToGenresStack(cpId, browseObj);
                    CPHub.Tidal.browse.SetContainerReturnAvailable(cpId, true);
                    ContainersReceived(cpId, count, elements);
                    break;
                default:
                    Tools.log?.PrintCP(cpId, name, "Unknown class received from browse request");
                    break;

            }
            // Runs after every switch branch, including the unknown class, so the loading state
            // always ends.
            CPHub.Tidal.browse.FinishPageLoading(cpId);
        }

        /// <summary>
        /// Resizes the container list to count, then sets each entry by position i with its id,
        /// display name and class.
        /// </summary>
        public override void ContainersReceived(string cpId, int count, JToken containers)
        {
            Tools.log?.PrintCP(cpId, name, $"Received data for {count} containers");
            CPHub.Tidal.browse.ContainersInitialize(cpId, count);
            for (int i = 0; i < count; i++)
            {
                JToken container = containers[i];
                // The display text is HTML-encoded. The switch below tests the raw, unencoded
                // name.
                string name = Crestron.SimplSharp.Net.HttpUtility.HtmlEncode((string)container["name"]);
                // Three Tidal tab names are relabelled. For example, a container named "TIDAL
                // Rising" is stored with the name "Top Tracks".
                switch ((string)container["name"])
                {
                    case "What's New":
                        name = "Top Albums";
                        break;
                    case "TIDAL Rising":
                        name = "Top Tracks";
                        break;
                    case "Genres":
                        name = "Exclusive Playlists";
                        break;
                }
                CPHub.Tidal.browse.SetContainer(cpId, (string)container["id"], name, (string)container["class"], i);
            }
            Tools.log?.PrintCP(cpId, name, "Finished setting containers");
        }

        /// <summary>
        /// Unlike the browse handler, this one writes through the base service.collection rather
        /// than CPHub.Tidal.browse.
        /// </summary>
        public override void BrowseCollectionReceived(string cpId, JObject browseObj)
        {
            string theClass = (string)browseObj["data"]["class"];
            JToken collections = browseObj["data"]["children"];
            int index = (int)browseObj["data"]["index"];
            int count = (int)browseObj["data"]["count"];
            // Artists, album containers, and the album, playlist and plain container classes each
            // go to their own handler. Unknown classes are only logged.
            switch (theClass)
            {
                case "md.artist.tidal":
                    if (CPHub.Tidal.IsPolling(cpId))
                        service.collection.SetTotal(cpId, (int)browseObj["data"]["total"]);
                    ArtistReceived(cpId, index, count, collections);
                    break;
                case "md.container.tidal.album":
                    if (CPHub.Tidal.IsPolling(cpId))
                        service.collection.SetTotal(cpId, (int)browseObj["data"]["total"]);
                    AlbumsReceived(cpId, index, count, collections);
                    break;
                case "md.album.tidal":
                case "md.playlist.tidal":
                case "md.container":
                    if (CPHub.Tidal.IsPolling(cpId))
                        service.collection.SetTotal(cpId, (int)browseObj["data"]["total"]);
                    CollectionReceived(cpId, index, count, collections);
                    break;
                default:
                    Tools.log?.PrintCP(cpId, name, "Unknown class received from browse request");
                    break;
            }
            // Runs for every class, including unknown ones.
            service.collection.FinishPageLoading(cpId);
        }

        /// <summary>
        /// Handles one page of search results, choosing the handler from the class of the first
        /// result.
        /// </summary>
        public override void MatchSearchReceived(string cpId, JObject matchObj)
        {
            JToken results = matchObj["data"]["children"];
            int index = (int)matchObj["data"]["index"];
            int count = (int)matchObj["data"]["count"];
            // The total is recorded before the empty check, so a search with no results still
            // stores its total while polling.
            if (CPHub.Tidal.IsPolling(cpId))
                service.search.ListSetTotal(cpId, (int)matchObj["data"]["total"]);
            // With zero results, the page load is finished and the result types are left as they
            // were.
            if (count == 0)
            {
                Tools.log?.PrintCP(cpId, "No search results");
                service.search.FinishPageLoading(cpId);
                return;
            }
            // Only children[0] is examined, so the whole page is assumed to share one class.
            switch (results[0]["class"].ToString())
            {
                case "md.artist.tidal":
                    SearchArtistsReceived(cpId, index, count, results);
                    break;
                case "md.track.tidal":
                    SearchTracksReceived(cpId, index, count, results);
                    break;
                case "md.album.tidal":
                    SearchAlbumsReceived(cpId, index, count, results);
                    break;
                case "md.playlist.tidal":
                    SearchPlaylistsReceived(cpId, index, count, results);
                    break;
                default:
                    // An unrecognised class throws before SetTypesAvailable and FinishPageLoading
                    // are reached.
                    throw new Exception("Unrecognised class in /media/match response");
            }
            service.search.SetTypesAvailable(cpId, true);
            service.search.FinishPageLoading(cpId);
        }


        /// <summary>
        /// Used as the source name in every log line from this service.
        /// </summary>
        private const string name = "Tidal";
    }
}
