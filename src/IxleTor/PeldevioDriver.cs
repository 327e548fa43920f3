/*
 * Drives a multi-room audio system through a gateway and mirrors its state onto registered control
 * points, which are reached through the static CPHub. Enable discovers the gateway and connects.
 * The connection callback then asks for the API version. CheckVersion creates the main session,
 * and the session reply subscribes to topology. TopologyUpdate builds a RoomData per room, waits
 * for each room's subscriptions, then reselects rooms per control point and opens LPEC links. Each
 * gateway status message is stored by a per-resource store (product, volume, transport, and so
 * on), and the matching Received handler either marks the room subscribed during initialisation or
 * pushes updates to every control point showing that room. Errors reset the driver and schedule a
 * re-enable; DriverToggle, DriverRefresh and the disconnect callback share the enabling, disabling
 * and refreshing flags to keep enable and reset from overlapping.
 */
using Crestron.SimplSharp;
using Crestron.SimplSharp.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Crestron.ZaltaLio;


namespace IxleTor
{
    public class PeldevioDriver
    {
        // Global Variables
        public int MaxRooms { get; private set; }
        /// <summary>
        /// Set once an error is being handled, so a second ErrorOccurred is ignored until the
        /// re-enable, a warning, a pin error or a manual cancel clears it; the disconnect callback
        /// also checks it to skip raising a fresh disconnect error.
        /// </summary>
        private bool errorState = false;
        public int MaxSources { get; private set; }

        /// <summary>
        /// Cancelled by CheckIfTopologyReady once every room reports Ready; the waiting task in
        /// TopologyUpdate watches its WaitHandle, so a new source is created for each topology
        /// update.
        /// </summary>
        private CancellationTokenSource tokenSource;
        private string gatewayIP;
        /// <summary>
        /// Compared by Tools.CompareVersion in CheckVersion: an older gateway is a critical error,
        /// while an equal or newer one proceeds to session creation.
        /// </summary>
        private const string minimumGatewayVersion = "4.1.37";
        /// <summary>
        /// paramIP and paramPort are kept from Initialize and passed to gateway discovery on every
        /// Enable, including automatic re-enables.
        /// </summary>
        private string paramIP;
        private string paramPort;

        // Source artwork
        private string defaultSourceImageUri;
        /// <summary>
        /// Each specific artwork URI falls back to defaultSourceImageUri when SetSourceImageURIs is
        /// given an empty string, so none of these is empty unless the default is.
        /// </summary>
        private string analogSourceImageUri;
        private string spdifSourceImageUri;
        private string toslinkSourceImageUri;
        private string hdmiSourceImageUri;

        // Pins
        private int pinLoadingCount = 0;
        /// <summary>
        /// Number of pin slots on a control point; PinsUpdate, PinsDisable and SelectPin all loop
        /// over exactly this many indices.
        /// </summary>
        private const int pinCount = 6;

        /// <summary>
        /// Backing field of the Registered property, whose setter raises DriverRegistered.
        /// </summary>
        private bool registered = false;
        /// <summary>
        /// Set by DriverRefresh so that, once the reset completes (directly in ResetDriver or in
        /// the disconnect callback), Enable is run again; Reset clears it.
        /// </summary>
        private bool refreshing = false;
        /// <summary>
        /// Serialises the bodies of Enable and ResetDriver; the enabling and disabling flags are
        /// checked before taking it, so a call that arrives during the other one returns early
        /// instead of queueing.
        /// </summary>
        private readonly object enableLock = new Object();

        // Error handling //
        private readonly object errorLock = new Object();
        /// <summary>
        /// Static and replaced on each cancel: the re-enable task captures the token at start, so
        /// cancelling the current source stops any pending countdown, and later errors get a fresh,
        /// uncancelled token.
        /// </summary>
        private static CancellationTokenSource reenableTokenSource = new CancellationTokenSource();

        // Driver status //
        private static bool driverStatus = false;
        /// <summary>
        /// These flags are static, so they are shared by every driver instance. initializing makes
        /// the Received handlers only mark subscriptions; enabling and disabling gate Enable and
        /// ResetDriver.
        /// </summary>
        private static bool initializing = false;
        private static bool enabling = false;
        private static bool disabling = false;

        /// <summary>
        /// Central error entry point, called directly and by Timeout objects. Only the first error
        /// runs: errorState is tested and set under errorLock, and a repeat only clears disabling
        /// and returns. It then stops initialisation and both timeouts before dispatching. Seven
        /// codes are critical and reset the driver with a re-enable; a request timeout is only a
        /// warning; a pin-load timeout releases pending pin loads.
        /// </summary>
        public void ErrorOccurred(DRIVER_ERROR_CODES error)
        {
            Tools.log?.Print($"Error occured: {error}");

            lock (errorLock)
            {
                if (errorState)
                {
                    Tools.log?.Print("Error already in progress, ignoring");
                    // Clearing disabling here lets a later ResetDriver or Enable run even though
                    // this repeated error is otherwise dropped.
                    disabling = false;
                    return;
                }

                errorState = true;
            }


            // Clearing both flags stops in-flight Received handlers treating data as initial
            // subscriptions, and lets the scheduled re-enable pass the guard in Enable.
            initializing = false;
            enabling = false;

            // Cancelling both timeouts keeps them from firing a second error for the failure
            // already being handled; the null checks cover errors raised before either timeout was
            // created.
            connectTimeout?.Cancel();
            startupTimeout?.Cancel();

            // Any code not listed here falls through after errorState has been set, leaving the
            // driver in error state with no action.
            switch (error){
                case DRIVER_ERROR_CODES.INCORRECT_GATEWAY_VERSION_ERROR:
                    CriticalError("Incorrect Gateway Version", true);
                    return;
                case DRIVER_ERROR_CODES.DISCOVERY_FAILED_ERROR:
                    CriticalError("Discovery Failed", true);
                    return;
                case DRIVER_ERROR_CODES.MAX_ROOMS_EXCEEDED_ERROR:
                    CriticalError("Max Rooms Exceeded", true);
                    return;
                case DRIVER_ERROR_CODES.GATEWAY_CONNECTION_FAILED_ERROR:
                    CriticalError("Connection Failed", true);
                    return;
                case DRIVER_ERROR_CODES.LOADING_TOPOLOGY_FAILED_ERROR:
                    CriticalError("Loading Topology Failed", true);
                    return;
                case DRIVER_ERROR_CODES.GATEWAY_DISCONNECTED_ERROR:
                    CriticalError("Gateway Disconnected", true);
                    return;
                case DRIVER_ERROR_CODES.STARTUP_FAILED_ERROR:
                    CriticalError("Startup Failed", true);
                    return;
                case DRIVER_ERROR_CODES.GATEWAY_REQUEST_TIMED_OUT_ERROR:
                    WarningError("A gateway request timed out");
                    return;
                case DRIVER_ERROR_CODES.PIN_LOAD_TIMED_OUT_ERROR:
                    PinsLoadError();
                    return;
            }
        }

        /// <summary>
        /// Turns the driver off while keeping DriverStatus true (ResetDriver(true)), shows the
        /// header on every control point and briefly as an error message. When attemptToReenable is
        /// set, a background countdown of 60 one-second steps updates the sub-header and then
        /// enables again, unless CancelErrorAutomaticReenable cancels it first.
        /// </summary>
        public void CriticalError(string header, bool attemptToReenable)
        {
            ResetDriver(true);

            
            CPHub.SetHeaderStatus("Error: "+header);
            DisplayMessage(header);

            if (attemptToReenable)
            {
                Task.Run(() =>
                {
                    Tools.log?.Print("Will attempt to reenable in 1 minute");

                    // Read once, so a later swap of reenableTokenSource does not affect this
                    // countdown; only cancelling the source that existed now stops it.
                    var token = reenableTokenSource.Token;

                    // Cancellation is checked after each one-second sleep, so a cancel takes
                    // effect within about a second; the sub-header counts 60, 59 … 1.
                    for (int i = 60; i > 0; i--)
                    {
                        CPHub.SetSubHeaderStatus($"Attempting reconnect in {i} seconds");
                        Thread.Sleep(TimeSpan.FromSeconds(1));

                        if (token.IsCancellationRequested)
                        {
                            return;
                        }
                    }

                    if (!token.IsCancellationRequested)
                    {
                        Tools.log?.Print("Reenabling...");

                        // errorState is cleared before Enable so that any error during the new
                        // attempt is handled again instead of being ignored; ResetDriver runs
                        // first so Enable starts from cleared data.
                        errorState = false;
                        ResetDriver(true);
                        Enable();
                    }
                });
            }
        }

        /// <summary>
        /// Used by user actions (DriverToggle off, DriverRefresh) to abandon a pending automatic
        /// re-enable and leave error state, so that the manual action decides what happens next.
        /// </summary>
        private void CancelErrorAutomaticReenable()
        {
            // Cancel before Dispose so the running countdown sees the cancellation; the new source
            // lets future errors schedule a re-enable again.
            reenableTokenSource.Cancel();
            reenableTokenSource.Dispose();
            reenableTokenSource = new CancellationTokenSource();

            errorState = false;
        }

        /// <summary>
        /// A warning only logs and clears errorState, so later errors are still handled; nothing is
        /// reset.
        /// </summary>
        public void WarningError(string message)
        {
            Tools.log?.Print("Warning: "+message);
            errorState = false;
        }

        /// <summary>
        /// Run when pins did not load in time. Marks metadata, sources and transport as loaded on
        /// every control point, so any pin load still pending is treated as finished and its panel
        /// is no longer stuck waiting.
        /// </summary>
        public void PinsLoadError()
        {
            Tools.log?.Print("Warning: Pins loading failed --");

            DisplayMessage("Pin loading failed");

            // Iterates CPHub.ControlPointModules here, while most handlers use CPHub.Count(); both
            // index control points via CPHub.GetId(i).
            for(int i = 0; i < CPHub.ControlPointModules.Count(); i++)
            {
                string cpId = CPHub.GetId(i);

                CPHub.MetadataLoaded(cpId);
                CPHub.SourcesLoaded(cpId);
                CPHub.TransportLoaded(cpId);

                // If the control point had already selected a pin and it was presumably finished loading, update the control point
                if(!string.IsNullOrEmpty(CPHub.GetSelectedRoom(cpId)) && CPHub.IsPinFinishedLoading(cpId))
                {
                    ControlPointUpdate(cpId);
                }
            }
        }
        /// <summary>
        /// Shows the message on every control point and schedules a per-control-point clear after 5
        /// seconds; two messages within 5 seconds each schedule their own clear, so the earlier
        /// clear can remove the later message early.
        /// </summary>
        public void DisplayMessage(string errorMessage)
        {
            for(int i = 0; i < CPHub.ControlPointModules.Count(); i++)
            {
                string cpId = CPHub.GetId(i);
                Tools.log?.PrintCP(cpId, "Displaying error messsage: "+errorMessage);

                CPHub.SetErrorMessage(cpId, errorMessage);
                CPHub.SetErrorMessageVisible(cpId, true);

                // cpId is declared inside the loop, so each continuation clears its own control
                // point.
                Task.Delay(TimeSpan.FromSeconds(5)).ContinueWith(_ => {
                    Tools.log?.PrintCP(cpId, "Clearing error message");

                    CPHub.SetErrorMessage(cpId, "");
                    CPHub.SetErrorMessageVisible(cpId, false);
                });
            }
        }



        /// <summary>
        /// Every type treated as an external input: Bluetooth is in this list but not in externals,
        /// so it keeps its own artwork and shows elapsed time, but is handled separately in
        /// SourcesUpdate and TransportUpdate.
        /// </summary>
        private readonly List<string> allExternals = new List<string>(){"Analog", "Digital", "Hdmi", "NetAux", "Bluetooth"};        
        /// <summary>
        /// Source types for which shuffle and repeat are shown and can be toggled; the same two
        /// types appear in skippableTypes.
        /// </summary>
        private List<string> shuffleAndRepeatableTypes = new List<string>(){"Playlist", "Spotify"};
        /// <summary>
        /// External inputs that send no transport update when a pin loads (see SourcesReceived) and
        /// are shown as playing with no transport controls.
        /// </summary>
        private List<string> externals = new List<string>(){"Analog", "Digital", "Hdmi", "NetAux"};

        /// <summary>
        /// Per control point, the UDN of the room it had selected just before a topology update;
        /// used as the last fallback for reselection after the update.
        /// </summary>
        Dictionary<string, string> cpReselectionTargets = new Dictionary<string, string>();
        /// <summary>
        /// Per control point, the UDN of the room selected at the moment the gateway disconnected;
        /// checked before cpReselectionTargets, so after a reconnect the room from before the
        /// disconnect wins.
        /// </summary>
        Dictionary<string, string> cpDisconnectionTargets = new Dictionary<string, string>();
        /// <summary>
        /// Guards topology handling: TopologyReceived holds it while parsing, and the ready-wait
        /// task in TopologyUpdate holds it while reselecting rooms, so a newer topology waits until
        /// the previous one is fully applied.
        /// </summary>
        Mutex topologyMutex = new Mutex();


        List<string> skippableTypes = new List<string>(){"Playlist", "Spotify"};

        /// <summary>
        /// Sends a raw LPEC command to a room. Format: &lt;Room Name&gt; command
        /// </summary>
        /// <param name="command">Macro command containing the room name and the LPEC message</param>
        public void MacroCommands(string command)
        {
            // Parsing example: "<Kitchen> Source 3" gives rightIndex 8, room "Kitchen"
            // (Substring(1, 7)) and message "Source 3" after trimming. The message is sent over
            // that room's LPEC link as is.
            Tools.log?.Print("Input macro: " + command);
        
            // The empty check comes first so that command[0] is never read on an empty string.
            if (string.IsNullOrEmpty(command) || command[0] != '<')
            {
                Tools.log?.Print("ERROR: Received invalid macro command: first character was not a left chevron");
                return;
            }

            else
            {
                int rightIndex = command.IndexOf('>');

                if (rightIndex == -1)
                {
                    Tools.log?.Print("ERROR: Received invalid macro command: no right chevron found after room name");
                    return;
                }

                string room = command.Substring(1, rightIndex - 1);
                Tools.log?.Print("Received macro command with room name <" + room + ">");

                string message = command.Substring(rightIndex+1).Trim();
                
                // Room names are matched exactly against the roomData keys, so the name must match
                // the topology spelling, including case.
                if (roomData.ContainsKey(room)){
                    roomData[room].SendLpec(message);                    
                }
                else{
                    Tools.log?.Print("ERROR: Room name in macro command was not found in the active topology");
                }
            }
        }


        // Metadata //

        private void MetadataReceived(string room)
        {
            // Same pattern as every other Received handler: the store returns the room name, data
            // for rooms outside roomData is discarded from the store, and during initialisation
            // only the subscription flag is set. Afterwards, control points showing the room
            // either count the reply towards a pending pin load or get a metadata refresh.
            if (string.IsNullOrEmpty(room))
            {
                return;
            }

            // Removing the stored entry keeps the store in step with roomData, so data for dropped
            // rooms is not kept.
            if (!roomData.ContainsKey(room))
            {
                Tools.log?.Print("Metadata", "Received response for room that is not in room data");
                metadata.Remove(room);
                return;
            }

            // While initializing, this reply only counts towards RoomData readiness; control
            // points are updated later when rooms are reselected.
            if (initializing)
            {
                roomData[room].MetadataSubscribed = true;
                return;
            }

            for (int i = 0; i < CPHub.Count(); i++)
            {
                string cpId = CPHub.GetId(i);

                if (CPHub.GetSelectedRoom(cpId) == room)
                {
                    // During a pin load, metadata is one of three replies (with sources and
                    // transport) required before the whole panel is refreshed through
                    // ControlPointUpdate.
                    if (CPHub.IsPinLoading(cpId))
                    {
                        Tools.log?.PrintCP(cpId, "Metadata for pin received");
                        CPHub.MetadataLoaded(cpId);

                        if (CPHub.IsPinFinishedLoading(cpId))
                        {
                            ControlPointUpdate(cpId);
                        }
                    }
                    else
                    {
                        MetadataUpdate(cpId);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the selected room's metadata to one control point, skipping rooms in standby.
        /// Placeholders cover empty content: an empty playlist queue, or a radio or Spotify source
        /// with no title, show a fixed line instead. Otherwise each field is HTML-encoded and only
        /// written when it differs, and artwork is left alone for external inputs.
        /// </summary>
        private void MetadataUpdate(string cpId)
        {
            string room = CPHub.GetSelectedRoom(cpId);

            if (product.GetStandbyState(room))
            {
                return;
            }

            // The "Loading..." check keeps a pin load's placeholder from being replaced by
            // "Playlist Empty" before the queue is reported.
            if (CPHub.GetSelectedSourceType(cpId) == "Playlist" && CPHub.IsQueueEmpty(cpId) && CPHub.GetMetadataLine1(cpId) != "Loading...")
            {
                SetMetadata(cpId, "Playlist Empty", "", "", "");
                CPHub.SetPlayPauseAvailable(cpId, false);
                return;
            }

            if (CPHub.GetSelectedSourceType(cpId) == "Radio" && metadata.GetLine1(room).Length == 0)
            {
                SetMetadata(cpId, "Radio", "", "", "");
                CPHub.SetPlayPauseAvailable(cpId, false);
                return;
            }

            if (CPHub.GetSelectedSourceType(cpId) == "Spotify" && metadata.GetLine1(room).Length == 0)
            {
                SetMetadata(cpId, "Spotify", "", "", "");
                return;
            }

            string line1 = metadata.GetLine1(room);
            string line2 = metadata.GetLine2(room);
            string line3 = metadata.GetLine3(room);

            // Encoded before comparing, because the values stored on the control point are the
            // encoded ones; comparing raw text would rewrite every line on each update.
            string encodedLine1 = HttpUtility.HtmlEncode(line1);
            string encodedLine2 = HttpUtility.HtmlEncode(line2);
            string encodedLine3 = HttpUtility.HtmlEncode(line3);

            if (CPHub.GetMetadataLine1(cpId) != encodedLine1)
            {
                // NetAux always shows the fixed label in place of its metadata, but only when the
                // encoded line differs from what is displayed.
                if (CPHub.GetSelectedSourceType(cpId) == "NetAux")
                {
                    CPHub.SetMetadataLine1(cpId, "NetAux");
                }
                else
                {
                    CPHub.SetMetadataLine1(cpId, encodedLine1);
                }
            }

            if (encodedLine1.Length == 0 && CPHub.GetSelectedSourceType(cpId) == "AirPlay")
            {
                CPHub.SetMetadataLine1(cpId, "AirPlay");
            }

            if (CPHub.GetMetadataLine2(cpId) != encodedLine2)
            {
                CPHub.SetMetadataLine2(cpId, encodedLine2);
            }

            if (CPHub.GetMetadataLine3(cpId) != encodedLine3)
            {
                CPHub.SetMetadataLine3(cpId, encodedLine3);
            }

            string audioFormat = metadata.GetAudioFormat(room);
            if (CPHub.GetMetadataAudioFormat(cpId) != audioFormat)
            {
                CPHub.SetMetadataAudioFormat(cpId, audioFormat);
            }

            string sampleRate = metadata.GetSampleRate(room);
            if (CPHub.GetMetadataSampleRate(cpId) != sampleRate)
            {
                CPHub.SetMetadataSampleRate(cpId, sampleRate);
            }

            string bitDepth = metadata.GetBitDepth(room);
            if (CPHub.GetMetadataBitDepth(cpId) != bitDepth)
            {
                CPHub.SetMetadataBitDepth(cpId, bitDepth);
            }

            // External sources keep their own artwork
            if (allExternals.Contains(CPHub.GetSelectedSourceType(cpId)))
            {
                return;
            }

            string artUri = metadata.GetArtUri(room);
            if (CPHub.GetMetadataArtworkUri(cpId) != artUri)
            {
                CPHub.SetMetadataArtworkUri(cpId, artUri);
            }
        }

        /// <summary>
        /// Writes the three text lines and artwork together; audio format, sample rate and bit
        /// depth are left untouched.
        /// </summary>
        private void SetMetadata(string cpId, string line1, string line2, string line3, string artworkUri)
        {
            CPHub.SetMetadataLine1(cpId, line1);
            CPHub.SetMetadataLine2(cpId, line2);
            CPHub.SetMetadataLine3(cpId, line3);
            CPHub.SetMetadataArtworkUri(cpId, artworkUri);
        }

        /// <summary>
        /// Picks artwork for an external input: an Analog type matches first, then the system name
        /// is searched for SPDIF, TOSLINK and HDMI in that order; any other name uses the default
        /// image. For example, system name "HDMI 1" gives hdmiSourceImageUri.
        /// </summary>
        private void SetExternalSourceArtworkUri(string cpId)
        {
            string systemName = sources.GetActiveSystemName(CPHub.GetSelectedRoom(cpId));
            string artworkUri;

            if (sources.GetActiveType(CPHub.GetSelectedRoom(cpId)) == "Analog")
            {
                artworkUri = analogSourceImageUri;
            }
            else if (systemName.Contains("SPDIF"))
            {
                artworkUri = spdifSourceImageUri;
            }
            else if (systemName.Contains("TOSLINK"))
            {
                artworkUri = toslinkSourceImageUri;
            }
            else if (systemName.Contains("HDMI"))
            {
                artworkUri = hdmiSourceImageUri;
            }
            else
            {
                artworkUri = defaultSourceImageUri;
            }

            if (CPHub.GetMetadataArtworkUri(cpId) != artworkUri)
            {
                CPHub.SetMetadataArtworkUri(cpId, artworkUri);
            }
        }


        // Pins //

        private void PinsReceived(string room)
        {
            // Stores pins like the other handlers. A "Pins endpoint not available" reply still
            // counts as subscribed, so topology readiness is not blocked, and resubscription is
            // retried every 10 seconds. The attempt counter is incremented before the test, so
            // attempts 1 to 4 schedule a retry and the fifth failure stops.
            if (string.IsNullOrEmpty(room))
            {
                return;
            }

            if (!roomData.ContainsKey(room))
            {
                Tools.log?.Print("Pins", "Received response for room that is not in room data");
                pins.Remove(room);
                return;
            }

            // This branch does not return: the reply then continues through the initialising check
            // and the control-point refresh like a normal pins reply.
            if (pins.GetMessage(room) == "Pins endpoint not available")
            {
                roomData[room].PinsSubscribed = true;
                roomData[room].pinSubscribeAttempt++;

                if (roomData[room].pinSubscribeAttempt < 5)
                {
                    // The continuation looks the room up again when it fires, so it depends on the
                    // room still being in roomData 10 seconds later.
                    Task.Delay(TimeSpan.FromSeconds(10)).ContinueWith(_ => {
                        roomData[room].PinsSubscribe(true);
                    });
                }
            }

            if (initializing)
            {
                roomData[room].PinsSubscribed = true;
                return;
            }

            for (int i = 0; i < CPHub.Count(); i++)
            {
                string cpId = CPHub.GetId(i);

                if (CPHub.GetSelectedRoom(cpId) == room)
                {
                    PinsUpdate(cpId);
                }
            }
        }

        /// <summary>
        /// Redraws all pinCount slots for the control point's room. "Empty" slots are disabled with
        /// no artwork; others get the HTML-encoded name and artwork from GetPinArtworkUri. Artwork
        /// is only written when it changed.
        /// </summary>
        private void PinsUpdate(string cpId)
        {
            for (int i = 0; i < pinCount; i++)
            {
                string pinName = pins.GetName(CPHub.GetSelectedRoom(cpId), i);
                string artworkUri = "";

                if (pinName == "Empty")
                {
                    CPHub.SetPinEmpty(cpId, true, i);
                    CPHub.SetPinName(cpId, "Empty", i);
                    CPHub.SetPinAvailable(cpId, false, i);
                }
                else
                {
                    CPHub.SetPinEmpty(cpId, false, i);
                    CPHub.SetPinName(cpId, HttpUtility.HtmlEncode(pinName), i);
                    CPHub.SetPinAvailable(cpId, true, i);
                    artworkUri = GetPinArtworkUri(cpId, i);
                }

                if (CPHub.GetPinArtworkUri(cpId, i) != artworkUri)
                {
                    CPHub.SetPinArtworkUri(cpId, artworkUri, i);
                }
            }
        }

        /// <summary>
        /// Puts every slot into an unavailable state labelled "Unavailable", with no artwork.
        /// </summary>
        private void PinsDisable(string cpId)
        {
            for (int i = 0; i < pinCount; i++)
            {
                CPHub.SetPinEmpty(cpId, true, i);
                CPHub.SetPinName(cpId, "Unavailable", i);
                CPHub.SetPinArtworkUri(cpId, "", i);
                CPHub.SetPinAvailable(cpId, false, i);
            }
        }

        /// <summary>
        /// Replaces the gateway's artwork for external inputs with the configured images by
        /// matching substrings of its URI: "type=Analog" gives the analog image;
        /// "type=Digital&amp;systemName=SPDIF" the S/PDIF one; TOSLINK likewise; HDMI on either
        /// Digital or Hdmi type gives the HDMI image. Any other URI is returned unchanged.
        /// </summary>
        private string GetPinArtworkUri(string cpId, int pinIndex)
        {
            string artUri = pins.GetArtUri(CPHub.GetSelectedRoom(cpId), pinIndex);

            if (artUri.Contains("type=Analog"))
            {
                return analogSourceImageUri;
            }
            if (artUri.Contains("type=Digital&systemName=SPDIF"))
            {
                return spdifSourceImageUri;
            }
            if (artUri.Contains("type=Digital&systemName=TOSLINK"))
            {
                return toslinkSourceImageUri;
            }
            if (artUri.Contains("type=Digital&systemName=HDMI") || artUri.Contains("type=Hdmi&systemName=HDMI"))
            {
                return hdmiSourceImageUri;
            }

            return artUri;
        }

        /// <summary>
        /// Starts loading a pin. The control point is put into loading state with metadata and
        /// transport controls cleared and all pins disabled. The pin is played in the room "now",
        /// and CheckIfLoaded runs 3 seconds later. The loading state ends when
        /// Metadata/Sources/TransportReceived have each reported, or when PinsLoadError forces it.
        /// </summary>
        public void SelectPin(string cpId, int pinIndex)
        {
            string room = CPHub.GetSelectedRoom(cpId);

            if (pins.GetName(room, pinIndex) == "Empty")
            {
                Tools.log?.PrintCP(cpId, "Attempted to select an empty pin");
                return;
            }

            Tools.log?.PrintCP(cpId, $"Loading pin {pinIndex} for room {room}");

            // Counts selections awaiting their 3-second check, so rapid repeated selections only
            // get the re-request from the last one; see CheckIfLoaded.
            pinLoadingCount++;

            CPHub.SetPinLoading(cpId);
            CPHub.SetSourceStatus(cpId, "Loading...");
            CPHub.SetMetadataVisible(cpId, false);
            CPHub.SetMetadataLine1(cpId, "");
            CPHub.SetMetadataLine2(cpId, "");
            CPHub.SetMetadataLine3(cpId, "");
            CPHub.SetMetadataArtworkUri(cpId, "");
            CPHub.SetPlayPauseAvailable(cpId, false);
            CPHub.SetSkipAvailable(cpId, false);
            CPHub.SetShuffleRepeatAvailable(cpId, false);

            // Pins stay disabled until a refresh redraws them through PinsUpdate, which prevents
            // selecting another pin mid-load from the same panel.
            for (int i = 0; i < pinCount; i++)
            {
                CPHub.SetPinAvailable(cpId, false, i);
            }

            string pinId = pins.GetId(room, pinIndex);
            gwClient.RoomSelect(Tools.MainTag, Tools.MainId, room, pinId, "now");

            Task.Delay(TimeSpan.FromSeconds(3)).ContinueWith(_ => {
                CheckIfLoaded(cpId);
            });
        }

        /// <summary>
        /// Runs 3 seconds after a pin selection and re-requests whichever of metadata, sources and
        /// transport has not arrived. Example: two selections one second apart raise the count to
        /// 2; the first check lowers it to 1 and returns, and the second check sees 1, re-requests
        /// and resets it to 0.
        /// </summary>
        private void CheckIfLoaded(string cpId)
        {
            // A newer pin selection is still pending
            if (pinLoadingCount > 1)
            {
                pinLoadingCount--;
                return;
            }

            // The room is read now, so if the control point changed room during the 3 seconds the
            // requests go to the new room.
            string room = CPHub.GetSelectedRoom(cpId);

            if (CPHub.IsPinLoading(cpId) && !CPHub.IsMetadataLoaded(cpId))
            {
                Tools.log?.PrintCP(cpId, "Timed out waiting for metadata response, requesting");
                gwClient.GetMetadataStatus(Tools.MainTag, Tools.MainId, room, 1);
            }

            if (CPHub.IsPinLoading(cpId) && !CPHub.IsSourcesLoaded(cpId))
            {
                Tools.log?.PrintCP(cpId, "Timed out waiting for sources response, requesting");
                gwClient.GetSourcesStatus(Tools.MainTag, Tools.MainId, room, 1);
            }

            if (CPHub.IsPinLoading(cpId) && !CPHub.IsTransportLoaded(cpId))
            {
                Tools.log?.PrintCP(cpId, "Timed out waiting for transport response, requesting");
                gwClient.GetTransportStatus(Tools.MainTag, Tools.MainId, room, 1);
            }

            // Reset to 0, not decremented, so the count cannot stay raised after the checks
            // finish.
            pinLoadingCount = 0;
        }


        // Product //

        public event EventHandler<DigitalArrayEventArgs> RoomStandbyStatus;
        /// <summary>
        /// Room-list standby outputs are indexed by room-list position; the value passed is true
        /// when the room is out of standby (see RoomStandbyUpdate).
        /// </summary>
        public void SetRoomStandbyStatus(bool val, int index)
        {
            RoomStandbyStatus?.Invoke(this, new DigitalArrayEventArgs(val, index));
        }

        public event EventHandler<DigitalArrayEventArgs> RoomStandbyAvailable;
        public void SetRoomStandbyAvailable(bool val, int index)
        {
            RoomStandbyAvailable?.Invoke(this, new DigitalArrayEventArgs(val, index));
        }

        /// <summary>
        /// Product status carries standby state. The room list is updated before the initialising
        /// check, so standby indicators are correct even during startup. Afterwards every control
        /// point whose selected or listening room matches gets a full refresh, because standby
        /// changes most of the panel.
        /// </summary>
        private void ProductReceived(string room)
        {
            if (string.IsNullOrEmpty(room))
            {
                return;
            }

            if (!roomData.ContainsKey(room))
            {
                Tools.log?.Print("Product", "Received response for room that is not in room data");
                product.Remove(room);
                return;
            }

            RoomStandbyUpdate(room);

            if (initializing)
            {
                roomData[room].ProductSubscribed = true;
                return;
            }

            for (int i = 0; i < CPHub.Count(); i++)
            {
                string cpId = CPHub.GetId(i);

                if (CPHub.GetSelectedRoom(cpId) == room || CPHub.GetSelectedListeningRoom(cpId) == room)
                {
                    ControlPointUpdate(cpId);
                }
            }
        }

        /// <summary>
        /// Scans the whole room list because the same room name can appear at several positions (a
        /// repeated stream under a group), and each matching position gets the indicator. The
        /// status sent is the inverse of standby, so true means the room is on.
        /// </summary>
        private void RoomStandbyUpdate(string roomName)
        {
            for (int i = 0; i < topology.RoomListItemsCount(); i++)
            {
                if (roomName == topology.GetRoomListItemName(i))
                {
                    bool standby = product.GetStandbyState(roomName);
                    SetRoomStandbyStatus(!standby, i);
                }
            }
        }

        /// <summary>
        /// Shows a standby panel: every status is cleared, transport controls are disabled and
        /// "Standby On" is shown with zero progress. The source highlight is cleared up to
        /// DriverHub.GetMaxSources() rather than this driver's MaxSources.
        /// </summary>
        private void SetCpStandby(string cpId)
        {
            CPHub.SetSourceStatus(cpId, "...");
            CPHub.SetVolumeStatus(cpId, "...");
            CPHub.SetStandbyStatus(cpId, false);
            CPHub.SetMuteStatus(cpId, false);
            CPHub.SetPlayStatus(cpId, false);
            CPHub.SetPauseStatus(cpId, false);
            CPHub.SetPlayPauseAvailable(cpId, false);
            CPHub.SetSkipAvailable(cpId, false);
            CPHub.SetShuffleStatus(cpId, false);
            CPHub.SetRepeatStatus(cpId, false);
            CPHub.SetShuffleRepeatAvailable(cpId, false);
            CPHub.SetMetadataLine1(cpId, "Standby On");
            CPHub.SetMetadataLine2(cpId, "");
            CPHub.SetMetadataLine3(cpId, "");
            CPHub.SetMetadataArtworkUri(cpId, "");
            CPHub.SetMetadataAudioFormat(cpId, "");
            CPHub.SetMetadataSampleRate(cpId, "");
            CPHub.SetMetadataBitDepth(cpId, "");
            CPHub.SetTimeElapsed(cpId, "00:00");
            CPHub.SetTimeRemaining(cpId, "-00:00");
            CPHub.SetMediaProgress(cpId, 0);
            CPHub.SetMetadataVisible(cpId, true);

            for (int i = 0; i < DriverHub.GetMaxSources(); i++)
            {
                CPHub.SetSourceSelected(cpId, false, i);
            }
        }

        /// <summary>
        /// roomIndex is one-based here (index 1 is the first list item), unlike the zero-based
        /// indices used elsewhere; the command asks for the opposite of the stored standby state.
        /// </summary>
        public void RoomStandbyToggle(int roomIndex)
        {
            string room = topology.GetRoomListItemName(roomIndex - 1);
            bool standby = product.GetStandbyState(room);
            gwClient.SetStandby(Tools.MainTag, Tools.MainId, room, !standby);
        }

        /// <summary>
        /// Acts on the listening room when the control point has one, otherwise on the selected
        /// room, matching the room whose standby ControlPointUpdate checks first.
        /// </summary>
        public void StandbyToggle(string cpId)
        {
            string room = CPHub.GetSelectedListeningRoom(cpId).Length > 0 ? CPHub.GetSelectedListeningRoom(cpId) : CPHub.GetSelectedRoom(cpId);
            bool standby = product.GetStandbyState(room);
            gwClient.SetStandby(Tools.MainTag, Tools.MainId, room, !standby);
        }


        // Queue //

        private void QueueReceived(string room)
        {
            // Queue changes only refresh a control point when the empty state it shows differs
            // from the stored one, and never while a pin is loading; a refresh is needed because
            // the empty state changes metadata and transport handling.
            if (string.IsNullOrEmpty(room))
            {
                return;
            }

            if (!roomData.ContainsKey(room))
            {
                Tools.log?.Print("Queue", "Received response for room that is not in room data");
                queue.Remove(room);
                return;
            }

            if (initializing)
            {
                roomData[room].QueueSubscribed = true;
                return;
            }

            for (int i = 0; i < CPHub.Count(); i++)
            {
                string cpId = CPHub.GetId(i);

                if (CPHub.GetSelectedRoom(cpId) == room && !CPHub.IsPinLoading(cpId))
                {
                    bool queueEmpty = queue.IsEmpty(room);

                    if (CPHub.IsQueueEmpty(cpId) != queueEmpty)
                    {
                        ControlPointUpdate(cpId);
                    }
                }
            }
        }


        // Room list //

        public event EventHandler<StringArrayEventArgs> RoomName;
        public void SetRoomName(string val, int index)
        {
            RoomName?.Invoke(this, new StringArrayEventArgs(val, index));
        }

        /// <summary>
        /// Builds the display name for one room-list row and raises RoomName. Indentation level 1
        /// is a top-level room: with 3 listeners it shows "Kitchen Group (3)" if it leads a stream
        /// group, else "Kitchen (3)", and under 2 listeners just the name. Level 2 adds six
        /// non-breaking spaces and loses standby when it is a repeated stream; level 3 adds twelve.
        /// Other levels leave the name empty.
        /// </summary>
        private void SetRoomListItem(int roomIndex)
        {
            string displayName = string.Empty;
            string room = topology.GetRoomListItemName(roomIndex);

            if (!roomData.ContainsKey(room))
            {
                // Each row must have RoomData, so this is only called after the room has been
                // added in TopologyUpdate.
                throw new RoomDataNotFoundException("Attempted to set room list item but room <" + room + "> was not found in room data");
            }

            // Standby is made available before the switch so that only the level-2 repeated-stream
            // case turns it off.
            SetRoomStandbyAvailable(true, roomIndex);

            switch (topology.GetRoomListItemIndentationLevel(roomIndex))
            {
                case 1:
                    int listeners = topology.GetRoomListItemNumberOfListeners(roomIndex);

                    if (listeners < 2)
                    {
                        displayName = room;
                    }
                    else if (topology.IsRoomListItemStreamGroupLead(roomIndex))
                    {
                        displayName = $"{room} Group ({listeners})";
                    }
                    else
                    {
                        displayName = $"{room} ({listeners})";
                    }
                    break;
                case 2:
                    displayName = GetWhiteSpace(6) + room;

                    if (topology.IsRoomListItemRepeatedStream(roomIndex))
                    {
                        SetRoomStandbyAvailable(false, roomIndex);
                    }
                    break;
                case 3:
                    displayName = GetWhiteSpace(12) + room;
                    break;
            }

            Tools.log?.Print("Setting room list item " + roomIndex.ToString() + " name: " + displayName);
            SetRoomName(displayName, roomIndex);
        }

        /// <summary>
        /// Clears all MaxRooms highlights before setting one, so exactly one row is highlighted
        /// after the call.
        /// </summary>
        private void HighlightRoomListItem(string cpId, int roomIndex)
        {
            for (int i = 0; i < MaxRooms; i++)
            {
                CPHub.SetRoomSelected(cpId, false, i);
            }

            CPHub.SetRoomSelected(cpId, true, roomIndex);
            CPHub.SetAnyRoomSelected(cpId, true);
        }

        /// <summary>
        /// Example: count 6 gives "&amp;nbsp;" six times in a row, rendered as indentation on the
        /// panel.
        /// </summary>
        private string GetWhiteSpace(int count)
        {
            string space = "&nbsp;";
            return new StringBuilder().Insert(0, space, count).ToString();
        }

        /// <summary>
        /// Blanks every row up to MaxRooms and then reports zero rooms.
        /// </summary>
        private void ResetRoomList()
        {
            for (int i = 0; i < MaxRooms; i++)
            {
                SetRoomName("", i);
                SetRoomStandbyAvailable(false, i);
                SetRoomStandbyStatus(false, i);
            }

            SetNumberOfRooms(0);
        }


        // Seek //

        private void SeekReceived(string room)
        {
            // Seek updates go to every control point with the room selected, with no pin-loading
            // check; SeekUpdate itself returns early for rooms in standby.
            if (string.IsNullOrEmpty(room))
            {
                return;
            }

            if (!roomData.ContainsKey(room))
            {
                Tools.log?.Print("Seek", "Received response for room that is not in room data");
                seek.Remove(room);
                return;
            }

            if (initializing)
            {
                roomData[room].SeekSubscribed = true;
                return;
            }

            for (int i = 0; i < CPHub.Count(); i++)
            {
                string cpId = CPHub.GetId(i);

                if (CPHub.GetSelectedRoom(cpId) == room)
                {
                    SeekUpdate(cpId);
                }
            }
        }

        /// <summary>
        /// Updates the progress bar on a 0–255 scale and the elapsed and remaining text. Example:
        /// elapsed 90 s of 360 s gives progress (int)(90/360*255) = 63, "01:30" and "-04:30".
        /// Non-seekable radio or external sources show only elapsed time, as minutes and seconds;
        /// all other cases show 0:00 and -0:00 with zero progress. Each output is only written when
        /// it changed.
        /// </summary>
        private void SeekUpdate(string cpId)
        {
            string room = CPHub.GetSelectedRoom(cpId);

            if (product.GetStandbyState(room))
            {
                return;
            }

            bool seekable = seek.IsSeekable(room);
            CPHub.SetSeekable(cpId, seekable);

            int progress = 0;
            string elapsedText = "0:00";
            string remainingText = "-0:00";

            // Reads back the value just set, so the branch follows the room's seekable state.
            if (CPHub.IsSeekable(cpId))
            {
                int elapsedSeconds = seek.GetElapsed(room);
                int durationSeconds = seek.GetDuration(room);
                int remainingSeconds = durationSeconds - elapsedSeconds;

                progress = (int)((float)elapsedSeconds / durationSeconds * 255f);

                TimeSpan elapsed = TimeSpan.FromSeconds(elapsedSeconds);
                TimeSpan remaining = TimeSpan.FromSeconds(remainingSeconds);

                // Elapsed formats by size: 3725 s gives "01:02:05"; over a day adds a leading day
                // field; otherwise "mm:ss".
                if (elapsed.Days > 0)
                {
                    elapsedText = string.Format("{0}:{1:D2}:{2:D2}:{3:D2}", elapsed.Days, elapsed.Hours, elapsed.Minutes, elapsed.Seconds);
                }
                else if (elapsed.Hours > 0)
                {
                    elapsedText = string.Format("{0:D2}:{1:D2}:{2:D2}", elapsed.Hours, elapsed.Minutes, elapsed.Seconds);
                }
                else
                {
                    elapsedText = string.Format("{0:D2}:{1:D2}", elapsed.Minutes, elapsed.Seconds);
                }

                // Remaining time uses an unpadded first field unlike elapsed: 3725 s gives
                // "-1:02:05", while under an hour gives "-mm:ss".
                if (remaining.Days > 0)
                {
                    remainingText = string.Format("-{0}:{1:D2}:{2:D2}:{3:D2}", remaining.Days, remaining.Hours, remaining.Minutes, remaining.Seconds);
                }
                else if (remaining.Hours > 0)
                {
                    remainingText = string.Format("-{0}:{1:D2}:{2:D2}", remaining.Hours, remaining.Minutes, remaining.Seconds);
                }
                else
                {
                    remainingText = string.Format("-{0:D2}:{1:D2}", remaining.Minutes, remaining.Seconds);
                }
            }
            else if (IsRadioSource(cpId) || IsExternalSource(cpId))
            {
                // Only minutes and seconds are shown here, so an elapsed time past an hour wraps,
                // for example 3725 s shows "02:05".
                TimeSpan elapsed = TimeSpan.FromSeconds(seek.GetElapsed(room));
                elapsedText = string.Format("{0:D2}:{1:D2}", elapsed.Minutes, elapsed.Seconds);
            }

            if (CPHub.GetMediaProgress(cpId) != progress)
            {
                CPHub.SetMediaProgress(cpId, progress);
            }

            if (CPHub.GetTimeElapsed(cpId) != elapsedText)
            {
                CPHub.SetTimeElapsed(cpId, elapsedText);
            }

            if (CPHub.GetTimeRemaining(cpId) != remainingText)
            {
                CPHub.SetTimeRemaining(cpId, remainingText);
            }
        }

        /// <summary>
        /// Converts a 0–255 slider position to seconds of the current track. Example: position 128
        /// on a 300 s track gives 128/255*300 ≈ 150.6, sent as 150. Positions above 255 are
        /// clamped; transport buttons are disabled until the next transport update re-enables them.
        /// </summary>
        public void MediaSeek(string cpId, int position)
        {
            if (!CPHub.IsSeekable(cpId))
            {
                return;
            }

            CPHub.SetPlayPauseAvailable(cpId, false);
            CPHub.SetSkipAvailable(cpId, false);

            if (position > 255)
            {
                position = 255;
            }

            string room = CPHub.GetSelectedRoom(cpId);
            float seconds = position / 255f * seek.GetDuration(room);
            gwClient.SetPosition(Tools.MainTag, Tools.MainId, room, (int)seconds);
        }


        // Services //

        private void ServicesReceived(string room)
        {
            // Service updates pass roomChanged false, so streaming services refresh for the
            // current room without being treated as a room change.
            if (string.IsNullOrEmpty(room))
            {
                return;
            }

            if (!roomData.ContainsKey(room))
            {
                Tools.log?.Print("Services", "Received response for room that is not in room data");
                services.Remove(room);
                return;
            }

            if (initializing)
            {
                roomData[room].ServicesSubscribed = true;
                return;
            }

            for (int i = 0; i < CPHub.Count(); i++)
            {
                string cpId = CPHub.GetId(i);

                if (CPHub.GetSelectedRoom(cpId) == room)
                {
                    ServicesUpdate(cpId, false);
                }
            }
        }

        /// <summary>
        /// Links the streaming-service modules on a control point to the room's services. The
        /// room's services are collected by class; for Airable, Tidal and Qobuz a module is updated
        /// only when it is linked, the class is present and the module's stored room differs. A
        /// missing class marks the module unavailable and disables it if active. The playlist
        /// module needs no service entry.
        /// </summary>
        private void ServicesUpdate(string cpId, bool roomChanged)
        {
            string room = CPHub.GetSelectedRoom(cpId);
            int serviceCount = services.Count(room);

            Dictionary<string, string> availableServices = new Dictionary<string, string>();

            // Each class must appear once per room: Dictionary.Add throws on a repeated key, which
            // would stop the update for every service.
            for (int i = 0; i < serviceCount; i++)
            {
                string serviceClass = services.GetClass(room, i);
                string serviceId = services.GetId(room, i);
                availableServices.Add(serviceClass, serviceId);
            }

            if (CPHub.Airable.IsModuleLinked(cpId))
            {
                if (availableServices.ContainsKey("md.airable"))
                {
                    // Updating only when the stored room differs means a repeated refresh for the
                    // same room does nothing; the stored room is set before Update so re-entrant
                    // refreshes are skipped.
                    if (CPHub.Airable.GetSelectedRoom(cpId) != room)
                    {
                        CPHub.Airable.SetSelectedRoom(cpId, room);
                        CPHub.Airable.SetAvailable(cpId, true);
                        airableService.Update(cpId, availableServices["md.airable"], roomChanged);
                    }
                    else
                    {
                        Tools.log?.PrintCP(cpId, "Selected room hasn't changed. No airable update required");
                    }
                }
                else
                {
                    Tools.log?.PrintCP(cpId, "Airable service not found");
                    CPHub.Airable.SetAvailable(cpId, false);

                    // Disable is only called for an active module, so an unused module just
                    // becomes unavailable.
                    if (CPHub.Airable.IsActive(cpId))
                    {
                        airableService.Disable(cpId);
                    }
                }
            }
            else
            {
                Tools.log?.PrintCP(cpId, "No linked Airable module found for this control point");
            }

            if (CPHub.Tidal.IsModuleLinked(cpId))
            {
                if (availableServices.ContainsKey("md.tidal"))
                {
                    if (CPHub.Tidal.GetSelectedRoom(cpId) != room)
                    {
                        CPHub.Tidal.SetSelectedRoom(cpId, room);
                        CPHub.Tidal.SetAvailable(cpId, true);
                        tidalService.Update(cpId, availableServices["md.tidal"], roomChanged);
                    }
                    else
                    {
                        Tools.log?.PrintCP(cpId, "Selected room hasn't changed. No tidal update required");
                    }
                }
                else
                {
                    Tools.log?.PrintCP(cpId, "Tidal service not found");
                    CPHub.Tidal.SetAvailable(cpId, false);

                    if (CPHub.Tidal.IsActive(cpId))
                    {
                        tidalService.Disable(cpId);
                    }
                }
            }
            else
            {
                Tools.log?.PrintCP(cpId, "No linked Tidal module found for this control point");
            }

            if (CPHub.Qobuz.IsModuleLinked(cpId))
            {
                if (availableServices.ContainsKey("md.qobuz"))
                {
                    if (CPHub.Qobuz.GetSelectedRoom(cpId) != room)
                    {
                        Tools.log?.PrintCP(cpId, "Qobuz service available for room: " + room);
                        CPHub.Qobuz.SetSelectedRoom(cpId, room);
                        CPHub.Qobuz.SetAvailable(cpId, true);
                        qobuzService.Update(cpId, availableServices["md.qobuz"], roomChanged);
                    }
                    else
                    {
                        Tools.log?.PrintCP(cpId, "Selected room hasn't changed. No Qobuz update required");
                    }
                }
                else
                {
                    Tools.log?.PrintCP(cpId, "Qobuz service not found");
                    CPHub.Qobuz.SetAvailable(cpId, false);

                    if (CPHub.Qobuz.IsActive(cpId))
                    {
                        qobuzService.Disable(cpId);
                    }
                }
            }
            else
            {
                Tools.log?.PrintCP(cpId, "No linked Qobuz module found for this control point");
            }

            // Playlist has no service check: any linked playlist module is marked available for
            // the room.
            if (CPHub.Playlist.IsModuleLinked(cpId))
            {
                if (CPHub.Playlist.GetSelectedRoom(cpId) != room)
                {
                    CPHub.Playlist.SetSelectedRoom(cpId, room);
                    CPHub.Playlist.SetAvailable(cpId, true);
                    playlistService.Update(cpId, roomChanged);
                }
                else
                {
                    Tools.log?.PrintCP(cpId, "Selected room hasn't changed. No tidal update required");
                }
            }
        }


        // Shuffle and repeat //

        private void ShuffleRepeateUpdate(string cpId)
        {
            // Shows shuffle and repeat from transport state only for Playlist and Spotify; other
            // types show both off.
            string room = CPHub.GetSelectedRoom(cpId);
            string sourceType = CPHub.GetSelectedSourceType(cpId);

            if (shuffleAndRepeatableTypes.Contains(sourceType))
            {
                CPHub.SetShuffleStatus(cpId, transport.GetShuffleState(room));
                CPHub.SetRepeatStatus(cpId, transport.GetRepeatState(room));
            }
            else
            {
                CPHub.SetShuffleStatus(cpId, false);
                CPHub.SetRepeatStatus(cpId, false);
            }
        }

        /// <summary>
        /// Toggles against the stored state, so if a transport update is pending a rapid second
        /// press sends the same value again.
        /// </summary>
        public void ShuffleToggle(string cpId)
        {
            if (!shuffleAndRepeatableTypes.Contains(CPHub.GetSelectedSourceType(cpId)))
            {
                return;
            }

            string room = CPHub.GetSelectedRoom(cpId);
            bool shuffle = transport.GetShuffleState(room);
            gwClient.SetShuffle(Tools.MainTag, Tools.MainId, room, !shuffle);
        }

        public void RepeatToggle(string cpId)
        {
            if (!shuffleAndRepeatableTypes.Contains(CPHub.GetSelectedSourceType(cpId)))
            {
                return;
            }

            string room = CPHub.GetSelectedRoom(cpId);
            bool repeat = transport.GetRepeatState(room);
            gwClient.SetRepeat(Tools.MainTag, Tools.MainId, room, !repeat);
        }


        // Sources //

        private void SourcesReceived(string room)
        {
            // Sources replies refresh the source menu only when the available list changed. During
            // a pin load they count as the sources reply, and for external types also as the
            // transport reply, since those send no transport update; once all three replies are
            // in, the panel is refreshed. Outside a pin load every reply triggers a full
            // ControlPointUpdate.
            if (string.IsNullOrEmpty(room))
            {
                return;
            }

            if (!roomData.ContainsKey(room))
            {
                Tools.log?.Print("Sources", "Received response for room that is not in room data");
                sources.Remove(room);
                return;
            }

            if (initializing)
            {
                roomData[room].SourcesSubscribed = true;
                return;
            }

            for (int i = 0; i < CPHub.Count(); i++)
            {
                string cpId = CPHub.GetId(i);

                if (CPHub.GetSelectedRoom(cpId) == room)
                {
                    // Checked per control point inside the loop, so the store's change flag must
                    // stay the same for every control point on the same reply.
                    if (sources.HaveAvailableSourcesChanged(room))
                    {
                        SourcesMenuUpdate(cpId);
                    }

                    if (CPHub.IsPinLoading(cpId))
                    {
                        string activeType = sources.GetActiveType(room);

                        Tools.log?.PrintCP(cpId, "Sources for pin received");
                        CPHub.SourcesLoaded(cpId);

                        // External sources send no transport update when a pin is loaded
                        if (externals.Contains(activeType))
                        {
                            Tools.log?.PrintCP(cpId, "Transport for pin received");
                            CPHub.TransportLoaded(cpId);
                            CPHub.SourcesLoaded(cpId);

                            if (CPHub.IsPinFinishedLoading(cpId))
                            {
                                ControlPointUpdate(cpId);
                            }
                        }
                        else if (CPHub.IsPinFinishedLoading(cpId))
                        {
                            ControlPointUpdate(cpId);
                        }
                    }
                    else
                    {
                        ControlPointUpdate(cpId);
                    }
                }
            }
        }

        /// <summary>
        /// Copies the room's active source to the control point and sets the source label and which
        /// controls are available by type. Playlist and Spotify get play/pause, skip and
        /// shuffle/repeat; Radio gets play/pause only. External inputs use their fixed artwork.
        /// Receiver shows "Songcast" with metadata hidden, and Bluetooth uses the default image.
        /// Unknown types are logged and hide metadata.
        /// </summary>
        private void SourcesUpdate(string cpId)
        {
            string room = CPHub.GetSelectedRoom(cpId);
            string activeType = sources.GetActiveType(room);
            string activeDisplayName = sources.GetActiveDisplayName(room);
            string activeSystemName = sources.GetActiveSystemName(room);

            // Set before the branch below and before MetadataUpdate and TransportUpdate run in
            // ControlPointUpdate, since those read the selected type from the control point.
            CPHub.SetSelectedSourceType(cpId, activeType);
            CPHub.SetSelectedSourceDisplayName(cpId, activeDisplayName);
            CPHub.SetSelectedSourceSystemName(cpId, activeSystemName);

            // Highlights by display name, so it depends on the display name set just above.
            SourcesMenuHighlightUpdate(cpId);

            if (activeType == "Playlist")
            {
                CPHub.SetSourceStatus(cpId, "Playlist");
                CPHub.SetPlayPauseAvailable(cpId, true);
                CPHub.SetSkipAvailable(cpId, true);
                CPHub.SetShuffleRepeatAvailable(cpId, true);
                CPHub.SetMetadataVisible(cpId, true);
            }
            else if (activeType == "Radio")
            {
                CPHub.SetSourceStatus(cpId, "Radio");
                CPHub.SetPlayPauseAvailable(cpId, true);
                CPHub.SetSkipAvailable(cpId, false);
                CPHub.SetShuffleRepeatAvailable(cpId, false);
                CPHub.SetMetadataVisible(cpId, true);
            }
            else if (activeType == "Spotify")
            {
                CPHub.SetSourceStatus(cpId, "Spotify");
                CPHub.SetPlayPauseAvailable(cpId, true);
                CPHub.SetSkipAvailable(cpId, true);
                CPHub.SetShuffleRepeatAvailable(cpId, true);
                CPHub.SetMetadataVisible(cpId, true);
            }
            else if (externals.Contains(activeType))
            {
                CPHub.SetSourceStatus(cpId, "External");
                SetExternalSourceArtworkUri(cpId);
                CPHub.SetPlayPauseAvailable(cpId, false);
                CPHub.SetSkipAvailable(cpId, false);
                CPHub.SetShuffleRepeatAvailable(cpId, false);
                CPHub.SetMetadataVisible(cpId, true);
            }
            else if (activeType == "Receiver")
            {
                CPHub.SetSourceStatus(cpId, "Songcast");
                CPHub.SetPlayPauseAvailable(cpId, false);
                CPHub.SetSkipAvailable(cpId, false);
                CPHub.SetShuffleRepeatAvailable(cpId, false);
                CPHub.SetMetadataVisible(cpId, false);
            }
            else if (activeType == "Bluetooth")
            {
                // Bluetooth is not in externals, so its artwork is set here; being in allExternals
                // keeps MetadataUpdate from overwriting it.
                CPHub.SetSourceStatus(cpId, "Bluetooth");

                if (CPHub.GetMetadataArtworkUri(cpId) != defaultSourceImageUri)
                {
                    CPHub.SetMetadataArtworkUri(cpId, defaultSourceImageUri);
                }

                CPHub.SetPlayPauseAvailable(cpId, false);
                CPHub.SetSkipAvailable(cpId, false);
                CPHub.SetShuffleRepeatAvailable(cpId, false);
                CPHub.SetMetadataVisible(cpId, true);
            }
            else
            {
                Tools.log?.PrintCP(cpId, "WARNING - Unknown source for room " + room + ", type found as " + activeType);
                CPHub.SetSourceStatus(cpId, "Unknown Source");
                CPHub.SetPlayPauseAvailable(cpId, false);
                CPHub.SetSkipAvailable(cpId, false);
                CPHub.SetShuffleRepeatAvailable(cpId, false);
                CPHub.SetMetadataVisible(cpId, false);
            }
        }

        /// <summary>
        /// Selects by the system name at sourceIndex in the room's stored list, which is the same
        /// order used to build the menu in SourcesMenuUpdate.
        /// </summary>
        public void SelectSource(string cpId, int sourceIndex)
        {
            string room = CPHub.GetSelectedRoom(cpId);
            string systemName = sources.GetSystemName(room, sourceIndex);

            gwClient.SetSourceBySystemName(Tools.MainTag, Tools.MainId, room, systemName);

            // Source selection can wake a room; requesting product status refreshes standby so the
            // panel leaves its standby view.
            if (product.GetStandbyState(room))
            {
                gwClient.GetProductStatus(Tools.MainTag, Tools.MainId, room, 1);
            }
        }

        /// <summary>
        /// Reads the type stored on the control point by SourcesUpdate, not the store, so it
        /// reflects the last refresh.
        /// </summary>
        public bool IsRadioSource(string cpId)
        {
            return CPHub.GetSelectedSourceType(cpId) == "Radio";
        }

        /// <summary>
        /// True for Bluetooth as well as the four externals.
        /// </summary>
        public bool IsExternalSource(string cpId)
        {
            return allExternals.Contains(CPHub.GetSelectedSourceType(cpId));
        }

        /// <summary>
        /// Rebuilds the source menu text for the room, each entry prefixed with two non-breaking
        /// spaces. More sources than MaxSources throws, so the caller's refresh stops there.
        /// </summary>
        private void SourcesMenuUpdate(string cpId)
        {
            string room = CPHub.GetSelectedRoom(cpId);
            int sourceCount = sources.Count(room);

            if (sourceCount > MaxSources)
            {
                throw new Exception("Source count of device exceeds limits of Crestron module. Contact Peldevio support. Workaround: make some DS sources invisible");
            }

            CPHub.SetNumberOfSources(cpId, sourceCount);

            for (int i = 0; i < sourceCount; i++)
            {
                string sourceText = "&nbsp;&nbsp;" + sources.GetDisplayName(room, i);
                CPHub.SetSourceText(cpId, sourceText, i);
            }
        }

        /// <summary>
        /// Highlights entries whose display name equals the selected one; two sources with the same
        /// display name would both be highlighted.
        /// </summary>
        private void SourcesMenuHighlightUpdate(string cpId)
        {
            int sourceCount = sources.Count(CPHub.GetSelectedRoom(cpId));

            for (int i = 0; i < sourceCount; i++)
            {
                if (CPHub.GetSelectedSourceDisplayName(cpId) == sources.GetDisplayName(CPHub.GetSelectedRoom(cpId), i))
                {
                    CPHub.SetSourceSelected(cpId, true, i);
                }
                else
                {
                    CPHub.SetSourceSelected(cpId, false, i);
                }
            }
        }


        // Topology //

        public event EventHandler<AnalogEventArgs> NumberOfRooms;
        public void SetNumberOfRooms(int val)
        {
            NumberOfRooms?.Invoke(this, new AnalogEventArgs(val));
        }

        /// <summary>
        /// Accepts a topology message only while holding topologyMutex, giving up after 5 seconds
        /// with a topology error. An abandoned mutex still counts as acquired. The new state is
        /// only applied when the store reports it changed. The finally block releases only what was
        /// acquired.
        /// </summary>
        private void TopologyReceived(JObject incoming)
        {
            bool acquired = false;

            try
            {
                try
                {
                    acquired = topologyMutex.WaitOne(5000, false);

                    if (!acquired)
                    {
                        Tools.log?.Print("Timed out waiting for previous topology to process. Possible error occured");
                        ErrorOccurred(DRIVER_ERROR_CODES.LOADING_TOPOLOGY_FAILED_ERROR);
                        return;
                    }
                }
                catch (AbandonedMutexException)
                {
                    acquired = true;
                }

                // CheckForNewState returning false skips the update, so repeated identical
                // topology messages cause no room reselection.
                if (topology.CheckForNewState(incoming))
                {
                    TopologyUpdate();
                }
            }
            finally
            {
                if (acquired)
                {
                    topologyMutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Applies a changed topology in two stages. First it records each control point's room and
        /// resets any whose room vanished, parses, checks MaxRooms, removes dropped rooms, and
        /// creates or updates RoomData per row with initializing set. Then a task waits up to 10
        /// seconds for all rooms to be ready and reselects rooms by device lock, disconnect target,
        /// previous room or none. Finally it opens LPEC links and ends startup.
        /// </summary>
        private void TopologyUpdate()
        {
            if (topology.GetRoomNameFromAddress(gatewayIP) == null)
            {
                Tools.log?.Print("Newly received topology does not contain IP address of the DS actively running the gateway");
            }
            else
            {
                Tools.log?.Print("Topology received contains device running gateway at IP address: " + gatewayIP);
            }

            // Remember the selected rooms so they can be reselected after the update
            cpReselectionTargets.Clear();

            // Only control points that had a room are recorded; the UDN is used because room names
            // can change between topologies.
            for (int i = 0; i < CPHub.Count(); i++)
            {
                string cpId = CPHub.GetId(i);

                if (!string.IsNullOrEmpty(CPHub.GetSelectedRoom(cpId)))
                {
                    string targetUdn = CPHub.GetReselectionUdn(cpId);
                    cpReselectionTargets.Add(cpId, targetUdn);

                    // Checked against the topology before ParseTopology, so this relies on
                    // ContainsUdn seeing the newly received state.
                    if (!topology.ContainsUdn(targetUdn))
                    {
                        ResetControlPoint(cpId);
                        CPHub.SetHeaderStatus(cpId, "Loading...");
                    }
                }
            }

            topology.ParseTopology();
            Tools.log?.Print("Topology parsed");

            int roomCount = topology.RoomListItemsCount();

            // Returns with initializing unchanged; the error path resets the driver.
            if (roomCount > MaxRooms)
            {
                ErrorOccurred(DRIVER_ERROR_CODES.MAX_ROOMS_EXCEEDED_ERROR);
                return;
            }

            Tools.log?.Print($"Number of rooms: {roomCount}");
            SetNumberOfRooms(roomCount);

            // From here every Received handler only marks subscriptions until CheckIfTopologyReady
            // clears the flag.
            initializing = true;

            // ToList copies the keys so RemoveRoom can change roomData during the loop.
            foreach (string room in roomData.Keys.ToList())
            {
                if (!topology.ContainsRoomName(room))
                {
                    Tools.log?.Print("Room <" + room + "> no longer in topology. Removing...");
                    RemoveRoom(room);
                }
            }

            for (int i = 0; i < roomCount; i++)
            {
                Tools.log?.PrintRaw("==========================================================================");

                string room = topology.GetRoomListItemName(i);

                // Repeated-stream rows get a list entry with standby off but no RoomData of their
                // own; the same room also appears at its main row.
                if (topology.IsRoomListItemRepeatedStream(i))
                {
                    Tools.log?.Print("Room list item is a repeated stream, skipping setup");
                    SetRoomStandbyStatus(false, i);
                    SetRoomListItem(i);
                    continue;
                }

                bool listening = topology.IsRoomListItemListening(i);

                if (!roomData.ContainsKey(room))
                {
                    // The location result is discarded here; the later LPEC step calls GetLocation
                    // again.
                    topology.GetLocation(room);
                    bool kustomZone = topology.IsRoomKustomZone(room);
                    // New rooms get CheckIfTopologyReady as a callback, so the ready check runs
                    // again as each room's subscriptions arrive.
                    roomData.Add(room, new RoomData(gwClient, room, listening, kustomZone, CheckIfTopologyReady));
                }
                else
                {
                    Tools.log?.Print("Room <" + room + "> already in room data. Checking if listener...");

                    // Single & evaluates both sides, so SetRoomListeningState runs for every
                    // existing room; stores are cleared only when it returns true and the room is
                    // now listening, so stale data from when it played its own source is dropped.
                    if (roomData[room].SetRoomListeningState(listening) & listening)
                    {
                        Tools.log?.Print("Clearing listener endpoints storage for room <" + room + ">");
                        transport.Remove(room);
                        metadata.Remove(room);
                        queue.Remove(room);
                        sources.Remove(room);
                        pins.Remove(room);
                        services.Remove(room);
                        seek.Remove(room);
                    }

                    SetRoomStandbyStatus(!product.GetStandbyState(room), i);
                }

                SetRoomListItem(i);
            }

            // A new source per update, so the wait below cannot be signalled by a previous
            // update's cancel.
            tokenSource = new CancellationTokenSource();
            CancellationToken token = tokenSource.Token;

            // Called once directly for the case where every room was already ready (or there are
            // none), since no further subscription callbacks would arrive.
            CheckIfTopologyReady();

            // The wait returns true when CheckIfTopologyReady cancels the token, and false after
            // 10 seconds, which is reported as a topology failure.
            Task.Factory.StartNew(() =>
            {
                // Signalled by CheckIfTopologyReady once every room has subscribed
                if (token.WaitHandle.WaitOne(10000))
                {
                    // Owned by this task, so the next topology update waits until these updates are done
                    topologyMutex.WaitOne();
                    Tools.log?.PrintRaw("==========================================================================");
                    Tools.log?.Print("All rooms ready!");
                    Tools.log?.PrintRaw("==========================================================================");

                    for (int i = 0; i < CPHub.Count(); i++)
                    {
                        string cpId = CPHub.GetId(i);
                        // Device lock is matched as a UDN first, then as a room name; "none" means
                        // no lock, and any other unmatched value shows a not-found header.
                        string deviceLock = CPHub.GetDeviceLockParam(cpId);

                        if (topology.ContainsUdn(deviceLock))
                        {
                            Tools.log?.PrintCP(cpId, "Valid device lock input found, selecting room with UDN: " + deviceLock);
                            SelectRoom(cpId, topology.GetRoomListItemIndexFromUdn(deviceLock), true);
                        }
                        else if (topology.ContainsRoomName(deviceLock))
                        {
                            Tools.log?.PrintCP(cpId, "Valid device lock input found, selecting room: " + deviceLock);
                            string udn = topology.GetUdn(deviceLock);
                            SelectRoom(cpId, topology.GetRoomListItemIndexFromUdn(udn), true);
                        }
                        else if (deviceLock != "none")
                        {
                            // A locked control point whose room is missing is not reselected from
                            // the disconnect or previous-room targets.
                            Tools.log?.PrintCP(cpId, "Device lock entered but not found in topology. Displaying error");
                            ResetControlPoint(cpId);
                            CPHub.SetHeaderStatus(cpId, "Room '" + deviceLock + "' Not Found");
                            CPHub.SetSubHeaderStatus(cpId, "");
                        }
                        else if (cpDisconnectionTargets.ContainsKey(cpId) && topology.ContainsUdn(cpDisconnectionTargets[cpId]))
                        {
                            Tools.log?.PrintCP(cpId, "Found the room that was previously selected before a disconnect occured. Reselecting room with UDN: " + cpDisconnectionTargets[cpId]);
                            SelectRoom(cpId, topology.GetRoomListItemIndexFromUdn(cpDisconnectionTargets[cpId]), false);
                        }
                        else if (cpReselectionTargets.ContainsKey(cpId) && topology.ContainsUdn(cpReselectionTargets[cpId]))
                        {
                            Tools.log?.PrintCP(cpId, "Found the room that was previously selected before the topology update. Reselecting room with UDN: " + cpReselectionTargets[cpId]);
                            SelectRoom(cpId, topology.GetRoomListItemIndexFromUdn(cpReselectionTargets[cpId]), true);
                        }
                        else
                        {
                            // Reached when there is no lock and no earlier room that still exists.
                            Tools.log?.PrintCP(cpId, "No device locking or previous rooms detected. Setting to room not selected state");
                            ResetControlPoint(cpId);
                            CPHub.SetHeaderStatus(cpId, "Room Not Selected");
                            CPHub.SetSubHeaderStatus(cpId, "");
                        }
                    }

                    Tools.log?.Print("Attempting to open LPEC connections");

                    // LPEC links open only after reselection, using each room's current location
                    // from the topology.
                    foreach (KeyValuePair<string, RoomData> entry in roomData)
                    {
                        string location = topology.GetLocation(entry.Value.name);
                        entry.Value.ConnectLpec(location);
                    }

                    // Clearing enabling here lets a later Enable run; startup is considered done
                    // only at this point.
                    enabling = false;

                    Tools.log?.PrintRaw("==========================================================================");
                    Tools.log?.Print("Finished topology update!");
                    Tools.log?.PrintRaw("==========================================================================");

                    // Cancelling startupTimeout marks startup as complete, so the startup-failed
                    // error is not raised.
                    startupTimeout.Cancel();
                    topologyMutex.ReleaseMutex();
                }
                else
                {
                    // Raised from the task without releasing topologyMutex, since the mutex is
                    // only taken on the success path.
                    ErrorOccurred(DRIVER_ERROR_CODES.LOADING_TOPOLOGY_FAILED_ERROR);
                }
            });
        }

        /// <summary>
        /// Checks every RoomData for Ready and returns at the first that is not. When all are ready
        /// it ends initialisation and cancels tokenSource, waking the task in TopologyUpdate. With
        /// no rooms the loop is empty and it signals immediately.
        /// </summary>
        private void CheckIfTopologyReady()
        {
            for (int i = 0; i < roomData.Count; i++)
            {
                if (!roomData.ElementAt(i).Value.Ready)
                {
                    return;
                }
            }

            initializing = false;
            tokenSource.Cancel();
        }

        /// <summary>
        /// Drops the room from roomData and from every per-resource store, including product and
        /// volume, which are kept when only a listener is cleared.
        /// </summary>
        public void RemoveRoom(string room)
        {
            roomData.Remove(room);
            product.Remove(room);
            volume.Remove(room);
            transport.Remove(room);
            metadata.Remove(room);
            queue.Remove(room);
            sources.Remove(room);
            pins.Remove(room);
            services.Remove(room);
            seek.Remove(room);
        }

        /// <summary>
        /// Replacing the Topology object discards the previous state, so the first reply after
        /// subscribing is always treated as new.
        /// </summary>
        public void SubscribeTopologyStatus()
        {
            topology = new Topology();
            Tools.log?.Print("Subscribing to topology...");
            gwClient.GetTopologyStatus(Tools.MainTag, Tools.MainId, 1);
        }

        /// <summary>
        /// Switches a control point to the row at roomIndex. It first leaves the playlist browse of
        /// the previous room, then highlights the row and stores the row's UDN for later
        /// reselection. It resolves the selected and listening rooms and headers, then rebuilds
        /// sources, pins, queue state, the full panel and services in that order. roomChanged is
        /// passed on to the services.
        /// </summary>
        public void SelectRoom(string cpId, int roomIndex, bool roomChanged = true)
        {
            Tools.log?.WhiteSpace();
            Tools.log?.Print("Selecting room...");

            // Leave the playlist browse of the previously selected room
            if (!string.IsNullOrEmpty(CPHub.GetSelectedRoom(cpId)) && CPHub.Playlist.IsModuleLinked(cpId))
            {
                string playlistTag = CPHub.Playlist.GetTag(cpId);
                string sessionId = Tools.session.GetId(playlistTag);
                gwClient.PlaylistBrowse(playlistTag, sessionId, CPHub.GetSelectedRoom(cpId), 0, 0, 0);
            }

            // The highlight is set before the room lookup, so it uses the raw index even for
            // listening rows.
            HighlightRoomListItem(cpId, roomIndex);

            string room = topology.GetRoomListItemName(roomIndex);
            CPHub.SetReselectionUdn(cpId, topology.GetRoomListItemUdn(roomIndex));

            // Example: rows [Lounge, Kitchen (listening), Study (listening)]; selecting index 2
            // sets Study as the listening room and walks up past Kitchen to Lounge as the selected
            // room. Playback then follows Lounge while volume and standby use Study.
            if (topology.IsRoomListItemListening(roomIndex))
            {
                CPHub.SetSelectedListeningRoom(cpId, room);

                // The room being listened to is the nearest non-listening item above
                for (int i = roomIndex - 1; i >= 0; i--)
                {
                    if (!topology.IsRoomListItemListening(i))
                    {
                        Tools.log?.Print("[TEMP] setting selected room: " + topology.GetRoomListItemName(i));
                        CPHub.SetSelectedRoom(cpId, topology.GetRoomListItemName(i));

                        if (topology.IsRoomListItemStreamGroupLead(i))
                        {
                            CPHub.SetHeaderStatus(cpId, $"{CPHub.GetSelectedRoom(cpId)} Group");
                        }
                        else
                        {
                            CPHub.SetHeaderStatus(cpId, CPHub.GetSelectedRoom(cpId));
                        }
                        break;
                    }
                }

                CPHub.SetSubHeaderStatus(cpId, CPHub.GetSelectedListeningRoom(cpId));
                Tools.log?.PrintCP(cpId, "Changing to room: " + CPHub.GetSelectedListeningRoom(cpId) + " -- Listening to room: " + CPHub.GetSelectedRoom(cpId));
            }
            else
            {
                CPHub.SetSelectedListeningRoom(cpId, "");
                Tools.log?.PrintCP(cpId, "Setting selected room: " + room);
                CPHub.SetSelectedRoom(cpId, room);

                if (topology.IsRoomListItemStreamGroupLead(roomIndex))
                {
                    CPHub.SetHeaderStatus(cpId, $"{CPHub.GetSelectedRoom(cpId)} Group");
                }
                else
                {
                    CPHub.SetHeaderStatus(cpId, CPHub.GetSelectedRoom(cpId));
                }

                CPHub.SetSubHeaderStatus(cpId, "");
                Tools.log?.PrintCP(cpId, "Changing to room: " + CPHub.GetSelectedRoom(cpId));
            }

            // Repeated-stream rows cannot toggle standby from the control point.
            CPHub.SetStandbyAvailable(cpId, !topology.IsRoomListItemRepeatedStream(roomIndex));

            // The order matters: the source menu and pins must exist before ControlPointUpdate
            // sets highlights, and services run last using the newly selected room.
            SourcesMenuUpdate(cpId);
            PinsUpdate(cpId);
            CPHub.SetQueueEmpty(cpId, queue.IsEmpty(CPHub.GetSelectedRoom(cpId)));
            ControlPointUpdate(cpId);
            ServicesUpdate(cpId, roomChanged);

            Tools.log?.PrintCP(cpId, "Successfully changed room");
        }


        // Transport //

        private void TransportReceived(string room)
        {
            // During a pin load, transport counts as received only when the room reports "play" or
            // a Usb source is active, so a stop or buffering reply keeps waiting. Outside a pin
            // load transport changes only refresh the transport controls.
            if (string.IsNullOrEmpty(room))
            {
                return;
            }

            if (!roomData.ContainsKey(room))
            {
                Tools.log?.Print("Transport", "Received response for room that is not in room data");
                transport.Remove(room);
                return;
            }

            if (initializing)
            {
                roomData[room].TransportSubscribed = true;
                return;
            }

            for (int i = 0; i < CPHub.Count(); i++)
            {
                string cpId = CPHub.GetId(i);

                if (CPHub.GetSelectedRoom(cpId) == room)
                {
                    if (CPHub.IsPinLoading(cpId))
                    {
                        string transportState = transport.GetTransportState(room);
                        string activeType = sources.GetActiveType(room);

                        if (transportState == "play" || activeType == "Usb")
                        {
                            Tools.log?.PrintCP(cpId, "Transport for pin received");
                            CPHub.TransportLoaded(cpId);
                        }

                        if (CPHub.IsPinFinishedLoading(cpId))
                        {
                            ControlPointUpdate(cpId);
                        }
                    }
                    else
                    {
                        TransportUpdate(cpId);
                    }
                }
            }
        }

        /// <summary>
        /// Sets play/pause state and control availability from transport state, skipping rooms in
        /// standby. An empty playlist queue shows paused with controls off. External inputs and
        /// Receiver show playing without controls. Radio allows play/pause but not skip. Other
        /// sources follow "play", "pause"/"stop" or "buffering". Buffering disables the controls
        /// and returns before the shuffle/repeat update; any other state changes nothing but still
        /// updates shuffle/repeat.
        /// </summary>
        private void TransportUpdate(string cpId)
        {
            string room = CPHub.GetSelectedRoom(cpId);

            if (product.GetStandbyState(room))
            {
                return;
            }

            string transportState = transport.GetTransportState(room);
            string sourceType = CPHub.GetSelectedSourceType(cpId);

            if (CPHub.IsQueueEmpty(cpId) && sourceType == "Playlist")
            {
                CPHub.SetPlayStatus(cpId, false);
                CPHub.SetPauseStatus(cpId, true);
                CPHub.SetPlayPauseAvailable(cpId, false);
                CPHub.SetSkipAvailable(cpId, false);
                CPHub.SetMetadataVisible(cpId, true);
                ShuffleRepeateUpdate(cpId);
                return;
            }

            if (externals.Contains(sourceType))
            {
                CPHub.SetPlayStatus(cpId, true);
                CPHub.SetPauseStatus(cpId, false);
                CPHub.SetPlayPauseAvailable(cpId, false);
                CPHub.SetSkipAvailable(cpId, false);
                CPHub.SetMetadataVisible(cpId, true);
            }
            else if (sourceType == "Receiver")
            {
                CPHub.SetPlayStatus(cpId, true);
                CPHub.SetPauseStatus(cpId, false);
                CPHub.SetPlayPauseAvailable(cpId, false);
                CPHub.SetSkipAvailable(cpId, false);
                CPHub.SetMetadataVisible(cpId, false);
            }
            else if (sourceType == "Radio")
            {
                if (transportState == "play")
                {
                    CPHub.SetPlayStatus(cpId, true);
                    CPHub.SetPauseStatus(cpId, false);
                }
                else
                {
                    CPHub.SetPlayStatus(cpId, false);
                    CPHub.SetPauseStatus(cpId, true);
                }

                CPHub.SetPlayPauseAvailable(cpId, true);
                CPHub.SetSkipAvailable(cpId, false);
                CPHub.SetMetadataVisible(cpId, true);
            }
            else if (transportState == "play")
            {
                CPHub.SetPlayStatus(cpId, true);
                CPHub.SetPauseStatus(cpId, false);
                CPHub.SetPlayPauseAvailable(cpId, true);
                CPHub.SetSkipAvailable(cpId, true);
                CPHub.SetMetadataVisible(cpId, true);
            }
            else if (transportState == "pause" || transportState == "stop")
            {
                CPHub.SetPlayStatus(cpId, false);
                CPHub.SetPauseStatus(cpId, true);
                CPHub.SetPlayPauseAvailable(cpId, true);
                CPHub.SetSkipAvailable(cpId, true);
                CPHub.SetMetadataVisible(cpId, true);
            }
            else if (transportState == "buffering")
            {
                CPHub.SetPlayPauseAvailable(cpId, false);
                CPHub.SetSkipAvailable(cpId, false);
                return;
            }

            ShuffleRepeateUpdate(cpId);
        }

        /// <summary>
        /// A muted room is unmuted before playing, so pressing play on a muted room is audible.
        /// </summary>
        public void Play(string cpId)
        {
            string room = CPHub.GetSelectedRoom(cpId);

            if (volume.GetMuteState(room))
            {
                gwClient.SetMute(Tools.MainTag, Tools.MainId, room, false);
            }

            gwClient.Play(Tools.MainTag, Tools.MainId, room);
        }

        public void Pause(string cpId)
        {
            string room = CPHub.GetSelectedRoom(cpId);
            gwClient.Pause(Tools.MainTag, Tools.MainId, room);
        }

        /// <summary>
        /// Chooses pause or play from the stored transport state; any state other than "play" leads
        /// to play, with unmute first if needed.
        /// </summary>
        public void PlayPauseToggle(string cpId)
        {
            string room = CPHub.GetSelectedRoom(cpId);

            if (transport.GetTransportState(room) == "play")
            {
                gwClient.Pause(Tools.MainTag, Tools.MainId, room);
                return;
            }

            if (volume.GetMuteState(room))
            {
                gwClient.SetMute(Tools.MainTag, Tools.MainId, room, false);
            }

            gwClient.Play(Tools.MainTag, Tools.MainId, room);
        }

        /// <summary>
        /// Skip is sent only for Playlist and Spotify; other types are logged and ignored.
        /// </summary>
        public void SkipNext(string cpId)
        {
            if (skippableTypes.Contains(CPHub.GetSelectedSourceType(cpId)))
            {
                gwClient.SkipNext(Tools.MainTag, Tools.MainId, CPHub.GetSelectedRoom(cpId));
            }
            else
            {
                Tools.log?.PrintCP(cpId, "Not a skippable type: " + CPHub.GetSelectedSourceType(cpId));
            }
        }

        public void SkipPrev(string cpId)
        {
            if (skippableTypes.Contains(CPHub.GetSelectedSourceType(cpId)))
            {
                gwClient.SkipPrev(Tools.MainTag, Tools.MainId, CPHub.GetSelectedRoom(cpId));
            }
            else
            {
                Tools.log?.PrintCP(cpId, "Not a skippable type: " + CPHub.GetSelectedSourceType(cpId));
            }
        }


        // Volume //

        private void VolumeReceived(string room)
        {
            // Volume replies update control points whose selected or listening room matches, so
            // listeners see their own room's volume.
            if (string.IsNullOrEmpty(room))
            {
                return;
            }

            if (!roomData.ContainsKey(room))
            {
                Tools.log?.Print("Volume", "Received response for room that is not in room data");
                volume.Remove(room);
                return;
            }

            if (initializing)
            {
                roomData[room].VolumeSubscribed = true;
                return;
            }

            for (int i = 0; i < CPHub.Count(); i++)
            {
                string cpId = CPHub.GetId(i);

                if (CPHub.GetSelectedRoom(cpId) == room || CPHub.GetSelectedListeningRoom(cpId) == room)
                {
                    VolumeUpdate(cpId);
                }
            }
        }

        /// <summary>
        /// Shows volume and mute for the listening room when there is one, otherwise for the
        /// selected room. With a listening room, standby of either room shows "..." and unmuted.
        /// </summary>
        private void VolumeUpdate(string cpId)
        {
            string room = CPHub.GetSelectedRoom(cpId);
            string listeningRoom = CPHub.GetSelectedListeningRoom(cpId);

            if (listeningRoom.Length > 0 && product.GetStandbyState(listeningRoom))
            {
                CPHub.SetVolumeStatus(cpId, "...");
                CPHub.SetMuteStatus(cpId, false);
                return;
            }

            if (listeningRoom.Length > 0 && product.GetStandbyState(room))
            {
                CPHub.SetVolumeStatus(cpId, "...");
                CPHub.SetMuteStatus(cpId, false);
                return;
            }

            if (listeningRoom.Length > 0)
            {
                CPHub.SetVolumeStatus(cpId, volume.GetVolume(listeningRoom));
                CPHub.SetMuteStatus(cpId, volume.GetMuteState(listeningRoom));
                return;
            }

            CPHub.SetVolumeStatus(cpId, volume.GetVolume(room));
            CPHub.SetMuteStatus(cpId, volume.GetMuteState(room));
        }

        /// <summary>
        /// Sets volume then unmutes, so any absolute change makes a muted room audible; both go to
        /// the listening room when present.
        /// </summary>
        public void VolumeAbs(string cpId, int vol)
        {
            string room = CPHub.GetSelectedListeningRoom(cpId).Length > 0 ? CPHub.GetSelectedListeningRoom(cpId) : CPHub.GetSelectedRoom(cpId);

            gwClient.SetVolume(Tools.MainTag, Tools.MainId, room, vol);

            if (volume.GetMuteState(room))
            {
                gwClient.SetMute(Tools.MainTag, Tools.MainId, room, false);
            }
        }

        /// <summary>
        /// Steps volume down once immediately and starts a ramp. ResetVolumeTokenSource cancels any
        /// earlier ramp for this control point before the new token is taken. The ramp runs until
        /// VolumeStop (or another press) resets the token again.
        /// </summary>
        public void VolumeDec(string cpId)
        {
            CPHub.ResetVolumeTokenSource(cpId);
            CancellationToken ct = CPHub.GetVolumeToken(cpId);

            string room = CPHub.GetSelectedListeningRoom(cpId).Length > 0 ? CPHub.GetSelectedListeningRoom(cpId) : CPHub.GetSelectedRoom(cpId);

            gwClient.VolumeDec(Tools.MainTag, Tools.MainId, room);

            if (volume.GetMuteState(room))
            {
                gwClient.SetMute(Tools.MainTag, Tools.MainId, room, false);
            }

            Task.Run(() => VolumeRampDown(cpId, ct));
        }

        /// <summary>
        /// Waits 250 ms, then sends one step every 250 ms while the token is live; holding for one
        /// second gives the first step plus about three more. The room is read once, so the ramp
        /// keeps its room even if the selection changes.
        /// </summary>
        private void VolumeRampDown(string cpId, CancellationToken ct)
        {
            Thread.Sleep(250);

            string room = CPHub.GetSelectedListeningRoom(cpId).Length > 0 ? CPHub.GetSelectedListeningRoom(cpId) : CPHub.GetSelectedRoom(cpId);

            while (!ct.IsCancellationRequested)
            {
                gwClient.VolumeDec(Tools.MainTag, Tools.MainId, room);
                Thread.Sleep(250);
            }
        }

        public void VolumeInc(string cpId)
        {
            CPHub.ResetVolumeTokenSource(cpId);
            CancellationToken ct = CPHub.GetVolumeToken(cpId);

            string room = CPHub.GetSelectedListeningRoom(cpId).Length > 0 ? CPHub.GetSelectedListeningRoom(cpId) : CPHub.GetSelectedRoom(cpId);

            gwClient.VolumeInc(Tools.MainTag, Tools.MainId, room);

            if (volume.GetMuteState(room))
            {
                gwClient.SetMute(Tools.MainTag, Tools.MainId, room, false);
            }

            Task.Run(() => VolumeRampUp(cpId, ct));
        }

        private void VolumeRampUp(string cpId, CancellationToken ct)
        {
            Thread.Sleep(250);

            string room = CPHub.GetSelectedListeningRoom(cpId).Length > 0 ? CPHub.GetSelectedListeningRoom(cpId) : CPHub.GetSelectedRoom(cpId);

            while (!ct.IsCancellationRequested)
            {
                gwClient.VolumeInc(Tools.MainTag, Tools.MainId, room);
                Thread.Sleep(250);
            }
        }

        /// <summary>
        /// Ends the ramp by replacing the control point's volume token source; the ramp loop sees
        /// the cancelled token on its next check.
        /// </summary>
        public void VolumeStop(string cpId)
        {
            Tools.log?.Print(cpId, "Stopping volume ramping");
            CPHub.ResetVolumeTokenSource(cpId);
        }

        /// <summary>
        /// Toggles against the stored mute state of the listening room when present, otherwise of
        /// the selected room.
        /// </summary>
        public void MuteToggle(string cpId)
        {
            string room = CPHub.GetSelectedListeningRoom(cpId).Length > 0 ? CPHub.GetSelectedListeningRoom(cpId) : CPHub.GetSelectedRoom(cpId);
            bool mute = volume.GetMuteState(room);
            gwClient.SetMute(Tools.MainTag, Tools.MainId, room, !mute);
        }


        // Driver and gateway status //

        public event EventHandler<DigitalEventArgs> DriverStatus;
        public bool GetDriverStatus()
        {
            return driverStatus;
        }
        /// <summary>
        /// Updates the static flag before raising DriverStatus, so handlers reading GetDriverStatus
        /// see the new value.
        /// </summary>
        public void SetDriverStatus(bool val)
        {
            driverStatus = val;
            DriverStatus?.Invoke(this, new DigitalEventArgs(val));
        }

        public event EventHandler<DigitalEventArgs> GatewayConnectionStatus;
        public void SetGatewayConnectionStatus(bool val)
        {
            GatewayConnectionStatus?.Invoke(this, new DigitalEventArgs(val));
        }


        /// <summary>
        /// Discovery finds the gateway address and port; gwClient is created in Initialize and must
        /// exist before Enable or any command.
        /// </summary>
        private readonly GatewayDiscovery gwDiscovery = new GatewayDiscovery();
        private GatewayClient gwClient;


        public PeldevioDriver()
        {
        }

        /// <summary>
        /// Assigning Registered raises DriverRegistered with the new value, even if it did not
        /// change.
        /// </summary>
        public event EventHandler<DriverRegisterEventArgs> DriverRegistered;
        public bool Registered
        {
            get { return registered; }
            set
            {
                registered = value;
                DriverRegistered?.Invoke(this, new DriverRegisterEventArgs(registered));
            }
        }

        /// <summary>
        /// Any non-zero value creates the shared log; zero leaves Tools.log as it was, so logging
        /// set elsewhere stays on.
        /// </summary>
        public void SetLogging(int logging)
        {
            if (Convert.ToBoolean(logging))
            {
                Tools.log = new Log();
            }
        }

        /// <summary>
        /// Adds this driver to DriverHub; registering twice depends on how DriverHub handles
        /// duplicates.
        /// </summary>
        public void Register()
        {
            Tools.log?.WhiteSpace();
            Tools.log?.Print("Registering driver module...");
            DriverHub.AddDriver(this);
        }

        /// <summary>
        /// Blocks the caller for 8 seconds in total so control points and service modules can
        /// register before Initialize counts them.
        /// </summary>
        public void AwaitModuleRegistration()
        {
            CrestronEnvironment.Sleep(2000);
            Tools.log?.Print("Waiting for control points and service modules to register...");
            CrestronEnvironment.Sleep(6000);
        }

        /// <summary>
        /// Must run after control points register. It creates the gateway client with this driver's
        /// receive and status callbacks, enables logging on every component when a log exists, and
        /// stores the parameters and limits. It then creates each streaming service with the client
        /// and links its modules. Reset, both statuses set false, and Enable come last, so the
        /// first connection starts from empty state.
        /// </summary>
        public void Initialize(string paramIP, string paramPort, int maxRooms, int maxSources)
        {
            Tools.log?.Print("Initialising driver...");
            Tools.log?.Print($"Currently {CPHub.Count()} control points registered in the system");

            // Created before the services below because each one is constructed with this client.
            gwClient = new GatewayClient(GatewayReceiveCallback, GatewayClientStatusChangedCallback);

            if (Tools.log != null)
            {
                gwClient.EnableLogging();
                gwDiscovery.EnableLogging();
                topology.EnableLogging();
                product.EnableLogging();
                volume.EnableLogging();
                transport.EnableLogging();
                metadata.EnableLogging();
                queue.EnableLogging();
                sources.EnableLogging();
                pins.EnableLogging();
                services.EnableLogging();
                seek.EnableLogging();
            }

            this.paramIP = paramIP;
            this.paramPort = paramPort;
            MaxRooms = maxRooms;
            MaxSources = maxSources;

            airableService = new AirableService(gwClient);
            CPHub.Airable.LinkModules();

            tidalService = new TidalService(gwClient);
            CPHub.Tidal.LinkModules();
            CPHub.Tidal.AddServiceToModules(gwClient);

            qobuzService = new QobuzService(gwClient);
            CPHub.Qobuz.LinkModules();
            CPHub.Qobuz.AddServiceToModules(gwClient);

            playlistService = new PlaylistService(gwClient);
            CPHub.Playlist.LinkModules();

            Tools.log?.Print("Finshing linking");

            // Reset uses gwClient and the services through ResetControlPoint, so it has to follow
            // their creation.
            Reset();
            SetDriverStatus(false);
            SetGatewayConnectionStatus(false);

            Tools.log?.Print("Finished initialising!");

            Enable();
        }

        /// <summary>
        /// Empty inputs fall back to defaultSource; the default is taken as given.
        /// </summary>
        public void SetSourceImageURIs(string defaultSource, string analogSource, string spdifSource, string toslinkSource, string hdmiSource)
        {
            defaultSourceImageUri = defaultSource;
            analogSourceImageUri = analogSource.Length > 0 ? analogSource : defaultSource;
            spdifSourceImageUri = spdifSource.Length > 0 ? spdifSource : defaultSource;
            toslinkSourceImageUri = toslinkSource.Length > 0 ? toslinkSource : defaultSource;
            hdmiSourceImageUri = hdmiSource.Length > 0 ? hdmiSource : defaultSource;
        }

        /// <summary>
        /// When on, it cancels any pending automatic re-enable and resets with DriverStatus false,
        /// unless a disable is already running. When off, it runs Enable, which itself returns if
        /// an enable or disable is in progress.
        /// </summary>
        public void DriverToggle()
        {
            Tools.log?.Print($"Toggling driver -- current state: {GetDriverStatus()} -- (enabling={enabling}, disabling={disabling})");

            if (GetDriverStatus())
            {
                if (disabling)
                {
                    Tools.log?.Print("Attempted to disable driver but disable is already in progress");
                    return;
                }

                CancelErrorAutomaticReenable();
                ResetDriver(false);
            }
            else
            {
                Enable();
            }
        }

        /// <summary>
        /// Cancels any pending re-enable, then resets with status kept on; refreshing makes the
        /// reset (or the disconnect it triggers) run Enable again.
        /// </summary>
        public void DriverRefresh()
        {
            Tools.log?.Print("Refreshing driver...");

            if (errorState)
            {
                CancelErrorAutomaticReenable();
            }

            refreshing = true;
            ResetDriver(true);
        }

        /// <summary>
        /// Runs gateway discovery synchronously inside enableLock, so the calling thread blocks
        /// until discovery ends. On success it arms the connect timeout and connects. The rest of
        /// startup continues in GatewayClientStatusChangedCallback. Cancelled discovery only logs
        /// and leaves enabling set; any other result raises a discovery error, which clears it.
        /// </summary>
        public void Enable()
        {
            Tools.log?.Print($"enabling={enabling} -- disabling={disabling}");

            // Checked outside the lock, so a call arriving while Enable or ResetDriver holds it
            // returns at once instead of waiting.
            if (enabling || disabling)
            {
                return;
            }

            lock (enableLock)
            {
                enabling = true;
                SetDriverStatus(true);

                Tools.log?.WhiteSpace();
                Tools.log?.PrintRaw("==========================================================================");
                Tools.log?.Print("Enabling driver...");
                Tools.log?.Print("Beginnning discovery...");

                CPHub.SetHeaderStatus("Searching for Gateway API...");
                CPHub.SetSubHeaderStatus("");

                DISCOVERY_RESULT_CODES result = gwDiscovery.Begin(paramIP, paramPort, GATEWAY_TYPE.ANY);

                if (result == DISCOVERY_RESULT_CODES.DISCOVERY_SUCCESS)
                {
                    Tools.log?.Print("Discovery successful");
                    gwDiscovery.Stop();

                    // The timeout reports GATEWAY_CONNECTION_FAILED_ERROR unless the connected
                    // callback cancels it first.
                    connectTimeout = new Timeout(5, DRIVER_ERROR_CODES.GATEWAY_CONNECTION_FAILED_ERROR, ErrorOccurred);
                    gatewayIP = gwDiscovery.GatewayIP;
                    gwClient.Connect(gatewayIP, gwDiscovery.GatewayPort, gwDiscovery.OnDevice);
                }
                else if (result == DISCOVERY_RESULT_CODES.DISCOVERY_CANCELLED)
                {
                    Tools.log?.Print($"Discovery cancelled - error response: {result}");
                }
                else
                {
                    Tools.log?.Print($"ERROR: discovery failed - error response: {result}");
                    gwDiscovery.Stop();
                    ErrorOccurred(DRIVER_ERROR_CODES.DISCOVERY_FAILED_ERROR);
                }
            }
        }

        /// <summary>
        /// Disables the driver; driverStatus is the value DriverStatus is left at (true for errors
        /// and refresh, false when toggled off). It returns if a disable is running or the driver
        /// is already off. When connected, sessions are destroyed and the client disabled; the
        /// disconnect callback then performs Reset. Otherwise Reset runs here, followed by Enable
        /// if a refresh requested it.
        /// </summary>
        public void ResetDriver(bool driverStatus)
        {
            if (disabling)
            {
                Tools.log?.Print("Attempted to disable driver but disable already in progress");
                return;
            }

            // Discovery is stopped before taking enableLock, which a running Enable holds for the
            // whole discovery.
            if (gwDiscovery.Active)
            {
                gwDiscovery.Stop();
            }

            lock (enableLock)
            {
                if (!GetDriverStatus())
                {
                    Tools.log?.Print("Attempted to disable but driver is already in an inactive state");
                    return;
                }

                Tools.log?.Print("Disabling driver...");
                disabling = true;

                startupTimeout?.Cancel();
                // Set before the reset so status observers see the new state first.
                SetDriverStatus(driverStatus);

                // When connected, the reset happens once the gateway reports the disconnection
                if (gwClient.Connected)
                {
                    DestroyAllSessions();
                    gwClient.Disable();
                    return;
                }

                // Captured before Reset, because Reset clears refreshing.
                bool wasRefreshing = refreshing;
                Reset();

                if (wasRefreshing)
                {
                    Enable();
                }
            }
        }

        /// <summary>
        /// Sends a destroy for every stored session and then clears the store; it does not wait for
        /// the gateway's replies.
        /// </summary>
        private void DestroyAllSessions()
        {
            int sessionCount = Tools.session.Count();

            for (int i = 0; i < sessionCount; i++)
            {
                string tag = Tools.session.GetTagByIndex(i);
                string sessionId = Tools.session.GetId(tag);
                gwClient.SessionDestroy(tag, sessionId);
            }

            Tools.session.Clear();
        }
        
        /// <summary>Receives message from Gateway -> decides what to do with it </summary>
        /// <param name="incoming">Message from the software gateway</param>
        /// <param name="tag">Tag of message - indicates which service made the request</param>
        /// <param name="requestPath">Endpoint of the request/response</param>
        private void GatewayReceiveCallback(JObject incoming, String tag, String requestPath)
        {
            // Routes by tag: the exact main tag goes to MainReceived, otherwise the first matching
            // prefix of airable, tidal, qobuz or playlist picks the service. Unmatched tags are
            // only logged.
            if(tag == Tools.MainTag) MainReceived(incoming, requestPath);
            else if(tag.StartsWith("airable")) airableService.Received(incoming, requestPath, tag);
            else if(tag.StartsWith("tidal")) tidalService.Received(incoming, requestPath, tag);
            else if(tag.StartsWith("qobuz")) qobuzService.Received(incoming, requestPath, tag);
            else if(tag.StartsWith("playlist")) playlistService.Received(incoming, requestPath, tag);

            else Tools.log?.Print($"Received communication containing tag with no defined action: {incoming}");
        }
        
        /// <summary>
        /// Decides what to do with communication sent to the main digital service
        /// </summary>
        /// <param name="incoming">Message from the software gateway</param>
        /// <param name="requestPath">Endpoint of the request/response</param>
        private void MainReceived(JObject incoming, String requestPath)
        {
            // Each status path stores the message first; the store returns the room name, which
            // the matching handler uses.
            switch (requestPath){
                case "/V2/api/version": {
                    CheckVersion(incoming);
                    break;
                }
                case "/session/create": {
                    // The value returned by StoreSessionInfo is passed as the tag of the created
                    // session.
                    SessionCreateReceived(Tools.session.StoreSessionInfo(incoming));
                    break; 
                }
                case "/session/destroy": {
                    SessionDestroyReceived(incoming); 
                    break; 
                }

                // Product Updates
                case "/V2/topology/status": { TopologyReceived(incoming); break; }
                case "/V2/product/status": { 
                    ProductReceived(product.StoreState(incoming));
                    break; 
                }
                case "/V2/metadata/status": {
                    MetadataReceived(metadata.StoreState(incoming));
                    break; 
                }
                case "/V2/sources/status": {
                    SourcesReceived(sources.StoreState(incoming));
                    break; 
                }
                case "/V2/transport/status": { 
                    TransportReceived(transport.StoreState(incoming));
                    break;
                }
                case "/V2/volume/status": { 
                    VolumeReceived(volume.StoreState(incoming));
                    break; 
                }
                case "/V2/queue/status": {
                    QueueReceived(queue.StoreState(incoming)); 
                    break;
                }
				case "/V2/pins/status": {
					PinsReceived(pins.StoreState(incoming)); 
					break;
				}
                case "/V2/services/status": { 
                    ServicesReceived(services.StoreState(incoming));
                    break;
                }
                case "/V2/seek/status": {
                    SeekReceived(seek.StoreState(incoming));
                    break;
                }
                default: { 
                    Tools.log?.Print("Received communication with no defined action: " + incoming.ToString(Formatting.None));
                    break;
                }
            }
        }
        
                
        /// <summary>
        /// Calls createSession after getting version -> if version is out of date, display error
        /// </summary>
        /// <param name="incoming">Message from the software gateway</param>
        private void CheckVersion(JObject incoming)
        {
            // Expects data.currentVersion and data.onDevice in the reply; if data is missing the
            // indexer yields null and ToString throws.
            string version = incoming["data"]["currentVersion"].ToString();
            string onDevice = incoming["data"]["onDevice"].ToString();
            
            Tools.log?.Print("Gateway in use has version: "+version);
            Tools.log?.Print("Gateway is on-device: "+onDevice);
            Tools.log?.Print("Peldevio Driver has a target version: "+minimumGatewayVersion);

            // Only the sign of the result is used: positive means the gateway is newer than the
            // target and only warns.
            int comparison = Tools.CompareVersion(version, minimumGatewayVersion);

            if(comparison > 0){
                Tools.log?.Print("Warning: Version of gateway exceeds the minimum target version of this program. Consider checking compatibility");
                gwClient.SessionCreate(Tools.MainTag);
            }
            else if(comparison < 0){
                Tools.log?.Print("Error: version of gateway is outdated. Please update gateway.");
                ErrorOccurred(DRIVER_ERROR_CODES.INCORRECT_GATEWAY_VERSION_ERROR);
            }
            else{
                Tools.log?.Print("Matches target gateway version. Creating session...");
                gwClient.SessionCreate(Tools.MainTag);
            }
        }


        public PlaylistService playlistService;
        public AirableService airableService;
        public TidalService tidalService;
        public QobuzService qobuzService;
        
        /// <summary>
        /// Begins communication sequence -> such as subscribing to individuals responses from the gateway
        /// </summary>
        /// <param name="tag">Tag of message - indicates which service made the request</param>
        private void SessionCreateReceived(String tag)
        {
            // Only the main session starts the topology subscription, which leads on to
            // TopologyUpdate.
            if(tag == Tools.MainTag){
                SubscribeTopologyStatus();
            }
            else Tools.log?.Print("Unknown session creation received: "+tag);
        }
        
        /// <summary>
        /// Handles response from session disconnect
        /// </summary>
        /// <param name="incoming">Message from the software gateway</param>
        private void SessionDestroyReceived(JObject incoming) {
            Tools.log?.Print("Session destroy message received: "+incoming.ToString(Formatting.None));
        }
        
        /// <summary>
        /// Handles connection and disconnection of the gateway client
        /// </summary>
        /// <param name="connectionStatus">True when the gateway is connected</param>
        private void GatewayClientStatusChangedCallback(bool connectionStatus)
        {
            // Called by the gateway client on connect and disconnect. On connect it cancels the
            // connect timeout, arms a startup timeout and asks for the API version. On disconnect
            // it records each control point's room for reselection, then resets silently in error
            // state, resets and enables when refreshing, raises a disconnect error if the driver
            // is on, or otherwise just resets.
            Tools.log?.Print($"Gateway client status changed. Connection status > {connectionStatus}");
            
            SetGatewayConnectionStatus(connectionStatus);


            if (connectionStatus)
            {
                // Assumes Enable armed connectTimeout before the connection arrived.
                connectTimeout.Cancel();
                Tools.log?.Print("Gateway connection estabilished");
                

                SetGatewayConnectionStatus(true);
                CPHub.SetHeaderStatus("Loading...");

                // The startup timeout stays armed until TopologyUpdate finishes or an error
                // cancels it, covering version check, session, topology and room subscriptions.
                startupTimeout = new Timeout(20, DRIVER_ERROR_CODES.STARTUP_FAILED_ERROR, ErrorOccurred);
                gwClient.GetApiVersion(Tools.MainTag);
            }
            else
            {
                // Recorded on every disconnect, so after a reconnect each control point returns to
                // its room if that room's UDN still exists.
                cpDisconnectionTargets.Clear();

                for (int i = 0; i < CPHub.Count(); i++)
                {
                    string cpId = CPHub.GetId(i);

                    if(!string.IsNullOrEmpty(CPHub.GetSelectedRoom(cpId)))
                    {
                        string targetUdn = CPHub.GetReselectionUdn(cpId);
                        cpDisconnectionTargets.Add(cpId, targetUdn);
                    }                    
                }

                // Errors reset the driver before disconnecting, so here only the data reset is
                // needed and no new error is raised.
                if (errorState)
                {
                    Tools.log?.Print("Disconnected whilst in error state");

                    Reset();

                    return;
                }

                if (refreshing)
                {
                    Reset();
                    Enable();
                    return;
                }

                // The driver still being on means the disconnect was not requested, so it is
                // treated as a failure with automatic re-enable.
                if (GetDriverStatus())
                {
                    ErrorOccurred(DRIVER_ERROR_CODES.GATEWAY_DISCONNECTED_ERROR);
                }
                else
                {
                    Reset();
                }
            }
        }


        /// <summary>
        /// Created in Enable and in the connected callback; null until then, which is why
        /// ErrorOccurred and ResetDriver use the null-conditional Cancel.
        /// </summary>
        private Timeout connectTimeout = null;
        private Timeout startupTimeout = null;
        
        // Data from Gateway --> Parsed into API-independent topology list
        private Topology topology = new Topology();
        
        // DS resources
        private readonly Product product = new Product();
        /// <summary>
        /// One store per gateway resource, each keyed by room and filled by StoreState in
        /// MainReceived; they are cleared on Reset and per room by RemoveRoom.
        /// </summary>
        private readonly Volume volume = new Volume();
        private readonly Transport transport = new Transport();
        private readonly Metadata metadata = new Metadata();
        private readonly Queue queue = new Queue();
        private readonly Sources sources = new Sources();
        private readonly Pins pins = new Pins();
        private readonly Services services = new Services();
        private readonly Seek seek = new Seek();

        // RoomData for each room + LPEC client links
        private readonly Dictionary<string, RoomData> roomData = new Dictionary<string, RoomData>();


        ///<summary>
        ///Resets all data relating to currently stored Gateway connection
        ///</summary>
        public void Reset()
        {
            // Clears all connection state: sessions, the room list, every RoomData LPEC link, each
            // control point's panel and services, the client if connected, and every store.
            // Exceptions are logged and swallowed so the flags below are still cleared. Afterwards
            // Enable and ResetDriver can run again.
            Tools.log?.Print("Resetting program data..!");

            // An exception here stops the remaining clearing steps, but the flags after the catch
            // are still reset.
            try
            {
                Tools.session.Clear();
            
                ResetRoomList();


                for(int i = 0; i < roomData.Count(); i++)
                {
                    roomData.ElementAt(i).Value.DisconnectLpec();
                }

                roomData.Clear();

                for(int i = 0; i < CPHub.Count(); i++)
                {
                    ResetControlPoint(CPHub.GetId(i));
                }

                if (gwClient.Connected)
                {
                    gwClient.Disable();
                }
                
                product.Clear();
                volume.Clear();
                transport.Clear();
                metadata.Clear();
                queue.Clear();
                sources.Clear();
                pins.Clear();
                services.Clear();
                seek.Clear();
            }
            catch (Exception e)
            {
                Tools.log?.Print($"ERROR: {e}");
            }
            
            Tools.log?.Print("Finished resetting program data");
            // Cleared last, so Enable or ResetDriver calls arriving during the reset are turned
            // away until it completes.
            disabling = false;
            enabling = false;
            refreshing = false;
        }

        /// <summary>
        /// Resets Crestron Control Point to its "Disconnected" or "Disabled" state
        /// </summary>
        /// <param name="cpId">Id of the control point</param>
        private void ResetControlPoint(string cpId)
        {
            // Returns one control point to its idle panel (passing the client's connection state
            // to CPHub.Reset) and resets each linked service module.
            Tools.log?.Debug("resetting cp: "+cpId);

            CPHub.Reset(cpId, gwClient.Connected);

            if(CPHub.Airable.IsModuleLinked(cpId))
            {
                Tools.log?.Debug("resetting cp airable: "+cpId);
                airableService.Reset(cpId);
            }

            if(CPHub.Tidal.IsModuleLinked(cpId))
            {
                tidalService.Reset(cpId);
            }

            if(CPHub.Qobuz.IsModuleLinked(cpId))
            {
                qobuzService.Reset(cpId);
            }
            
            if(CPHub.Playlist.IsModuleLinked(cpId))
            {
                playlistService.Reset(cpId);
            }
        }
        
        /// <summary>
        /// Full refresh of one control point. Queue state is set first, since metadata and
        /// transport read it. Standby of the listening room, then of the selected room, shows the
        /// standby panel instead. Otherwise standby is shown as on, and sources, metadata,
        /// transport, volume and seek are updated in that order, because later steps read the
        /// source type set by SourcesUpdate.
        /// </summary>
        public void ControlPointUpdate(string cpId)
        {
            string selectedRoom = CPHub.GetSelectedRoom(cpId);
            string selectedListeningRoom = CPHub.GetSelectedListeningRoom(cpId);

            CPHub.SetQueueEmpty(cpId, queue.IsEmpty(selectedRoom));

            if(selectedListeningRoom.Length > 0 && product.GetStandbyState(selectedListeningRoom))
            {
                SetCpStandby(cpId);
                return;
            }
            else if(product.GetStandbyState(selectedRoom))
            {
                SetCpStandby(cpId);
                return;
            }
            

            CPHub.SetStandbyStatus(cpId, true);

            SourcesUpdate(cpId);
            MetadataUpdate(cpId);
            TransportUpdate(cpId);
            VolumeUpdate(cpId);
            SeekUpdate(cpId);


        }

        /// <summary>
        /// Holds a pair of room UDNs, one for the selected room and one for the listening room;
        /// both fields are public and set only by the constructor.
        /// </summary>
        public class CpPrevSelection
        {
            public string selectedRoomUdn;
            public string selectedListeningRoomUdn;

            public CpPrevSelection(string selectedRoomUdn, string selectedListeningRoomUdn)
            {
                this.selectedRoomUdn = selectedRoomUdn;
                this.selectedListeningRoomUdn = selectedListeningRoomUdn;
            }
        }
    }
}
