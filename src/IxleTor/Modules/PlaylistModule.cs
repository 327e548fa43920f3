/*
 * Exposes one control point's playlist page. Command methods forward only cpId, plus a 0-based
 * index where one applies, to the driver's playlist service. Each Set... method pushes a value out
 * through its paired event, using the base output helpers. AddModule registers the instance with
 * the playlist hub, and Initialize derives Tag from cpId. The public edit and page fields and the
 * two RequestFlag instances are only created and held here, for code outside this class.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace IxleTor.Modules
{
    public class PlaylistModule : ServiceModule
    {
        /// <summary>
        /// Set only by Initialize, so it reads null until that runs.
        /// </summary>
        public string Tag { get; set; }
        public PlaylistList List;
        public bool DeletingAllFlag = false;
        /// <summary>
        /// Starts null, and nothing in this class assigns it.
        /// </summary>
        public EditItem ActiveEditItem = null;
        public int activeEditItemPosition;
        /// <summary>
        /// SetEditActive passes this field by reference, so the base helper can keep it in step
        /// with the EditActive output.
        /// </summary>
        public bool editActive = false;
        /// <summary>
        /// Starts as an empty JObject rather than null.
        /// </summary>
        public JObject PrevIncoming = new JObject();

        public RequestFlag PageLoading = new RequestFlag();
        public RequestFlag EditLoading = new RequestFlag();

        /// <summary>
        /// Pairs a playlist entry with the index it occupies in the list.
        /// </summary>
        public class EditItem
        {
            public PlaylistListChild Item;
            public int ListIndex;
        }

        public override void AddModule()
        {
            // Hands this instance to CPHub.Playlist.
            CPHub.Playlist.AddModule(this);
        }

        /// <summary>
        /// The serviceId argument defaults to null and is ignored, so ServiceId stays unset for
        /// playlists. For example, a cpId of "4" gives a Tag of "playlist-4".
        /// </summary>
        public override void Initialize(string serviceId = null)
        {
            Tag = "playlist-" + cpId;
        }

        /// <summary>
        /// Repeats the 5000 ms start delay that ServiceModule already declares.
        /// </summary>
        public override int StartDelayInMs => 5000;

        #region InitParams

        /// <summary>
        /// MaxPageSize reads 0 until this runs, and the value is stored without any range check.
        /// </summary>
        public void SetMaxParams(int maxPageSize)
        {
            MaxPageSize = maxPageSize;
        }

        public int MaxPageSize { get; private set; }

        #endregion

        #region PlaylistCalls

        /// <summary>
        /// Each playlist command forwards just cpId to the driver's playlist service. No state from
        /// this module goes with the call.
        /// </summary>
        public void Page()
        {
            DriverHub.DriverModule.playlistService.Page(cpId);
        }

        public void PrevPage()
        {
            DriverHub.DriverModule.playlistService.PrevPage(cpId);
        }

        public void NextPage()
        {
            DriverHub.DriverModule.playlistService.NextPage(cpId);
        }

        /// <summary>
        /// DeletingAllFlag is not touched here; only the service call is made.
        /// </summary>
        public void DeleteAll()
        {
            DriverHub.DriverModule.playlistService.DeleteAll(cpId);
        }

        public void EditToggle()
        {
            DriverHub.DriverModule.playlistService.EditToggle(cpId);
        }

        public void MoveToTop()
        {
            DriverHub.DriverModule.playlistService.MoveToTop(cpId);
        }

        public void MoveUp()
        {
            DriverHub.DriverModule.playlistService.MoveUp(cpId);
        }

        public void MoveDown()
        {
            DriverHub.DriverModule.playlistService.MoveDown(cpId);
        }

        public void MoveToEnd()
        {
            DriverHub.DriverModule.playlistService.MoveToEnd(cpId);
        }

        public void Delete()
        {
            DriverHub.DriverModule.playlistService.Delete(cpId);
        }
        #endregion

        #region OutputMethods

        /// <summary>
        /// Each Set... method hands its event and value to the base helper. This class keeps no
        /// copy, except where a ref field is passed.
        /// </summary>
        public void SetPageFlip(bool val)
        {
            SetDigitalOutput(PageFlip, val);
        }

        public event EventHandler<DigitalEventArgs> PageFlip;

        public void SetPrevPageAvailable(bool val)
        {
            SetDigitalOutput(PrevPageAvailable, val);
        }

        public event EventHandler<DigitalEventArgs> PrevPageAvailable;

        public void SetNextPageAvailable(bool val)
        {
            SetDigitalOutput(NextPageAvailable, val);
        }

        public event EventHandler<DigitalEventArgs> NextPageAvailable;

        public void SetEditActive(bool val)
        {
            // This is the one output in the file that also passes a field (editActive) by
            // reference to the helper.
            SetDigitalOutput(EditActive, val, ref editActive);
        }

        public event EventHandler<DigitalEventArgs> EditActive;
        
        public void SetEditSelectedAny(bool val)
        {
            SetDigitalOutput(EditSelectedAny, val);
        }

        public event EventHandler<DigitalEventArgs> EditSelectedAny;

        /// <summary>
        /// Page numbers and size go out as analog values, exactly as received.
        /// </summary>
        public void SetCurrentPage(int val)
        {
            SetAnalogOutput(CurrentPage, val);
        }

        public event EventHandler<AnalogEventArgs> CurrentPage;

        public void SetMaxPage(int val)
        {
            SetAnalogOutput(MaxPage, val);
        }

        public event EventHandler<AnalogEventArgs> MaxPage;

        public void SetPageSize(int val)
        {
            SetAnalogOutput(PageSize, val);
        }

        public event EventHandler<AnalogEventArgs> PageSize;

        public void SetPageInfo(string val)
        {
            SetStringOutput(PageInfo, val);
        }

        public event EventHandler<StringEventArgs> PageInfo;

        #endregion

        #region ListMethods

        /// <summary>
        /// Converts a 1-based position from the control side to a 0-based index: val 1 becomes 0,
        /// and val 5 becomes 4. A val of 0 is not rejected and reaches the service as -1.
        /// </summary>
        public void ListSelect(int val)
        {
            DriverHub.DriverModule.playlistService.ListSelect(cpId, val - 1);
        }

        /// <summary>
        /// Uses the same 1-based to 0-based shift as ListSelect.
        /// </summary>
        public void ListFavouriteToggle(int val)
        {
            DriverHub.DriverModule.playlistService.ListFavouriteToggle(cpId, val - 1);
        }
        #endregion

        #region ListOutputs

        /// <summary>
        /// The index is passed unchanged to the base helper, which decides how it maps to a list
        /// row.
        /// </summary>
        public void SetListSelected(bool val, int index)
        {
            SetDigitalOutput(ListSelected, val, index);
        }

        public event EventHandler<DigitalArrayEventArgs> ListSelected;

        public void SetListFavouriteStatus(bool val, int index)
        {
            SetDigitalOutput(ListFavouriteStatus, val, index);
        }

        public event EventHandler<DigitalArrayEventArgs> ListFavouriteStatus;

        public void SetEditSelected(bool val, int index)
        {
            SetDigitalOutput(EditSelected, val, index);
        }

        public event EventHandler<DigitalArrayEventArgs> EditSelected;

        public void SetListLine1(string val, int index)
        {
            SetStringOutput(ListLine1, val, index);
        }

        public event EventHandler<StringArrayEventArgs> ListLine1;

        public void SetListLine2(string val, int index)
        {
            SetStringOutput(ListLine2, val, index);
        }

        public event EventHandler<StringArrayEventArgs> ListLine2;

        public void SetListArtworkUri(string val, int index)
        {
            SetStringOutput(ListArtworkUri, val, index);
        }

        public event EventHandler<StringArrayEventArgs> ListArtworkUri;

        #endregion
    }
}
