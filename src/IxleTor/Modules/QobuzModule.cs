/*
 * Specializes the streaming-service module for Qobuz. Initialize records the service id and builds
 * the tabs, browse, collection and search tags from cpId. InitializeStreamingService creates the
 * QobuzService that every inherited command calls through. The Discover, Genres and My Qobuz
 * commands, and the actions-page request, go straight to the driver's qobuzService instead. Three
 * availability flags are kept in step with their digital outputs through ref arguments.
 */
using System;
using Crestron.ZaltaLio;
using Newtonsoft.Json.Linq;

namespace IxleTor.Modules
{
    public class QobuzModule : StreamingServiceModule
    {
        public override void AddModule()
        {
            // Hands this instance to CPHub.Qobuz.
            CPHub.Qobuz.AddModule(this);
        }

        /// <summary>
        /// Unlike the playlist module, this override stores the service id. For example, a cpId of
        /// "2" gives "qobuz-tabs-2", "qobuz-browse-2", "qobuz-collection-2" and "qobuz-search-2".
        /// </summary>
        public override void Initialize(string serviceId)
        {
            ServiceId = serviceId;
            TabsTag = "qobuz-tabs-" + cpId;
            BrowseTag = "qobuz-browse-" + cpId;
            CollectionTag = "qobuz-collection-" + cpId;
            SearchTag = "qobuz-search-" + cpId;
        }
        
        /// <summary>
        /// Must run before any inherited call such as Home or Search. Those calls dereference
        /// service and throw NullReferenceException while it is null.
        /// </summary>
        public void InitializeStreamingService(GatewayClient gwClient)
        {
            service = new QobuzService(gwClient);
        }
        
        #region DynamicBrowse

        
        /// <summary>
        /// A ListChild whose Class equals this string is shown on the actions page as a track,
        /// using its name, artist and album.
        /// </summary>
        public override string TrackClass => "md.track.qobuz";

        /// <summary>
        /// Stored here only; no method in this class reads these three ids.
        /// </summary>
        public string DiscoverId { get; set; }
        public string GenresId { get; set; }
        public string MyQobuzId { get; set; }

        public bool discoverAvailable = false;
        public bool genresAvailable = false;
        public bool myQobuzAvailable = false;

        #endregion

        
        #region ActionsPageFlip
        /// <summary>
        /// Both inherited actions paths for a whole list end here. They reach the driver's
        /// qobuzService, not the service field.
        /// </summary>
        public override void InitializeActionsPageFlip(string cpId, STREAMING_SERVICE_PAGES origin)
        {
            DriverHub.DriverModule.qobuzService.Actions(cpId, origin);
        }
        #endregion
        #region StreamingServiceCalls

        /// <summary>
        /// These three commands do not use the service field, so they work even before
        /// InitializeStreamingService runs.
        /// </summary>
        public void Discover()
        {
            DriverHub.DriverModule.qobuzService.Discover(cpId);
        }

        public void Genres()
        {
            DriverHub.DriverModule.qobuzService.Genres(cpId);
        }

        public void MyQobuz()
        {
            DriverHub.DriverModule.qobuzService.MyQobuz(cpId);
        }

        #endregion



        #region OutputMethods

        public void SetDiscoverAvailable(bool val)
        {
            // The ref argument lets the base helper keep discoverAvailable in step with the
            // output. The other two setters do the same with their own flags.
            SetDigitalOutput(DiscoverAvailable, val, ref discoverAvailable);
        }

        public event EventHandler<DigitalEventArgs> DiscoverAvailable;

        public void SetGenresAvailable(bool val)
        {
            SetDigitalOutput(GenresAvailable, val, ref genresAvailable);
        }

        public event EventHandler<DigitalEventArgs> GenresAvailable;

        public void SetMyQobuzAvailable(bool val)
        {
            SetDigitalOutput(MyQobuzAvailable, val, ref myQobuzAvailable);
        }

        public event EventHandler<DigitalEventArgs> MyQobuzAvailable;
        #endregion
    }
}
