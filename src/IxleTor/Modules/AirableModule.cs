/*
 * Bridges one control point's Airable browse, search and actions pages between a touch-panel
 * program and the driver. Input methods forward presses to DriverHub.DriverModule.airableService
 * together with cpId, shifting 1-based selections to 0-based on the way. Set* methods raise
 * digital, analog and string events, single or indexed, through the Module helpers. The class also
 * exposes public per-page state: active lists, navigation stacks, loading flags, the most recent
 * requests, and the return-availability and favourite values cached by the ref setters. Register
 * must set cpId before Initialize builds the tags, and ActiveActionItem must exist before the
 * favourite status is set.
 */
using System;
using System.Collections.Generic;

namespace IxleTor.Modules
{
    public class AirableModule : ServiceModule
    {
        // One-to-one mapping of container lists on Peldevio DS/Exakt players to Airable endpoints
        public AirableContainer[] BrowseContainers;
        // When currently in a single container list, the parent container of the list
        public AirableList BrowseActiveContainerList;
        /// <summary>
        /// Cache of the last value passed to SetBrowseReturnAvailable, written by that setter
        /// before its event is raised.
        /// </summary>
        public bool browseReturnAvailable;
        public string SearchActiveArg;
        public AirableList SearchActiveList;
        /// <summary>
        /// Cache of the last value passed to SetSearchReturnAvailable, written before the event is
        /// raised.
        /// </summary>
        public bool searchReturnAvailable;
        /// <summary>
        /// Null until ActiveActionItemInitialize first runs, and SetActionsFavouriteStatus writes
        /// through it by reference, so that setter throws NullReferenceException if called before
        /// any item has been opened.
        /// </summary>
        public AirableActiveActionItem ActiveActionItem;

        /// <summary>
        /// Both request holders start as fresh instances rather than null.
        /// </summary>
        public BrowseRequest MostRecentBrowseRequest = new BrowseRequest();
        public MatchRequest MostRecentMatchRequest = new MatchRequest();
        /// <summary>
        /// Browse and search each get their own loading flag and level stack, so this class shares
        /// no navigation state between the two pages.
        /// </summary>
        public RequestFlag BrowsePageLoading = new RequestFlag();
        public Stack<BrowseLevel> BrowseActiveStack = new Stack<BrowseLevel>();
        public RequestFlag SearchPageLoading = new RequestFlag();
        public Stack<BrowseLevel> SearchActiveStack = new Stack<BrowseLevel>();

        public string BrowseTag { get; set; }
        public string SearchTag { get; set; }
        /// <summary>
        /// The three limits can only be changed through SetMaxParams and stay 0 until it is called.
        /// </summary>
        public int MaxBrowseContainers { get; private set; }
        public int MaxBrowsePageSize { get; private set; }
        public int MaxSearchPageSize { get; private set; }

        public AirableModule()
        {
        }
        
        /// <summary>
        /// Hands this module to CPHub.Airable rather than to the control-point list used by
        /// ControlPointModule.
        /// </summary>
        public override void AddModule()
        {
            CPHub.Airable.AddModule(this);
        }

        /// <summary>
        /// The tags are derived from cpId, so Register must already have stored the name. For
        /// example, with cpId "Kitchen" the tags become airable-browse-Kitchen and
        /// airable-search-Kitchen.
        /// </summary>
        public override void Initialize(string serviceId)
        {
            ServiceId = serviceId;
            BrowseTag = $"airable-browse-{cpId}";
            SearchTag = $"airable-search-{cpId}";
        }

        public void SetMaxParams(int maxBrowseContainers, int maxBrowsePageSize, int maxSearchPageSize)
        {
            MaxBrowseContainers = maxBrowseContainers;
            MaxBrowsePageSize = maxBrowsePageSize;
            MaxSearchPageSize = maxSearchPageSize;
        }

        /// <summary>
        /// First notifies airableService.Actions with the page the item came from. It then replaces
        /// ActiveActionItem with a copy of the item's Id, favourite status, type and index, and
        /// pushes name, description, artwork and favourite state to the actions-page outputs. The
        /// new item has to exist before SetActionsFavouriteStatus runs, because that setter writes
        /// into its favouriteStatus field.
        /// </summary>
        public void ActiveActionItemInitialize(AirableListChild item, AIRABLE_PAGES origin)
        {
            DriverHub.DriverModule.airableService.Actions(cpId, origin);
            ActiveActionItem = new AirableActiveActionItem()
            {
                Id = item.Id,
                favouriteStatus = item.FavouriteStatus,
                Type = item.Type,
                Index = item.Index
            };
            SetActionsLine1(item.Name);
            SetActionsLine2(item.Description);
            SetActionsArtworkUri(item.ArtworkUri);
            // The favourite value was already copied into the new item above; this call is what
            // raises ActionsFavouriteStatus for the panel.
            SetActionsFavouriteStatus(item.FavouriteStatus);
        }

        /// <summary>
        /// Each forwarding method from here on passes only cpId, which identifies this module's
        /// control point to airableService.
        /// </summary>
        public void Browse()
        {
            DriverHub.DriverModule.airableService.Browse(cpId);
        }

        public void BrowseReturn()
        {
            DriverHub.DriverModule.airableService.BrowseReturn(cpId);
        }

        public void BrowsePrevPage()
        {
            DriverHub.DriverModule.airableService.BrowsePrevPage(cpId);
        }

        public void BrowseNextPage()
        {
            DriverHub.DriverModule.airableService.BrowseNextPage(cpId);
        }

        public void Search()
        {
            DriverHub.DriverModule.airableService.Search(cpId);
        }

        public void SearchNew(string val)
        {
            DriverHub.DriverModule.airableService.SearchNew(cpId, val);
        }

        public void SearchReturn()
        {
            DriverHub.DriverModule.airableService.SearchReturn(cpId);
        }

        public void SearchPrevPage()
        {
            DriverHub.DriverModule.airableService.SearchPrevPage(cpId);
        }

        public void SearchNextPage()
        {
            DriverHub.DriverModule.airableService.SearchNextPage(cpId);
        }

        public void ActionsReturn()
        {
            DriverHub.DriverModule.airableService.ActionsReturn(cpId);
        }

        public void ActionsPlayNow()
        {
            DriverHub.DriverModule.airableService.ActionsPlayNow(cpId);
        }

        public void ActionsFavouriteToggle()
        {
            DriverHub.DriverModule.airableService.ActionsFavouriteToggle(cpId);
        }

        /// <summary>
        /// The page-flip and page-availability setters raise their event with the given value and
        /// keep no copy. Only the return-availability and favourite setters cache theirs.
        /// </summary>
        public void SetBrowsePageFlip(bool val)
        {
            SetDigitalOutput(BrowsePageFlip, val);
        }

        public event EventHandler<DigitalEventArgs> BrowsePageFlip;

        public void SetBrowseReturnAvailable(bool val)
        {
            // The ref overload stores the value in browseReturnAvailable before any subscriber
            // runs.
            SetDigitalOutput(BrowseReturnAvailable, val, ref browseReturnAvailable);
        }

        public event EventHandler<DigitalEventArgs> BrowseReturnAvailable;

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

        public void SetSearchPageFlip(bool val)
        {
            SetDigitalOutput(SearchPageFlip, val);
        }

        public event EventHandler<DigitalEventArgs> SearchPageFlip;

        public void SetSearchReturnAvailable(bool val)
        {
            SetDigitalOutput(SearchReturnAvailable, val, ref searchReturnAvailable);
        }

        public event EventHandler<DigitalEventArgs> SearchReturnAvailable;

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

        public void SetActionsPageFlip(bool val)
        {
            SetDigitalOutput(ActionsPageFlip, val);
        }

        public event EventHandler<DigitalEventArgs> ActionsPageFlip;

        public void SetActionsFavouriteStatus(bool val)
        {
            // Passes ActiveActionItem.favouriteStatus by reference, so the active item's stored
            // status is updated to the value sent before the event fires.
            SetDigitalOutput(ActionsFavouriteStatus, val, ref ActiveActionItem.favouriteStatus);
        }

        public event EventHandler<DigitalEventArgs> ActionsFavouriteStatus;

        public void SetBrowseNumberOfContainers(int val)
        {
            // The analog setters pass the integer straight through, with no range check and no
            // cached copy.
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

        public void SetBrowseHeader(string val)
        {
            // The string setters here do not cache their text, unlike the metadata strings in
            // ControlPointModule.
            SetStringOutput(BrowseHeader, val);
        }

        public event EventHandler<StringEventArgs> BrowseHeader;

        public void SetBrowsePageInfo(string val)
        {
            SetStringOutput(BrowsePageInfo, val);
        }

        public event EventHandler<StringEventArgs> BrowsePageInfo;

        public void SetSearchHeader(string val)
        {
            SetStringOutput(SearchHeader, val);
        }

        public event EventHandler<StringEventArgs> SearchHeader;

        public void SetSearchPageInfo(string val)
        {
            SetStringOutput(SearchPageInfo, val);
        }

        public event EventHandler<StringEventArgs> SearchPageInfo;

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

        public void SetActionsArtworkUri(string val)
        {
            SetStringOutput(ActionsArtworkUri, val);
        }

        public event EventHandler<StringEventArgs> ActionsArtworkUri;

        public void BrowseContainerSelect(int val)
        {
            // Converts the panel's 1-based entry to the 0-based index the service receives: a
            // press on entry 1 forwards 0.
            DriverHub.DriverModule.airableService.BrowseContainerSelect(cpId, val - 1);
        }

        public void BrowseListSelect(int val)
        {
            DriverHub.DriverModule.airableService.BrowseListSelect(cpId, val - 1);
        }

        public void BrowseListAction(int val)
        {
            // Handled locally rather than by the service. For example, val 3 opens the actions
            // page for BrowseActiveContainerList.Children[2], so BrowseActiveContainerList must
            // hold the list currently shown.
            ActiveActionItemInitialize(BrowseActiveContainerList.Children[val - 1], AIRABLE_PAGES.BROWSE);
        }

        public void SearchListSelect(int val)
        {
            DriverHub.DriverModule.airableService.SearchListSelect(cpId, val - 1);
        }

        public void SearchListAction(int val)
        {
            // Same local handling for search results: val 1 opens SearchActiveList.Children[0], so
            // SearchActiveList must be set first.
            ActiveActionItemInitialize(SearchActiveList.Children[val - 1], AIRABLE_PAGES.SEARCH);
        }

        public void ActionsSetToPin(int val)
        {
            // The 1-based pin number is shifted to 0-based, as Pin does in ControlPointModule.
            DriverHub.DriverModule.airableService.ActionsSetToPin(cpId, val - 1);
        }

        public void SetBrowseContainerSelected(bool val, int index)
        {
            // The array setters put the caller's index into the event arguments unchanged; no
            // 1-based shift is applied on output.
            SetDigitalOutput(BrowseContainerSelected, val, index);
        }

        public event EventHandler<DigitalArrayEventArgs> BrowseContainerSelected;

        public void SetBrowseListActionVisible(bool val, int index)
        {
            SetDigitalOutput(BrowseListActionVisible, val, index);
        }

        public event EventHandler<DigitalArrayEventArgs> BrowseListActionVisible;

        public void SetSearchListActionVisible(bool val, int index)
        {
            SetDigitalOutput(SearchListActionVisible, val, index);
        }

        public event EventHandler<DigitalArrayEventArgs> SearchListActionVisible;

        public void SetBrowseContainerName(string val, int index)
        {
            // The index is carried unchanged into StringArrayEventArgs, and the name is not
            // cached.
            SetStringOutput(BrowseContainerName, val, index);
        }

        public event EventHandler<StringArrayEventArgs> BrowseContainerName;

        public void SetBrowseListLine1(string val, int index)
        {
            SetStringOutput(BrowseListLine1, val, index);
        }

        public event EventHandler<StringArrayEventArgs> BrowseListLine1;

        public void SetBrowseListLine2(string val, int index)
        {
            SetStringOutput(BrowseListLine2, val, index);
        }

        public event EventHandler<StringArrayEventArgs> BrowseListLine2;

        public void SetBrowseListArtworkUri(string val, int index)
        {
            SetStringOutput(BrowseListArtworkUri, val, index);
        }

        public event EventHandler<StringArrayEventArgs> BrowseListArtworkUri;

        public void SetSearchListLine1(string val, int index)
        {
            SetStringOutput(SearchListLine1, val, index);
        }

        public event EventHandler<StringArrayEventArgs> SearchListLine1;

        public void SetSearchListLine2(string val, int index)
        {
            SetStringOutput(SearchListLine2, val, index);
        }

        public event EventHandler<StringArrayEventArgs> SearchListLine2;

        public void SetSearchListArtworkUri(string val, int index)
        {
            SetStringOutput(SearchListArtworkUri, val, index);
        }

        public event EventHandler<StringArrayEventArgs> SearchListArtworkUri;

        /// <summary>
        /// Snapshot of the list child opened on the actions page. favouriteStatus is a field rather
        /// than a property because only fields can be passed by ref to SetDigitalOutput.
        /// </summary>
        public class AirableActiveActionItem
        {
            public string Id { get; set; }
            public string Type { get; set; }
            public int Index { get; set; }
            public bool favouriteStatus;
        }
    }
}
