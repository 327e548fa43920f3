using System;
using System.Linq;
using Crestron.SimplSharp.Net;
using Crestron.ZaltaLio;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using IxleTor.Modules;

namespace IxleTor {
    /// <summary>
    /// Base class for one streaming service shared by all control points. Gateway replies arrive
    /// through Received and are routed to each linked control point whose session tag matches.
    /// Subclasses handle the service-specific payloads. Each control point needs four sessions
    /// (tabs, browse, collection and search) before its tabs are loaded.
    /// </summary>
    public abstract class StreamingService {
        readonly GatewayClient gwClient;
        readonly string name;
        public CPHub.StreamingService service;

        #region Received Messages

        // Abstract functions that child services need to override to handle the
        // service specific responses of the sessions linked to this Streaming Service.
        public abstract void ListBrowseReceived         ( string cpId, JObject listObj);
        public abstract void BrowseBrowseReceived       ( string cpId, JObject browseObj);
        public abstract void ContainersReceived         ( string cpId, int count, JToken containers);
        public abstract void BrowseCollectionReceived   ( string cpId, JObject browseObj);
        public abstract void MatchSearchReceived        ( string cpId, JObject matchObj);
        public abstract void BrowseTabsReceived         ( string cpId, JObject browseObj);
        public abstract void LoadPreviousTabs           ( string cpId );

        #endregion

        #region constructors and setup

        public StreamingService ( GatewayClient gwClient, string name, CPHub.StreamingService service) {
            this.gwClient = gwClient;
            this.name = name;
            this.service = service;
        }

        public void Update( string cpId, string serviceId, bool roomChanged ) {

            // A room change or an inactive service forces a full reset and re-initialisation. An
            // active service in the same room is left as it is.
            if (roomChanged == true || service.IsActive( cpId ) != true) {

                service.Reset( cpId );

                //turn the driver state off and then back on again to trigger a complete driver reset
                service.ServiceInitialize( cpId, serviceId );
                service.SetActive( cpId, true );

                CheckSessionsActive( cpId );
            }

        }
        /// <summary>
        /// When all four sessions already exist, the tabs load at once. Otherwise only the missing
        /// sessions are created, and LoadTabs runs later from SessionCreated once the last session
        /// id has been stored.
        /// </summary>
        void CheckSessionsActive(string cpId) {
            if (CheckTags(cpId) == true) {
                LoadTabs(cpId);
                return;
            }

            string serviceTabsTag = service.GetTabsTag(cpId);
            string serviceBrowseTag = service.GetBrowseTag( cpId );
            string serviceCollectionTag = service.GetCollectionTag( cpId );
            string serviceSearchTag = service.GetSearchTag( cpId );

            if (Tools.session.ContainsTag( serviceTabsTag ) != true) {
                Tools.log?.PrintCP(cpId, name, "Tabs session not yet created. Creating...");
                gwClient.SessionCreate(serviceTabsTag);
            }

            if (Tools.session.ContainsTag( serviceBrowseTag ) != true) {
                Tools.log?.PrintCP( cpId, name, "Browse session not yet created. Creating..." );
                gwClient.SessionCreate( serviceBrowseTag );
            }

            if (Tools.session.ContainsTag( serviceCollectionTag ) != true) {
                Tools.log?.PrintCP( cpId, name, "Playlist session not yet created. Creating..." );
                gwClient.SessionCreate( serviceCollectionTag );
            }

            if (Tools.session.ContainsTag( serviceSearchTag ) != true) {
                Tools.log?.PrintCP(cpId, name, "Search session not yet created. Creating...");
                gwClient.SessionCreate(serviceSearchTag);
            }
        }

        //Reset the metadata, button feedback and feedback name in the case of disabling the source
        public void Disable( string cpId ){

			service.Reset ( cpId );

            // Then set the available bool to false to get subscribed to ignore updates
            service.SetAvailable( cpId, false);

            // Marking the service inactive makes the next Update run a full reset and
            // re-initialisation.
            service.SetActive( cpId, false );

		}

        //the equivilent of a full reset, not from playing to disabled, but from being selected in control hub to going off selection in the control hub
		public void Reset( string cpId )
		{

			// Clearing the selected room first is the only thing this adds to Disable.
			service.SetSelectedRoom( cpId, "");

			Disable (cpId );

		}

        #region message out
        /// <summary>
        /// Every linked control point is checked, so a reply whose tag matches several control
        /// points is stored once per match. A tag that belongs to none of a control point's
        /// sessions is skipped.
        /// </summary>
        private void SessionCreated(JObject sessionObj, string tag) {
            //iterate through all the control points to see which CPs have connected the streaming service and which
            //ones are after this session
            for (int index = 0; index < CPHub.Count(); index++) {

                string cpId = CPHub.GetId(index);

                if (service.IsModuleLinked( cpId ) == true) {

                    if (service.GetTabsTag(cpId) == tag) {
                        Tools.log?.PrintCP( cpId, name, "Received session id for tabs sesion: " + (string)sessionObj[ "session" ] );
                        Tools.session.StoreSessionInfo(sessionObj);

                    } else if (service.GetBrowseTag( cpId ) == tag) {
                        Tools.log?.PrintCP( cpId, name, "Received session id for main sesion: " + (string)sessionObj[ "session" ] );
                        Tools.session.StoreSessionInfo( sessionObj );

                    } else if (service.GetCollectionTag( cpId ) == tag) {
                        Tools.log?.PrintCP( cpId, name, "Received session id for collection sesion: " + (string)sessionObj[ "session" ] );
                        Tools.session.StoreSessionInfo( sessionObj );

                    } else if (service.GetSearchTag( cpId ) == tag) {
                        Tools.log?.PrintCP( cpId, name, "Received session id for search sesion: " + (string)sessionObj[ "session" ] );
                        Tools.session.StoreSessionInfo(sessionObj);
                    } else {
                        continue;
                    }

                    //once all the sessions of the control point have been created the tabs are loaded
                    if (CheckTags(cpId) == true ) {
                        // Tabs load only when this reply completes the set of four sessions.
                        // Earlier replies just store their session.
                        LoadTabs(cpId);
                    } else {
                        continue;
                    }
                }
            }

            return;
        }

        //check if all the sessions have been created for this control point yet
        bool CheckTags(string cpId) {
            if (Tools.session.ContainsTag( service.GetTabsTag( cpId ) ) == true &&
                Tools.session.ContainsTag( service.GetBrowseTag( cpId ) ) == true &&
                Tools.session.ContainsTag( service.GetCollectionTag( cpId ) ) == true &&
                Tools.session.ContainsTag( service.GetSearchTag( cpId ) ) == true ) {
                return true;
            } else {
                return false;
            }
        }
        #endregion
        #endregion

        #region handle received
        /// <summary>
        /// Replies are dispatched on the request path. A favourite reply is only logged, and an
        /// unknown path is logged with its full body.
        /// </summary>
        public void Received ( JObject incoming, string requestPath, string tag ) {

            // Determine what the response was
            // Start with the session creation response
            // Then track the media responses
            switch (requestPath) {
                case "/session/create":
                    SessionCreated( incoming, tag );
                    break;

                case "/media/browse":
                    BrowseReceived(incoming, tag);
                    break;

                case "/media/list":
                    ListReceived(incoming, tag);
                    break;

                case "/media/match":
                    MatchReceived(incoming, tag);
                    break;

                case "/media/favourite":
                    Tools.log?.Print(name, "/media/favourite response received");
                    break;

                default:
                    Tools.log?.Print(name, "Received communication with no defined action: " +
                                                incoming.ToString(Newtonsoft.Json.Formatting.None));
                    break;
            }
        }

        //gets called when any browse or playlist messages are received.
        private void BrowseReceived( JObject browseObj, string tag ) {
            //iterate through all the control points to see which CPs have connected the service and which ones are after this message
            for (int index = 0; index < CPHub.Count(); index++) {

                string cpId = CPHub.GetId(index);

                if (service.IsModuleLinked( cpId ) == true) {

                    if (service.GetTabsTag( cpId ) == tag) {
                        BrowseTabsReceived( cpId, browseObj );

                    } else if (service.GetBrowseTag( cpId ) == tag) {
                        BrowseBrowseReceived( cpId, browseObj );

                    } else if (service.GetCollectionTag( cpId ) == tag) {
                        BrowseCollectionReceived( cpId, browseObj );

                    } else if (service.GetSearchTag( cpId ) == tag) {
                        BrowseSearchReceived( cpId, browseObj );

                    } else {
                        continue;
                    }
                }
            }
        }

        /// <summary>
        /// List replies only ever feed the browse session; a list reply on any other tag is
        /// dropped.
        /// </summary>
        void ListReceived(JObject listObj, string tag) {
            for (int index = 0; index < CPHub.Count(); index++) {
                string cpId = CPHub.GetId( index );

                //ignore messages that come in after services disabled
                if (service.IsModuleLinked( cpId ) == true) {
                    if (service.GetBrowseTag( cpId ) == tag) {
                        ListBrowseReceived( cpId, listObj );
                    }
                }
            }

            return;
        }

        /// <summary>
        /// Match replies only ever feed the search session.
        /// </summary>
        void MatchReceived(JObject matchObj, string tag) {
            for (int index = 0; index < CPHub.Count(); index++) {
                string cpId = CPHub.GetId(index);

                if (service.IsModuleLinked( cpId ) == true) {
                    if (service.GetSearchTag(cpId) == tag) {
                        MatchSearchReceived(cpId, matchObj); 
                    }
                }
            }
        }

        #endregion

        // Called from click handler
        // Tasks:
        //   1. Called when the Tidal button is clicked on the Control Hub
        public void Home(string cpId) {
            service.HomePageFlip(cpId);
        }

        // Called from click handler
        // Tasks:
        //   1. Called when the Browse button is clicked on the Control Hub
        public void Browse(string cpId) {
            service.BrowsePageFlip(cpId);
        }

        // Called from click handler
        // Tasks:
        //   1. Called when the Search button is clicked on the Control Hub
        public void Search(string cpId) {
            service.SearchPageFlip(cpId);
        }

        // Called from click handler
        // Tasks:
        //   1. Called when the Playlists button is clicked on the Control Hub
        public void Collection(string cpId, STREAMING_SERVICE_PAGES origin) {
            service.CollectionPageFlip(cpId, origin);
        }

        // Called from click handler
        // Tasks:
        //   1. Called when the Playlists return button is clicked on the Control Hub
        public void CollectionReturn(string cpId) {
            service.CollectionReturnPageFlip(cpId);
        }

        // Called from click handler
        // Tasks:
        //   1. Called when the actions button is clicked on the Control Hub
        public void Actions(string cpId, STREAMING_SERVICE_PAGES origin) {
            service.ActionsPageFlip(cpId, origin);
        }

        // Called from click handler
        // Tasks:
        //   1. Called when the custom action return button is clicked on the Control Hub
        public void ActionsReturn(string cpId) {
            service.ActionsReturnPageFlip(cpId);
        }

        // Called from click handler
        // Tasks:
        //   1. Called when the custom actions button is clicked on the Control Hub
        public void ActionsClearAndPlay(string cpId) {
            // The playlist is cleared before the item is queued "now". In the other order the
            // clear would remove what was just queued.
            gwClient.PlaylistClear(Tools.MainTag, Tools.MainId, CPHub.GetSelectedRoom(cpId));
            gwClient.RoomSelect(Tools.MainTag, Tools.MainId, CPHub.GetSelectedRoom(cpId), service.actions.GetItemId( cpId ), "now");
            // Shows a placeholder until the real metadata for the new item arrives.
            CPHub.SetMetadataLine1(cpId, "Loading...");
            CPHub.SetMetadataLine2(cpId, "");
            CPHub.SetMetadataLine3(cpId, "");
            CPHub.SetMetadataArtworkUri(cpId, "");
        }

        // Called from click handler
        // Tasks:
        //   1. Called when the actions play now a button is clicked on the Control Hub
        public void ActionsPlayNow(string cpId) {
            ActionsPlay(cpId, "now"); 
        }

        // Called from click handler
        // Tasks:
        //   1. Called when the actions play next button is clicked on the Control Hub
        public void ActionsPlayNext(string cpId) {
            ActionsPlay(cpId, "next");
        }

        // Called from click handler
        // Tasks:
        //   1. Called when the actions play later button is clicked on the Control Hub
        public void ActionsPlayLater(string cpId) {
            ActionsPlay(cpId, "last"); 
        }

        // Called from click handler
        // Tasks:
        //   1. Triggers the action button of the custom action page to run the play now action
        public void ActionsPlay(string cpId, string queue) {
            // queue is passed unchanged to RoomSelect; the callers use "now", "next" and "last".
            gwClient.RoomSelect(Tools.MainTag, Tools.MainId, CPHub.GetSelectedRoom(cpId), service.actions.GetItemId( cpId ), queue); 

            //if the action is Play Now set the metadata to a loading state otherwise don't set the
            //metadata as playlist actions don't update the metadata fields
            if(queue == "now") {
                CPHub.SetMetadataLine1(cpId, "Loading...");
                CPHub.SetMetadataLine2(cpId, "");
                CPHub.SetMetadataLine3(cpId, "");
                CPHub.SetMetadataArtworkUri(cpId, "");
            }
        }

        // Called from click handler
        // Tasks:
        //   1. Toggles the favourite status of the active action item
        public void ActionsFavouriteToggle(string cpId) {
            string mediaId = service.actions.GetItemId(cpId);
            bool? status = service.actions.GetItemFavouriteStatus(cpId);

            // An item whose favourite status is unknown cannot be toggled, so nothing is changed
            // or sent.
            if (status == null) {
                Tools.log?.PrintCP(cpId, "Favourite status of item is null. Ignoring favourite toggle");
                return;
            }

            bool toggledStatus = !status.Value;

            // The actions item is updated before the source is checked. For the browse active
            // list, the early return below leaves only this item flipped and sends no request.
            service.actions.SetItemFavouriteStatus(cpId, toggledStatus);
            string source = service.actions.GetItemSource(cpId);
            int index = service.actions.GetItemIndex(cpId);

            // A source string not listed here updates no list but still sends MediaFavourite.
            switch (source) {
                case "browse.activelist":
                    Tools.log?.PrintCP( cpId, "Can't favourite/unfavourite the active list of browse" );
                    return;
                case "browse.listitem":
                    service.browse.SetListItemFavouriteStatus(cpId, index, toggledStatus);
                    break;
                case "collection.activelist":
                    service.collection.SetActiveListFavouriteStatus( cpId, toggledStatus);
                    break;
                case "collection.list":
                case "collection.listitem":
                    service.collection.SetListItemFavouriteStatus( cpId, index, toggledStatus);
                    break;
                case "search.listitem":
                case "search.listcollection":
                    service.search.SetListItemFavouriteStatus( cpId, index, toggledStatus );
                    break;

            }

            gwClient.MediaFavourite(Tools.MainTag, Tools.MainId, mediaId, toggledStatus);
        }

        // Called from click handler
        // Tasks:
        //   1. Calls the driver command to call the function on the driver to send the message to the device
        public void ActionsSetToPin(string cpId, int pinIndex) {
            string mediaId = service.actions.GetItemId(cpId);
            string roomName = CPHub.GetSelectedRoom(cpId);

            // pinIndex is zero-based while gateway pin numbers start at 1, so index 0 sets pin 1.
            gwClient.SetPin(Tools.MainTag, Tools.MainId, roomName, pinIndex + 1, mediaId);
        }

        // Called from list function
        // Tasks:
        //   1. Populates the browse list with the received collections
        public void CollectionsReceived(string cpId, int index, int count, JToken items) {
            Tools.log?.PrintCP(cpId, name, string.Format("Receveived data for {0} collections starting at index: {1}", count, index));

            service.browse.SetActiveActionsAvailable(cpId, false);
            service.browse.SetPageSize(cpId, count);
            service.browse.SetCollectionsVisible(cpId, true);

            for (int i = 0; i < count; ++i) {
                var item = items[ i ];

                string description = "";
                string art_uri = "";
                bool isFavourite = false;

                if (item["isFavourite"] != null) {
                    isFavourite = (bool)item[ "isFavourite" ];
                }

                // album_artist wins over description when both are present.
                if (item["album_artist"] != null) {
                    description = (string)item[ "album_artist" ];
                } else if (item["description"] != null) {
                    description = (string)item[ "description" ];
                }

                if (item["art_uri"] != null) {
                    art_uri = (string)item[ "art_uri" ];
                }

                // The slot in the page is index modulo the browse page size plus i. With page size
                // 20 and a reply starting at 40, items land in slots 0 to count-1. count must not
                // exceed the entries in items. Names and descriptions are HTML-encoded; art URIs
                // are passed unchanged.
                service.browse.SetListCollection( cpId, (string)item[ "id" ],
                                                        (string)item[ "class" ],
                                                        HttpUtility.HtmlEncode( (string)item[ "name" ] ),
                                                        HttpUtility.HtmlEncode( description ),
                                                        art_uri,
                                                        isFavourite,
                                                        index % service.MaxBrowsePageSize( cpId ) + i);
            }

            Tools.log?.PrintCP(cpId, name, "Finished setting received collections");
        }

        // Called from list function
        // Tasks:
        //   1. Populates the browse list with the received items
        public void ItemsReceived(string cpId, int index, int count, JToken items) {
            Tools.log?.PrintCP(cpId, name, string.Format("Received data for {0} items starting at index: {1}", count, index));

            service.browse.SetActiveActionsAvailable(cpId, true);
            service.browse.SetPageSize(cpId, count);
            service.browse.SetItemsVisible(cpId, true);

            for (int i = 0; i < count; ++i) {
                var item = items[ i ];

                string album_artist = "";
                string album = "";
                string art_uri = "";
                bool isFavourite = false;

                if (item["isFavourite"] != null) {
                    isFavourite = (bool)item[ "isFavourite" ];
                }

                if (item[ "artist" ] != null) {
                    List<string> artists = new List<string>();

                    foreach ( JToken artistItem in item[ "artist" ] ) {
                        artists.Add( artistItem.ToString() );
                    }

                    // Several artists become one comma-joined line without spaces, e.g. ["A","B"]
                    // gives "A,B".
                    album_artist = string.Join( ",", artists );
                }

                if (item[ "album" ] != null) {
                    album = (string)item[ "album" ];
                }

                if (item[ "art_uri" ] != null) {
                    art_uri = (string)item[ "art_uri" ];
                }

                service.browse.SetListItem( cpId, (string)item[ "id" ],
                                                  (string)item[ "class" ],
                                                  HttpUtility.HtmlEncode( (string)item[ "name" ] ),
                                                  HttpUtility.HtmlEncode( album_artist ),
                                                  HttpUtility.HtmlEncode( album ),
                                                  art_uri,
                                                  isFavourite,
                                                  index % service.MaxBrowsePageSize( cpId ) + i);
            }

            service.browse.SetActiveActionsAvailable(cpId, true);
            Tools.log?.PrintCP(cpId, name, "Finished setting received items");
        }


        // Called from click handler
        // Tasks:
        //   1. Called when an browse item is selected in the list
        //   2. Gets the unique item id of the browse item and tells the media device to play it now in the selected room
        public void BrowseListItemSelect(string cpId, int itemIndex) {
            string itemId = service.browse.GetListItemId(cpId, itemIndex);

            string selectedRoom = CPHub.GetSelectedRoom(cpId);

            gwClient.RoomSelect(Tools.MainTag, Tools.MainId, selectedRoom, itemId, "now");
        }

        // Called from click handler
        // Tasks:
        //   1. Called when a browse page's listitem - eg list of tidal artists - is double clicked by the user
        //      in the control point.
        //   2. Should mirror simulation where after an item has been clicked is when the second list of item's tracks is loaded into the display
        public void BrowseListCollectionSelect(string cpId, int collectionIndex) {
            Tools.log?.PrintCP( cpId, name, "Browsing for collection..." );
            Collection(cpId, STREAMING_SERVICE_PAGES.BROWSE);   //flip to the collection page

            string collectionId = service.browse.GetListItemId(cpId, collectionIndex);

            // The page flip above happens even for a repeat. Only the reload is skipped when the
            // same collection is already active.
            if (service.collection.IsActive(cpId) && service.collection.GetActiveId(cpId) == collectionId) {
                //suppress request if its a repeat
                return;

            } else {
                // The collection header is copied from the clicked browse row before the browse
                // reply replaces the list.
                service.collection.Initialize(cpId, collectionId, 
                                              service.browse.GetListItemLine1( cpId, collectionIndex ),
                                              service.browse.GetListItemLine2(cpId, collectionIndex),
                                              service.browse.GetListItemArtworkUri(cpId, collectionIndex),
                                              service.browse.GetListItemFavouriteStatus(cpId, collectionIndex));

            }

            string sessionName = service.GetCollectionTag( cpId );
            string sessionId = Tools.session.GetId(sessionName);

            service.collection.StartPageLoading( cpId);
            // The first collection page is requested from 0 with the browse page size.
            gwClient.MediaBrowse(sessionName, sessionId, collectionId, 0, service.MaxBrowsePageSize( cpId ));
        }

        // Called from list function
        // Tasks:
        //   1. Gets called with a result of tracks from a collection from the media device
        //   2. Parses this data for the CP by populating the inputs on the collection list
        public void CollectionReceived(string cpId, int index, int count, JToken items) {
            Tools.log?.PrintCP(cpId, name, string.Format("Receveived data for {0} items starting at index: {1}", count, index));

            int offset = 0;

            // Skips whole pages so that only the last partial page is shown. With a collection
            // page size of 20, count 45 leaves count 5 and offset 40, showing items 40 to 44 in
            // slots 0 to 4. Count 40 stops at 20 and shows items 20 to 39. A count of 0 or less
            // leaves offset 0 and fills nothing.
            while (count > service.MaxCollectionPageSize( cpId )) {
                count -= service.MaxCollectionPageSize( cpId );
                offset += service.MaxCollectionPageSize( cpId );
            }

            //set the collection page size to zero so we know where the results came from
            service.collection.SetPageSize(cpId, 0);

            for (int i = 0; i < count; ++i) {
                //i is the index of the list response 
                //offset is the location of the start of results in the group of received results 

                var item = items[ i + offset ];

                string album_artist = ""; 
                string art_uri = "";
                string description = "";
                bool isFavourite = false;

                if (item["isFavourite"] != null) {
                    isFavourite = (bool)item[ "isFavourite" ];
                }

                if (item[ "artist" ] != null) {
                    List<string> artists = new List<string>();

                    foreach ( JToken artistItem in item[ "artist" ] ) {
                        artists.Add( artistItem.ToString() );
                    }

                    album_artist = string.Join( ",", artists );
                }

                if (item[ "album" ] != null) {
                    description = (string)item[ "album" ]; 
                }

                if (item[ "art_uri" ] != null) {
                    art_uri = (string)item[ "art_uri" ];
                }

                service.collection.SetListItem(   cpId, (string)item[ "id" ],
                                                        (string)item[ "class" ],
                                                        HttpUtility.HtmlEncode( (string)item[ "name" ] ),
                                                        HttpUtility.HtmlEncode( album_artist ),
                                                        HttpUtility.HtmlEncode( description ),
                                                        art_uri, 
                                                        isFavourite,
                                                        i);
            }

            //set the page size after the population of bools or the trigger will occur on the first incoming bool item
            service.collection.SetPageSize(cpId, count);

            service.collection.SetActiveActionsAvailable(cpId, true);
            Tools.log?.PrintCP(cpId, name, "Finished setting received collection");
        }

        // Called from list function
        // Tasks:
        //   1. Gets called with the result of an artist from the media device
        //   2. Parses this data for the CP by populating the inputs on the collection list
        public void ArtistReceived( string cpId, int index, int count, JToken items ) {
            Tools.log?.PrintCP( cpId, name, string.Format( "Receveived data for {0} artist items starting at index: {1}", count, index));

            // Set to the full count first, then cut down to trimmedCount once the loop stops.
            service.collection.SetPageSize(cpId, count);

            int trimmedCount = 0;

            for (int i = 0; i < count; ++i) {
                //i is the index of the list response 

                var item = items[ i ];

                string itemName = item["name"] == null ? "" : (string)item[ "name"];

                // Only the display name changes; the id and class stay those of the original
                // entry.
                if (itemName == "TIDAL Rising") {
                    itemName = "Top Tracks";
                }

                // The first suggested-artists or related-artists entry ends the list, and
                // everything after it is dropped. With six entries and the first such entry at
                // position 4, the page size becomes 4.
                if (itemName == "Suggested Artists" || itemName == "Related Artists") {
                    break; 
                }

                trimmedCount++;

                // Artist entries carry only a name, with no description, artwork or favourite
                // status. The name is not HTML-encoded.
                service.collection.SetListItem(cpId, (string)item[ "id" ], (string)item[ "class" ], itemName, 
                                               "","", "", 
                                               false, 
                                               i);
            }

            //set the page size after the population of bools or the trigger will occur on the first incoming bool item
            service.collection.SetPageSize(cpId, trimmedCount);

            service.collection.SetActiveActionsAvailable(cpId, true);
            Tools.log?.PrintCP( cpId, name, "Finished setting received artist" );
        }


        // Called from list function
        // Tasks:
        //   1. Gets called with the result of albums from the media device
        //   2. Parses this data for the CP by populating the inputs on the collection list
        public void AlbumsReceived(string cpId, int index, int count, JToken items) {
            Tools.log?.PrintCP(cpId, name, string.Format("Receveived data for {0} albums items starting at index: {1}", count, index));

            // An empty result becomes a single "md.empty" row so the list is never blank.
            // CollectionItemSelect and CollectionItemAction ignore that row.
            if (count == 0) {
                service.collection.SetPageSize(cpId, 1);
                service.collection.SetListItem( cpId, "", "md.empty", "", "", "", "", false, 0);
            } else {
                service.collection.SetPageSize(cpId, count);

                for (int i = 0; i < count; ++i) {

                    var item = items[ i ];

                    string itemName = item["name"] == null ? "" : (string)item[ "name"];
                    string album_artist = item["album_artist"] == null ? "" : (string)item[ "album_artist"];
                    string art_uri = item["art_uri"] == null ? "" : (string)item[ "art_uri"];

                    // Rows are placed at index modulo the collection page size plus i, as in the
                    // browse lists.
                    service.collection.SetListItem(cpId, (string)item[ "id" ],
                            (string)item[ "class" ],
                            itemName,
                            album_artist,
                            "",
                            art_uri,
                            false,
                            index % service.MaxCollectionPageSize( cpId ) + i);
                }
            }

            // Album lists offer no active actions.
            service.collection.SetActiveActionsAvailable(cpId, false);
            Tools.log?.PrintCP(cpId, name, "Finished setting received collection of albums");
        }

        // Called from click handler
        // Tasks:
        //   1. Clears the playlist and plays the active collection now
        public void CollectionActiveClearAndPlay(string cpId) {
            gwClient.PlaylistClear(Tools.MainTag, Tools.MainId, CPHub.GetSelectedRoom(cpId));
            gwClient.RoomSelect(Tools.MainTag, Tools.MainId, CPHub.GetSelectedRoom(cpId), service.collection.GetActiveId( cpId ), "now");
            CPHub.SetMetadataLine1(cpId, "Loading...");
            CPHub.SetMetadataLine2(cpId, "");
            CPHub.SetMetadataLine3(cpId, "");
            CPHub.SetMetadataArtworkUri(cpId, "");
        }

        // Called from click handler
        // Tasks:
        //   1. Adds the active collection to the end of the playlist
        public void CollectionActivePlayLater(string cpId) {
            gwClient.RoomSelect(Tools.MainTag, Tools.MainId, CPHub.GetSelectedRoom(cpId), service.collection.GetActiveId( cpId), "last");
        }

        // Called from click handler
        // Tasks:
        //   1. Gets the next page of the collection. Only allowed if there is an active browse container. Next page
        //      navigation only works if there are more items that a single response can handle.
        //   2. Updates the page status info as we move through the collections so the device can have a record of 
        //      what page of the list view the user is on. Required for if the user moves to the browse page while
        //      still on the playlist page
        public void CollectionNextPage( string cpId ) {

            // CollectionPagingAvailable also marks a page load as started. Each path below
            // therefore either sends a request or calls FinishPageLoading to release it.
            if (CollectionPagingAvailable( cpId ) != true) {
                return;
            }

            int currentPage = service.collection.GetCurrentPage( cpId );
            int maxPage = service.collection.GetMaxPage( cpId );

            // Pages run from 0 to maxPage inclusive, so maxPage is the last page that can be
            // shown.
            if (currentPage < maxPage) {
                Tools.log?.PrintCP(cpId, name, "Getting next page...");
                CollectionChangePage( cpId, currentPage, maxPage, 1);

            } else {
                Tools.log?.PrintCP(cpId, name, "Last collection page currently active. Can't go forward a page");
                service.collection.FinishPageLoading( cpId );
            }
        }

        // Called from click handler
        // Tasks:
        //   1. Gets the prev page of the collection. Only allowed if there is an active browse container. Prev page
        //      navigation only works if there are more items that a single response can handle.
        //   2. Updates the page status info as we move through the collections so the device can have a record of 
        //      what page of the list view the user is on. Required for if the user moves to the browse page while
        //      still on the playlist page
        public void CollectionPrevPage(string cpId) {
            if (CollectionPagingAvailable( cpId ) != true) {
                return;
            }

            int currentPage = service.collection.GetCurrentPage( cpId );
            int maxPage = service.collection.GetMaxPage( cpId );

            if (currentPage > 0) {
                Tools.log?.PrintCP(cpId, name, "Getting previous page...");
                CollectionChangePage(cpId, currentPage, maxPage, -1);

            } else {
                Tools.log?.PrintCP(cpId, name, "First collection page currently active. Can't go back a page");
                service.collection.FinishPageLoading( cpId );
            }
        }

        /// <summary>
        /// Besides checking, this starts the page load on success. A caller that then sends nothing
        /// must finish it. Any page load already in progress blocks another.
        /// </summary>
        public bool CollectionPagingAvailable(string cpId) {

            //if a container isn't active make an early return
            if (service.collection.IsActive( cpId) != true) {
                Tools.log?.PrintCP(cpId, name, "No container is active. Ignoring next page request");
                return false;
            }

            //if a page load is in progress make an early return
            if (service.collection.IsPageLoading( cpId ) == true) {
                Tools.log?.PrintCP(cpId, name, "Page load in progress. Ignoring next page request");
                return false;
            }

            service.collection.StartPageLoading( cpId );

            return true;
        }

        /// <summary>
        /// direction is +1 or -1. The prev and next flags use the new page, and from is the page
        /// times the page size: page 2 with size 20 requests from 40.
        /// </summary>
        public void CollectionChangePage(string cpId, int currentPage, int maxPage, int direction) {

            currentPage += direction;

            service.collection.UpdatePageInfo(cpId, currentPage);

            service.collection.SetPrevPageAvailable( cpId, currentPage > 0 );
            service.collection.SetNextPageAvailable(cpId, currentPage < maxPage);

            string containerId = service.collection.GetActiveId( cpId);
            int from = currentPage * service.MaxCollectionPageSize( cpId );
            string sessionName = service.GetCollectionTag( cpId );
            string sessionId = Tools.session.GetId(sessionName);

            gwClient.MediaBrowse(sessionName, sessionId, containerId, from, service.MaxCollectionPageSize( cpId ));
        }


        // Called from click handler
        // Tasks:
        //   1. Called when an Collection list container - containing a name and artwork - is clicked once by the user in the Control Hub
        //   2. Checks if its a album or a container, for container or album sends a browse request to the media device, otherwise plays it now
        public void CollectionItemSelect(string cpId, int collectionIndex) {
            // The class decides between browsing into a container and playing the item. Only the
            // plain "md.container" path marks a page load; album containers browse without it.
            string serviceClass = service.collection.GetListItemClass(cpId, collectionIndex);

            if (serviceClass == "md.empty") {
                Tools.log?.PrintCP(cpId, service.name, "Empty collection, ignoring request");
                return;
            } else if (serviceClass == "md.container") {
                string collectionContainerId = service.collection.GetListItemId(cpId, collectionIndex);
                // NewList takes the container id before the request so the reply fills a fresh
                // list.
                service.collection.NewList(cpId, collectionContainerId);

                string sessionName = service.GetCollectionTag(cpId);
                string sessionId = Tools.session.GetId(sessionName);

                service.collection.StartPageLoading( cpId);
                gwClient.MediaBrowse(sessionName, sessionId, collectionContainerId, 0, service.MaxCollectionPageSize( cpId ));
            } else if (serviceClass == "md.container.tidal.album" || serviceClass == "md.container.qobuz.album" ) {
                string collectionContainerId = service.collection.GetListItemId(cpId, collectionIndex);
                service.collection.NewList(cpId, collectionContainerId);

                string sessionName = service.GetCollectionTag(cpId);
                string sessionId = Tools.session.GetId(sessionName);

                gwClient.MediaBrowse(sessionName, sessionId, collectionContainerId, 0, service.MaxCollectionPageSize( cpId ));
            } else if (serviceClass == "md.album.tidal" || serviceClass == "md.album.qobuz") {
                Tools.log?.PrintCP( cpId, name, "Browsing for collection..." );
                
                //message sent by control point is for a album track page browse
                //this is a collection page so it needs to stored as a collection
                string containerId = service.collection.GetListItemId( cpId, collectionIndex);

                // The header is read from the clicked row before the browse reply overwrites the
                // collection list.
                service.collection.Initialize( cpId, containerId, service.collection.GetListItemLine1(cpId, collectionIndex), 
                                                              service.collection.GetListItemLine2( cpId, collectionIndex), 
                                                              service.collection.GetListItemArtworkUri( cpId, collectionIndex), 
                                                              service.collection.GetListItemFavouriteStatus( cpId, collectionIndex));

                string sessionName = service.GetCollectionTag( cpId );
                string sessionId = Tools.session.GetId(sessionName);

                gwClient.MediaBrowse(sessionName, sessionId, containerId, 0, service.MaxCollectionPageSize( cpId ));
            } else {
                //default to playing the item now
                gwClient.RoomSelect(Tools.MainTag, Tools.MainId, CPHub.GetSelectedRoom(cpId), service.collection.GetListItemId(cpId, collectionIndex), "now");
            } 
        }

        // Called from click handler
        // Tasks:
        //   1. Called when the action of a Collection list item is selected by the user in the Control Hub
        //   2. For containers acts as a normal select, for other items opens the actions for the item
        public void CollectionItemAction(string cpId, int collectionIndex) {
            string serviceClass = service.collection.GetListItemClass(cpId, collectionIndex);

            // "md.empty" rows are ignored. Containers have no action page, so an action click on
            // one acts as a normal select.
            if (serviceClass == "md.empty") {
                Tools.log?.PrintCP(cpId, service.name, "Empty collection, ignoring request");
                return;
            } else if (serviceClass == "md.container" || serviceClass == "md.container.tidal.album" || serviceClass == "md.container.qobuz.album") {
                // It is a container so act as if normal click handler, as action functionality not available
                CollectionItemSelect(cpId, collectionIndex);
            } else {                
                // The action item is taken from the module's active collection list at the same
                // index as the clicked row.
                ListChild item = service.serviceModules.GetValue<StreamingServiceModule>(cpId).CollectionActiveList.Children[ collectionIndex ];
                service.serviceModules.GetValue<StreamingServiceModule>(cpId).ActiveActionItemInitialize(item, STREAMING_SERVICE_PAGES.COLLECTION);
            }
        }


        public void BrowseSearchReceived(string cpId, JObject browseObj) {
        }

        // Called from list function
        // Tasks:
        //   1. Populates the search list with the received artists
        public void SearchArtistsReceived(string cpId, int index, int count, JToken items) {

            Tools.log?.PrintCP(cpId, service.name, string.Format("Receveived search data for {0} tidal artist starting at index: {1}", count, index));

            service.search.SetPageSize( cpId, count);
            service.search.SetListCollectionsVisible( cpId, true);

            // Search results are placed by i alone, so each reply fills the page from slot 0
            // whatever its start index.
            for (int i = 0; i < count; ++i) {
                var item = items[ i ];

                string art_uri = "";
                bool isFavourite = false;

                if (item["isFavourite"] != null) {
                    isFavourite = (bool)item[ "isFavourite" ];
                }

                if (item["art_uri"] != null) {
                    art_uri = (string)item[ "art_uri" ];
                }


                service.search.SetListCollection( cpId, (string)item[ "id" ],
                                                        (string)item[ "class" ],
                                                        HttpUtility.HtmlEncode( (string)item[ "name" ] ),
                                                        "",
                                                        art_uri, 
                                                        isFavourite, 
                                                        i);
            }

            Tools.log?.PrintCP(cpId, service.name, "Finished setting received tidal search results (artist)");
        }

        // Called from list function
        // Tasks:
        //   1. Populates the search list with the received tracks
        public void SearchTracksReceived(string cpId, int index, int count, JToken items) {

            Tools.log?.PrintCP(cpId, service.name, string.Format("Receveived search data for {0} track starting at index: {1}", count, index));

            service.search.SetPageSize( cpId, count);
            service.search.SetListItemsVisible( cpId, true);

            for (int i = 0; i < count; ++i) {
                var item = items[ i ];

                string album_artist = "";
                string album = "";
                string art_uri = "";
                bool isFavourite = false;

                if (item["isFavourite"] != null) {
                    isFavourite = (bool)item[ "isFavourite" ];
                }

                if (item[ "artist" ] != null) {
                    List<string> artists = new List<string>();

                    foreach ( JToken artistItem in item[ "artist" ] ) {
                        artists.Add( artistItem.ToString() );
                    }

                    album_artist = string.Join( ",", artists );
                }

                if (item[ "album" ] != null) {
                    album = (string)item[ "album" ]; 
                }

                if (item[ "art_uri" ] != null) {
                    art_uri = (string)item[ "art_uri" ];
                }

                service.search.SetListItem(   cpId, (string)item[ "id" ],
                                                    (string)item[ "class" ],
                                                    HttpUtility.HtmlEncode( (string)item[ "name" ] ),
                                                    album_artist,
                                                    album, 
                                                    art_uri, 
                                                    isFavourite,
                                                    i);
            }

            Tools.log?.PrintCP(cpId, "Airable", "Finished setting received tidal search results (tracks)");
        }

        // Called from list function
        // Tasks:
        //   1. Populates the search list with the received albums
        public void SearchAlbumsReceived (string cpId, int index, int count, JToken items) {
            Tools.log?.PrintCP(cpId, service.name, string.Format("Receveived search data for {0} tidal albums starting at index: {1}", count, index));

            service.search.SetPageSize( cpId, count);
            service.search.SetListCollectionsVisible( cpId, true);

            for (int i = 0; i < count; ++i) {
                var item = items[ i ];

                string album_artist = "";
                string art_uri = "";
                bool isFavourite = false;

                if (item["isFavourite"] != null) {
                    isFavourite = (bool)item[ "isFavourite" ];
                }

                if (item["album_artist"] != null) {
                    album_artist = (string)item[ "album_artist" ];
                }

                if (item["art_uri"] != null) {
                    art_uri = (string)item[ "art_uri" ];
                }


                service.search.SetListCollection( cpId, (string)item[ "id" ],
                                                        (string)item[ "class" ],
                                                        HttpUtility.HtmlEncode( (string)item[ "name" ] ),
                                                        album_artist,
                                                        art_uri, 
                                                        isFavourite, 
                                                        i);
            }

            Tools.log?.PrintCP(cpId, "Airable", "Finished setting received tidal search results (albums)");
        }

        // Called from list function
        // Tasks:
        //   1. Populates the search list with the received playlists
        public void SearchPlaylistsReceived(string cpId, int index, int count, JToken items) {
            Tools.log?.PrintCP(cpId, service.name, string.Format("Receveived search data for {0} tidal playlists starting at index: {1}", count, index));

            service.search.SetPageSize( cpId, count);
            service.search.SetListCollectionsVisible( cpId, true);

            for (int i = 0; i < count; ++i) {
                var item = items[ i ];

                string description = "";
                string art_uri = "";
                bool isFavourite = false;

                if (item["isFavourite"] != null) {
                    isFavourite = (bool)item[ "isFavourite" ];
                }

                if (item["description"] != null) {
                    description = (string)item[ "description" ];
                }

                if (item["art_uri"] != null) {
                    art_uri = (string)item[ "art_uri" ];
                }


                service.search.SetListCollection( cpId, (string)item[ "id" ],
                                                        (string)item[ "class" ],
                                                        HttpUtility.HtmlEncode( (string)item[ "name" ] ),
                                                        description,
                                                        art_uri, 
                                                        isFavourite, 
                                                        i);
            }

            Tools.log?.PrintCP(cpId, "Airable", "Finished setting received tidal search results (playlists)");
        }


        // Called from click handler
        // Tasks:
        //   1. Runs a new search with the given search argument
        public void Search( string cpId, string searchArg ) {

            //make an early return if the search parameter is empty
            if(string.IsNullOrEmpty(searchArg)) {
                Tools.log?.PrintCP(cpId, "Airable", "Search argument is empty. Ignoring search request");
                return;
            }

            //make an early return if a search is already in progress
            if(service.search.IsPageLoading(cpId) == true) {
                Tools.log?.PrintCP(cpId, "Airable", "Search load in progress. Ignoring search request");
                return;
            }

            // The loading flag is set before the request, and further searches are refused until
            // it is cleared.
            service.search.StartPageLoading( cpId);

            //check if there is an existing search type and use that if there is
            string searchClass = service.search.GetActiveSearchType(cpId);

            // With no earlier category, searches default to artists and remember that choice. A
            // later text search keeps the last chosen category.
            if (string.IsNullOrEmpty(searchClass)) {
                searchClass = "audio.artist";
                service.search.SetActiveSearchType( cpId, searchClass );
            }

            // The stored search text is what gets sent, so category and page changes reuse it.
            service.search.SetActiveSearch(cpId, searchArg);

            RunSearch( cpId, service.search.GetActiveSearch( cpId), searchClass);
        }

        public void SearchArtists(string cpId) {
            SearchCategory(cpId, "audio.artist");
        }

        public void SearchTracks(string cpId) {
            SearchCategory( cpId, "audio.tracks");
        }

        public void SearchAlbums(string cpId) {
            SearchCategory( cpId, "audio.album");
        }

        public void SearchPlaylists( string cpId ) {
            SearchCategory(cpId, "audio.playlist");
        }

        /// <summary>
        /// Changing category reruns the stored search text. Without an earlier search there is
        /// nothing to rerun.
        /// </summary>
        public void SearchCategory(string cpId, string searchClass) {

            //make an early return if there is no active search
            if(string.IsNullOrEmpty( service.search.GetActiveSearch(cpId ) ) == true ) {
                Tools.log?.PrintCP(cpId, "Airable", "No active search. Ignoring");
                return;
            }

            //make an early return if a search is already in progress
            if(service.search.IsPageLoading(cpId) == true) {
                Tools.log?.PrintCP(cpId, "Airable", "Search load in progress. Ignoring search request");
                return;
            }

            service.search.StartPageLoading( cpId);
            service.search.SetActiveSearchType(cpId, searchClass);

            RunSearch(cpId, service.search.GetActiveSearch(cpId), searchClass);
        }

        public void RunSearch(string cpId, string searchArg, string searchClass) {
            Tools.log?.PrintCP(cpId, name, "Running new search: " + searchArg);

            // The list is cleared and reinitialised so results of the previous search or category
            // never mix with the new ones. Every new search starts at result 0.
            service.search.ListClear(cpId);
            service.search.ListInitialize(cpId);

            string serviceId = service.GetServiceId(cpId);
            string sessionName = service.GetSearchTag(cpId);
            string sessionId = Tools.session.GetId(sessionName);

            gwClient.MediaMatch( sessionName, sessionId, serviceId, searchClass, searchArg, 0, service.MaxSearchPageSize( cpId ));
        }

        public void SearchPrevPage(string cpId) {
            if (SearchPagingAvailable( cpId ) != true) {
                return;
            }

            int currentPage = service.search.GetCurrentPage( cpId );

            if (currentPage > 0) {
                Tools.log?.PrintCP(cpId, name, "Getting previous page...");
                SearchChangePage(cpId, currentPage, service.search.GetMaxPage( cpId ), -1);

            } else {
                Tools.log?.PrintCP(cpId, name, "First tidal page currently active. Can't go back a page");
                service.search.FinishPageLoading( cpId );
            }
        }

        public void SearchNextPage(string cpId) {
            if (SearchPagingAvailable(cpId) != true) {
                return;
            }

            int currentPage = service.search.GetCurrentPage( cpId );
            int maxPage = service.search.GetMaxPage( cpId );

            if (currentPage < maxPage) {
                Tools.log?.PrintCP(cpId, name, "Getting next page...");
                SearchChangePage(cpId, currentPage, maxPage, 1);

            } else {
                Tools.log?.PrintCP(cpId, name, "Last tidal page currently active. Can't go forward a page");
                service.search.FinishPageLoading( cpId );
            }
        }

        /// <summary>
        /// Follows the same paging rule as collections, but the list is cleared before the request.
        /// from is the page times the search page size, e.g. page 3 with size 10 gives 30.
        /// </summary>
        public void SearchChangePage(string cpId, int currentPage, int maxPage, int direction) {
            currentPage += direction;

            service.search.UpdatePageInfo(cpId, currentPage);

            service.search.SetPrevPageAvailable(cpId, currentPage > 0);
            service.search.SetNextPageAvailable(cpId, currentPage < maxPage);

            service.search.ListClear(cpId);

            string sessionName = service.GetSearchTag( cpId );
            string sessionId = Tools.session.GetId(sessionName);

            //from is the start point of the result set
            int from = currentPage * service.MaxSearchPageSize( cpId );

            gwClient.MediaMatch( sessionName, sessionId, service.GetServiceId(cpId), service.search.GetActiveSearchType(cpId), service.search.GetActiveSearch( cpId ), from, service.MaxSearchPageSize( cpId ));
        }

        /// <summary>
        /// As with CollectionPagingAvailable, a successful check leaves the search page load
        /// started.
        /// </summary>
        public bool SearchPagingAvailable( string cpId ) {

            //if a search isn't active make an early return
            if( service.search.IsActive( cpId ) != true) {
                Tools.log?.PrintCP(cpId, name, "No tidal search is active. Ignoring next page request");
                return false;
            }

            //if a page load is in progress make an early return
            if (service.search.IsPageLoading( cpId ) == true) {
                Tools.log?.PrintCP(cpId, name, "Page load in progress. Ignoring next page request");
                return false;
            }

            service.search.StartPageLoading( cpId);

            return true;
        }

        // Called from click handler
        // Tasks:
        //   1. Called when an Search list container is clicked by the user
        //   2. Flips to the collection page and browses the contents of the selected container
        public void SearchListCollectionSelect(string cpId, int collectionIndex) {
            Tools.log?.PrintCP( cpId, name, "Browsing for collection..." );

            // Flips to the collection page even when the request below is suppressed as a repeat.
            Collection( cpId, STREAMING_SERVICE_PAGES.SEARCH);   //flip to the collection page

            string collectionId = service.search.GetListItemId(cpId, collectionIndex);

            if (service.collection.IsActive(cpId) && service.collection.GetActiveId(cpId) == collectionId) {
                //suppress request if its a repeat
                return;
            } else {
                service.collection.Initialize(cpId, collectionId,
                                           service.search.GetListItemLine1( cpId, collectionIndex),
                                           service.search.GetListItemLine2( cpId, collectionIndex),
                                           service.search.GetListItemArtworkUri(cpId, collectionIndex),
                                           service.search.GetListItemFavouriteStatus(cpId, collectionIndex));

            }

            string sessionName = service.GetCollectionTag( cpId );
            string sessionId = Tools.session.GetId(sessionName);

            service.collection.StartPageLoading( cpId);
            // The collection is browsed from 0 with the search page size.
            gwClient.MediaBrowse(sessionName, sessionId, collectionId, 0, service.MaxSearchPageSize( cpId ));
        }

        // Called from click handler
        // Tasks:
        //   1. Called when an Search list item is clicked by the user
        public void SearchListItemSelect(string cpId, int itemIndex) {
            string itemId = service.search.GetListItemId(cpId, itemIndex);

            string selectedRoom = CPHub.GetSelectedRoom(cpId);

            gwClient.RoomSelect(Tools.MainTag, Tools.MainId, selectedRoom, itemId, "now");
        }


        public void LoadTabs( string cpId ) {
            Tools.log?.PrintCP(cpId, name, "Loading tabs to control point...");

            string sessionName = service.GetTabsTag( cpId );
            string sessionId = Tools.session.GetId(sessionName);

            // Previously stored tabs are shown first, before the fresh tab list is requested.
            LoadPreviousTabs( cpId);

            // The service id is browsed as the root container, asking for up to 20 entries from 0.
            gwClient.MediaBrowse(sessionName, sessionId, service.GetServiceId( cpId ), 0, 20); //request a level 20 containers
        }

        //flip to the browse page and, if the tab isn't already active, request the contents of the new tab
        public void LoadTab(string cpId, string tabId, string tabClass, string tabName) {
            // Always flips to the browse page. The tab is reloaded only if its name differs from
            // the active one, so two tabs with the same name count as one.
            Browse( cpId );

            if(service.browse.GetActiveTabName( cpId) == tabName) {
                return;
            }

            // The browse state is reset before the new tab name is stored, so nothing from the
            // previous tab survives.
            service.browse.Reset( cpId );

            service.browse.SetActiveTabName( cpId, tabName);

            string sessionName = service.GetBrowseTag( cpId );
            string sessionId = Tools.session.GetId(sessionName);


            //requests first 20
            gwClient.MediaList(sessionName, sessionId, tabId, tabClass, 0, 20);
        }

        /// <summary>
        /// Moves one level up the genre stack and replays its stored children synchronously, so
        /// this method finishes the page load it started.
        /// </summary>
        public void BrowseContainerReturn(string cpId) {

            if (service.browse.IsPageLoading( cpId ) == true) {
                Tools.log?.PrintCP(cpId, name, "Browse page load in progress. Ignoring previous page request");
                return;
            }

            service.browse.StartPageLoading( cpId);

            Tools.log?.PrintCP(cpId, name, "Moving up through browse container stack...");

            JToken containers = service.browse.GenresReturn( cpId)["data"]["children"];

            int count = containers.Count();

            ContainersReceived( cpId, count, containers);

            service.browse.FinishPageLoading( cpId);
        }

        // Called from click handler
        // Tasks:
        //   1. Called when an Browse list container - containing a name and artwork - is double clicked by the user in the Control Hub
        //   2. First message created on the click chain for browsing. Determines whether to go forward with the browse sequence
        public void BrowseContainerSelect( string cpId, int containerIndex ) {

            // The loading flag set below blocks further selects and paging until it is cleared.
            if (service.browse.IsPageLoading( cpId ) == true) {
                Tools.log?.PrintCP(cpId, name, "Browse page load in progress. Ignoring previous page request");
                return;
            }

            service.browse.StartPageLoading( cpId);

            Tools.log?.PrintCP(cpId, name, "New container selected. Initializing new active container...");

            string containerName = service.browse.GetContainerName(cpId, containerIndex);
            string containerId = service.browse.GetContainerId(cpId, containerIndex);

            // Inside genres the stack depth decides what happens. At depth 1, "My Playlists" opens
            // as a list while other containers add a genre level. At depth 2 the container opens
            // as a list. At depth 3 a stored reply for the same container is replayed instead of
            // asking the device again. Other depths send nothing.
            if(service.browse.IsGenresActive(cpId) == true) {

                int levelSize = service.browse.GenresStackSize( cpId);

                if(levelSize == 1) {
                    if (service.browse.GetContainerName(cpId, containerIndex) == "My Playlists") {
                        service.browse.HighlightContainer(cpId, containerIndex);
                        service.browse.ListInitialize(cpId, containerId, containerName);
                        ContainerBrowse(cpId, containerId, 0);
                    } else {
                        service.browse.SetGenresName(cpId, containerName);
                        ContainerBrowse(cpId, containerId, 0);
                    }

                } else if(levelSize == 2) {
                    service.browse.HighlightContainer(cpId, containerIndex);
                    service.browse.ListInitialize(cpId, containerId, containerName);
                    ContainerBrowse(cpId, containerId, 0);

                } else if(levelSize == 3) {
                    if (service.browse.CheckPreviousBrowseRequest(cpId, containerId) == true) {
                        JObject browseObj = service.browse.GetPreviousBrowseRequest( cpId);

                        service.browse.HighlightContainer(cpId, containerIndex);
                        service.browse.ListInitialize(cpId, containerId, containerName);
                        BrowseBrowseReceived(cpId, browseObj); //process the request as if it was a receive message. 
                    } else {
                        // A different container at depth 3 starts a new genre request before
                        // browsing.
                        service.browse.NewGenreBrowseRequest( cpId);
                        service.browse.HighlightContainer(cpId, containerIndex);
                        service.browse.ListInitialize(cpId, containerId, containerName);
                        ContainerBrowse(cpId, containerId, 0);
                    }
                }
            } else {
                service.browse.HighlightContainer(cpId, containerIndex);
                service.browse.ListInitialize(cpId, containerId, containerName);
                ContainerBrowse(cpId, containerId, 0);
            }
        }

        // Tasks:
        //   1. Requests the contents of a browse container page from the media device
        public void ContainerBrowse( string cpId, string containerId, int page ) {
            Tools.log?.PrintCP(cpId, name, "Browsing for container...");

            service.browse.ListClear(cpId);

            // The cached reply is replayed at once, but there is no return, so the request below
            // is still sent and its reply is handled as well.
            if(service.browse.GetLastBrowseRequestId(cpId) == containerId) {
                //if the request is the same as the last call, replay the last browse response
                BrowseBrowseReceived(cpId, service.browse.GetLastBrowseResponse( cpId)); //process the request as if it was a receive message. 

            } 

            service.browse.SetLastBrowseRequestId(cpId, containerId);

            string sessionName = service.GetBrowseTag( cpId);
            string sessionId = Tools.session.GetId(sessionName);

            // from is the page times the browse page size; page 1 with size 20 asks from 20.
            int from = page * service.MaxBrowsePageSize( cpId);

            gwClient.MediaBrowse(sessionName, sessionId, containerId, from, service.MaxBrowsePageSize( cpId));
        }

        // Called from click handler
        // Tasks:
        //   1. Clears the playlist and plays the active browse container now
        public void BrowseActiveClearAndPlay(string cpId) {
            // Cleared before queueing so that only the active container plays.
            gwClient.PlaylistClear(Tools.MainTag, Tools.MainId, CPHub.GetSelectedRoom(cpId));
            gwClient.RoomSelect(Tools.MainTag, Tools.MainId, CPHub.GetSelectedRoom(cpId), service.browse.GetActiveContainerId( cpId ), "now");
            CPHub.SetMetadataLine1(cpId, "Loading...");
            CPHub.SetMetadataLine2(cpId, "");
            CPHub.SetMetadataLine3(cpId, "");
            CPHub.SetMetadataArtworkUri(cpId, "");
        }

        // Called from click handler
        // Tasks:
        //   1. Adds the active browse container to the end of the playlist
        public void BrowseActivePlayLater(string cpId) {
            gwClient.RoomSelect(Tools.MainTag, Tools.MainId, CPHub.GetSelectedRoom(cpId), service.browse.GetActiveContainerId( cpId), "last");
        }

        // Called from click handler
        // Tasks:
        //   1. Gets the next page of the browse page. Only allowed if there is an active browse container.
        //      There wont always be results for the next or preivous pages
        //   2. Updates the page status info as we move through the list of page lists. The info is required for recalling
        //      a previously browsed for page
        public void BrowseNextPage(string cpId) {
            if (BrowsePagingAvailable( cpId ) != true) {
                return;
            }

            int currentPage = service.browse.GetCurrentPage( cpId );
            int maxPage = service.browse.GetMaxPage( cpId );

            if (currentPage < maxPage) {
                Tools.log?.PrintCP(cpId, name, "Getting next page...");
                BrowseChangePage(cpId, currentPage, maxPage, 1);
            } else {
                Tools.log?.PrintCP(cpId, name, "Last page currently active. Can't go forward a page");
                service.browse.FinishPageLoading( cpId );
            }
        }

        // Called from click handler
        // Tasks:
        //   1. Gets the prev page of the browse page. Only allowed if there is an active browse container. 
        //      There wont always be results for the next or preivous pages
        //   2. Updates the page status info as we move through the list of page lists. The info is required for recalling
        //      a previously browsed for page
        public void BrowsePrevPage( string cpId ) {
            if (BrowsePagingAvailable( cpId ) == false) {
                return;
            }

            int currentPage = service.browse.GetCurrentPage( cpId );

            if (currentPage > 0) {
                Tools.log?.PrintCP(cpId, name, "Getting previous page...");
                BrowseChangePage(cpId, currentPage, service.browse.GetMaxPage( cpId ), -1);

            } else {
                Tools.log?.PrintCP(cpId, name, "First page currently active. Can't go back a page");
                service.browse.FinishPageLoading( cpId );
            }
        }

        /// <summary>
        /// Paging goes through ContainerBrowse on the active container with the new page number.
        /// </summary>
        public void BrowseChangePage(string cpId, int currentPage, int maxPage, int direction) {
            currentPage += direction;

            service.browse.UpdatePageInfo(cpId, currentPage);

            service.browse.SetPrevPageAvailable( cpId, currentPage > 0 );
            service.browse.SetNextPageAvailable(cpId, currentPage < maxPage);

            ContainerBrowse(cpId, service.browse.GetActiveContainerId( cpId), currentPage);
        }

        /// <summary>
        /// A successful check leaves the browse page load started, like the other paging checks.
        /// </summary>
        public bool BrowsePagingAvailable(string cpId) {
            //if a container isn't active make an early return
            if (service.browse.IsContainerActive( cpId ) == false) {
                Tools.log?.PrintCP(cpId, name, "No container is active. Ignoring next page request");
                return false;
            }

            //if a page load is in progress make an early return
            if (service.browse.IsPageLoading( cpId ) == true) {
                Tools.log?.PrintCP(cpId, name, "Page load in progress. Ignoring next page request");
                return false;
            }

            service.browse.StartPageLoading( cpId);

            return true;
        }

    }
}
