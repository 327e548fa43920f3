/*
 * Connects one Tidal streaming-service module to the shared hubs. AddModule registers it with
 * CPHub.Tidal, Initialize records the service id and builds this module's tags from cpId, and
 * InitializeStreamingService wraps a gateway client in a TidalService. The six browse actions and
 * the actions page flip go to the shared DriverHub tidalService with cpId, not to this instance's
 * own service. Each availability flag is a public bool paired with a setter and an event, and the
 * setter hands all three to the inherited SetDigitalOutput.
 */
using System;
using Crestron.ZaltaLio;
using Crestron.SimplSharp;

namespace IxleTor.Modules
{
    public class TidalModule : StreamingServiceModule
	{
		#region Fields...
		/// <summary>
		/// Backing flags for the availability events, passed by ref to SetDigitalOutput so the
		/// helper can update them.
		/// </summary>
		public bool whatsNewAvailable;
        public bool myMixesAvailable;
        public bool tidalRisingAvailable;
        public bool genresAvailable;
        public bool moodsAvailable;
        public bool myTidalAvailable;

        public TidalModule()
        {
        }

		#endregion
		public override void AddModule()
		{
			CPHub.Tidal.AddModule(this);
		}

		public override void Initialize(string serviceId)
		{
			this.ServiceId = serviceId;
			// cpId must be set before this runs, since the tags use cpId rather than serviceId; a
			// null cpId concatenates as empty, giving "tidal-tabs-".
			this.TabsTag = "tidal-tabs-" + cpId;
			this.BrowseTag = "tidal-browse-" + cpId;
			this.CollectionTag = "tidal-collection-" + cpId;
			this.SearchTag = "tidal-search-" + cpId;
		}

		public void InitializeStreamingService(GatewayClient gwClient)
		{
			// Replaces any earlier service, although the browse methods below call DriverHub's
			// tidalService instead.
			this.service = new TidalService(gwClient);
		}

		/// <summary>
		/// Category ids; this class itself neither reads nor writes them.
		/// </summary>
		public string WhatsNewId { get; set; }
        public string MyMixesId { get; set; }
        public string TidalRisingId { get; set; }
        public string GenresId { get; set; }
		public string MoodsId { get; set; }
        public string MyTidalId { get; set; }

		#region Functions...
		public void WhatsNew()
        {
            DriverHub.DriverModule.tidalService.WhatsNew(cpId);
        }

        public void MyMixes()
        {
            DriverHub.DriverModule.tidalService.MyMixes(cpId);
        }

        public void TidalRising()
        {
            DriverHub.DriverModule.tidalService.TidalRising(cpId);
        }

        public void Genres()
        {
            DriverHub.DriverModule.tidalService.Genres(cpId);
        }

        public void Moods()
        {
            DriverHub.DriverModule.tidalService.Moods(cpId);
        }

        public void MyTidal()
        {
            DriverHub.DriverModule.tidalService.MyTidal(cpId);
        }

        public void SetWhatsNewAvailable(bool val)
        {
            // The event's current delegate is passed by value, so handlers attached after this
            // call are not seen by it.
            SetDigitalOutput(WhatsNewAvailable, val, ref whatsNewAvailable);
        }

	    public event EventHandler<DigitalEventArgs> WhatsNewAvailable;

        public void SetMyMixesAvailable(bool val)
        {
            SetDigitalOutput(MyMixesAvailable, val, ref myMixesAvailable);
        }

	    public event EventHandler<DigitalEventArgs> MyMixesAvailable;
        
        public void SetTidalRisingAvailable(bool val)
        {
            SetDigitalOutput(TidalRisingAvailable, val, ref tidalRisingAvailable);
        }

	    public event EventHandler<DigitalEventArgs> TidalRisingAvailable;

        public void SetGenresAvailable(bool val)
        {
            SetDigitalOutput(GenresAvailable, val, ref genresAvailable);
        }

	    public event EventHandler<DigitalEventArgs> GenresAvailable;

        public void SetMoodsAvailable(bool val)
        {
            SetDigitalOutput(MoodsAvailable, val, ref moodsAvailable);
        }

	    public event EventHandler<DigitalEventArgs> MoodsAvailable;

        public void SetMyTidalAvailable(bool val)
        {
            SetDigitalOutput(MyTidalAvailable, val, ref myTidalAvailable);
        }
        
	    public event EventHandler<DigitalEventArgs> MyTidalAvailable;

		#endregion	

		public override string TrackClass
		{
			get { return "md.track.tidal"; }
		}

		public override void InitializeActionsPageFlip(string cpId, STREAMING_SERVICE_PAGES origin)
		{
			// The cpId parameter shadows the field, so the caller's value is the one forwarded
			// with origin.
			DriverHub.DriverModule.tidalService.Actions(cpId, origin);
		}
	}
}
