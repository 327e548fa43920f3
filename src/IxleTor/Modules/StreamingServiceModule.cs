/*
 * Holds the shared state and controls for a streaming service's home, browse, search, collection
 * and actions pages. Commands go through the service field with cpId, and a subclass must assign
 * that field first. Selection methods turn 1-based positions into 0-based indexes. The three
 * ActiveActionItemInitialize overloads fill the actions page from a single row, the whole active
 * browse list or the active collection. Each stores a fresh ActiveActionItem and sets display
 * lines, artwork and favourite outputs. Set... methods push values through paired events via the
 * base output helpers.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace IxleTor.Modules
{
    public abstract class StreamingServiceModule : ServiceModule
    {
        /// <summary>
        /// Null until a subclass assigns it. Every command in StreamingServiceCalls dereferences
        /// it, except BrowseActiveAction and CollectionActiveAction.
        /// </summary>
        public StreamingService service;

        /// <summary>
        /// SetBrowseActiveTabName writes this through its ref argument. The browse-list overload of
        /// ActiveActionItemInitialize reads it.
        /// </summary>
        public string browseActiveTabName;


        public BrowseContainer[] BrowseContainers;

        /// <summary>
        /// Starts as an empty list, not null.
        /// </summary>
        public List<GenresLevel> GenresStack = new List<GenresLevel>();

        /// <summary>
        /// BrowseActiveAction and BrowseListAction read this; both fail if it is still null when
        /// called.
        /// </summary>
        public BrowseList BrowseActiveList;

        /// <summary>
        /// Each ActiveActionItemInitialize call replaces this with a new object instead of updating
        /// the old one.
        /// </summary>
        public ActionItem ActiveActionItem;

        /// <summary>
        /// CollectionActiveAction reads this; a null value fails inside the collection overload at
        /// collection.Id.
        /// </summary>
        public CollectionList CollectionActiveList;

        /// <summary>
        /// Only SearchListAction reads this, looking up a row by key.
        /// </summary>
        public SearchList SearchActiveList;

        /// <summary>
        /// ActiveActionItemInitialize compares a row's Class against this to choose which fields
        /// fill the three action lines.
        /// </summary>
        public abstract string TrackClass { get; }

        #region ActionsPageFlip
        /// <summary>
        /// The browse-list and collection overloads call this to request the actions page for the
        /// given origin. The single-row overload calls service.Actions directly instead.
        /// </summary>
        public abstract void InitializeActionsPageFlip(string cpId, STREAMING_SERVICE_PAGES origin);
        #endregion

        public string TabsTag { get; set; }
        public string BrowseTag { get; set; }
        public string CollectionTag { get; set; }
        public string SearchTag { get; set; }
        /// <summary>
        /// Sets all four limits at once. Each property reads 0 until this runs, and no value is
        /// checked.
        /// </summary>
        public void SetMaxParams(int maxBrowseContainers, int maxBrowsePageSize, int maxSearchPageSize,
            int maxCollectionPageSize)
        {
            MaxBrowseContainers = maxBrowseContainers;
            MaxBrowsePageSize = maxBrowsePageSize;
            MaxSearchPageSize = maxSearchPageSize;
            MaxCollectionPageSize = maxCollectionPageSize;
        }

        public int MaxBrowseContainers { get; private set; }
        public int MaxBrowsePageSize { get; private set; }
        public int MaxSearchPageSize { get; private set; }
        public int MaxCollectionPageSize { get; private set; }


        public bool GenresActive { get; set; } = false;

        /// <summary>
        /// Opens actions for one row. It first asks the service for the actions page, then records
        /// the row's id, favourite state, source and index. Favourite is always offered here,
        /// because ListChild.FavouriteStatus is a plain bool and cannot be null.
        /// </summary>
        public void ActiveActionItemInitialize(ListChild item, STREAMING_SERVICE_PAGES origin)
        {
            service.Actions(cpId, origin);

            ActiveActionItem = new ActionItem()
            {
                Id = item.Id,
                FavouriteStatus = item.FavouriteStatus,
                Source = item.Source,
                Index = item.Index
            };

            // A row whose Class matches TrackClass shows its Name, Artist and Album. Any other
            // Class, including null, shows Line1 and Line2 and clears the third line.
            if (item.Class == TrackClass)
            {
                SetActionsLine1(item.Name);
                SetActionsLine2(item.Artist);
                SetActionsLine3(item.Album);
            }
            else
            {
                SetActionsLine1(item.Line1);
                SetActionsLine2(item.Line2);
                SetActionsLine3("");
            }

            SetActionsArtworkUri(item.ArtworkUri);
            SetActionsFavouriteAvailable(true);
            SetActionsFavouriteStatus(item.FavouriteStatus);

        }

        /// <summary>
        /// Opens actions for the whole active browse list rather than one row. The stored item uses
        /// the fixed source "browse.activelist", and Index stays at its default of 0.
        /// list.FavouriteStatus is copied into the item, but the favourite control is still turned
        /// off.
        /// </summary>
        public void ActiveActionItemInitialize(BrowseList list, STREAMING_SERVICE_PAGES origin)
        {
            InitializeActionsPageFlip(cpId, origin);

            ActiveActionItem = new ActionItem()
            {
                Id = list.Id,
                FavouriteStatus = list.FavouriteStatus,
                Source = "browse.activelist"
            };

            // For example, a tab name of "Genres" and a list name of "Jazz" give "Genres - Jazz".
            // If the tab name is null, concatenation treats it as empty, giving " - Jazz".
            SetActionsLine1(browseActiveTabName + " - " + list.Name);
            SetActionsLine2("");
            SetActionsLine3("");
            SetActionsArtworkUri("");
            SetActionsFavouriteAvailable(false);
            SetActionsFavouriteStatus(false);

        }

        /// <summary>
        /// Opens actions for the active collection. Unlike the browse-list overload, it keeps the
        /// collection's name, second line and artwork, and offers favourite only when a status is
        /// known.
        /// </summary>
        public void ActiveActionItemInitialize(CollectionList collection, STREAMING_SERVICE_PAGES origin)
        {
            InitializeActionsPageFlip(cpId, origin);

            ActiveActionItem = new ActionItem()
            {
                Id = collection.Id,
                FavouriteStatus = collection.FavouriteStatus,
                Source = "collection.activelist"
            };

            SetActionsLine1(collection.Name);
            SetActionsLine2(collection.Line2);
            SetActionsLine3("");
            SetActionsArtworkUri(collection.ArtworkUri);
            // A null status drives both favourite outputs false. A value of true gives available =
            // true and status = true, and a value of false gives available = true and status =
            // false.
            if (!ActiveActionItem.FavouriteStatus.HasValue)
            {
                SetActionsFavouriteAvailable(false);
                SetActionsFavouriteStatus(false);
            }
            else
            {
                SetActionsFavouriteAvailable(true);
                SetActionsFavouriteStatus(collection.FavouriteStatus.Value);
            }

        }

        public string ActiveSearch { get; set; }
        public string ActiveSearchType { get; set; }

        



        #region StreamingServiceCalls

        /// <summary>
        /// Every call in this region that uses service passes cpId as its first argument.
        /// </summary>
        public void Home()
        {
            service.Home(cpId);
        }

        public void Search()
        {
            service.Search(cpId);
        }

        public void BrowseContainerReturn()
        {
            service.BrowseContainerReturn(cpId);
        }

        public void BrowseActiveClearAndPlay()
        {
            service.BrowseActiveClearAndPlay(cpId);
        }

        public void BrowseActivePlayLater()
        {
            service.BrowseActivePlayLater(cpId);
        }

        /// <summary>
        /// Makes no direct service call. The page request comes from InitializeActionsPageFlip
        /// inside the browse-list overload.
        /// </summary>
        public void BrowseActiveAction()
        {
            ActiveActionItemInitialize(BrowseActiveList, STREAMING_SERVICE_PAGES.BROWSE);
        }

        public void BrowsePrevPage()
        {
            service.BrowsePrevPage(cpId);
        }

        public void BrowseNextPage()
        {
            service.BrowseNextPage(cpId);
        }

        /// <summary>
        /// Same service method name as Search, but it also passes the entered text as a second
        /// argument.
        /// </summary>
        public void SearchNew(string val)
        {
            service.Search(cpId, val);
        }

        /// <summary>
        /// The search-type commands and paging pass only cpId. The service keeps track of the
        /// current search.
        /// </summary>
        public void SearchArtists()
        {
            service.SearchArtists(cpId);
        }

        public void SearchTracks()
        {
            service.SearchTracks(cpId);
        }

        public void SearchAlbums()
        {
            service.SearchAlbums(cpId);
        }

        public void SearchPlaylists()
        {
            service.SearchPlaylists(cpId);
        }

        public void SearchPrevPage()
        {
            service.SearchPrevPage(cpId);
        }

        public void SearchNextPage()
        {
            service.SearchNextPage(cpId);
        }

        public void CollectionReturn()
        {
            service.CollectionReturn(cpId);
        }

        public void CollectionActiveClearAndPlay()
        {
            service.CollectionActiveClearAndPlay(cpId);
        }

        public void CollectionActivePlayLater()
        {
            service.CollectionActivePlayLater(cpId);
        }
        
        /// <summary>
        /// Mirrors BrowseActiveAction for the collection, using COLLECTION as the origin.
        /// </summary>
        public void CollectionActiveAction()
        {
            ActiveActionItemInitialize(CollectionActiveList, STREAMING_SERVICE_PAGES.COLLECTION);
        }

        public void CollectionPrevPage()
        {
            service.CollectionPrevPage(cpId);
        }

        public void CollectionNextPage()
        {
            service.CollectionNextPage(cpId);
        }
        
        public void ActionsReturn()
        {
            service.ActionsReturn(cpId);
        }
        
        /// <summary>
        /// The actions commands pass no item. ActiveActionItem is not sent from here, so the
        /// service acts on its own record of the chosen item.
        /// </summary>
        public void ActionsClearAndPlay()
        {
            service.ActionsClearAndPlay(cpId);
        }

        public void ActionsPlayNow()
        {
            service.ActionsPlayNow(cpId);
        }

        public void ActionsPlayNext()
        {
            service.ActionsPlayNext(cpId);
        }

        public void ActionsPlayLater()
        {
            service.ActionsPlayLater(cpId);
        }

        public void ActionsFavouriteToggle()
        {
            service.ActionsFavouriteToggle(cpId);
        }

        #endregion

        #region OutputMethods

        /// <summary>
        /// Each Set... method hands its event and value to the base helper. This class keeps no
        /// copy unless a ref field is passed.
        /// </summary>
        public void SetHomePageFlip(bool val)
        {
            SetDigitalOutput(HomePageFlip, val);
        }

        public event EventHandler<DigitalEventArgs> HomePageFlip;

        public void SetBrowsePageFlip(bool val)
        {
            SetDigitalOutput(BrowsePageFlip, val);
        }
        
        public event EventHandler<DigitalEventArgs> BrowsePageFlip;

        public void SetBrowseContainerReturnAvailable(bool val)
        {
            SetDigitalOutput(BrowseContainerReturnAvailable, val);
        }

        public event EventHandler<DigitalEventArgs> BrowseContainerReturnAvailable;

        public void SetBrowseActiveActionsAvailable(bool val)
        {
            SetDigitalOutput(BrowseActiveActionsAvailable, val);
        }

        public event EventHandler<DigitalEventArgs> BrowseActiveActionsAvailable;

        public void SetBrowsePrevPageAvailable(bool val)
        {
            SetDigitalOutput(BrowsePrevPageAvailable, val);
        }

        public event EventHandler<DigitalEventArgs> BrowsePrevPageAvailable;

        public void SetBrowseNextPageAvailable(bool val)
        {
            SetDigitalOutput(BrowseNextPageAvailable, val);
        }

        public event EventHandler<DigitalEventArgs> BrowseNextPageAvailable;

        public void SetBrowseListItemsVisible(bool val)
        {
            SetDigitalOutput(BrowseListItemsVisible, val);
        }
        
        public event EventHandler<DigitalEventArgs> BrowseListItemsVisible;

        public void SetBrowseListCollectionsVisible(bool val)
        {
            SetDigitalOutput(BrowseListCollectionsVisible, val);
        }

        public event EventHandler<DigitalEventArgs> BrowseListCollectionsVisible;

        // search
        public void SetSearchPageFlip(bool val)
        {
            SetDigitalOutput(SearchPageFlip, val);
        }

        public event EventHandler<DigitalEventArgs> SearchPageFlip;

        public void SetSearchTypesAvailable(bool val)
        {
            SetDigitalOutput(SearchTypesAvailable, val);
        }

        public event EventHandler<DigitalEventArgs> SearchTypesAvailable;

        public void SetSearchArtistsSelected(bool val)
        {
            SetDigitalOutput(SearchArtistsSelected, val);
        }

        public event EventHandler<DigitalEventArgs> SearchArtistsSelected;

        public void SetSearchTracksSelected(bool val)
        {
            SetDigitalOutput(SearchTracksSelected, val);
        }

        public event EventHandler<DigitalEventArgs> SearchTracksSelected;
        
        public void SetSearchAlbumsSelected(bool val)
        {
            SetDigitalOutput(SearchAlbumsSelected, val);
        }

        public event EventHandler<DigitalEventArgs> SearchAlbumsSelected;

        public void SetSearchPlaylistsSelected(bool val)
        {
            SetDigitalOutput(SearchPlaylistsSelected, val);
        }

        public event EventHandler<DigitalEventArgs> SearchPlaylistsSelected;

        public void SetSearchPrevPageAvailable(bool val)
        {
            SetDigitalOutput(SearchPrevPageAvailable, val);
        }

        public event EventHandler<DigitalEventArgs> SearchPrevPageAvailable;

        public void SetSearchNextPageAvailable(bool val)
        {
            SetDigitalOutput(SearchNextPageAvailable, val);
        }

        public event EventHandler<DigitalEventArgs> SearchNextPageAvailable;

        public void SetSearchListItemsVisible(bool val)
        {
            SetDigitalOutput(SearchListItemsVisible, val);
        }
        
        public event EventHandler<DigitalEventArgs> SearchListItemsVisible;

        public void SetSearchListCollectionsVisible(bool val)
        {
            SetDigitalOutput(SearchListCollectionsVisible, val);
        }

        public event EventHandler<DigitalEventArgs> SearchListCollectionsVisible;
        
        //collection

        public void SetCollectionPageFlip(bool val)
        {
            SetDigitalOutput(CollectionPageFlip, val);
        }

        public event EventHandler<DigitalEventArgs> CollectionPageFlip;

        public void SetCollectionActiveActionsAvailable(bool val)
        {
            SetDigitalOutput(CollectionActiveActionsAvailable, val);
        }

        public event EventHandler<DigitalEventArgs> CollectionActiveActionsAvailable;

        public void SetCollectionPrevPageAvailable(bool val)
        {
            SetDigitalOutput(CollectionPrevPageAvailable, val);
        }

        public event EventHandler<DigitalEventArgs> CollectionPrevPageAvailable;

        public void SetCollectionNextPageAvailable(bool val)
        {
            SetDigitalOutput(CollectionNextPageAvailable, val);
        }

        public event EventHandler<DigitalEventArgs> CollectionNextPageAvailable;
        
        //actions
        
        public void SetActionsPageFlip(bool val)
        {
            SetDigitalOutput(ActionsPageFlip, val);
        }

        public event EventHandler<DigitalEventArgs> ActionsPageFlip;

        public void SetActionsFavouriteStatus(bool val)
        {
            SetDigitalOutput(ActionsFavouriteStatus, val);
        }

        public event EventHandler<DigitalEventArgs> ActionsFavouriteStatus;

        public void SetActionsFavouriteAvailable(bool val)
        {
            SetDigitalOutput(ActionsFavouriteAvailable, val);
        }

        public event EventHandler<DigitalEventArgs> ActionsFavouriteAvailable;

        //analogs

        public void SetBrowseNumberOfContainers(int val)
        {
            SetAnalogOutput(BrowseNumberOfContainers, val);
        }

        public event EventHandler<AnalogEventArgs> BrowseNumberOfContainers;

        public void SetBrowseCurrentPage(int val)
        {
            SetAnalogOutput(BrowseCurrentPage, val);
        }

        public event EventHandler<AnalogEventArgs> BrowseCurrentPage;

        public void SetBrowseMaxPage(int val)
        {
            SetAnalogOutput(BrowseMaxPage, val);
        }

        public event EventHandler<AnalogEventArgs> BrowseMaxPage;

        public void SetBrowsePageSize(int val)
        {
            SetAnalogOutput(BrowsePageSize, val);
        }

        public event EventHandler<AnalogEventArgs> BrowsePageSize;

        //search
        public void SetSearchCurrentPage(int val)
        {
            SetAnalogOutput(SearchCurrentPage, val);
        }

        public event EventHandler<AnalogEventArgs> SearchCurrentPage;

        public void SetSearchMaxPage(int val)
        {
            SetAnalogOutput(SearchMaxPage, val);
        }

        public event EventHandler<AnalogEventArgs> SearchMaxPage;

        public void SetSearchPageSize(int val)
        {
            SetAnalogOutput(SearchPageSize, val);
        }

        public event EventHandler<AnalogEventArgs> SearchPageSize;
        
        //collection
        
        public void SetCollectionCurrentPage(int val)
        {
            SetAnalogOutput(CollectionCurrentPage, val);
        }

        public event EventHandler<AnalogEventArgs> CollectionCurrentPage;

        public void SetCollectionMaxPage(int val)
        {
            SetAnalogOutput(CollectionMaxPage, val);
        }

        public event EventHandler<AnalogEventArgs> CollectionMaxPage;

        public void SetCollectionPageSize(int val)
        {
            SetAnalogOutput(CollectionPageSize, val);
        }

        public event EventHandler<AnalogEventArgs> CollectionPageSize;

        //strings

        public void SetBrowseActiveTabName(string val)
        {
            // The ref overload also lets the base helper update browseActiveTabName, which the
            // browse-list actions line reads later.
            SetStringOutput(BrowseActiveTabName, val, ref browseActiveTabName);
        }
        
        public event EventHandler<StringEventArgs> BrowseActiveTabName;

        /// <summary>
        /// Drives the BrowseActiveContainerName event.
        /// </summary>
        public void SetBrowsePreviousContainerName(string val)
        {
            SetStringOutput(BrowseActiveContainerName, val);
        }

        public event EventHandler<StringEventArgs> BrowseActiveContainerName;

        public void SetBrowsePageInfo(string val)
        {
            SetStringOutput(BrowsePageInfo, val);
        }

        public event EventHandler<StringEventArgs> BrowsePageInfo;

        public void SetSearchPageInfo(string val)
        {
            SetStringOutput(SearchPageInfo, val);
        }

        public event EventHandler<StringEventArgs> SearchPageInfo;

        public void SetCollectionLine1(string val)
        {
            SetStringOutput(CollectionLine1, val);
        }
        
        public event EventHandler<StringEventArgs> CollectionLine1;

        public void SetCollectionLine2(string val)
        {
            SetStringOutput(CollectionLine2, val);
        }

        public event EventHandler<StringEventArgs> CollectionLine2;

        public void SetCollectionArtworkUri(string val)
        {
            SetStringOutput(CollectionArtworkUri, val);
        }

        public event EventHandler<StringEventArgs> CollectionArtworkUri;

        public void SetCollectionPageInfo(string val)
        {
            SetStringOutput(CollectionPageInfo, val);
        }

        public event EventHandler<StringEventArgs> CollectionPageInfo;

        //actions

        public void SetActionsLine1(string val)
        {
            SetStringOutput(ActionsLine1, val);
        }

        public event EventHandler<StringEventArgs> ActionsLine1;

        public void SetActionsLine2(string val)
        {
            SetStringOutput(ActionsLine2, val);
        }

        public event EventHandler<StringEventArgs> ActionsLine2;

        public void SetActionsLine3(string val)
        {
            SetStringOutput(ActionsLine3, val);
        }

        public event EventHandler<StringEventArgs> ActionsLine3;

        public void SetActionsArtworkUri(string val)
        {
            SetStringOutput(ActionsArtworkUri, val);
        }

        public event EventHandler<StringEventArgs> ActionsArtworkUri;


        #endregion

        #region SelectionMethods

        /// <summary>
        /// Selection methods take 1-based positions: val 3 reaches the service as index 2. A val of
        /// 0 is passed on as -1.
        /// </summary>
        public void BrowseContainerSelect(int val)
        {
            service.BrowseContainerSelect(cpId, val - 1);
        }

        public void BrowseListItemSelect(int val)
        {
            service.BrowseListItemSelect(cpId, val - 1);
        }

        public void BrowseListCollectionSelect(int val)
        {
            service.BrowseListCollectionSelect(cpId, val - 1);
        }

        /// <summary>
        /// Looks the row up by dictionary key val - 1, not by position, so val 2 reads Children[1].
        /// A missing key throws KeyNotFoundException, and a null list or Children throws
        /// NullReferenceException.
        /// </summary>
        public void BrowseListAction(int val)
        {
            ActiveActionItemInitialize(BrowseActiveList.Children[val - 1], STREAMING_SERVICE_PAGES.BROWSE);
        }

        public void SearchListItemSelect(int val)
        {
            service.SearchListItemSelect(cpId, val - 1);
        }

        public void SearchListCollectionSelect(int val)
        {
            service.SearchListCollectionSelect(cpId, val - 1);
        }

        /// <summary>
        /// Uses the same key lookup as BrowseListAction, but in SearchActiveList and with SEARCH as
        /// the origin.
        /// </summary>
        public void SearchListAction(int val)
        {
            ActiveActionItemInitialize(SearchActiveList.Children[val - 1], STREAMING_SERVICE_PAGES.SEARCH);
        }

        public void CollectionItemSelect(int val)
        {
            service.CollectionItemSelect(cpId, val - 1);
        }

        /// <summary>
        /// Collection rows are passed to the service by index instead of being read locally, so
        /// ActiveActionItem is not set here.
        /// </summary>
        public void CollectionItemAction(int val)
        {
            service.CollectionItemAction(cpId, val - 1);
        }

        /// <summary>
        /// Uses the same 1-based to 0-based shift: val 1 reaches the service as 0.
        /// </summary>
        public void ActionsSetToPin(int val)
        {
            service.ActionsSetToPin(cpId, val - 1);
        }
        #endregion

        #region ArrayOutputs

        /// <summary>
        /// Array outputs pass index unchanged to the base helper.
        /// </summary>
        public void SetBrowseContainerSelected(bool val, int index)
        {
            SetDigitalOutput(BrowseContainerSelected, val, index);
        }

        public event EventHandler<DigitalArrayEventArgs> BrowseContainerSelected;

        public void SetBrowseContainerName(string val, int index)
        {
            SetStringOutput(BrowseContainerName, val, index);
        }

        public event EventHandler<StringArrayEventArgs> BrowseContainerName;

        public void SetBrowseListItemLine1(string val, int index)
        {
            SetStringOutput(BrowseListItemLine1, val, index);
        }

        public event EventHandler<StringArrayEventArgs> BrowseListItemLine1;

        public void SetBrowseListItemLine2(string val, int index)
        {
            SetStringOutput(BrowseListItemLine2, val, index);
        }

        public event EventHandler<StringArrayEventArgs> BrowseListItemLine2;

        public void SetBrowseListItemLine3(string val, int index)
        {
            SetStringOutput(BrowseListItemLine3, val, index);
        }

        public event EventHandler<StringArrayEventArgs> BrowseListItemLine3;

        public void SetBrowseListCollectionLine1(string val, int index)
        {
            SetStringOutput(BrowseListCollectionLine1, val, index);
        }

        public event EventHandler<StringArrayEventArgs> BrowseListCollectionLine1;

        public void SetBrowseListCollectionLine2(string val, int index)
        {
            SetStringOutput(BrowseListCollectionLine2, val, index);
        }

        public event EventHandler<StringArrayEventArgs> BrowseListCollectionLine2;

        public void SetBrowseListArtworkUri(string val, int index)
        {
            SetStringOutput(BrowseListArtworkUri, val, index);
        }

        public event EventHandler<StringArrayEventArgs> BrowseListArtworkUri;

        public void SetSearchListItemLine1(string val, int index)
        {
            SetStringOutput(SearchListItemLine1, val, index);
        }

        public event EventHandler<StringArrayEventArgs> SearchListItemLine1;

        public void SetSearchListItemLine2(string val, int index)
        {
            SetStringOutput(SearchListItemLine2, val, index);
        }

        public event EventHandler<StringArrayEventArgs> SearchListItemLine2;

        public void SetSearchListItemLine3(string val, int index)
        {
            SetStringOutput(SearchListItemLine3, val, index);
        }

        public event EventHandler<StringArrayEventArgs> SearchListItemLine3;

        public void SetSearchListCollectionLine1(string val, int index)
        {
            SetStringOutput(SearchListCollectionLine1, val, index);
        }

        public event EventHandler<StringArrayEventArgs> SearchListCollectionLine1;

        public void SetSearchListCollectionLine2(string val, int index)
        {
            SetStringOutput(SearchListCollectionLine2, val, index);
        }

        public event EventHandler<StringArrayEventArgs> SearchListCollectionLine2;

        public void SetSearchListArtworkUri(string val, int index)
        {
            SetStringOutput(SearchListArtworkUri, val, index);
        }

        public event EventHandler<StringArrayEventArgs> SearchListArtworkUri;

        public void SetCollectionItemLine1(string val, int index)
        {
            SetStringOutput(CollectionItemLine1, val, index);
        }

        public event EventHandler<StringArrayEventArgs> CollectionItemLine1;

        public void SetCollectionItemLine2(string val, int index)
        {
            SetStringOutput(CollectionItemLine2, val, index);
        }

        public event EventHandler<StringArrayEventArgs> CollectionItemLine2;

        public void SetCollectionItemLine3(string val, int index)
        {
            SetStringOutput(CollectionItemLine3, val, index);
        }

        public event EventHandler<StringArrayEventArgs> CollectionItemLine3;

        public void SetCollectionItemArtworkUri(string val, int index)
        {
            SetStringOutput(CollectionItemArtworkUri, val, index);
        }

        public event EventHandler<StringArrayEventArgs> CollectionItemArtworkUri;

        #endregion

        /// <summary>
        /// The three RequestFlag instances are only created here, one each for browse, collection
        /// and search.
        /// </summary>
        public RequestFlag BrowsePageLoading = new RequestFlag();

        /// <summary>
        /// Pairs a request id with its JSON response. Both start empty rather than null.
        /// </summary>
        public class BrowseQuery
        {
            public string requestId = "";
            public JObject response = new JObject();
        }

        /// <summary>
        /// Starts as an empty BrowseQuery, so reading it before any assignment gives "" and an
        /// empty JObject.
        /// </summary>
        public BrowseQuery PreviousQuery = new BrowseQuery();

        public RequestFlag CollectionPageLoading = new RequestFlag();

        public RequestFlag SearchPageLoading = new RequestFlag();
    }
}
