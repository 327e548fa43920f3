using System;
using System.Collections.Generic;
using Crestron.ZaltaLio;
using Crestron.SimplSharp;
using Crestron.SimplSharp.Net;
using IxleTor.Modules;
using Newtonsoft.Json.Linq;

namespace IxleTor
{
    /// <summary>
    /// Keeps the playlist page of each control point in step with the gateway. Control points are
    /// keyed by cpId, and responses are matched back to them by tag.
    /// </summary>
    public class PlaylistService
    {
        private readonly GatewayClient gwClient;

        public PlaylistService(GatewayClient gwClient)
        {
            this.gwClient = gwClient;
        }

        public void Update(string cpId, bool roomChanged)
        {
            // A second update for the same room is ignored while the playlist is active. A room
            // change, or a Disable beforehand, forces full re-initialisation.
            if (!roomChanged && CPHub.Playlist.IsActive(cpId))
            {
                return;
            }

            // Reset comes before initialise and activation so the page starts from empty state.
            // The session check then either subscribes or creates a session.
            CPHub.Playlist.Reset(cpId);
            CPHub.Playlist.ServiceInitialize(cpId);
            CPHub.Playlist.SetActive(cpId, true);
            CheckPlaylistSessionsActive(cpId);
        }

        private void CheckPlaylistSessionsActive(string cpId)
        {
            // With a stored session, browse page 0 at once. Otherwise create one and let
            // SessionCreated subscribe when the "/session/create" response arrives.
            if (CheckTags(cpId))
            {
                SubscribePlaylist(cpId, 0);
            }
            else
            {
                string tag = CPHub.Playlist.GetTag(cpId);
                if (!Tools.session.ContainsTag(tag))
                {
                    Tools.log?.PrintCP(cpId, "Playlist", "Session not yet created. Creating...");
                    gwClient.SessionCreate(tag);
                }
            }
        }

        public void Disable(string cpId)
        {
            CPHub.Playlist.Reset(cpId);
            CPHub.Playlist.SetAvailable(cpId, false);
            // Clearing active lets the next Update re-initialise even if the room is unchanged.
            CPHub.Playlist.SetActive(cpId, false);
        }

        public void Reset(string cpId)
        {
            // Unlike Disable, this also clears the selected room.
            CPHub.Playlist.SetSelectedRoom(cpId, "");
            this.Disable(cpId);
        }

        // Called when session create response is received from Gateway
        private void SessionCreated(JObject sessionObj, string tag)
        {
            // Every linked control point whose tag matches is handled, so several control points
            // sharing a tag all subscribe from one response.
            for (var i = 0; i < CPHub.Count(); i++)
            {
                var cpId = CPHub.GetId(i);

                // Get tag from session create response and find matching 4 series module
                if (CPHub.Playlist.IsModuleLinked(cpId) && CPHub.Playlist.GetTag(cpId) == tag)
                {
                    Tools.log?.PrintCP(cpId, "Playlist", "Received session id for playlist sesion: " + (string)sessionObj["session"]);

                    // Store session info including id and creation time
                    Tools.session.StoreSessionInfo(sessionObj);

                    // If the session id has been stored, attempt to subscribe
                    if (this.CheckTags(cpId))
                    {
                        this.SubscribePlaylist(cpId, 0);
                    }
                }
            }
        }

        private bool CheckTags(string cpId)
        {
            return Tools.session.ContainsTag(CPHub.Playlist.GetTag(cpId));
        }

        public void Page(string cpId)
        {
            CPHub.Playlist.PageFlip(cpId);
        }

        /// <summary>
        /// Responses are routed by request path; any other path is only logged.
        /// </summary>
        public void Received(JObject incoming, string requestPath, string tag)
        {
            switch (requestPath)
            {
                case "/session/create":
                    SessionCreated(incoming, tag);
                    break;
                case "/V2/playlist/browse":
                    BrowseReceived(incoming, tag);
                    break;
                default:
                    Tools.log?.Print("Playlist", "Received communication with no defined action: " + incoming.ToString(Newtonsoft.Json.Formatting.None));
                    break;
            }
        }

            // Called when a playlist browse response is received
            private void BrowseReceived(JObject browseObj, string tag)
            {
                for (var i = 0; i < CPHub.Count(); i++)
                {
                    var cpId = CPHub.GetId(i);

                    // Find output CP and exit loop if browse response is not intended for this object
                    if (!CPHub.Playlist.IsModuleLinked(cpId) || CPHub.Playlist.GetTag(cpId) != tag)
                    {
                        continue;
                    }

                    // If this response matches the one already received, ignore and exit
                    if (browseObj == CPHub.PlaylistPage.GetPrevIncoming(cpId))
                    {
                        // The == here compares references, not JSON content, so only a repeat of
                        // the very same object is skipped. The break ends the whole loop, so no
                        // later control point sharing this tag handles the response.
                        break;
                    }
                    CPHub.PlaylistPage.SetPrevIncoming(cpId, browseObj);

                    // Get playlist search result details from response
                    JToken playlistItems = browseObj["data"]["children"];
                    int index = (int)browseObj["data"]["index"];
                    int count = (int)browseObj["data"]["count"];
                    int total = (int)browseObj["data"]["total"];

                    // Flag to know we have a response which we will need to set edit select to
                    bool playlistEditSelectReceived = false;

                    // DeleteAll sets this flag before sending the clear, so pages that still
                    // report items are dropped here. Once total reaches 0 the flag is cleared and
                    // page 0 is fetched again. The return leaves the method, so later control
                    // points with the same tag are not visited.
                    if (CPHub.PlaylistPage.GetDeletingAllFlag(cpId))
                    {
                        if (total == 0)
                        {
                            CPHub.PlaylistPage.SetDeletingAllFlag(cpId, false);
                            this.SubscribePlaylist(cpId, 0);
                        }
                        return;
                    }

                    // If response returns no at current index but playlist has other items available, re-request at last index
                    if (count == 0 && total > 0)
                    {
                        // Re-request the last page that holds items. Example: total 25 with page
                        // size 10 gives (25 - 1) / 10 = 2, so index 20 is requested. MaxPageSize
                        // must not be zero.
                        int page = (total - 1) / CPHub.Playlist.MaxPageSize(cpId);
                        this.SubscribePlaylist(cpId, page);
                        return;
                    }

                    // Set playlist items on the playlist page
                    Tools.log?.PrintCP(cpId, "Playlist", string.Format("Receveived data for {0} playlist items starting at index: {1}", count, index));
                    CPHub.PlaylistPage.ListSetTotal(cpId, index, total);
                    CPHub.PlaylistPage.SetPageSize(cpId, count);
                    if (count == 0)
                    {
                        CPHub.PlaylistPage.SetPageInfo(cpId, "");
                    }

                    // Rows are addressed by absolute playlist position index + j. Name and artists
                    // are HTML-encoded before they reach the UI; id and art URI are passed on as
                    // received.
                    for (var j = 0; j < count; j++)
                    {
                        // Assumes children holds at least count entries; fewer would fail on the
                        // indexer.
                        JToken playlistChild = playlistItems[j];

                        // Get playlist child id
                        string id = (string)playlistChild["id"];

                        // Get playlist child artists array
                        string artistStr = "";
                        if (playlistChild["artist"] != null)
                        {
                            var artistList = new System.Collections.Generic.List<string>();
                            // Artists are joined with a bare comma, e.g. ["A", "B"] gives "A,B".
                            foreach (JToken artist in playlistChild["artist"])
                            {
                                artistList.Add(artist.ToString());
                            }
                            artistStr = string.Join(",", artistList);
                        }

                        // Get playlist child art uri
                        string artUri = "";
                        if (playlistChild["art_uri"] != null)
                        {
                            artUri = (string)playlistChild["art_uri"];
                        }

                        // Get playlist child favourite status
                        bool isFavourite = false;
                        if (playlistChild["isFavourite"] != null)
                        {
                            isFavourite = (bool)playlistChild["isFavourite"];
                        }

                        // Get playlist child selected status
                        bool selected = false;
                        if (playlistChild["selected"] != null)
                        {
                            selected = (bool)playlistChild["selected"];
                        }

                        // Send playlist child to 4 series room
                        CPHub.PlaylistPage.SetListItem(cpId, id, (string)playlistChild["class"], HttpUtility.HtmlEncode((string)playlistChild["name"]), HttpUtility.HtmlEncode(artistStr), artUri, isFavourite, selected, index + j);

                        // If item is at active edit selection index, set as selected
                        if (CPHub.PlaylistPage.IsEditItemActive(cpId) && j == CPHub.PlaylistPage.GetActiveEditItemListIndex(cpId))
                        {
                            // The active edit index is a row on the page, so it is matched against
                            // j, not index + j. This restores the selection after a move lands the
                            // item on this page, and FinishEditLoading below then ends the edit
                            // started by the move.
                            Tools.log?.PrintCP(cpId, "Playlist", $"Selected item {j} from list as active edit item");
                            CPHub.PlaylistPage.SetEditActiveItem(cpId, j, false);
                            CPHub.PlaylistPage.SetEditSelected(cpId, true, j);
                            CPHub.PlaylistPage.SetEditSelectedAny(cpId, true);
                            playlistEditSelectReceived = true;
                        }
                        // Otherwise set as unselected
                        else
                        {
                            // Every other row is deselected so no edit highlight is left over from
                            // an earlier page.
                            CPHub.PlaylistPage.SetEditSelected(cpId, false, j);
                        }

                    }
                    Tools.log?.PrintCP(cpId, "Playlist", "Finished setting received playlist items");

                    CPHub.PlaylistPage.FinishPageLoading(cpId);

                    if (playlistEditSelectReceived)
                    {
                        CPHub.PlaylistPage.FinishEditLoading(cpId);
                    }
                }
            }
            
            // Called when Previous Playlist Page button is released
            public void PrevPage(string cpId)
            {
                // Check paging is available
                if (!PagingAvailable(cpId))
                {
                    return;
                }

                int currentPage = CPHub.PlaylistPage.GetCurrentPage(cpId);
                if (currentPage > 0)
                {
                    Tools.log?.PrintCP(cpId, "Airable", "Getting previous page...");
                
                    ChangePage(cpId, currentPage, CPHub.PlaylistPage.GetMaxPage(cpId), -1);
                }
                else
                {
                    Tools.log?.PrintCP(cpId, "Airable", "First airable page currently active. Can't go back a page");
                    // PagingAvailable already started loading and no request is sent, so loading
                    // has to end here or paging would stay blocked.
                    CPHub.PlaylistPage.FinishPageLoading(cpId);
                }
            }

            // Called when Next Playlist Page button is released
            public void NextPage(string cpId)
            {
                // Check paging is available
                if (!PagingAvailable(cpId))
                {
                    return;
                }

                int currentPage = CPHub.PlaylistPage.GetCurrentPage(cpId);
                int maxPage = CPHub.PlaylistPage.GetMaxPage(cpId);
                if (currentPage < maxPage)
                {
                    Tools.log?.PrintCP(cpId, "Playlist", "Getting next page...");

                    ChangePage(cpId, currentPage, maxPage, 1);
                }
                else
                {
                    Tools.log?.PrintCP(cpId, "Playlist", "Last page currently active. Can't go forward a page");
                    // Releases the loading flag set by PagingAvailable, as in PrevPage.
                    CPHub.PlaylistPage.FinishPageLoading(cpId);
                }
            }

            /// <summary>
            /// This is not a pure check. A true result also starts page loading, and that flag
            /// blocks further page changes until a browse response or a refused page change calls
            /// FinishPageLoading.
            /// </summary>
            public bool PagingAvailable(string cpId)
            {
                if (CPHub.PlaylistPage.IsPageLoading(cpId))
                {
                    Tools.log?.PrintCP(cpId, "Playlist", "Page load in progress. Ignoring page change request");
                    return false;
                }
                CPHub.PlaylistPage.StartPageLoading(cpId);
                return true;
            }

            /// <summary>
            /// direction is +1 or -1 and currentPage is the page before the move. Example: page 2,
            /// direction +1, page size 10 gives page 3 and start index 30. Button availability is
            /// judged against the new page.
            /// </summary>
            public void ChangePage(string cpId, int currentPage, int maxPage, int direction)
            {
                // Update current page
                currentPage += direction;

                // Send UpdatePageInfo call to update current page label
                CPHub.PlaylistPage.UpdatePageInfo(cpId, currentPage);

                // Enable or disable pagination buttons based on if another page is available
                CPHub.PlaylistPage.SetPrevPageAvailable(cpId, currentPage > 0);
                CPHub.PlaylistPage.SetNextPageAvailable(cpId, currentPage < maxPage);

                // Clear list and edit selection
                CPHub.PlaylistPage.ListClear(cpId);
                CPHub.PlaylistPage.EditDeselect(cpId);

                // Clear playlist list
                var module = CPHub.PlaylistModules.GetValue<PlaylistModule>(cpId);
                // The module list is replaced with an empty one before the new page is requested,
                // so rows of the old page cannot mix with the new ones.
                module.List = new PlaylistList()
                {
                    CurrentPage = 0,
                    Children = new Dictionary<int, PlaylistListChild>()
                };

                // Send PlaylistBrowse payload to Gateway
                string tag = CPHub.Playlist.GetTag(cpId);
                string sid = Tools.session.GetId(tag);
                int index = currentPage * CPHub.Playlist.MaxPageSize(cpId);
                gwClient.PlaylistBrowse(tag, sid, CPHub.GetSelectedRoom(cpId), index, CPHub.Playlist.MaxPageSize(cpId), 1);
            }

            private void SubscribePlaylist(string cpId, int page)
            {
                Tools.log?.PrintCP(cpId, "Playlist", "Subscribing to playlist...");

                // Loading is started here without the PagingAvailable check, so a subscribe goes
                // out even while another page load is running.
                CPHub.PlaylistPage.StartPageLoading(cpId);

                // Clear playlist list
                CPHub.PlaylistPage.ListClear(cpId);
                CPHub.PlaylistPage.ListInitialize(cpId);

                // Send PlaylistBrowse payload to Gateway
                string tag = CPHub.Playlist.GetTag(cpId);
                string sid = Tools.session.GetId(tag);
                int index = page * CPHub.Playlist.MaxPageSize(cpId);
                gwClient.PlaylistBrowse(tag, sid, CPHub.GetSelectedRoom(cpId), index, CPHub.Playlist.MaxPageSize(cpId), 1);
            }

            // Called when Playlist list button is released
            public void ListSelect(string cpId, int listIndex)
            {
                // If edit mode is active, set item as edit active item and exit function
                if (CPHub.PlaylistPage.GetEditActive(cpId))
                {
                    Tools.log?.PrintCP(cpId, "Playlist", $"Selected item {listIndex} from list as active edit item");
                    CPHub.PlaylistPage.SetEditActiveItem(cpId, listIndex, true);
                    return;
                }

                // Get selected item id from module
                int globalIndex = CPHub.PlaylistPage.GetCurrentPage(cpId) * CPHub.Playlist.MaxPageSize(cpId) + listIndex;
                // Converts a page row to a playlist position, e.g. page 1, row 3, page size 10
                // gives 13.
                string id = CPHub.PlaylistPage.GetItemId(cpId, globalIndex);

                // Send Room.Selecte command to Gateway
                gwClient.RoomSelect(Tools.MainTag, Tools.MainId, CPHub.GetSelectedRoom(cpId), id, "now");
            }

            // Called when Playlist favourite button is released
            public void ListFavouriteToggle(string cpId, int listIndex)
            {
                // Get selected item id from module
                int globalIndex = CPHub.PlaylistPage.GetCurrentPage(cpId) * CPHub.Playlist.MaxPageSize(cpId) + listIndex;
                // Same position maths as ListSelect. The favourite flag then flips on the UI
                // before the command goes out, without waiting for the gateway to confirm.
                string id = CPHub.PlaylistPage.GetItemId(cpId, globalIndex);

                // Get opposite of favourite from module
                bool on = !CPHub.PlaylistPage.GetItemFavouriteStatus(cpId, globalIndex);

                // Set item favourite status on SIMPL UI
                CPHub.PlaylistPage.SetItemFavouriteStatus(cpId, globalIndex, on);

                // Send Media.Favourite command
                gwClient.MediaFavourite(Tools.MainTag, Tools.MainId, id, on);
            }

            // Called when Delete All button is pressed
            public void DeleteAll(string cpId)
            {
                // Reset playlist module
                CPHub.PlaylistPage.Reset(cpId);

                // Set flag to deleting all
                CPHub.PlaylistPage.SetDeletingAllFlag(cpId, true);

                // Send Playlist.Clear command to Gateway
                gwClient.PlaylistClear(Tools.MainTag, Tools.MainId, CPHub.GetSelectedRoom(cpId));
            }

            //Toggle whether edit mode is active or not
            public void EditToggle(string cpId)
            {
                // If edit is active, deactivate
                if (CPHub.PlaylistPage.GetEditActive(cpId))
                {
                    // Ensure all item selects are reset
                    for (int i = 0; i < 50; i++)
                    {
                        // Clears a fixed 50 rows whatever the page size.
                        CPHub.PlaylistPage.SetEditSelected(cpId, false, i);
                    }
                    CPHub.PlaylistPage.SetEditActive(cpId, false);
                }
                // If edit is inactive, activate
                else
                {
                    // If active item is on current page then send select feedback
                    if (CPHub.PlaylistPage.IsEditItemActive(cpId))
                    {
                        // Maps the stored index to a row on the page, e.g. 12 with page size 10
                        // gives row 2.
                        CPHub.PlaylistPage.SetEditSelected(cpId, true, CPHub.PlaylistPage.GetActiveEditItemListIndex(cpId) % CPHub.Playlist.MaxPageSize(cpId));
                    }
                    CPHub.PlaylistPage.SetEditActive(cpId, true);
                }
            }

            // Called when playlist edit delete button is pressed
            public void Delete(string cpId)
            {
                // Don't handle delete if edit isn't active
                if (!CPHub.PlaylistPage.GetEditActive(cpId))
                {
                    Tools.log?.PrintCP(cpId, "Playlist", "A 'delete' edit request was made but editing is not active");
                    return;
                }
                
                // Get id of edited item
                string id = CPHub.PlaylistPage.GetActiveEditItemId(cpId);

                // Send command to remove item
                gwClient.PlaylistRemove(Tools.MainTag, Tools.MainId, CPHub.GetSelectedRoom(cpId), id);

                // Deselect item
                CPHub.PlaylistPage.EditDeselect(cpId);
            }

            // Called when playlist edit move to top button is pressed
            public void MoveToTop(string cpId)
            {
                // Don't handle if not editable
                if (!IsEditable(cpId, "move to top"))
                {
                    return;
                }

                // Don't handle if item is in first position
                if (CPHub.PlaylistPage.GetCurrentPage(cpId) == 0 && CPHub.PlaylistPage.GetActiveEditItemListIndex(cpId) <= 0)
                {
                    Tools.log?.PrintCP(cpId, "Playlist", "Already in first position of playlist, no action needed");
                    return;
                }
                
                // Get id of edited item
                string id = CPHub.PlaylistPage.GetActiveEditItemId(cpId);

                int currentPage = CPHub.PlaylistPage.GetCurrentPage(cpId);

                // Clear selct if item is on another page
                CPHub.PlaylistPage.StartEditLoading(cpId);
                // Page 0 with row 0 or earlier was already rejected as the first position. From a
                // later page the item leaves view, so the selection is dropped and edit loading
                // ends at once. On page 0 it lands in row 0 and stays selected until the browse
                // response ends edit loading.
                if (currentPage > 0)
                {
                    CPHub.PlaylistPage.EditDeselect(cpId);
                    CPHub.PlaylistPage.FinishEditLoading(cpId);
                }
                // Otherwise position on screen
                else
                {
                    CPHub.PlaylistPage.SetActiveEditItemListIndex(cpId, 0);
                }

                // Send command to move item to top
                gwClient.PlaylistMoveToTop(Tools.MainTag, Tools.MainId, CPHub.GetSelectedRoom(cpId), id);
            }

            // Called when playlist edit move up button is pressed
            public void MoveUp(string cpId)
            {
                // Don't handle if not editable
                if (!IsEditable(cpId, "move up"))
                {
                    return;
                }

                // Don't handle if item is in first position
                if (CPHub.PlaylistPage.GetCurrentPage(cpId) == 0 && CPHub.PlaylistPage.GetActiveEditItemListIndex(cpId) <= 0)
                {
                    Tools.log?.PrintCP(cpId, "Playlist", "Already in first position of playlist, no action needed");
                    return;
                }
                
                // Get id of edited item
                string id = CPHub.PlaylistPage.GetActiveEditItemId(cpId);

                // Move up
                int listIndex = CPHub.PlaylistPage.GetActiveEditItemListIndex(cpId) - 1;
                // The selection follows the item one row up. A row of -1 means it moved onto the
                // previous page.
                CPHub.PlaylistPage.SetActiveEditItemListIndex(cpId, listIndex);
                CPHub.PlaylistPage.StartEditLoading(cpId);
                // Clear select if item moves off the current page
                if (listIndex < 0)
                {
                    CPHub.PlaylistPage.EditDeselect(cpId);
                    CPHub.PlaylistPage.FinishEditLoading(cpId);
                }

                // Send command to move item up
                gwClient.PlaylistMoveUp(Tools.MainTag, Tools.MainId, CPHub.GetSelectedRoom(cpId), id);
            }

            // Called when playlist edit move down button is pressed
            public void MoveDown(string cpId)
            {
                // Don't handle if not editable
                if (!IsEditable(cpId, "move down"))
                {
                    return;
                }

                // Don't handle if item is in last position
                int currentPage = CPHub.PlaylistPage.GetCurrentPage(cpId);
                int maxPage = CPHub.PlaylistPage.GetMaxPage(cpId);
                // The last row on the last page is (total - 1) % page size, e.g. total 25 and page
                // size 10 gives row 4.
                if (currentPage == maxPage && CPHub.PlaylistPage.GetActiveEditItemListIndex(cpId) >= (CPHub.PlaylistPage.ListGetTotal(cpId) - 1) % CPHub.Playlist.MaxPageSize(cpId))
                {
                    Tools.log?.PrintCP(cpId, "Playlist", "Already in last position of playlist, no action needed");
                    return;
                }
                
                // Get id of edited item
                string id = CPHub.PlaylistPage.GetActiveEditItemId(cpId);

                // Move down
                int listIndex = CPHub.PlaylistPage.GetActiveEditItemListIndex(cpId) + 1;

                // Clear select if item moves off the current page
                CPHub.PlaylistPage.SetActiveEditItemListIndex(cpId, listIndex);
                CPHub.PlaylistPage.StartEditLoading(cpId);
                // A row equal to the page size means the item moved onto the next page.
                if (listIndex >= CPHub.Playlist.MaxPageSize(cpId))
                {
                    CPHub.PlaylistPage.EditDeselect(cpId);
                    CPHub.PlaylistPage.FinishEditLoading(cpId);
                }

                // Send command to move item down
                gwClient.PlaylistMoveDown(Tools.MainTag, Tools.MainId, CPHub.GetSelectedRoom(cpId), id);
            }

            // Called when playlist edit move to end button is pressed
            public void MoveToEnd(string cpId)
            {
                // Don't handle if not editable
                if (!IsEditable(cpId, "move to end"))
                {
                    return;
                }

                // Don't handle if item is in last position
                int currentPage = CPHub.PlaylistPage.GetCurrentPage(cpId);
                int maxPage = CPHub.PlaylistPage.GetMaxPage(cpId);
                if (currentPage == maxPage && CPHub.PlaylistPage.GetActiveEditItemListIndex(cpId) >= (CPHub.PlaylistPage.ListGetTotal(cpId) - 1) % CPHub.Playlist.MaxPageSize(cpId))
                {
                    Tools.log?.PrintCP(cpId, "Playlist", "Already in last position of playlist, no action needed");
                    return;
                }
                
                // Get id of edited item
                string id = CPHub.PlaylistPage.GetActiveEditItemId(cpId);

                // Clear selct if item is on another page
                CPHub.PlaylistPage.StartEditLoading(cpId);
                // Before the last page the item leaves view, so the selection is dropped. On the
                // last page it is placed on the final row, using the same formula as the
                // last-position check.
                if (currentPage < maxPage)
                {
                    CPHub.PlaylistPage.EditDeselect(cpId);
                    CPHub.PlaylistPage.FinishEditLoading(cpId);
                }
                // Otherwise position on screen
                else
                {
                    int listIndex = (CPHub.PlaylistPage.ListGetTotal(cpId) - 1) % CPHub.Playlist.MaxPageSize(cpId);
                    CPHub.PlaylistPage.SetActiveEditItemListIndex(cpId, listIndex);
                }

                // Send command to move item to end
                gwClient.PlaylistMoveToEnd(Tools.MainTag, Tools.MainId, CPHub.GetSelectedRoom(cpId), id);
            }

            /// <summary>
            /// The gates run in this order: edit mode on, an item selected, no edit action pending.
            /// Each move starts edit loading, so a second move is refused until the first ends.
            /// </summary>
            public bool IsEditable(string cpId, string request)
            {
                // Don't handle the request if edit isn't active
                if (!CPHub.PlaylistPage.GetEditActive(cpId))
                {
                    Tools.log?.PrintCP(cpId, "Playlist", "A '" + request + "' edit request was made but editing is not active");
                    return false;
                }

                // Don't handle the request if no item is selected
                if (!CPHub.PlaylistPage.IsEditItemActive(cpId))
                {
                    Tools.log?.PrintCP(cpId, "Playlist", "Editing is active but no item is selected. Ignoring '" + request + "' request");
                    return false;
                }

                // Don't handle any edit action if one is currently in progress
                if (CPHub.PlaylistPage.IsEditLoading(cpId))
                {
                    Tools.log?.PrintCP(cpId, "Playlist", "An edit action is currently in progress. Ignoring '" + request + "' request");
                    return false;
                }
                return true;
            }
}
}
