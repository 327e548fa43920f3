/*
 * Drives per-control-point browsing, searching and playback of an Airable service through a
 * gateway client, keeping list, paging and stack state in CPHub. Update starts the flow: once
 * sessions exist for both the browse tag and the search tag, the service root is browsed, its
 * containers are listed and the first container's first page is requested. Gateway replies enter
 * through Received, which routes them by request path and tag to each linked control point. Browse
 * and search each set a page-loading flag before a request and clear it when items are applied,
 * and each keep a stack of levels that the return methods replay without a new request.
 */
using Crestron.ZaltaLio;
using Crestron.SimplSharp;
using Crestron.SimplSharp.Net;
using IxleTor.Modules;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IxleTor
{
    /// <summary>
    /// Airable Service functionality
    /// </summary>
    public class AirableService
    {
        /// <summary>
        /// Gateway client that sends every room-select, browse, match, favourite, pin and
        /// session-create request made here; it is set once in the constructor.
        /// </summary>
        private readonly GatewayClient gwClient;

        /// <summary>
        /// Plays the item held by the actions page in the control point's selected room at once,
        /// using the main tag and id rather than the control point's browse or search session.
        /// </summary>
        public void ActionsPlayNow(string cpId)
        {
            gwClient.RoomSelect(Tools.MainTag, Tools.MainId, CPHub.GetSelectedRoom(cpId), CPHub.AirableActions.GetItemId(cpId), "now");
        }

        /// <summary>
        /// Flips the favourite flag of the item on the actions page: a stored false becomes true,
        /// is written back to the actions page, mirrored into the list it came from, then sent to
        /// the gateway.
        /// </summary>
        public void ActionsFavouriteToggle(string cpId)
        {
            string id = CPHub.AirableActions.GetItemId(cpId);
            bool isFav = !CPHub.AirableActions.GetItemFavouriteStatus(cpId);

            CPHub.AirableActions.SetItemFavouriteStatus(cpId, isFav);

            // update its value in source airable hub item if we're coming from browse or search
            switch (CPHub.AirableActions.GetItemType(cpId))
            {
                // Any item type other than these two leaves both lists untouched; only the actions
                // page and the gateway see the change.
                case "browse":
                    CPHub.AirableBrowse.SetItemFavouriteStatus(cpId, CPHub.AirableActions.GetItemIndex(cpId), isFav);
                    break;
                case "search":
                    CPHub.AirableSearch.SetItemFavouriteStatus(cpId, CPHub.AirableActions.GetItemIndex(cpId), isFav);
                    break;
            }

            // Sent after the local state has been flipped, so the panel shows the new value
            // without waiting for a reply; the /media/favourite reply is only logged in Received.
            gwClient.MediaFavourite(Tools.MainTag, Tools.MainId, id, isFav);
        }

        public void ActionsSetToPin(string cpId, int pinIndex)
        {
            string id = CPHub.AirableActions.GetItemId(cpId);
            string roomId = CPHub.GetSelectedRoom(cpId);
            // The gateway receives a one-based pin number: pinIndex 0 goes out as 1.
            gwClient.SetPin(Tools.MainTag, Tools.MainId, roomId, pinIndex + 1, id);
        }

        /// <summary>
        /// Asks the browse session for the service's top level, passing the service id as the
        /// container id, from index 0 with one full page; its reply comes back with class
        /// md.airable and becomes the container list.
        /// </summary>
        private void LoadContainers(string cpId)
        {
            Tools.log?.PrintCP(cpId, "Airable", "Loading airable containers to control point...");
            string tag = CPHub.Airable.GetBrowseTag(cpId);
            string id = Tools.session.GetId(tag);
            gwClient.MediaBrowse(tag, id, CPHub.Airable.GetServiceId(cpId), 0, CPHub.Airable.MaxBrowsePageSize(cpId));
        }

        /// <summary>
        /// Handles a /media/browse reply on a control point's browse tag, branching on the class in
        /// its data: md.airable fills the containers, md.container.airable fills the items, and
        /// anything else is only logged.
        /// </summary>
        private void BrowseBrowseReceived(string cpId, JObject browseObj)
        {
            JToken data = browseObj["data"];

            string type = (string)data["class"];
            JToken children = data["children"];
            int index = (int)data["index"];
            int count = (int)data["count"];

            switch (type)
            {
                case "md.airable":
                    BrowseContainersReceived(cpId, count, children);
                    // Returns before FinishPageLoading on purpose: BrowseContainersReceived goes
                    // on to select container 0, which sets the loading flag for its own request,
                    // and falling through would clear that flag while the request is still
                    // pending.
                    return;
                case "md.container.airable":
                    // The total, the level's JSON on the browse stack and the most-recent-response
                    // cache are recorded only while IsPolling reports true; the items are shown
                    // either way.
                    if (CPHub.Airable.IsPolling(cpId))
                    {
                        CPHub.AirableBrowse.ListSetTotal(cpId, (int)data["total"]);
                        CPHub.AirableBrowse.AddJsonToStackLevel(cpId, browseObj);
                        CPHub.Airable.SetMostRecentBrowseRequest(cpId, (string)data["id"], browseObj);
                    }
                    BrowseItemsReceived(cpId, index, count, children);
                    break;
                default:
                    Tools.log?.PrintCP(cpId, "Airable", "Unknown class received from browse request: " + type);
                    break;
            }
            // Clears the flag set by BrowseContainerSelect or BrowsePagingAvailable, so the next
            // page or container request is accepted.
            CPHub.AirableBrowse.FinishPageLoading(cpId);
        }

        /// <summary>
        /// In this class MediaMatch is only sent on the search tag, so a match reply arriving on a
        /// browse tag is logged as an error and dropped.
        /// </summary>
        private void BrowseMatchReceived()
        {
            Tools.log?.Print("Airable", "ERROR: received match response for main airable session");
        }

        /// <summary>
        /// Fills the container list with count entries, HTML-encoding each name, then selects the
        /// first container so its first page loads at once. count comes from the reply and must not
        /// exceed the number of children, or containers[i] fails.
        /// </summary>
        public void BrowseContainersReceived(string cpId, int count, JToken containers)
        {
            Tools.log?.PrintCP(cpId, "Airable", $"Receveived data for {count} airable containers");

            CPHub.AirableBrowse.ContainersInitialize(cpId, count);
            for (int i = 0; i < count; i++)
            {
                JToken item = containers[i];
                // Position i is the container's slot on the panel; its id is kept for later browse
                // requests made through BrowseContainerSelect.
                CPHub.AirableBrowse.SetContainer(cpId, (string)item["id"], HttpUtility.HtmlEncode((string)item["name"]), i);
            }

            Tools.log?.PrintCP(cpId, "Airable", "Finished setting airable containers");
            BrowseContainerSelect(cpId, 0);
        }

        /// <summary>
        /// Writes count items into the browse list, using an empty description and art URI and a
        /// false favourite when a field is absent. It leaves the loading flag to its caller.
        /// </summary>
        public void BrowseItemsReceived(string cpId, int index, int count, JToken items)
        {
            Tools.log?.PrintCP(cpId, "Airable", $"Receveived data for {count} airable items starting at index: {index}");
            CPHub.AirableBrowse.SetPageSize(cpId, count);
            for (int i = 0; i < count; i++)
            {
                JToken item = items[i];
                string id = (string)item["id"];
                string name = HttpUtility.HtmlEncode((string)item["name"]);

                string description = "";
                string art_uri = "";
                bool favourite = false;

                // The JObject indexer gives null for a missing key, so only fields that are
                // present are read.
                if (item["isFavourite"] != null)
                {
                    favourite = (bool)item["isFavourite"];
                }
                if (item["description"] != null)
                {
                    description = (string)item["description"];
                }
                if (item["art_uri"] != null)
                {
                    art_uri = (string)item["art_uri"];
                }

                // The slot is (index % MaxBrowsePageSize) + i, which maps the absolute offset onto
                // the current page: with a page size of 20, page 2 arrives with index 40, 40 % 20
                // = 0, so item i lands in slot i.
                CPHub.AirableBrowse.SetListItem(cpId, id, (string)item["class"], name, HttpUtility.HtmlEncode(description), art_uri, favourite,
                                                   ((index % CPHub.Airable.MaxBrowsePageSize(cpId)) + i));
            }
            Tools.log?.PrintCP(cpId, "Airable", "Finished setting received airable items");
        }

        /// <summary>
        /// Switches the browse list to the container at containerIndex: sets the loading flag,
        /// highlights the container, resets the active container and its stack with the container's
        /// name as the first header, then requests page 0. A request made while a page is loading
        /// is dropped, not queued.
        /// </summary>
        public void BrowseContainerSelect(string cpId, int containerIndex)
        {
            if (CPHub.AirableBrowse.IsPageLoading(cpId))
            {
                Tools.log?.PrintCP(cpId, "Airable", "Browse page load in progress. Ignoring previous page request");
                return;
            }
            // send browse request and parse
            CPHub.AirableBrowse.StartPageLoading(cpId);

            Tools.log?.PrintCP(cpId, "Airable", "New container selected. Initializing new active container...");
            string containerId = CPHub.AirableBrowse.GetContainerId(cpId, containerIndex);
            CPHub.AirableBrowse.HighlightContainer(cpId, containerIndex);
            CPHub.AirableBrowse.ActiveContainerInitialize(cpId, containerId);
            CPHub.AirableBrowse.ActiveContainerStackReset(cpId, CPHub.AirableBrowse.GetContainerName(cpId, containerIndex));
            ContainerBrowse(cpId, containerId, 0); //First page
        }

        /// <summary>
        /// Steps back one level on the browse stack and rebuilds the list from that level's stored
        /// reply instead of asking the gateway again; does nothing when no return is available.
        /// </summary>
        public void BrowseReturn(string cpId)
        {
            if (!CPHub.AirableBrowse.GetReturnAvailable(cpId))
            {
                Tools.log?.PrintCP(cpId, "Airable", "Browse return not available, ignoring request");
                return;
            }
            Tools.log?.PrintCP(cpId, "Airable", "Returning to previous browse result");

            // The returned level carries the full reply saved by AddJsonToStackLevel, so the
            // children, count, id, total and index are read from its data object.
            BrowseLevel browseLevel = CPHub.AirableBrowse.MoveDownStack(cpId);

            JToken children = browseLevel.BrowseJson["data"]["children"];
            int count = (int)browseLevel.BrowseJson["data"]["count"];

            CPHub.AirableBrowse.ActiveContainerInitialize(cpId, (string)browseLevel.BrowseJson["data"]["id"]);
            CPHub.Airable.IsPolling(cpId); // takes the flag down: the stored level is replayed, no first page is asked for
            CPHub.AirableBrowse.SetHeader(cpId, browseLevel.Header);
            CPHub.AirableBrowse.ListSetTotal(cpId, (int)browseLevel.BrowseJson["data"]["total"]);
            // Uses the stored reply's own index, count and total, so the list shows the page that
            // was saved with that level.
            BrowseItemsReceived(cpId, (int)browseLevel.BrowseJson["data"]["index"], count, children);
        }

        /// <summary>
        /// BrowsePagingAvailable has already set the loading flag by the time the page is checked,
        /// so the page-0 branch has to clear it again, or every later page request would be
        /// refused.
        /// </summary>
        public void BrowsePrevPage(string cpId)
        {
            if (!BrowsePagingAvailable(cpId))
            {
                return;
            }

            int currentPage = CPHub.AirableBrowse.GetCurrentPage(cpId);

            if (currentPage > 0)
            {
                Tools.log?.PrintCP(cpId, "Airable", "Getting previous page...");
                BrowseChangePage(cpId, currentPage, CPHub.AirableBrowse.GetMaxPage(cpId), -1);
            }
            else
            {
                Tools.log?.PrintCP(cpId, "Airable", "First airable page currently active. Can't go back a page");
                CPHub.AirableBrowse.FinishPageLoading(cpId);
                return;
            }

        }

        /// <summary>
        /// Pages are zero-based, with maxPage the last valid page; on that page the flag set by
        /// BrowsePagingAvailable is cleared again and nothing is sent.
        /// </summary>
        public void BrowseNextPage(string cpId)
        {
            if (!BrowsePagingAvailable(cpId))
            {
                return;
            }

            int currentPage = CPHub.AirableBrowse.GetCurrentPage(cpId);
            int maxPage = CPHub.AirableBrowse.GetMaxPage(cpId);

            if (currentPage < maxPage)
            {
                Tools.log?.PrintCP(cpId, "Airable", "Getting next page...");
                BrowseChangePage(cpId, currentPage, maxPage, 1);
            }
            else
            {
                Tools.log?.PrintCP(cpId, "Airable", "Last airable page currently active. Can't go forward a page");
                CPHub.AirableBrowse.FinishPageLoading(cpId);
                return;
            }

        }

        /// <summary>
        /// Moves currentPage by direction (-1 or +1), publishes the new page and the prev/next
        /// availability, then requests that page of the active container. From page 1 with maxPage
        /// 3 and direction -1: page 0, prev false, next true.
        /// </summary>
        public void BrowseChangePage(string cpId, int currentPage, int maxPage, int direction)
        {
            currentPage = currentPage + direction;

            CPHub.AirableBrowse.UpdatePageInfo(cpId, currentPage);

            CPHub.AirableBrowse.SetPrevPageAvailable(cpId, currentPage > 0);
            CPHub.AirableBrowse.SetNextPageAvailable(cpId, currentPage < maxPage);

            ContainerBrowse(cpId, CPHub.AirableBrowse.GetActiveContainerId(cpId), currentPage);
        }

        /// <summary>
        /// Gate for browse requests that need the loader: it requires an active container and no
        /// load in progress. On success it also sets the loading flag, so a true result obliges the
        /// caller to send a request or call FinishPageLoading.
        /// </summary>
        public bool BrowsePagingAvailable(string cpId)
        {
            if (!CPHub.AirableBrowse.IsContainerActive(cpId))
            {
                Tools.log?.PrintCP(cpId, "Airable", "No airable container is active. Ignoring page change request");
                return false;
            }
            if (CPHub.AirableBrowse.IsPageLoading(cpId))
            {
                Tools.log?.PrintCP(cpId, "Airable", "Page load in progress. Ignoring page change request");
                return false;
            }

            CPHub.AirableBrowse.StartPageLoading(cpId);
            return true;
        }

        /// <summary>
        /// Clears the list, then asks for one page of items from containerId starting at page *
        /// MaxBrowsePageSize; page 3 with a page size of 20 starts at index 60. Callers set the
        /// loading flag first, and the reply path clears it.
        /// </summary>
        public void ContainerBrowse(string cpId, string containerId, int page)
        {
            Tools.log?.PrintCP(cpId, "Airable", "Browsing for airable items...");

            CPHub.AirableBrowse.ListClear(cpId);

            string tag = CPHub.Airable.GetBrowseTag(cpId);
            string id = Tools.session.GetId(tag);

            int index = page * CPHub.Airable.MaxBrowsePageSize(cpId);
            gwClient.MediaBrowse(tag, id, containerId, index, CPHub.Airable.MaxBrowsePageSize(cpId));
        }

        /// <summary>
        /// Acts on a tapped browse item: a container (class md.container.airable) opens as a new
        /// stack level, and any other class is played now in the selected room through the browse
        /// session.
        /// </summary>
        public void BrowseListSelect(string cpId, int itemIndex)
        {
            string type = CPHub.AirableBrowse.GetItemClass(cpId, itemIndex);
            string id = CPHub.AirableBrowse.GetItemId(cpId, itemIndex);
            string tag = CPHub.Airable.GetBrowseTag(cpId);
            string sessionId = Tools.session.GetId(tag);

            if (type == "md.container.airable")
            {
                if (!BrowsePagingAvailable(cpId))
                {
                    return;
                }

                string name = CPHub.AirableBrowse.GetItemName(cpId, itemIndex);
                CPHub.AirableBrowse.AddNewLevelToStack(cpId, name);
                CPHub.AirableBrowse.ActiveContainerInitialize(cpId, id);
                CPHub.AirableBrowse.SetHeader(cpId, name);

                // When this container's reply is the cached most recent browse response, it is
                // replayed as page 0 with next enabled and prev disabled, without a gateway
                // request; BrowseBrowseReceived then clears the loading flag.
                if (CPHub.Airable.GetMostRecentBrowseRequestId(cpId) == id)
                {
                    CPHub.AirableBrowse.UpdatePageInfo(cpId, 0);
                    CPHub.AirableBrowse.SetPrevPageAvailable(cpId, false);
                    CPHub.AirableBrowse.SetNextPageAvailable(cpId, true);
                    BrowseBrowseReceived(cpId, CPHub.Airable.GetMostRecentBrowseRequestResponse(cpId));
                    return;
                }
                else
                {
                    // Otherwise the first page is requested, and its reply returns through
                    // Received to BrowseBrowseReceived.
                    gwClient.MediaBrowse(tag, sessionId, id, 0, CPHub.Airable.MaxBrowsePageSize(cpId));
                }
                return;
            }
            else
            {
                string roomId = CPHub.GetSelectedRoom(cpId);
                gwClient.RoomSelect(tag, sessionId, roomId, id, "now");
                return;
            }
        }

        /// <summary>
        /// Handles a /media/browse reply on a search tag, which results when a container inside the
        /// search results is opened or paged. Only md.container.airable is accepted; other classes
        /// are logged.
        /// </summary>
        private void SearchBrowseReceived(string cpId, JObject browseObj)
        {
            JToken data = browseObj["data"];
            string type = (string)data["class"];
            JToken children = data["children"];
            string id = (string)data["id"];
            int index = (int)data["index"];
            int count = (int)data["count"];
            int total = (int)data["total"];

            if (type == "md.container.airable")
            {
                // As for browse, the total, the level's JSON and the cache are kept only while
                // IsPolling reports true. The cache is the same one BrowseListSelect reads,
                // because both go through SetMostRecentBrowseRequest and
                // GetMostRecentBrowseRequestId.
                if (CPHub.Airable.IsPolling(cpId))
                {
                    CPHub.AirableSearch.ListSetTotal(cpId, total);
                    CPHub.AirableSearch.AddJsonToStackLevel(cpId, browseObj);
                    CPHub.Airable.SetMostRecentBrowseRequest(cpId, id, browseObj);
                }
                SearchItemsReceived(cpId, index, count, children);
            }
            else
            {
                Tools.log?.PrintCP(cpId, "Airable", "Unknown class received from browse request: " + type);
            }
        }

        /// <summary>
        /// Handles a /media/match reply on a search tag, which carries class md.airable. Its items
        /// are always shown, and while IsPolling reports true it is also stored as the level's JSON
        /// and through SetMostRecentMatchResponse.
        /// </summary>
        private void SearchMatchReceived(string cpId, JObject matchObj)
        {
            JToken data = matchObj["data"];
            string type = (string)data["class"];
            JToken children = data["children"];
            string id = (string)data["id"];
            int index = (int)data["index"];
            int count = (int)data["count"];
            int total = (int)data["total"];

            if (type == "md.airable")
            {
                if (CPHub.Airable.IsPolling(cpId))
                {
                    CPHub.AirableSearch.ListSetTotal(cpId, total);
                    CPHub.AirableSearch.AddJsonToStackLevel(cpId, matchObj);
                    CPHub.Airable.SetMostRecentMatchResponse(cpId, id, matchObj);
                }
                SearchItemsReceived(cpId, index, count, children);
            }
            else
            {
                Tools.log?.PrintCP(cpId, "Airable", "Unknown class received from match request: " + type);
            }
        }

        /// <summary>
        /// Same per-item handling and slot formula as BrowseItemsReceived, but with
        /// MaxSearchPageSize. It also ends the search load itself, so fresh replies, cache replays
        /// and SearchReturn all clear the flag here.
        /// </summary>
        public void SearchItemsReceived(string cpId, int index, int count, JToken items)
        {
            Tools.log?.PrintCP(cpId, "Airable", $"Receveived search data for {count} airable items starting at index: {index}");
            CPHub.AirableSearch.SetPageSize(cpId, count);
            for (int i = 0; i < count; i++)
            {
                JToken item = items[i];
                string id = (string)item["id"];
                string name = HttpUtility.HtmlEncode((string)item["name"]);

                string description = "";
                string art_uri = "";
                bool favourite = false;

                if (item["isFavourite"] != null)
                {
                    favourite = (bool)item["isFavourite"];
                }
                if (item["description"] != null)
                {
                    description = (string)item["description"];
                }
                if (item["art_uri"] != null)
                {
                    art_uri = (string)item["art_uri"];
                }

                CPHub.AirableSearch.SetListItem(cpId, id, (string)item["class"], name, HttpUtility.HtmlEncode(description), art_uri, favourite,
                                        ((index % CPHub.Airable.MaxSearchPageSize(cpId)) + i));
            }

            CPHub.AirableSearch.FinishPageLoading(cpId);

            Tools.log?.PrintCP(cpId, "Airable", "Finished setting received airable items");
        }

        /// <summary>
        /// Starts a new text search. It ignores an empty argument or a load already in progress,
        /// then sets the loading flag and resets the search stack with the argument. It makes the
        /// active search a MATCH rooted at the service id and requests page 0 with changingPage
        /// false, so a repeat of the last match argument can be answered from the cache.
        /// </summary>
        public void SearchNew(string cpId, string searchArg)
        {
            if (searchArg.Length == 0)
            {
                Tools.log?.PrintCP(cpId, "Airable", "Search argument is empty. Ignoring search request");
                return;
            }
            else if (CPHub.AirableSearch.IsPageLoading(cpId))
            {
                Tools.log?.PrintCP(cpId, "Airable", "Search load in progress. Ignoring search request");
                return;
            }

            CPHub.AirableSearch.StartPageLoading(cpId);
            Tools.log?.PrintCP(cpId, "Airable", "Airable search: " + searchArg);
            string serviceId = CPHub.Airable.GetServiceId(cpId);
            CPHub.AirableSearch.StackReset(cpId, "", searchArg);
            CPHub.AirableSearch.ResultsInitialize(cpId, serviceId, RequestType.MATCH, searchArg);
            SearchMakeRequest(cpId, 0, false);
        }

        /// <summary>
        /// Steps back one search level and rebuilds its results from the stored reply. The level's
        /// own type decides what becomes active: a MATCH level brings back its search arg, while a
        /// BROWSE level gets null, which SearchMakeRequest accepts only for BROWSE.
        /// </summary>
        public void SearchReturn(string cpId)
        {
            if (!CPHub.AirableSearch.GetReturnAvailable(cpId))
            {
                Tools.log?.PrintCP(cpId, "Airable", "Search return not available, ignoring request");
                return;
            }
            Tools.log?.PrintCP(cpId, "Airable", "Returning to previous search result");

            BrowseLevel browseLevel = CPHub.AirableSearch.MoveDownStack(cpId);

            JToken children = browseLevel.BrowseJson["data"]["children"];
            int count = (int)browseLevel.BrowseJson["data"]["count"];
            string id = (string)browseLevel.BrowseJson["data"]["id"];
            RequestType type = browseLevel.Type;
            string searchArg = null;

            if (type == RequestType.MATCH)
            {
                searchArg = browseLevel.SearchArg;
            }

            CPHub.AirableSearch.ResultsInitialize(cpId, id, type, searchArg);
            CPHub.Airable.IsPolling(cpId); // takes the flag down: the stored level is replayed, no first page is asked for
            CPHub.AirableSearch.SetHeader(cpId, browseLevel.Header);
            CPHub.AirableSearch.ListSetTotal(cpId, (int)browseLevel.BrowseJson["data"]["total"]);
            SearchItemsReceived(cpId, (int)browseLevel.BrowseJson["data"]["index"], count, children);
        }

        /// <summary>
        /// Same contract as BrowsePrevPage: on page 0 the flag that SearchPagingAvailable just set
        /// is cleared again.
        /// </summary>
        public void SearchPrevPage(string cpId)
        {
            if (!SearchPagingAvailable(cpId))
            {
                return;
            }

            int currentPage = CPHub.AirableSearch.GetCurrentPage(cpId);

            if (currentPage > 0)
            {
                Tools.log?.PrintCP(cpId, "Airable", "Getting previous page...");
                SearchChangePage(cpId, currentPage, CPHub.AirableSearch.GetMaxPage(cpId), -1);
            }
            else
            {
                Tools.log?.PrintCP(cpId, "Airable", "First airable page currently active. Can't go back a page");
                CPHub.AirableSearch.FinishPageLoading(cpId);
                return;
            }

        }

        /// <summary>
        /// On the last page (currentPage equal to maxPage) the loading flag is cleared again and no
        /// request is sent.
        /// </summary>
        public void SearchNextPage(string cpId)
        {
            if (!SearchPagingAvailable(cpId))
            {
                return;
            }

            int currentPage = CPHub.AirableSearch.GetCurrentPage(cpId);
            int maxPage = CPHub.AirableSearch.GetMaxPage(cpId);

            if (currentPage < maxPage)
            {
                Tools.log?.PrintCP(cpId, "Airable", "Getting next page...");
                SearchChangePage(cpId, currentPage, maxPage, 1);
            }
            else
            {
                Tools.log?.PrintCP(cpId, "Airable", "Last airable page currently active. Can't go forward a page");
                CPHub.AirableSearch.FinishPageLoading(cpId);
                return;
            }

        }

        /// <summary>
        /// Passes changingPage true, so SearchMakeRequest always asks the gateway instead of
        /// replaying the cached first page.
        /// </summary>
        public void SearchChangePage(string cpId, int currentPage, int maxPage, int direction)
        {
            currentPage += direction;

            CPHub.AirableSearch.UpdatePageInfo(cpId, currentPage);

            CPHub.AirableSearch.SetPrevPageAvailable(cpId, currentPage > 0);
            CPHub.AirableSearch.SetNextPageAvailable(cpId, currentPage < maxPage);

            SearchMakeRequest(cpId, currentPage, true);
        }

        /// <summary>
        /// Same contract as BrowsePagingAvailable for search: it returns true only with an active
        /// search and no load running, and it sets the loading flag before returning true.
        /// </summary>
        public bool SearchPagingAvailable(string cpId)
        {
            if (!CPHub.AirableSearch.IsSearchActive(cpId))
            {
                Tools.log?.PrintCP(cpId, "Airable", "No airable container is active. Ignoring page change request");
                return false;
            }
            if (CPHub.AirableSearch.IsPageLoading(cpId))
            {
                Tools.log?.PrintCP(cpId, "Airable", "Page load in progress. Ignoring page change request");
                return false;
            }

            CPHub.AirableSearch.StartPageLoading(cpId);
            return true;
        }

        /// <summary>
        /// Sends the request for one page of the active search, choosing match or browse from its
        /// RequestType; the start index is page * MaxSearchPageSize. With changingPage false, a
        /// repeat of the last match arg or browse id replays the cached reply as page 0 instead of
        /// contacting the gateway.
        /// </summary>
        public void SearchMakeRequest(string cpId, int page, bool changingPage)
        {
            Tools.log?.PrintCP(cpId, "Airable", "Browsing for airable items...");

            CPHub.AirableSearch.ListClear(cpId);

            string tag = CPHub.Airable.GetSearchTag(cpId);
            string id = Tools.session.GetId(tag);

            int index = page * CPHub.Airable.MaxSearchPageSize(cpId);

            string searchId = CPHub.AirableSearch.GetActiveSearchId(cpId);
            RequestType type = CPHub.AirableSearch.GetActiveSearchType(cpId);
            if (type == RequestType.MATCH)
            {
                string searchArg = CPHub.AirableSearch.GetActiveSearchArg(cpId);
                if (searchArg == null)
                {
                    // A MATCH search cannot be sent without an argument, so this throws; SearchNew
                    // and SearchReturn supply one for every MATCH level.
                    throw new System.Exception("A search request was attempted but the search argument was found to be null");
                }
                if (!changingPage && CPHub.Airable.GetMostRecentMatchRequestSearchArg(cpId) == searchArg)
                {
                    CPHub.AirableSearch.UpdatePageInfo(cpId, 0);
                    CPHub.AirableSearch.SetPrevPageAvailable(cpId, false);
                    CPHub.AirableSearch.SetNextPageAvailable(cpId, true);
                    SearchMatchReceived(cpId, CPHub.Airable.GetMostRecentMatchRequestResponse(cpId));
                    return;
                }
                // The search id and argument are recorded when the request is sent, before any
                // reply, so a later identical SearchNew compares against this argument.
                CPHub.Airable.SetMostRecentMatchRequest(cpId, searchId, searchArg);
                // The reply returns through Received and MatchReceived to SearchMatchReceived.
                gwClient.MediaMatch(tag, id, searchId, "audio.stations", searchArg, index, CPHub.Airable.MaxSearchPageSize(cpId));
            }
            else if (type == RequestType.BROWSE)
            {
                if (!changingPage && CPHub.Airable.GetMostRecentBrowseRequestId(cpId) == searchId)
                {
                    CPHub.AirableSearch.UpdatePageInfo(cpId, 0);
                    CPHub.AirableSearch.SetPrevPageAvailable(cpId, false);
                    CPHub.AirableSearch.SetNextPageAvailable(cpId, true);
                    SearchBrowseReceived(cpId, CPHub.Airable.GetMostRecentBrowseRequestResponse(cpId));
                    return;
                }
                // Browsing within search uses the search tag's session, so the reply is routed to
                // SearchBrowseReceived rather than BrowseBrowseReceived.
                gwClient.MediaBrowse(tag, id, searchId, index, CPHub.Airable.MaxSearchPageSize(cpId));
            }
        }

        /// <summary>
        /// Acts on a tapped search result. A container opens as a new BROWSE level, from the cache
        /// when it matches the most recent browse reply. A station (md.station.airable) is played
        /// now in the selected room, and other classes are ignored.
        /// </summary>
        public void SearchListSelect(string cpId, int searchIndex)
        {
            string type = CPHub.AirableSearch.GetItemClass(cpId, searchIndex);
            string tag = CPHub.Airable.GetSearchTag(cpId);
            string searchId = CPHub.AirableSearch.GetItemId(cpId, searchIndex);
            string id = Tools.session.GetId(tag);

            if (type == "md.container.airable")
            {
                if (CPHub.AirableSearch.IsPageLoading(cpId))
                {
                    Tools.log?.PrintCP(cpId, "Airable", "Search load in progress. Ignoring search request request");
                    return;
                }
                CPHub.AirableSearch.StartPageLoading(cpId);

                string name = CPHub.AirableSearch.GetItemName(cpId, searchIndex);

                CPHub.AirableSearch.AddNewBrowseLevelToStack(cpId, name);
                CPHub.AirableSearch.ResultsInitialize(cpId, searchId, RequestType.BROWSE, null);
                CPHub.AirableSearch.SetHeader(cpId, name);

                if (CPHub.Airable.GetMostRecentBrowseRequestId(cpId) == searchId)
                {
                    CPHub.AirableSearch.UpdatePageInfo(cpId, 0);
                    CPHub.AirableSearch.SetPrevPageAvailable(cpId, false);
                    CPHub.AirableSearch.SetNextPageAvailable(cpId, true);
                    SearchBrowseReceived(cpId, CPHub.Airable.GetMostRecentBrowseRequestResponse(cpId));
                    return;
                }
                else
                {
                    gwClient.MediaBrowse(tag, id, searchId, 0, CPHub.Airable.MaxSearchPageSize(cpId));
                }
            }
            else if (type == "md.station.airable")
            {
                string roomId = CPHub.GetSelectedRoom(cpId);
                gwClient.RoomSelect(tag, id, roomId, searchId, "now");
            }

        }

        public AirableService(GatewayClient gwClient)
        {
            this.gwClient = gwClient;
        }

        /// <summary>
        /// Brings the service up for a control point. Nothing happens when the service is already
        /// active and the room is unchanged. Otherwise its state is reset, the service id stored
        /// and the module marked active, then its sessions are checked or created.
        /// </summary>
        public void Update(string cpId, string serviceId, bool roomChanged)
        {
            if (!roomChanged && CPHub.Airable.IsActive(cpId)) return;

            CPHub.Airable.Reset(cpId);
            CPHub.Airable.ServiceInitialize(cpId, serviceId);
            CPHub.Airable.SetActive(cpId, true);

            CheckAirableSessionsActive(cpId);
        }

        /// <summary>
        /// When both tags already have sessions, the containers load now. Otherwise each missing
        /// session is requested, and SessionCreated loads the containers once the second of them is
        /// stored.
        /// </summary>
        private void CheckAirableSessionsActive(string cpId)
        {
            if (CheckTags(cpId))
            {
                LoadContainers(cpId);
            }
            else
            {
                string browseTag = CPHub.Airable.GetBrowseTag(cpId);
                string searchTag = CPHub.Airable.GetSearchTag(cpId);

                if (!Tools.session.ContainsTag(browseTag))
                {
                    Tools.log?.PrintCP(cpId, "Airable", "Airable main session not yet created. Creating...");
                    gwClient.SessionCreate(browseTag);
                }
                if (!Tools.session.ContainsTag(searchTag))
                {
                    Tools.log?.PrintCP(cpId, "Airable", "Airable search session not yet created. Creating...");
                    gwClient.SessionCreate(searchTag);
                }
            }
        }

        /// <summary>
        /// Clears the module's state and marks it unavailable and inactive, so the next Update
        /// passes its active check and starts over.
        /// </summary>
        public void Disable(string cpId)
        {
            CPHub.Airable.Reset(cpId);
            CPHub.Airable.SetAvailable(cpId, false);
            CPHub.Airable.SetActive(cpId, false);
        }

        /// <summary>
        /// Same as Disable, but it also clears the selected room first.
        /// </summary>
        public void Reset(string cpId)
        {
            CPHub.Airable.SetSelectedRoom(cpId, "");
            Disable(cpId);
        }

        /// <summary>
        /// Stores the new session for each linked control point whose browse or search tag matches,
        /// and loads that point's containers once both of its tags have sessions, whichever arrived
        /// second.
        /// </summary>
        private void SessionCreated(JObject sessionObj, string tag)
        {
            for (int i = 0; i < CPHub.Count(); i++)
            {
                string cpId = CPHub.GetId(i);

                if (CPHub.Airable.IsModuleLinked(cpId))
                {
                    if (CPHub.Airable.GetBrowseTag(cpId) == tag)
                    {
                        Tools.log?.PrintCP(cpId, "Airable", "Received session id for main airable sesion: " + ((string)sessionObj["session"]));

                        Tools.session.StoreSessionInfo(sessionObj);
                        if (Tools.session.ContainsTag(CPHub.Airable.GetBrowseTag(cpId)) && Tools.session.ContainsTag(CPHub.Airable.GetSearchTag(cpId)))
                        {
                            LoadContainers(cpId);
                        }
                    }
                    else if (CPHub.Airable.GetSearchTag(cpId) == tag)
                    {
                        Tools.log?.PrintCP(cpId, "Airable", "Received session id for search airable sesion: " + ((string)sessionObj["session"]));

                        Tools.session.StoreSessionInfo(sessionObj);
                        if (Tools.session.ContainsTag(CPHub.Airable.GetBrowseTag(cpId)) && Tools.session.ContainsTag(CPHub.Airable.GetSearchTag(cpId)))
                        {
                            LoadContainers(cpId);
                        }
                    }
                }
            }
        }

        private bool CheckTags(string cpId)
        {
            if (Tools.session.ContainsTag(CPHub.Airable.GetBrowseTag(cpId)) && Tools.session.ContainsTag(CPHub.Airable.GetSearchTag(cpId)))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Entry point for gateway replies: requestPath picks the handler, and tag names the
        /// session, which the handlers compare with each control point's browse and search tags.
        /// </summary>
        public void Received(JObject incoming, string requestPath, string tag)
        {
            switch (requestPath)
            {
                case "/session/create":
                    SessionCreated(incoming, tag);
                    break;
                case "/media/browse":
                    BrowseReceived(incoming, tag);
                    break;
                case "/media/match":
                    MatchReceived(incoming, tag);
                    break;
                case "/media/favourite":
                    Tools.log?.Print("Airable", "/media/favourite response received");
                    break;
                default:
                    Tools.log?.Print("Airable", "Received airable communication with no defined action: " + incoming.ToString(Formatting.None));
                    break;
            }
        }

        /// <summary>
        /// A reply goes to every linked control point whose browse or search tag equals tag. The
        /// browse tag is checked first, so a point whose two tags are equal is handled as browse.
        /// </summary>
        private void BrowseReceived(JObject browseObj, string tag)
        {
            for (int i = 0; i < CPHub.Count(); i++)
            {
                string cpId = CPHub.GetId(i);
                if (CPHub.Airable.IsModuleLinked(cpId))
                {
                    if (CPHub.Airable.GetBrowseTag(cpId) == tag)
                    {
                        BrowseBrowseReceived(cpId, browseObj);
                    }
                    else if (CPHub.Airable.GetSearchTag(cpId) == tag)
                    {
                        SearchBrowseReceived(cpId, browseObj);
                    }
                }
            }
        }

        /// <summary>
        /// Routed like BrowseReceived; only search-tag matches lead to displayed results.
        /// </summary>
        private void MatchReceived(JObject matchObj, string tag)
        {
            for (int i = 0; i < CPHub.Count(); i++)
            {
                string cpId = CPHub.GetId(i);
                if (CPHub.Airable.IsModuleLinked(cpId))
                {
                    if (CPHub.Airable.GetBrowseTag(cpId) == tag)
                    {
                        BrowseMatchReceived();
                    }
                    else if (CPHub.Airable.GetSearchTag(cpId) == tag)
                    {
                        SearchMatchReceived(cpId, matchObj);
                    }
                }
            }
        }

        /// <summary>
        /// These four methods only flip panel pages through CPHub and send nothing to the gateway.
        /// </summary>
        public void Browse(string cpId)
        {
            CPHub.Airable.BrowsePageFlip(cpId);
        }

        public void Search(string cpId)
        {
            CPHub.Airable.SearchPageFlip(cpId);
        }

        public void Actions(string cpId, AIRABLE_PAGES origin)
        {
            CPHub.Airable.ActionsPageFlip(cpId, origin);
        }

        public void ActionsReturn(string cpId)
        {
            CPHub.Airable.ActionsReturnPageFlip(cpId);
        }
    }
}
