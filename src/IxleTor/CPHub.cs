/*
 * Routes per-control-point UI and state operations through static registries keyed by control
 * point id. ControlPointModules holds ControlPointModule objects, and the playlist, Airable, Tidal
 * and Qobuz dictionaries hold service modules, which are marked Linked only when a control point
 * with the same cpId is registered. Most methods look their module up by cpId on each call and
 * either forward a value to a module setter or read back stored state, so a module has to be
 * registered through AddControlPoint or AddModule before any other method is used for its id.
 * Paged lists follow one cycle: an initialize method creates the active list and clears paging,
 * ListSetTotal or SetTotal derives the last page, SetListItem fills entries, and UpdatePageInfo
 * moves between pages. Loading states raise a flag and create a Timeout that the matching Finish
 * call cancels, and the Reset methods return module state and UI values to empty defaults.
 */
using IxleTor.Modules;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace IxleTor
{
    public static class CPHub
    {
        /// <summary>
        /// Threshold used only by AddControlPoint's warning. The check compares it with the count
        /// taken before the new control point is added, and going past it never blocks
        /// registration.
        /// </summary>
        public const int MaxCPHub = 8;
        /// <summary>
        /// Source tag that the hub passes to Tools.log.Print, so its registration and linking
        /// messages can be told apart from messages logged per control point.
        /// </summary>
        public const string cphub = "CPHub";
        public static int IndexTally = 0;

        /// <summary>
        /// Registry of control points keyed by cpId. Most methods below resolve their target here
        /// on each call. Each service LinkModules method tests its module ids against these keys,
        /// and GetId and the broadcast header setters walk it by index.
        /// </summary>
        public static ModuleDict ControlPointModules = new ModuleDict();
        /// <summary>
        /// Playlist modules keyed by the cpId of the control point they serve; filled by
        /// Playlist.AddModule and marked Linked by Playlist.LinkModules.
        /// </summary>
        public static ModuleDict PlaylistModules = new ModuleDict();
        /// <summary>
        /// Airable modules, filled by Airable.AddModule and read by the Airable, AirableBrowse,
        /// AirableSearch and AirableActions classes.
        /// </summary>
        public static ModuleDict AirableModules = new ModuleDict();
        /// <summary>
        /// The Tidal and Qobuz dictionaries are each handed to their StreamingService instance
        /// below, and the tab classes and AddServiceToModules also read them directly.
        /// </summary>
        public static ModuleDict TidalModules = new ModuleDict();
        public static ModuleDict QobuzModules = new ModuleDict();

        /// <summary>
        /// Static field initializers run in textual order, so QobuzModules and TidalModules already
        /// hold their dictionaries when these two services are constructed. Moving these lines
        /// above the dictionary fields would pass null to AddServiceModules.
        /// </summary>
        public static QobuzService Qobuz = new QobuzService("Qobuz", QobuzModules);
        public static TidalService Tidal = new TidalService("Tidal", TidalModules);

        /// <summary>
        /// Registers a control point under its cpId and sets Registered to true. A duplicate id
        /// throws ControlPointRegisterException inside the try. That exception is caught right away
        /// and only logged, so the caller sees no exception, the first module stays in the registry
        /// and the second keeps its earlier Registered value.
        /// </summary>
        public static void AddControlPoint(ControlPointModule controlPoint)
        {
            if (Tools.log != null) Tools.log.Print(cphub, "Adding control point <" + controlPoint.cpId + "> to system...");

            // Count() is read before the add. With MaxCPHub at 8, the ninth registration passes
            // silently (count 8), and the warning first appears while adding the tenth (count 9);
            // the add still goes ahead.
            if (Count() > MaxCPHub)
            {
                if (Tools.log != null) Tools.log.Print(cphub, "WARNING: Maximum recommended number of control points reached");
            }
            
            try
            {
                if (ControlPointModules.ContainsKey(controlPoint.cpId))
                {
                    throw new ControlPointRegisterException("A registered control point was found of the same name. Choose unqiue names for control points");
                }
                else
                {
                    // Registered is set only after Add has succeeded, so a module flagged here is
                    // present in the dictionary under its cpId.
                    ControlPointModules.Add(controlPoint.cpId, controlPoint);
                    controlPoint.Registered = true;
                    if (Tools.log != null) Tools.log.Print(cphub, "Finished registering control point <" + controlPoint.cpId + ">");
                }
            }
            catch(Exception e)
            {
                // The full exception text, including the duplicate-name message, is written to the
                // log and nothing is rethrown.
                if (Tools.log != null) Tools.log.Print(cphub, e.ToString());
            }
        }
        /// <summary>
        /// Maps a position in ControlPointModules to its cpId. The broadcast overloads use it to
        /// visit each control point by index, so the index must lie in 0..Count()-1.
        /// </summary>
        public static string GetId(int index)
        {
            return ControlPointModules.GetValueByIndex<ControlPointModule>(index).cpId;
        }
        /// <summary>
        /// Number of registered control points. AddControlPoint's warning reads it, and the
        /// broadcast setters use it as their loop bound.
        /// </summary>
        public static int Count()
        {
            return ControlPointModules.Count();
        }

        public static string GetSelectedRoom(string cpId)
        {
            // SelectedRoom, SelectedListeningRoom, ReselectionUdn and the selected source fields
            // are plain properties on the ControlPointModule. These get/set pairs store and return
            // them without any checks.
            return ControlPointModules.GetValue<ControlPointModule>(cpId).SelectedRoom;
        }
        public static void SetSelectedRoom(string cpId, string val)
        {
            ControlPointModules.GetValue<ControlPointModule>(cpId).SelectedRoom = val;
        }

        public static string GetSelectedListeningRoom(string cpId)
        {
            return ControlPointModules.GetValue<ControlPointModule>(cpId).SelectedListeningRoom;
        }
        public static void SetSelectedListeningRoom(string cpId, string val)
        {
            ControlPointModules.GetValue<ControlPointModule>(cpId).SelectedListeningRoom = val;
        }

        public static string GetReselectionUdn(string cpId)
        {
            return ControlPointModules.GetValue<ControlPointModule>(cpId).ReselectionUdn;
        }
        public static void SetReselectionUdn(string cpId, string val)
        {
            ControlPointModules.GetValue<ControlPointModule>(cpId).ReselectionUdn = val;
        }

        public static string GetSelectedSourceDisplayName(string cpId)
        {
            return ControlPointModules.GetValue<ControlPointModule>(cpId).SelectedSourceDisplayName;
        }
        public static void SetSelectedSourceDisplayName(string cpId, string val)
        {
            ControlPointModules.GetValue<ControlPointModule>(cpId).SelectedSourceDisplayName = val;
        }

        public static string GetSelectedSourceSystemName(string cpId)
        {
            return ControlPointModules.GetValue<ControlPointModule>(cpId).SelectedSourceSystemName;
        }
        public static void SetSelectedSourceSystemName(string cpId, string val)
        {
            ControlPointModules.GetValue<ControlPointModule>(cpId).SelectedSourceSystemName = val;
        }

        public static string GetSelectedSourceType(string cpId)
        {
            return ControlPointModules.GetValue<ControlPointModule>(cpId).SelectedSourceType;
        }
        public static void SetSelectedSourceType(string cpId, string val)
        {
            ControlPointModules.GetValue<ControlPointModule>(cpId).SelectedSourceType = val;
        }

        public static string GetDeviceLockParam(string cpId)
        {
            // Read-only access: the hub exposes DeviceLock but offers no setter for it.
            return ControlPointModules.GetValue<ControlPointModule>(cpId).DeviceLock;
        }

        public static CancellationToken GetVolumeToken(string cpId)
        {
            // The volume CancellationToken and its source belong to the ControlPointModule. The
            // hub only forwards to GetVolumeToken and ResetVolumeTokenSource.
            return ControlPointModules.GetValue<ControlPointModule>(cpId).GetVolumeToken();
        }
        public static void ResetVolumeTokenSource(string cpId)
        {
            ControlPointModules.GetValue<ControlPointModule>(cpId).ResetVolumeTokenSource();
        }

        //Pin
        public static bool IsPinFinishedLoading(string cpId)
        {
            // Completion test for a pin load: it returns true only when SourcesLoaded,
            // TransportLoaded and MetadataLoaded are all set. On success it ends the load and uses
            // up the three flags, so an immediate second call returns false until they are set
            // again.
            if (ControlPointModules.GetValue<ControlPointModule>(cpId).SourcesLoaded &&
                ControlPointModules.GetValue<ControlPointModule>(cpId).TransportLoaded &&
                ControlPointModules.GetValue<ControlPointModule>(cpId).MetadataLoaded)
            {
                // Cancels the Timeout stored by the most recent SetPinLoading. That field is
                // shared by all control points and is assigned only in SetPinLoading, so
                // SetPinLoading has to run before a load can finish.
                pinLoadingTimeout.Cancel();
                ControlPointModules.GetValue<ControlPointModule>(cpId).PinLoadingFlag.Value = false;
                // Clearing the three flags here makes a successful check a one-time result. This
                // matches SetPinLoading, which clears them again at the start of the next load.
                ControlPointModules.GetValue<ControlPointModule>(cpId).SourcesLoaded = false;
                ControlPointModules.GetValue<ControlPointModule>(cpId).MetadataLoaded = false;
                ControlPointModules.GetValue<ControlPointModule>(cpId).TransportLoaded = false;
                // Six pin slots are handled here and in Reset. A slot becomes available only if
                // PinEmpty is false for it, and empty slots are left untouched. For example,
                // PinEmpty = {false, true, false, true, true, true} enables slots 0 and 2 only.
                for (int i = 0; i < 6; i++)
                {
                    if (!ControlPointModules.GetValue<ControlPointModule>(cpId).PinEmpty[i])
                        SetPinAvailable(cpId, true, i);
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// Single pin-load Timeout for the whole hub. Each SetPinLoading call replaces it, and
        /// IsPinFinishedLoading cancels it.
        /// </summary>
        private static Timeout pinLoadingTimeout;
        public static void SetPinLoading(string cpId)
        {
            // The three completion flags are cleared first, so results from an earlier load cannot
            // satisfy IsPinFinishedLoading for this one.
            ControlPointModules.GetValue<ControlPointModule>(cpId).SourcesLoaded = false;
            ControlPointModules.GetValue<ControlPointModule>(cpId).TransportLoaded = false;
            ControlPointModules.GetValue<ControlPointModule>(cpId).MetadataLoaded = false;
            ControlPointModules.GetValue<ControlPointModule>(cpId).PinLoadingFlag.Value = true;
            // Created with PIN_LOAD_TIMED_OUT_ERROR, DriverHub.DriverModule.ErrorOccurred and the
            // module's PinLoadingFlag, the same flag that IsPinFinishedLoading lowers when the
            // load completes.
            pinLoadingTimeout = new Timeout(10,
                                            DRIVER_ERROR_CODES.PIN_LOAD_TIMED_OUT_ERROR,
                                            DriverHub.DriverModule.ErrorOccurred,
                                            ControlPointModules.GetValue<ControlPointModule>(cpId).PinLoadingFlag);
        }
        public static bool IsPinLoading(string cpId)
        {
            // Reads PinLoadingFlag, which is true from SetPinLoading until a successful
            // IsPinFinishedLoading lowers it.
            return ControlPointModules.GetValue<ControlPointModule>(cpId).PinLoadingFlag.Value;
        }
        public static void SourcesLoaded(string cpId)
        {
            // Each of the three load setters marks one part of the pin load as done;
            // IsPinFinishedLoading needs all three before it reports completion.
            ControlPointModules.GetValue<ControlPointModule>(cpId).SourcesLoaded = true;
        }
        public static bool IsSourcesLoaded(string cpId)
        {
            return ControlPointModules.GetValue<ControlPointModule>(cpId).SourcesLoaded;
        }
        public static void TransportLoaded(string cpId)
        {
            ControlPointModules.GetValue<ControlPointModule>(cpId).TransportLoaded = true;
        }
        public static bool IsTransportLoaded(string cpId)
        {
            return ControlPointModules.GetValue<ControlPointModule>(cpId).TransportLoaded;
        }
        public static void MetadataLoaded(string cpId)
        {
            ControlPointModules.GetValue<ControlPointModule>(cpId).MetadataLoaded = true;
        }
        public static bool IsMetadataLoaded(string cpId)
        {
            return ControlPointModules.GetValue<ControlPointModule>(cpId).MetadataLoaded;
        }
        public static void SetPinEmpty(string cpId, bool val, int pinIndex)
        {
            // Records whether pin slot pinIndex is empty. IsPinFinishedLoading switches on only
            // the slots left false, and pinIndex must be within the PinEmpty array.
            ControlPointModules.GetValue<ControlPointModule>(cpId).PinEmpty[pinIndex] = val;
        }

        public static bool IsQueueEmpty(string cpId)
        {
            // QueueEmpty and Seekable are plain module flags, stored and returned as given.
            return ControlPointModules.GetValue<ControlPointModule>(cpId).QueueEmpty;
        }
        public static void SetQueueEmpty(string cpId, bool val)
        {
            ControlPointModules.GetValue<ControlPointModule>(cpId).QueueEmpty = val;
        }

        public static bool IsSeekable(string cpId)
        {
            return ControlPointModules.GetValue<ControlPointModule>(cpId).Seekable;
        }
        public static void SetSeekable(string cpId, bool val)
        {
            ControlPointModules.GetValue<ControlPointModule>(cpId).Seekable = val;
        }

        //General
        public static void Reset(string cpId, bool connected)
        {
            // Returns a control point's UI to its idle state, then clears the module's own
            // variables through ControlPointModule.Reset, which runs last. The header shows
            // "Loading..." when connected is true and "Disconnected" otherwise. Source and volume
            // show "...", text fields become empty, and buttons and panels are turned off. The
            // loops cover six pin slots, DriverHub.GetMaxRooms() rooms and
            // DriverHub.GetMaxSources() sources.
            Tools.log?.PrintCP(cpId, "Resetting control point...");

            // Header
            if (connected) SetHeaderStatus(cpId, "Loading...");
            else           SetHeaderStatus(cpId, "Disconnected");
            // The sub-header is blanked in both the connected and the disconnected case; only the
            // main header text depends on connected.
            SetSubHeaderStatus(cpId,     "");

            // Source
            SetSourceStatus(cpId, "...");

            // Volume
            SetVolumeStatus(cpId, "...");

            // Metadata Panel
            SetMetadataLine1(cpId, "");
            SetMetadataLine2(cpId, "");
            SetMetadataLine3(cpId, "");
            SetMetadataAudioFormat(cpId, "");
            SetMetadataSampleRate(cpId, "");
            SetMetadataBitDepth(cpId, "");
            SetMetadataArtworkUri(cpId, "");
            SetErrorMessage(cpId, "");

            // Time
            SetTimeElapsed(cpId, "");
            SetTimeRemaining(cpId, "");
            // Progress goes back to 0 along with the blank elapsed and remaining texts, so the bar
            // and the time display agree after a reset.
            SetMediaProgress(cpId, 0);

            // Buttons
            SetStandbyStatus(cpId, false);
            // Each button group loses both its state and its availability, so every control in the
            // group ends off and unavailable.
            SetStandbyAvailable(cpId, false);

            SetMuteStatus(cpId, false);

            SetShuffleStatus(cpId, false);
            SetRepeatStatus(cpId, false);
            SetShuffleRepeatAvailable(cpId, false);

            SetPlayStatus(cpId, false);
            SetPauseStatus(cpId, false);
            SetPlayPauseAvailable(cpId, false);

            SetSkipAvailable(cpId, false);

            // Panel status
            SetMetadataVisible(cpId, false);
            SetErrorMessageVisible(cpId, false);

            // Pin
            for (int i = 0; i < 6; i++)
            {
                // Pin name, artwork and availability are cleared for all six slots;
                // IsPinFinishedLoading later re-enables only slots whose PinEmpty entry is false.
                SetPinName(cpId, "", i);
                SetPinArtworkUri(cpId, "", i);
                SetPinAvailable(cpId, false, i);
            }

            // Rooms
            for (int i = 0; i < DriverHub.GetMaxRooms(); i++)
            {
                // Room selection is cleared for DriverHub.GetMaxRooms() slots, and
                // SetAnyRoomSelected below lowers the summary flag to match.
                SetRoomSelected(cpId, false, i);
            }

            //Sources
            for (int i = 0; i < DriverHub.GetMaxSources(); i++)
            {
                SetSourceText(cpId, "", i);
            }
            // The source count drops to 0 after every source label has been blanked.
            SetNumberOfSources(cpId, 0);
            SetAnyRoomSelected(cpId, false);

            //ControlPointModule variables
            ControlPointModules.GetValue<ControlPointModule>(cpId).Reset();
        }

        //Header
        public static void SetHeaderStatus(string cpId, string val)
        {
            // Per-control-point header text. The overload below sends one value to every
            // registered control point.
            ControlPointModules.GetValue<ControlPointModule>(cpId).SetHeaderStatus(val);
        }

        /// <summary>
        /// Broadcast overload: walks indices 0..Count()-1 and resolves each to a cpId through
        /// GetId. With three registered control points it makes three per-id calls; with none it
        /// does nothing.
        /// </summary>
        public static void SetHeaderStatus(string val)
        {
            for (int i = 0; i < Count(); i++)
            {
                SetHeaderStatus(GetId(i), val);
            }
        }
        public static void SetSubHeaderStatus(string cpId, string val)
        {
            ControlPointModules.GetValue<ControlPointModule>(cpId).SetSubHeaderStatus(val);
        }
        /// <summary>
        /// Same broadcast pattern for the sub-header: one per-id call for each registered control
        /// point, resolved through GetId.
        /// </summary>
        public static void SetSubHeaderStatus(string val)
        {
            for (int i = 0; i < Count(); i++)
            {
                SetSubHeaderStatus(GetId(i), val);
            }
        }

        // Source
        public static void SetSourceStatus(string cpId, string val)
        {
            ControlPointModules.GetValue<ControlPointModule>(cpId).SetSourceStatus(val);
        }
        public static void SetNumberOfSources(string cpId, int val)
        {
            ControlPointModules.GetValue<ControlPointModule>(cpId).SetNumberOfSources(val);
        }

        // Standby
        public static void SetStandbyStatus(string cpId, bool val)
        {
            ControlPointModules.GetValue<ControlPointModule>(cpId).SetStandbyStatus(val);
        }
        public static void SetStandbyAvailable(string cpId, bool val)
        {
            ControlPointModules.GetValue<ControlPointModule>(cpId).SetStandbyAvailable(val);
        }
        public static void SetMuteStatus(string cpId, bool val)
        {
            ControlPointModules.GetValue<ControlPointModule>(cpId).SetMuteStatus(val);
        }
        public static void SetVolumeStatus(string cpId, string val)
        {
            ControlPointModules.GetValue<ControlPointModule>(cpId).SetVolumeStatus(val);
        }

        // Shuffle/Repeat
        public static void SetShuffleStatus(string cpId, bool val)
        {
            ControlPointModules.GetValue<ControlPointModule>(cpId).SetShuffleStatus(val);
        }
        public static void SetRepeatStatus(string cpId, bool val)
        {
            ControlPointModules.GetValue<ControlPointModule>(cpId).SetRepeatStatus(val);
        }
        public static void SetShuffleRepeatAvailable(string cpId, bool val)
        {
            ControlPointModules.GetValue<ControlPointModule>(cpId).SetShuffleRepeatAvailable(val);
        }

        // Play/Pause
        public static void SetPlayStatus(string cpId, bool val)
        {
            ControlPointModules.GetValue<ControlPointModule>(cpId).SetPlayStatus(val);
        }
        public static void SetPauseStatus(string cpId, bool val)
        {
            ControlPointModules.GetValue<ControlPointModule>(cpId).SetPauseStatus(val);
        }
        public static void SetPlayPauseAvailable(string cpId, bool val)
        {
            ControlPointModules.GetValue<ControlPointModule>(cpId).SetPlayPauseAvailable(val);
        }

        // Skip Previous/Next
        public static void SetSkipAvailable(string cpId, bool val)
        {
            ControlPointModules.GetValue<ControlPointModule>(cpId).SetSkipAvailable(val);
        }
        public static bool GetSkipAvailable(string cpId)
        {
            // Unlike most wrappers here, this reads the skip availability back from the module
            // rather than only setting it.
            return ControlPointModules.GetValue<ControlPointModule>(cpId).GetSkipAvailable();
        }

        // Time
        public static int GetMediaProgress(string cpId)
        {
            // Progress and time getters return what the module last stored, which Reset sets to 0
            // and empty strings.
            return ControlPointModules.GetValue<ControlPointModule>(cpId).GetMediaProgress();
        }
        public static void SetMediaProgress(string cpId, int val)
        {
            ControlPointModules.GetValue<ControlPointModule>(cpId).SetMediaProgress(val);
        }
        public static string GetTimeElapsed(string cpId)
        {
            return ControlPointModules.GetValue<ControlPointModule>(cpId).GetTimeElapsed();
        }
        public static void SetTimeElapsed(string cpId, string val)
        {
            ControlPointModules.GetValue<ControlPointModule>(cpId).SetTimeElapsed(val);
        }
        public static string GetTimeRemaining(string cpId)
        {
            return ControlPointModules.GetValue<ControlPointModule>(cpId).GetTimeRemaining();
        }
        public static void SetTimeRemaining(string cpId, string val)
        {
            ControlPointModules.GetValue<ControlPointModule>(cpId).SetTimeRemaining(val);
        }

        // Metadata
        public static string GetMetadataLine1(string cpId)
        {
            // Metadata getters and setters are plain pass-throughs to the module's metadata
            // fields; Reset writes empty strings to all of them.
            return ControlPointModules.GetValue<ControlPointModule>(cpId).GetMetadataLine1();
        }
        public static void SetMetadataLine1(string cpId, string val)
        {
            ControlPointModules.GetValue<ControlPointModule>(cpId).SetMetadataLine1(val);
        }
        public static string GetMetadataLine2(string cpId)
        {
            return ControlPointModules.GetValue<ControlPointModule>(cpId).GetMetadataLine2();
        }
        public static void SetMetadataLine2(string cpId, string val)
        {
            ControlPointModules.GetValue<ControlPointModule>(cpId).SetMetadataLine2(val);
        }
        public static string GetMetadataLine3(string cpId)
        {
            return ControlPointModules.GetValue<ControlPointModule>(cpId).GetMetadataLine3();
        }
        public static void SetMetadataLine3(string cpId, string val)
        {
            ControlPointModules.GetValue<ControlPointModule>(cpId).SetMetadataLine3(val);
        }
        public static string GetMetadataArtworkUri(string cpId)
        {
            return ControlPointModules.GetValue<ControlPointModule>(cpId).GetMetadataArtworkUri();
        }
        public static void SetMetadataArtworkUri(string cpId, string val)
        {
            ControlPointModules.GetValue<ControlPointModule>(cpId).SetMetadataArtworkUri(val);
        }
        public static string GetMetadataAudioFormat(string cpId)
        {
            return ControlPointModules.GetValue<ControlPointModule>(cpId).GetMetadataAudioFormat();
        }
        public static void SetMetadataAudioFormat(string cpId, string val)
        {
            ControlPointModules.GetValue<ControlPointModule>(cpId).SetMetadataAudioFormat(val);
        }
        public static string GetMetadataSampleRate(string cpId)
        {
            return ControlPointModules.GetValue<ControlPointModule>(cpId).GetMetadataSampleRate();
        }
        public static void SetMetadataSampleRate(string cpId, string val)
        {
            ControlPointModules.GetValue<ControlPointModule>(cpId).SetMetadataSampleRate(val);
        }
        public static string GetMetadataBitDepth(string cpId)
        {
            return ControlPointModules.GetValue<ControlPointModule>(cpId).GetMetadataBitDepth();
        }
        public static void SetMetadataBitDepth(string cpId, string val)
        {
            ControlPointModules.GetValue<ControlPointModule>(cpId).SetMetadataBitDepth(val);
        }

        // Metadata Panel Visibility
        public static void SetMetadataVisible(string cpId, bool val)
        {
            ControlPointModules.GetValue<ControlPointModule>(cpId).SetMetadataVisible(val);
        }

        // Error Messages
        public static void SetErrorMessage(string cpId, string val)
        {
            ControlPointModules.GetValue<ControlPointModule>(cpId).SetErrorMessage(val);
        }
        public static void SetErrorMessageVisible(string cpId, bool val)
        {
            ControlPointModules.GetValue<ControlPointModule>(cpId).SetErrorMessageVisible(val);
        }

        //Pin
        public static void SetPinAvailable(string cpId, bool val, int index)
        {
            // Pin wrappers take a slot index; Reset and IsPinFinishedLoading use slots 0 to 5.
            ControlPointModules.GetValue<ControlPointModule>(cpId).SetPinAvailable(val, index);
        }
        public static void SetPinName(string cpId, string val, int index)
        {
            ControlPointModules.GetValue<ControlPointModule>(cpId).SetPinName(val, index);
        }
        public static string GetPinArtworkUri(string cpId, int pinIndex)
        {
            return ControlPointModules.GetValue<ControlPointModule>(cpId).GetPinArtworkUri(pinIndex);
        }
        public static void SetPinArtworkUri(string cpId, string val, int index)
        {
            ControlPointModules.GetValue<ControlPointModule>(cpId).SetPinArtworkUri(val, index);
        }

        //Rooms
        public static void SetAnyRoomSelected(string cpId, bool val)
        {
            ControlPointModules.GetValue<ControlPointModule>(cpId).SetAnyRoomSelected(val);
        }
        public static void SetRoomSelected(string cpId, bool val, int index)
        {
            ControlPointModules.GetValue<ControlPointModule>(cpId).SetRoomSelected(val, index);
        }

        //Sources
        public static void SetSourceSelected(string cpId, bool val, int index)
        {
            ControlPointModules.GetValue<ControlPointModule>(cpId).SetSourceSelected(val, index);
        }
        public static void SetSourceText(string cpId, string val, int index)
        {
            ControlPointModules.GetValue<ControlPointModule>(cpId).SetSourceText(val, index);
        }

        #region Playlist
        /// <summary>
        /// Playlist module registration, linking and settings. The paged list view itself lives in
        /// PlaylistPage, which Reset clears as its last step.
        /// </summary>
        public static class Playlist
        {
            /// <summary>
            /// Service name passed as the source tag in control point log lines, for example when
            /// an active edit item is deselected.
            /// </summary>
            public const string Service = "Playlist";
            /// <summary>
            /// Registers a playlist module under its cpId, the id of the control point it will
            /// serve. A duplicate id is thrown and caught here, logged with an "ERROR: " prefix,
            /// and leaves the earlier module in place. Registered is set only after a successful
            /// Add.
            /// </summary>
            public static void AddModule(PlaylistModule playlistModule)
            {
                if (Tools.log != null) Tools.log.Print(cphub, "Adding playlist module with name <" + playlistModule.cpId + "> to system...");

                try
                {
                    if (PlaylistModules.ContainsKey(playlistModule.cpId))
                    {
                        throw new ServiceModuleRegisterException("A registered playlist module was found of the same name. Choose unqiue names for control points");
                    }
                    else
                    {
                        PlaylistModules.Add(playlistModule.cpId, playlistModule);
                        playlistModule.Registered = true;
                        if (Tools.log != null) Tools.log.Print(cphub, "Finished registering playlist module <" + playlistModule.cpId + ">");
                    }
                }
                catch (Exception e)
                {
                    if (Tools.log != null) Tools.log.Print("ERROR: " + e);
                }
            }

            /// <summary>
            /// Marks each registered playlist module Linked when ControlPointModules holds the same
            /// cpId, and logs an error for modules without a match. This method never sets Linked
            /// back to false. Control points must be registered before it runs, or their playlist
            /// modules stay unlinked.
            /// </summary>
            public static void LinkModules()
            {
                // With no modules the method logs and returns before reaching the loop.
                if (PlaylistModules.Count() == 0)
                {
                    if (Tools.log != null) Tools.log.Print("No playlist modules found");
                    return;
                }

                if (Tools.log != null) Tools.log.Print("Linking playlist modules");
                for (int i = 0; i < PlaylistModules.Count(); i++)
                {
                    string key = PlaylistModules.GetValueByIndex<PlaylistModule>(i).cpId;
                    // The match is made purely on the key: a playlist module is linked only if a
                    // control point was registered under exactly the same cpId.
                    if (!ControlPointModules.ContainsKey(key))
                    {
                        if (Tools.log != null) Tools.log.Print(cphub, "ERROR: No registered control point found where the name/ID matches that of the playlist module: <" + key + ">");
                    }
                    else
                    {
                        if (Tools.log != null) Tools.log.Print(cphub, "Control point module found with matching name/ID for playlist module <" + key + ">. Linking...");
                        PlaylistModules.GetValue<PlaylistModule>(key).Linked = true;
                    }
                }
            }

            public static bool IsModuleLinked(string cpId)
            {
                // ContainsKey is tested first, so an id with no playlist module yields false
                // instead of reaching GetValue.
                return PlaylistModules.ContainsKey(cpId) && PlaylistModules.GetValue<PlaylistModule>(cpId).Linked;
            }

            public static int MaxPageSize(string cpId)
            {
                // Number of list slots per page. PlaylistPage divides absolute item indices by it
                // for the page number and takes the remainder for the slot.
                return PlaylistModules.GetValue<PlaylistModule>(cpId).MaxPageSize;
            }
            public static void PageFlip(string cpId)
            {
                // Sends true and then false to the page-flip setter in one call, leaving the value
                // false afterwards. The same two-step pattern is used for each PageFlip method in
                // this hub.
                PlaylistModules.GetValue<PlaylistModule>(cpId).SetPageFlip(true);
                PlaylistModules.GetValue<PlaylistModule>(cpId).SetPageFlip(false);
            }

            public static string GetSelectedRoom(string cpId)
            {
                return PlaylistModules.GetValue<PlaylistModule>(cpId).SelectedRoom;
            }
            public static void SetSelectedRoom(string cpId, string room)
            {
                PlaylistModules.GetValue<PlaylistModule>(cpId).SelectedRoom = room;
            }
            public static void SetAvailable(string cpId, bool available)
            {
                // Available and Active are plain module properties; the hub sets them without any
                // checks.
                PlaylistModules.GetValue<PlaylistModule>(cpId).Available = available;
            }
            public static bool IsActive(string cpId)
            {
                return PlaylistModules.GetValue<PlaylistModule>(cpId).Active;
            }
            public static void SetActive(string cpId, bool active)
            {
                PlaylistModules.GetValue<PlaylistModule>(cpId).Active = active;
            }

            public static void ServiceInitialize(string cpId)
            {
                // Playlist modules are initialized with a null service id, unlike the Airable and
                // streaming services, which pass one in.
                PlaylistModules.GetValue<PlaylistModule>(cpId).Initialize(null);
            }
            public static string GetTag(string cpId)
            {
                return PlaylistModules.GetValue<PlaylistModule>(cpId).Tag;
            }
            public static string GetListId(string cpId, int listIndex)
            {
                // listIndex is the absolute item index used as the key in List.Children, not a
                // slot on the current page.
                return PlaylistModules.GetValue<PlaylistModule>(cpId).List.Children[listIndex].Id;
            }

            public static void Reset(string cpId)
            {
                // Stops polling and clears the selected room, then resets the page UI through
                // PlaylistPage.Reset.
                PlaylistModules.GetValue<PlaylistModule>(cpId).Polling = false;
                PlaylistModules.GetValue<PlaylistModule>(cpId).SelectedRoom = "";
                PlaylistPage.Reset(cpId);
            }
        }

        /// <summary>
        /// Paged playlist view for one control point. ListInitialize creates an empty PlaylistList,
        /// and ListSetTotal derives page counts. SetListItem stores entries by absolute index and
        /// shows each in its page slot, and the edit-mode methods track one selected item in
        /// ActiveEditItem.
        /// </summary>
        public static class PlaylistPage
        {
            #region General
            // General Page functions
            public static bool IsPageLoading(string cpId)
            {
                // Reports the module's PageLoading flag, which StartPageLoading raises and
                // FinishPageLoading lowers.
                return PlaylistModules.GetValue<PlaylistModule>(cpId).PageLoading.Value;
            }

            /// <summary>
            /// Timeout from the latest StartPageLoading call, shared by all control points.
            /// FinishPageLoading cancels whichever one this field holds and expects it to be
            /// non-null.
            /// </summary>
            private static Timeout pageLoadTimeout;
            public static void StartPageLoading(string cpId)
            {
                // Raises PageLoading, then creates a Timeout with GATEWAY_REQUEST_TIMED_OUT_ERROR
                // and DriverHub.DriverModule.ErrorOccurred, handing it the same PageLoading flag.
                PlaylistModules.GetValue<PlaylistModule>(cpId).PageLoading.Value = true;

                pageLoadTimeout = new Timeout(
                    5,
                    DRIVER_ERROR_CODES.GATEWAY_REQUEST_TIMED_OUT_ERROR,
                    DriverHub.DriverModule.ErrorOccurred,
                    PlaylistModules.GetValue<PlaylistModule>(cpId).PageLoading
                    );
            }

            public static void FinishPageLoading(string cpId)
            {
                // Lowers the flag before cancelling. This must follow a StartPageLoading, because
                // pageLoadTimeout is used without a null check.
                PlaylistModules.GetValue<PlaylistModule>(cpId).PageLoading.Value = false;
                pageLoadTimeout.Cancel();
            }

            public static void ListInitialize(string cpId)
            {
                // Starts a fresh list: polling turns on, page info and both paging buttons are
                // cleared, and List becomes a new PlaylistList at page 0 with an empty Children
                // dictionary. Total and MaxPage are filled later by ListSetTotal.
                PlaylistModules.GetValue<PlaylistModule>(cpId).Polling = true;
                SetPageInfo(cpId, "");
                SetPrevPageAvailable(cpId, false);
                SetNextPageAvailable(cpId, false);
                PlaylistModules.GetValue<PlaylistModule>(cpId).List = new PlaylistList();
                PlaylistModules.GetValue<PlaylistModule>(cpId).List.CurrentPage = 0;
                PlaylistModules.GetValue<PlaylistModule>(cpId).List.Children = new Dictionary<int, PlaylistListChild>();
            }

            public static JObject GetPrevIncoming(string cpId)
            {
                // The hub only stores and returns PrevIncoming; it never reads the JObject itself.
                return PlaylistModules.GetValue<PlaylistModule>(cpId).PrevIncoming;
            }
            public static void SetPrevIncoming(string cpId, JObject incoming)
            {
                PlaylistModules.GetValue<PlaylistModule>(cpId).PrevIncoming = incoming;
            }

            public static int ListGetTotal(string cpId)
            {
                return PlaylistModules.GetValue<PlaylistModule>(cpId).List.Total;
            }
            public static void ListSetTotal(string cpId, int index, int totalItems)
            {
                // Stores the total, derives the last zero-based page index and places the current
                // page from the item index, sending 1-based numbers to the UI. Example with
                // MaxPageSize 10, totalItems 25 and index 23: maxPageIndex is 2 (remainder 5, no
                // adjustment), so SetMaxPage gets 3. currentPage is 2, so SetCurrentPage gets 3,
                // the text reads "Page 3 of 3", previous is enabled and next is disabled.
                PlaylistModules.GetValue<PlaylistModule>(cpId).List.Total = totalItems;

                int maxPageSize = PlaylistModules.GetValue<PlaylistModule>(cpId).MaxPageSize;
                // Integer division counts the full pages; a MaxPageSize of 0 would throw
                // DivideByZeroException here.
                int maxPageIndex = totalItems / maxPageSize;
                // When the total fills its last page exactly, the division overshoots by one: a
                // total of 20 with size 10 gives 2, corrected to index 1, so two pages. A total of
                // 0 skips the correction and gives index 0, shown as "Page 1 of 1".
                if (totalItems > 0 && totalItems % maxPageSize == 0) maxPageIndex--;

                PlaylistModules.GetValue<PlaylistModule>(cpId).List.MaxPage = maxPageIndex;
                SetMaxPage(cpId, maxPageIndex + 1);

                // The page that holds the given item: index 9 with size 10 lands on page 0, and
                // index 10 on page 1.
                int currentPage = index / maxPageSize;
                PlaylistModules.GetValue<PlaylistModule>(cpId).List.CurrentPage = currentPage;
                SetCurrentPage(cpId, currentPage + 1);

                string pageInfo = String.Format("Page {0} of {1}",
                                                PlaylistModules.GetValue<PlaylistModule>(cpId).List.CurrentPage + 1,
                                                PlaylistModules.GetValue<PlaylistModule>(cpId).List.MaxPage + 1);
                SetPageInfo(cpId, pageInfo);

                // Previous is offered on any page after the first. Next is offered while
                // List.MaxPage, read back through GetMaxPage, is greater than the current page.
                SetPrevPageAvailable(cpId, currentPage != 0);
                SetNextPageAvailable(cpId, GetMaxPage(cpId) > currentPage);
            }
            public static void ListClear(string cpId)
            {
                // Blanks each of the MaxPageSize slots and sets the page size to 0. Only the UI is
                // touched; List.Children keeps its entries.
                SetPageSize(cpId, 0);
                for (int i = 0; i < PlaylistModules.GetValue<PlaylistModule>(cpId).MaxPageSize; i++)
                {
                    SetListSelected(cpId, false, i);
                    SetListFavouriteStatus(cpId, false, i);
                    SetListLine1(cpId, "", i);
                    SetListLine2(cpId, "", i);
                    SetListArtworkUri(cpId, "", i);
                }
            }

            public static void SetListItem(string cpId, string id, string @class, string line1, string line2, string artworkUri, bool favouriteStatus, bool selected, int itemIndex)
            {
                //If the index exists, remove it and replace, else, add item normally
                if (PlaylistModules.GetValue<PlaylistModule>(cpId).List.Children.ContainsKey(itemIndex))
                {
                    // Dictionary.Add throws on an existing key, so an existing entry is removed
                    // first; this lets a page be reloaded over the same indices.
                    PlaylistModules.GetValue<PlaylistModule>(cpId).List.Children.Remove(itemIndex);
                }
                PlaylistModules.GetValue<PlaylistModule>(cpId).List.Children.Add(itemIndex,
                    new PlaylistListChild()
                    {
                        Id = id,
                        Class = @class,
                        Line1 = line1,
                        Line2 = line2,
                        ArtworkUri = artworkUri,
                        FavouriteStatus = favouriteStatus,
                        Selected = selected,
                        Index = itemIndex
                    }
                );

                // The slot is the remainder: with MaxPageSize 10, item 23 goes to slot 3.
                int pageIndex = itemIndex % CPHub.Playlist.MaxPageSize(cpId);
                SetListLine1(cpId, line1, pageIndex);
                SetListLine2(cpId, line2, pageIndex);
                SetListArtworkUri(cpId, artworkUri, pageIndex);
                SetListFavouriteStatus(cpId, favouriteStatus, pageIndex);
                SetListSelected(cpId, selected, pageIndex);
            }
            public static void UpdatePageInfo(string cpId, int page)
            {
                // Moves to a zero-based page and shows it 1-based, using the MaxPage stored by
                // ListSetTotal. Page 1 with MaxPage 2 shows current page 2 and "Page 2 of 3".
                // Prev/next availability is not recalculated here.
                PlaylistModules.GetValue<PlaylistModule>(cpId).List.CurrentPage = page;
                SetCurrentPage(cpId, page + 1);

                string pageInfo = String.Format("Page {0} of {1}",
                                                PlaylistModules.GetValue<PlaylistModule>(cpId).List.CurrentPage + 1,
                                                PlaylistModules.GetValue<PlaylistModule>(cpId).List.MaxPage + 1);
                SetPageInfo(cpId, pageInfo);
            }
            public static string GetItemId(string cpId, int itemIndex)
            {
                // Item lookups use the absolute index. An index not yet filled by SetListItem is
                // missing from Children, and the Dictionary indexer throws KeyNotFoundException.
                return PlaylistModules.GetValue<PlaylistModule>(cpId).List.Children[itemIndex].Id;
            }
            public static bool GetItemFavouriteStatus(string cpId, int itemIndex)
            {
                return PlaylistModules.GetValue<PlaylistModule>(cpId).List.Children[itemIndex].FavouriteStatus;
            }
            public static void SetItemFavouriteStatus(string cpId, int itemIndex, bool favouriteStatus)
            {
                // Updates the stored item and, through the remainder, its UI slot: item 14 with
                // page size 10 changes slot 4.
                PlaylistModules.GetValue<PlaylistModule>(cpId).List.Children[itemIndex].FavouriteStatus = favouriteStatus;

                int pageIndex = itemIndex % CPHub.Playlist.MaxPageSize(cpId);
                SetListFavouriteStatus(cpId, favouriteStatus, pageIndex);
            }

            // Edit mode functions
            public static void EditToggle(string cpId)
            {
                // Flips edit mode from the value read back through GetEditActive, the module's
                // editActive field.
                bool status = GetEditActive(cpId);
                SetEditActive(cpId, !status);
            }
            public static void SetEditActiveItem(string cpId, int listIndex, bool clicked)
            {
                // Turns the page slot into the absolute key of Children: page 2, page size 10 and
                // slot 4 give key 24. The lookup runs before any branch, so a slot with no loaded
                // item throws KeyNotFoundException even on the deselect path.
                int pageIndexOffset = GetCurrentPage(cpId) * CPHub.Playlist.MaxPageSize(cpId);
                PlaylistListChild item = PlaylistModules.GetValue<PlaylistModule>(cpId).List.Children[pageIndexOffset + listIndex];
                //Deselect all existing selections
                for (int i = 0; i < CPHub.Playlist.MaxPageSize(cpId); i++)
                {
                    // Clearing every slot first keeps at most one slot highlighted after each
                    // call.
                    SetEditSelected(cpId, false, i);
                }
                //No active edit item, select new one, else if listIndex isn't current, deselect all and add selected for listIndex
                if (PlaylistModules.GetValue<PlaylistModule>(cpId).ActiveEditItem == null)
                {
                    // With no current edit item, the looked-up item becomes active together with
                    // its slot index, and the any-selected flag is raised.
                    PlaylistModules.GetValue<PlaylistModule>(cpId).ActiveEditItem = new PlaylistModule.EditItem()
                    {
                        Item = item,
                        ListIndex = listIndex
                    };
                    SetEditSelected(cpId, true, listIndex);
                    SetEditSelectedAny(cpId, true);
                }
                else if (clicked && listIndex == PlaylistModules.GetValue<PlaylistModule>(cpId).ActiveEditItem.ListIndex)
                {
                    // A repeated click on the active slot turns the selection off through
                    // EditDeselect. When clicked is false, the same slot is reselected by the
                    // final branch instead.
                    Tools.log?.PrintCP(cpId, Playlist.Service, "Selected current active edit item, deselecting.");
                    EditDeselect(cpId);
                }
                else
                {
                    // For any other slot, or a call that is not a click, the active item is
                    // replaced and the new slot highlighted; the old highlight was already cleared
                    // above.
                    PlaylistModules.GetValue<PlaylistModule>(cpId).ActiveEditItem = new PlaylistModule.EditItem()
                    {
                        Item = item,
                        ListIndex = listIndex
                    };
                    SetEditSelected(cpId, true, listIndex);
                    SetEditSelectedAny(cpId, true);
                }
            }
            public static bool IsEditLoading(string cpId)
            {
                // Same flag-and-Timeout pattern as page loading, using EditLoading and the shared
                // editLoadTimeout field.
                return PlaylistModules.GetValue<PlaylistModule>(cpId).EditLoading.Value;
            }
            private static Timeout editLoadTimeout;
            public static void StartEditLoading(string cpId)
            {
                PlaylistModules.GetValue<PlaylistModule>(cpId).EditLoading.Value = true;

                editLoadTimeout = new Timeout(
                    5,
                    DRIVER_ERROR_CODES.GATEWAY_REQUEST_TIMED_OUT_ERROR,
                    DriverHub.DriverModule.ErrorOccurred,
                    PlaylistModules.GetValue<PlaylistModule>(cpId).EditLoading
                    );
            }
            public static void FinishEditLoading(string cpId)
            {
                PlaylistModules.GetValue<PlaylistModule>(cpId).EditLoading.Value = false;
                // Cancels editLoadTimeout without a null check, so StartEditLoading must have run
                // first.
                editLoadTimeout.Cancel();
            }
            public static bool IsEditItemActive(string cpId)
            {
                // ActiveEditItem is null when nothing is selected. GetActiveEditItemId and the
                // ListIndex accessors dereference it directly, so they need this to return true
                // first.
                return PlaylistModules.GetValue<PlaylistModule>(cpId).ActiveEditItem != null;
            }
            public static string GetActiveEditItemId(string cpId)
            {
                return PlaylistModules.GetValue<PlaylistModule>(cpId).ActiveEditItem.Item.Id;
            }
            public static void SetActiveEditItemListIndex(string cpId, int listIndex)
            {
                PlaylistModules.GetValue<PlaylistModule>(cpId).ActiveEditItem.ListIndex = listIndex;
            }
            public static int GetActiveEditItemListIndex(string cpId)
            {
                return PlaylistModules.GetValue<PlaylistModule>(cpId).ActiveEditItem.ListIndex;
            }
            public static void EditDeselect(string cpId)
            {
                // Drops the active item and clears all slot highlights and the any-selected flag.
                // SetEditActiveItem and Reset both use it to return edit selection to empty.
                PlaylistModules.GetValue<PlaylistModule>(cpId).ActiveEditItem = null;
                for (int i = 0; i < CPHub.Playlist.MaxPageSize(cpId); i++)
                {
                    SetEditSelected(cpId, false, i);
                }
                SetEditSelectedAny(cpId, false);
            }

            public static void SetDeletingAllFlag(string cpId, bool value)
            {
                // DeletingAllFlag is plain module state, stored and read through these accessors
                // and cleared by Reset.
                PlaylistModules.GetValue<PlaylistModule>(cpId).DeletingAllFlag = value;
            }
            public static bool GetDeletingAllFlag(string cpId)
            {
                return PlaylistModules.GetValue<PlaylistModule>(cpId).DeletingAllFlag;
            }

            public static void Reset(string cpId)
            {
                // Returns the playlist page UI to empty: paging buttons off, edit mode off, page
                // numbers 0, info text blank, all slots cleared, the edit item dropped and
                // DeletingAllFlag lowered. List itself stays as it is until the next
                // ListInitialize.
                SetPrevPageAvailable(cpId, false);
                SetNextPageAvailable(cpId, false);
                
                SetEditActive(cpId, false);
                SetEditSelectedAny(cpId, false);

                SetCurrentPage(cpId, 0);
                SetMaxPage(cpId, 0);
                SetPageInfo(cpId, "");
                ListClear(cpId);
                EditDeselect(cpId);

                PlaylistModules.GetValue<PlaylistModule>(cpId).DeletingAllFlag = false;
            }
            #endregion General

            #region Controller Specific
            public static void SetPrevPageAvailable(string cpId, bool val)
            {
                PlaylistModules.GetValue<PlaylistModule>(cpId).SetPrevPageAvailable(val);
            }
            public static void SetNextPageAvailable(string cpId, bool val)
            {
                PlaylistModules.GetValue<PlaylistModule>(cpId).SetNextPageAvailable(val);
            }
            public static bool GetEditActive(string cpId)
            {
                // Reads the module field editActive directly, while SetEditActive goes through the
                // module's setter.
                return PlaylistModules.GetValue<PlaylistModule>(cpId).editActive;
            }
            public static void SetEditActive(string cpId, bool val)
            {
                PlaylistModules.GetValue<PlaylistModule>(cpId).SetEditActive(val);
            }
            public static void SetEditSelectedAny(string cpId, bool val)
            {
                PlaylistModules.GetValue<PlaylistModule>(cpId).SetEditSelectedAny(val);
            }
            public static int GetCurrentPage(string cpId)
            {
                // Returns the zero-based page stored on List; SetCurrentPage instead receives the
                // 1-based number shown in the UI.
                return PlaylistModules.GetValue<PlaylistModule>(cpId).List.CurrentPage;
            }
            public static void SetCurrentPage(string cpId, int val)
            {
                PlaylistModules.GetValue<PlaylistModule>(cpId).SetCurrentPage(val);
            }
            public static int GetMaxPage(string cpId)
            {
                // Zero-based last page index stored by ListSetTotal; SetMaxPage receives the page
                // count, which is one more.
                return PlaylistModules.GetValue<PlaylistModule>(cpId).List.MaxPage;
            }
            public static void SetMaxPage(string cpId, int val)
            {
                PlaylistModules.GetValue<PlaylistModule>(cpId).SetMaxPage(val);
            }
            public static void SetPageSize(string cpId, int val)
            { 
                PlaylistModules.GetValue<PlaylistModule>(cpId).SetPageSize(val);
            }
            public static void SetPageInfo(string cpId, string val)
            {
                PlaylistModules.GetValue<PlaylistModule>(cpId).SetPageInfo(val);
            }

            public static void SetListSelected(string cpId, bool val, int index)
            {
                PlaylistModules.GetValue<PlaylistModule>(cpId).SetListSelected(val, index);
            }
            public static void SetListFavouriteStatus(string cpId, bool val, int index)
            {
                PlaylistModules.GetValue<PlaylistModule>(cpId).SetListFavouriteStatus(val, index);
            }
            public static void SetEditSelected(string cpId, bool val, int index)
            {
                PlaylistModules.GetValue<PlaylistModule>(cpId).SetEditSelected(val, index);
            }
            public static void SetListLine1(string cpId, string val, int index)
            {
                PlaylistModules.GetValue<PlaylistModule>(cpId).SetListLine1(val, index);
            }
            public static void SetListLine2(string cpId, string val, int index)
            {
                PlaylistModules.GetValue<PlaylistModule>(cpId).SetListLine2(val, index);
            }
            public static void SetListArtworkUri(string cpId, string val, int index)
            {
                PlaylistModules.GetValue<PlaylistModule>(cpId).SetListArtworkUri(val, index);
            }
            #endregion Controller Specific
        }
        #endregion Playlist

        #region Airable
        /// <summary>
        /// Registration, linking, request bookkeeping, page navigation and settings for Airable
        /// modules. AirableBrowse, AirableSearch and AirableActions hold the state of each view,
        /// and Reset clears all three.
        /// </summary>
        public static class Airable
        {
            public const string Service = "Airable";
            /// <summary>
            /// Same registration rules as the other registries: a unique cpId is required, a
            /// duplicate is logged and ignored, and Registered is set only after Add.
            /// </summary>
            public static void AddModule(AirableModule airableModule)
            {
                if (Tools.log != null) Tools.log.Print(cphub, "Adding airable service module with name <" + airableModule.cpId + "> to system...");

                try
                {
                    if (AirableModules.ContainsKey(airableModule.cpId))
                    {
                        throw new ServiceModuleRegisterException("A registered airable module was found of the same name. Choose unqiue names for control points");
                    }
                    else
                    {
                        AirableModules.Add(airableModule.cpId, airableModule);
                        airableModule.Registered = true;
                        if (Tools.log != null) Tools.log.Print(cphub, "Finished registering airable service module <" + airableModule.cpId + ">");
                    }
                }
                catch (Exception e)
                {
                    if (Tools.log != null) Tools.log.Print(string.Format("ERROR: {0}", e));
                }
            }

            /// <summary>
            /// Links each Airable module whose cpId is also a registered control point and logs an
            /// error for the rest; a module already linked stays linked.
            /// </summary>
            public static void LinkModules()
            {
                if (AirableModules.Count() == 0)
                {
                    if (Tools.log != null) Tools.log.Print("No modules found for service: Airable");
                    return;
                }

                if (Tools.log != null) Tools.log.Print("Linking modules for service: Airable");
                for (int i = 0; i < AirableModules.Count(); i++)
                {
                    string key = AirableModules.GetValueByIndex<AirableModule>(i).cpId;
                    if (!ControlPointModules.ContainsKey(key))
                    {
                        if (Tools.log != null) Tools.log.Print(cphub, "ERROR: No registered control point found where the name/ID matches that of the airable module: <" + key + ">");
                    }
                    else
                    {
                        if (Tools.log != null) Tools.log.Print(cphub, "Control point module found with matching name/ID for airable module <" + key + ">. Linking...");
                        AirableModules.GetValue<AirableModule>(key).Linked = true;
                    }
                }
            }

            public static bool IsModuleLinked(string cpId)
            {
                // Returns false for an unknown id, because ContainsKey is tested before GetValue.
                return AirableModules.ContainsKey(cpId) && AirableModules.GetValue<AirableModule>(cpId).Linked;
            }

            public static bool IsPolling(string cpId)
            {
                // Read-and-clear check: when Polling is set, it is lowered and true is returned.
                // Example: after ActiveContainerInitialize sets Polling, the first IsPolling
                // returns true and an immediate second one returns false.
                if (AirableModules.GetValue<AirableModule>(cpId).Polling)
                {
                    AirableModules.GetValue<AirableModule>(cpId).Polling = false;
                    return true;
                }
                return false;
            }

            #region Data Handling
            public static void SetMostRecentBrowseRequest(string cpId, string id, JObject response)
            {
                // Keeps only the latest browse request id and its response; each call replaces the
                // previous BrowseRequest.
                AirableModules.GetValue<AirableModule>(cpId).MostRecentBrowseRequest = new BrowseRequest() { Id = id, Response = response };
            }
            public static string GetMostRecentBrowseRequestId(string cpId)
            {
                // The null-conditional access yields null when no request has been recorded,
                // instead of throwing.
                return AirableModules.GetValue<AirableModule>(cpId).MostRecentBrowseRequest?.Id;
            }
            public static JObject GetMostRecentBrowseRequestResponse(string cpId)
            {
                return AirableModules.GetValue<AirableModule>(cpId).MostRecentBrowseRequest?.Response;
            }

            public static void SetMostRecentMatchRequest(string cpId, string id, string searchArg)
            {
                // Starts a new match record with its id and search text;
                // SetMostRecentMatchResponse attaches the response later.
                AirableModules.GetValue<AirableModule>(cpId).MostRecentMatchRequest = new MatchRequest() { Id = id, SearchArg = searchArg };
            }
            public static void SetMostRecentMatchResponse(string cpId, string id, JObject response)
            {
                // A response is attached only when its id equals the latest outgoing match id; a
                // response to an older request is logged as a warning and dropped.
                // MostRecentMatchRequest is dereferenced without a null check, so a request must
                // have been recorded, or Reset run, before this is called.
                if(id != AirableModules.GetValue<AirableModule>(cpId).MostRecentMatchRequest.Id)
                {
                    Tools.log?.PrintCP(cpId, Service, "Warning: Match response ID was found to not match outgoing request");
                    return;
                }
                AirableModules.GetValue<AirableModule>(cpId).MostRecentMatchRequest.Response = response;
            }
            public static string GetMostRecentMatchRequestId(string cpId)
            {
                return AirableModules.GetValue<AirableModule>(cpId).MostRecentMatchRequest?.Id;
            }
            public static string GetMostRecentMatchRequestSearchArg(string cpId)
            {
                return AirableModules.GetValue<AirableModule>(cpId).MostRecentMatchRequest?.SearchArg;
            }
            public static JObject GetMostRecentMatchRequestResponse(string cpId)
            {
                return AirableModules.GetValue<AirableModule>(cpId).MostRecentMatchRequest?.Response;
            }
            #endregion Data Handling

            #region Controller Specific

            public static int MaxBrowseContainers(string cpId)
            {
                // Slot counts and page sizes set on the module. AirableBrowse and AirableSearch
                // use them as loop bounds when clearing and as divisors in page arithmetic.
                return AirableModules.GetValue<AirableModule>(cpId).MaxBrowseContainers;
            }
            public static int MaxBrowsePageSize(string cpId)
            {
                return AirableModules.GetValue<AirableModule>(cpId).MaxBrowsePageSize;
            }
            public static int MaxSearchPageSize(string cpId)
            {
                return AirableModules.GetValue<AirableModule>(cpId).MaxSearchPageSize;
            }
            public static void BrowsePageFlip(string cpId)
            {
                // Page flips pulse the matching module setter: true, then false.
                AirableModules.GetValue<AirableModule>(cpId).SetBrowsePageFlip(true);
                AirableModules.GetValue<AirableModule>(cpId).SetBrowsePageFlip(false);
            }
            public static void SearchPageFlip(string cpId)
            {
                AirableModules.GetValue<AirableModule>(cpId).SetSearchPageFlip(true);
                AirableModules.GetValue<AirableModule>(cpId).SetSearchPageFlip(false);
            }

            /// <summary>
            /// Page from which the actions page was last opened. It is a single static value shared
            /// by all Airable control points. ActionsReturnPageFlip flips back to BROWSE or SEARCH
            /// from it, and any other value flips nothing.
            /// </summary>
            private static AIRABLE_PAGES lastActionsOrigin;
            public static void ActionsPageFlip(string cpId, AIRABLE_PAGES origin)
            {
                lastActionsOrigin = origin;
                AirableModules.GetValue<AirableModule>(cpId).SetActionsPageFlip(true);
                AirableModules.GetValue<AirableModule>(cpId).SetActionsPageFlip(false);
            }
            public static void ActionsReturnPageFlip(string cpId)
            {
                switch (lastActionsOrigin)
                {
                    case AIRABLE_PAGES.BROWSE: BrowsePageFlip(cpId); break;
                    case AIRABLE_PAGES.SEARCH: SearchPageFlip(cpId); break;
                    default: break;
                }
            }
            
            public static string GetSelectedRoom(string cpId)
            {
                return AirableModules.GetValue<AirableModule>(cpId).SelectedRoom;
            }
            public static void SetSelectedRoom(string cpId, string room)
            {
                AirableModules.GetValue<AirableModule>(cpId).SelectedRoom = room;
            }
            public static void SetAvailable(string cpId, bool available)
            {
                AirableModules.GetValue<AirableModule>(cpId).Available = available;
            }
            public static bool IsActive(string cpId)
            {
                return AirableModules.GetValue<AirableModule>(cpId).Active;
            }
            public static void SetActive(string cpId, bool active)
            {
                AirableModules.GetValue<AirableModule>(cpId).Active = active;
            }

            public static void ServiceInitialize(string cpId, string airableServiceId)
            {
                // Passes the chosen Airable service id to the module's Initialize; GetServiceId
                // reads back the module's ServiceId.
                AirableModules.GetValue<AirableModule>(cpId).Initialize(airableServiceId);
            }
            public static string GetServiceId(string cpId)
            {
                return AirableModules.GetValue<AirableModule>(cpId).ServiceId;
            }
            public static string GetBrowseTag(string cpId)
            {
                return AirableModules.GetValue<AirableModule>(cpId).BrowseTag;
            }
            public static string GetSearchTag(string cpId)
            {
                return AirableModules.GetValue<AirableModule>(cpId).SearchTag;
            }

            public static void Reset(string cpId)
            {
                // Clears polling and the room, then resets the browse, search and actions views.
                AirableModules.GetValue<AirableModule>(cpId).Polling = false;
                AirableModules.GetValue<AirableModule>(cpId).SelectedRoom = "";
                // Fresh request objects mean that after a reset the getters and
                // SetMostRecentMatchResponse find an object instead of null.
                AirableModules.GetValue<AirableModule>(cpId).MostRecentBrowseRequest = new BrowseRequest();
                AirableModules.GetValue<AirableModule>(cpId).MostRecentMatchRequest = new MatchRequest();

                AirableBrowse.Reset(cpId);
                AirableSearch.Reset(cpId);
                AirableActions.Reset(cpId);
            }
            #endregion Controller Specific
        }

        /// <summary>
        /// Container tabs and the paged browse list for an Airable control point.
        /// ContainersInitialize sizes the container array and ActiveContainerInitialize starts a
        /// list for one container. ListSetTotal derives pages, SetListItem fills slots, and a stack
        /// of BrowseLevel entries records the drill-down path that controls the return button.
        /// </summary>
        public static class AirableBrowse
        {
            #region General
            public static void ContainersInitialize(string cpId, int containerCount)
            {
                if (Tools.log != null) Tools.log.Print(cpId, "Initializing airable containers...");
                // Reports the container count to the UI, then allocates BrowseContainers with
                // exactly that length, so SetContainer indices must lie in 0..containerCount-1.
                SetNumberOfContainers(cpId, containerCount);
                AirableModules.GetValue<AirableModule>(cpId).BrowseContainers = new AirableContainer[containerCount];
            }
            public static void ContainersClear(string cpId)
            {
                // Clears the UI for MaxBrowseContainers slots, which can be more than the
                // containers allocated; the BrowseContainers array itself is untouched.
                for (int i = 0; i < Airable.MaxBrowseContainers(cpId); i++)
                {
                    SetContainerSelected(cpId, false, i);
                    SetContainerName(cpId, "", i);
                }
            }
            public static void SetContainer(string cpId, string id, string name, int index)
            {
                // Stores the container's id and name in the array and writes the name to the same
                // UI slot.
                AirableModules.GetValue<AirableModule>(cpId).BrowseContainers[index] = new AirableContainer()
                {
                    ContainerId = id,
                    Name = name
                };
                SetContainerName(cpId, name, index);
            }
            public static string GetContainerId(string cpId, int containerIndex)
            {
                return AirableModules.GetValue<AirableModule>(cpId).BrowseContainers[containerIndex].ContainerId;
            }
            public static string GetContainerName(string cpId, int containerIndex)
            {
                return AirableModules.GetValue<AirableModule>(cpId).BrowseContainers[containerIndex].Name;
            }
            public static void UnhighlightContainers(string cpId)
            {
                for (int i = 0; i < Airable.MaxBrowseContainers(cpId); i++)
                {
                    SetContainerSelected(cpId, false, i);
                }
            }
            public static void HighlightContainer(string cpId, int containerIndex)
            {
                // Exclusive highlight: all slots are cleared, then only containerIndex is
                // selected.
                UnhighlightContainers(cpId);
                SetContainerSelected(cpId, true, containerIndex);
            }

            public static bool IsPageLoading(string cpId)
            {
                return AirableModules.GetValue<AirableModule>(cpId).BrowsePageLoading.Value;
            }

            /// <summary>
            /// Shared browse Timeout across all Airable control points. It is replaced on each
            /// StartPageLoading and cancelled by FinishPageLoading without a null check.
            /// </summary>
            private static Timeout pageLoadTimeout;

            public static void StartPageLoading(string cpId)
            {
                // Raises BrowsePageLoading, then creates a Timeout that receives that flag, the
                // gateway-timeout error code and DriverHub.DriverModule.ErrorOccurred.
                AirableModules.GetValue<AirableModule>(cpId).BrowsePageLoading.Value = true;

                pageLoadTimeout = new Timeout(
                    10,
                    DRIVER_ERROR_CODES.GATEWAY_REQUEST_TIMED_OUT_ERROR,
                    DriverHub.DriverModule.ErrorOccurred,
                    AirableModules.GetValue<AirableModule>(cpId).BrowsePageLoading
                    );
            }

            public static void FinishPageLoading(string cpId)
            {
                AirableModules.GetValue<AirableModule>(cpId).BrowsePageLoading.Value = false;
                pageLoadTimeout.Cancel();
            }

            public static void ActiveContainerInitialize(string cpId, string containerId)
            {
                // Begins a list for one container: polling turns on, header and page info are
                // blanked, both paging buttons are turned off and the slots cleared, and a new
                // AirableList is created with the container id, page 0 and no children.
                // ListSetTotal only ever enables next, so turning it off here is what keeps a
                // one-page list from showing it.
                AirableModules.GetValue<AirableModule>(cpId).Polling = true;
                SetHeader(cpId, "");
                SetPageInfo(cpId, "");
                SetPrevPageAvailable(cpId, false);
                SetNextPageAvailable(cpId, false);
                ListClear(cpId);
                AirableModules.GetValue<AirableModule>(cpId).BrowseActiveContainerList = new AirableList()
                {
                    Id = containerId,
                    CurrentPage = 0,
                    Children = new Dictionary<int, AirableListChild>()
                };
            }

            public static int ListGetTotal(string cpId)
            {
                // Returns 0 before any container has been opened, while BrowseActiveContainerList
                // is still null.
                if(AirableModules.GetValue<AirableModule>(cpId).BrowseActiveContainerList == null)
                {
                    return 0;
                }
                return AirableModules.GetValue<AirableModule>(cpId).BrowseActiveContainerList.Total;
            }
            public static void ListSetTotal(string cpId, int totalItems)
            {
                // Same page arithmetic as the playlist. With MaxBrowsePageSize 8, a total of 17
                // gives 17/8 = 2 with remainder 1, so MaxPage is 2 and the UI shows 3 pages; a
                // total of 16 gives 2, corrected to 1. The page text uses the stored CurrentPage,
                // which is 0 right after ActiveContainerInitialize.
                AirableModules.GetValue<AirableModule>(cpId).BrowseActiveContainerList.Total = totalItems;

                int maxPageIndex = totalItems / CPHub.Airable.MaxBrowsePageSize(cpId);
                if (totalItems > 0 && totalItems % CPHub.Airable.MaxBrowsePageSize(cpId) == 0) maxPageIndex--;

                AirableModules.GetValue<AirableModule>(cpId).BrowseActiveContainerList.MaxPage = maxPageIndex;
                SetMaxPage(cpId, maxPageIndex + 1);

                string pageInfo = String.Format("Page {0} of {1}",
                                AirableModules.GetValue<AirableModule>(cpId).BrowseActiveContainerList.CurrentPage + 1,
                                AirableModules.GetValue<AirableModule>(cpId).BrowseActiveContainerList.MaxPage + 1);
                SetPageInfo(cpId, pageInfo);

                // Next is switched on here but never off, so a single-page list relies on
                // ActiveContainerInitialize having turned it off.
                if (GetMaxPage(cpId) > 0) SetNextPageAvailable(cpId, true);
            }

            public static bool IsContainerActive(string cpId)
            {
                return AirableModules.GetValue<AirableModule>(cpId).BrowseActiveContainerList != null;
            }
            public static string GetActiveContainerId(string cpId)
            {
                return AirableModules.GetValue<AirableModule>(cpId).BrowseActiveContainerList.Id;
            }

            public static void SetListItem(string cpId, string id, string @class, string name, string description, string artworkUri, bool favouriteStatus, int itemIndex)
            {
                //If the index exists, remove it and replace, else, add item normally
                if (AirableModules.GetValue<AirableModule>(cpId).BrowseActiveContainerList.Children.ContainsKey(itemIndex))
                {
                    AirableModules.GetValue<AirableModule>(cpId).BrowseActiveContainerList.Children.Remove(itemIndex);
                }
                AirableModules.GetValue<AirableModule>(cpId).BrowseActiveContainerList.Children.Add(itemIndex,
                    new AirableListChild()
                    {
                        Id = id,
                        Class = @class,
                        Name = name,
                        Description = description,
                        ArtworkUri = artworkUri,
                        FavouriteStatus = favouriteStatus,
                        Type = "browse",
                        Index = itemIndex
                    }
                );

                //Control connect update
                SetListActionVisible(cpId, @class == "md.station.airable", itemIndex);
                SetListLine1(cpId, name, itemIndex);
                SetListLine2(cpId, description, itemIndex);
                SetListArtworkUri(cpId, artworkUri, itemIndex);
            }

            public static void UpdatePageInfo(string cpId, int page)
            {
                // Stores the zero-based page and shows it 1-based with the MaxPage from
                // ListSetTotal; the paging buttons are left unchanged.
                AirableModules.GetValue<AirableModule>(cpId).BrowseActiveContainerList.CurrentPage = page;
                SetCurrentPage(cpId, page + 1);

                string pageInfo = String.Format("Page {0} of {1}",
                                AirableModules.GetValue<AirableModule>(cpId).BrowseActiveContainerList.CurrentPage + 1,
                                AirableModules.GetValue<AirableModule>(cpId).BrowseActiveContainerList.MaxPage + 1);
                SetPageInfo(cpId, pageInfo);
            }
            public static string GetItemName(string cpId, int itemIndex)
            {
                // Item getters index Children by the same key SetListItem used; a key that was
                // never set throws KeyNotFoundException.
                return AirableModules.GetValue<AirableModule>(cpId).BrowseActiveContainerList.Children[itemIndex].Name;
            }
            public static string GetItemClass(string cpId, int itemIndex)
            {
                return AirableModules.GetValue<AirableModule>(cpId).BrowseActiveContainerList.Children[itemIndex].Class;
            }
            public static string GetItemId(string cpId, int itemIndex)
            {
                return AirableModules.GetValue<AirableModule>(cpId).BrowseActiveContainerList.Children[itemIndex].Id;
            }
            public static void SetItemFavouriteStatus(string cpId, int itemIndex, bool favouriteStatus)
            {
                // Updates only the stored entry; no UI slot is written.
                AirableModules.GetValue<AirableModule>(cpId).BrowseActiveContainerList.Children[itemIndex].FavouriteStatus = favouriteStatus;
            }

            //Stack
            public static void ActiveContainerStackReset(string cpId, string firstLevelName)
            {
                // Starts a new drill-down path: the stack is emptied, return is hidden and a
                // single level with the given header is pushed.
                AirableModules.GetValue<AirableModule>(cpId).BrowseActiveStack.Clear();
                SetReturnAvailable(cpId, false);
                AddNewLevelToStack(cpId, firstLevelName);
            }
            public static void AddNewLevelToStack(string cpId, string header)
            {
                // Pushes a level that holds only its header; AddJsonToStackLevel attaches the
                // response JSON afterwards.
                BrowseLevel newLevel = new BrowseLevel()
                {
                    Header = header
                };
                AirableModules.GetValue<AirableModule>(cpId).BrowseActiveStack.Push(newLevel);
            }
            public static void AddJsonToStackLevel(string cpId, JObject browseJson)
            {
                AirableModules.GetValue<AirableModule>(cpId).BrowseActiveStack.Peek().BrowseJson = browseJson;

                // Return becomes available once the stack holds two or more levels; with only the
                // first level it stays hidden.
                if (AirableModules.GetValue<AirableModule>(cpId).BrowseActiveStack.Count() > 1) SetReturnAvailable(cpId, true);
            }
            public static BrowseLevel MoveDownStack(string cpId)
            {
                // Goes back one level: pops the top, hides return when one level or none remains,
                // and returns the level now on top. From three levels it returns the second and
                // return stays visible; from two it returns the first and hides return. At least
                // two levels are needed, since the Peek after popping must find one.
                AirableModules.GetValue<AirableModule>(cpId).BrowseActiveStack.Pop();
                if (AirableModules.GetValue<AirableModule>(cpId).BrowseActiveStack.Count() <= 1) SetReturnAvailable(cpId, false);
                return AirableModules.GetValue<AirableModule>(cpId).BrowseActiveStack.Peek();
            }

            public static void Reset(string cpId)
            {
                // Clears the browse view. The loading flag goes off, the container slots and count
                // are cleared and the stack is emptied. Return and paging are turned off, header
                // and page info blanked, and the list slots and page size reset. BrowseContainers
                // and BrowseActiveContainerList are not replaced.
                AirableModules.GetValue<AirableModule>(cpId).BrowsePageLoading.Value = false;
                ContainersClear(cpId);
                SetNumberOfContainers(cpId, 0);
                AirableModules.GetValue<AirableModule>(cpId).BrowseActiveStack.Clear();
                SetReturnAvailable(cpId, false);
                SetHeader(cpId, "");
                SetPrevPageAvailable(cpId, false);
                SetNextPageAvailable(cpId, false);
                SetCurrentPage(cpId, 0);
                SetMaxPage(cpId, 0);
                SetPageInfo(cpId, "");
                ListClear(cpId);
                SetPageSize(cpId, 0);
            }
            public static void ListClear(string cpId)
            {
                // Blanks text, artwork and action visibility for all MaxBrowsePageSize slots; the
                // list data is untouched.
                for (int i = 0; i < CPHub.Airable.MaxBrowsePageSize(cpId); i++)
                {
                    SetListLine1(cpId, "", i);
                    SetListLine2(cpId, "", i);
                    SetListArtworkUri(cpId, "", i);
                    SetListActionVisible(cpId, false, i);
                }
            }
            #endregion General

            #region Controller Specific
            public static void SetReturnAvailable(string cpId, bool val)
            {
                AirableModules.GetValue<AirableModule>(cpId).SetBrowseReturnAvailable(val);
            }
            public static bool GetReturnAvailable(string cpId)
            {
                // Reads the module's browseReturnAvailable field directly, the value
                // SetReturnAvailable passes through the module setter.
                return AirableModules.GetValue<AirableModule>(cpId).browseReturnAvailable;
            }
            public static void SetPrevPageAvailable(string cpId, bool val)
            {
                AirableModules.GetValue<AirableModule>(cpId).SetBrowsePrevPageAvailable(val);
            }
            public static void SetNextPageAvailable(string cpId, bool val)
            {
                AirableModules.GetValue<AirableModule>(cpId).SetBrowseNextPageAvailable(val);
            }
            
            public static void SetNumberOfContainers(string cpId, int pageItems)
            {
                AirableModules.GetValue<AirableModule>(cpId).SetBrowseNumberOfContainers(pageItems);
            }

            public static int GetCurrentPage(string cpId)
            {
                // Zero-based page stored on the active list. The setter below sends the 1-based
                // number to the UI instead.
                return AirableModules.GetValue<AirableModule>(cpId).BrowseActiveContainerList.CurrentPage;
            }
            public static void SetCurrentPage(string cpId, int val)
            {
                AirableModules.GetValue<AirableModule>(cpId).SetBrowseCurrentPage(val);
            }
            public static int GetMaxPage(string cpId)
            {
                return AirableModules.GetValue<AirableModule>(cpId).BrowseActiveContainerList.MaxPage;
            }
            public static void SetMaxPage(string cpId, int val)
            {
                AirableModules.GetValue<AirableModule>(cpId).SetBrowseMaxPage(val);
            }
            public static void SetPageSize(string cpId, int val)
            {
                AirableModules.GetValue<AirableModule>(cpId).SetBrowsePageSize(val);
            }
            public static void SetHeader(string cpId, string val)
            {
                AirableModules.GetValue<AirableModule>(cpId).SetBrowseHeader(val);
            }
            public static void SetPageInfo(string cpId, string val)
            {
                AirableModules.GetValue<AirableModule>(cpId).SetBrowsePageInfo(val);
            }

            public static void SetContainerSelected(string cpId, bool val, int index)
            {
                AirableModules.GetValue<AirableModule>(cpId).SetBrowseContainerSelected(val, index);
            }
            public static void SetListActionVisible(string cpId, bool val, int index)
            {
                AirableModules.GetValue<AirableModule>(cpId).SetBrowseListActionVisible(val, index);
            }
            public static void SetContainerName(string cpId, string val, int index)
            {
                AirableModules.GetValue<AirableModule>(cpId).SetBrowseContainerName(val, index);
            }
            public static void SetListLine1(string cpId, string val, int index)
            {
                AirableModules.GetValue<AirableModule>(cpId).SetBrowseListLine1(val, index);
            }
            public static void SetListLine2(string cpId, string val, int index)
            {
                AirableModules.GetValue<AirableModule>(cpId).SetBrowseListLine2(val, index);
            }
            public static void SetListArtworkUri(string cpId, string val, int index)
            {
                AirableModules.GetValue<AirableModule>(cpId).SetBrowseListArtworkUri(val, index);
            }
            #endregion Controller Specific
        }

        /// <summary>
        /// Search results for an Airable control point, built like AirableBrowse but keyed by a
        /// search argument and request type. It has its own loading flag, its own Timeout field,
        /// and a BrowseLevel stack whose levels are either MATCH levels with a search argument or
        /// BROWSE levels.
        /// </summary>
        public static class AirableSearch
        {
            #region General
            public static bool IsPageLoading(string cpId)
            {
                return AirableModules.GetValue<AirableModule>(cpId).SearchPageLoading.Value;
            }

            private static Timeout pageLoadTimeout;

            public static void StartPageLoading(string cpId)
            {
                // Raises SearchPageLoading and creates this class's own shared Timeout for it.
                AirableModules.GetValue<AirableModule>(cpId).SearchPageLoading.Value = true;

                pageLoadTimeout = new Timeout(
                    10,
                    DRIVER_ERROR_CODES.GATEWAY_REQUEST_TIMED_OUT_ERROR,
                    DriverHub.DriverModule.ErrorOccurred,
                    AirableModules.GetValue<AirableModule>(cpId).SearchPageLoading
                    );
            }

            public static void FinishPageLoading(string cpId)
            {
                AirableModules.GetValue<AirableModule>(cpId).SearchPageLoading.Value = false;
                // Cancels pageLoadTimeout without a null check, so StartPageLoading must have run
                // first.
                pageLoadTimeout.Cancel();
            }

            public static void ResultsInitialize(string cpId, string serviceId, RequestType type, string searchArg)
            {
                // Starts a result list: polling turns on and header, page info, paging and slots
                // are cleared. The search text is kept separately in SearchActiveArg, and the new
                // AirableList records the service id, request type and page 0.
                AirableModules.GetValue<AirableModule>(cpId).Polling = true;
                SetHeader(cpId, "");
                SetPageInfo(cpId, "");
                SetPrevPageAvailable(cpId, false);
                SetNextPageAvailable(cpId, false);
                ListClear(cpId);
                AirableModules.GetValue<AirableModule>(cpId).SearchActiveArg = searchArg;
                AirableModules.GetValue<AirableModule>(cpId).SearchActiveList = new AirableList()
                {
                    Id = serviceId,
                    Type = type,
                    CurrentPage = 0,
                    Children = new Dictionary<int, AirableListChild>()
                };
            }

            public static int ListGetTotal(string cpId)
            {
                // Returns 0 before any search has been started.
                if (AirableModules.GetValue<AirableModule>(cpId).SearchActiveList == null)
                {
                    return 0;
                }
                return AirableModules.GetValue<AirableModule>(cpId).SearchActiveList.Total;
            }
            public static void ListSetTotal(string cpId, int totalItems)
            {
                // Same arithmetic with MaxSearchPageSize: size 10 and a total of 30 give 30/10 =
                // 3, corrected to 2, so three pages and "Page 1 of 3" on a fresh list. Next is
                // only ever switched on here.
                AirableModules.GetValue<AirableModule>(cpId).SearchActiveList.Total = totalItems;

                int maxPageIndex = totalItems / CPHub.Airable.MaxSearchPageSize(cpId);
                if (totalItems > 0 && totalItems % CPHub.Airable.MaxSearchPageSize(cpId) == 0) maxPageIndex--;

                AirableModules.GetValue<AirableModule>(cpId).SearchActiveList.MaxPage = maxPageIndex;
                SetMaxPage(cpId, maxPageIndex + 1);

                string pageInfo = String.Format("Page {0} of {1}",
                                AirableModules.GetValue<AirableModule>(cpId).SearchActiveList.CurrentPage + 1,
                                AirableModules.GetValue<AirableModule>(cpId).SearchActiveList.MaxPage + 1);
                SetPageInfo(cpId, pageInfo);

                if (GetMaxPage(cpId) > 0) SetNextPageAvailable(cpId, true);
            }

            public static bool IsSearchActive(string cpId)
            {
                return AirableModules.GetValue<AirableModule>(cpId).SearchActiveList != null;
            }
            public static string GetActiveSearchId(string cpId)
            {
                return AirableModules.GetValue<AirableModule>(cpId).SearchActiveList.Id;
            }
            public static RequestType GetActiveSearchType(string cpId)
            {
                return AirableModules.GetValue<AirableModule>(cpId).SearchActiveList.Type;
            }
            public static string GetActiveSearchArg(string cpId)
            {
                return AirableModules.GetValue<AirableModule>(cpId).SearchActiveArg;
            }

            public static void SetListItem(string cpId, string id, string @class, string name, string description, string artworkUri, bool isFavourite, int index)
            {
                //If the index exists, remove it and replace, else, add item normally
                if (AirableModules.GetValue<AirableModule>(cpId).SearchActiveList.Children.ContainsKey(index))
                {
                    AirableModules.GetValue<AirableModule>(cpId).SearchActiveList.Children.Remove(index);
                }
                AirableModules.GetValue<AirableModule>(cpId).SearchActiveList.Children.Add(index,
                    new AirableListChild()
                    {
                        Id = id,
                        Class = @class,
                        Name = name,
                        Description = description,
                        ArtworkUri = artworkUri,
                        FavouriteStatus = isFavourite,
                        Type = "search",
                        Index = index
                    }
                );

                //Control connect update
                SetListActionVisible(cpId, @class == "md.station.airable", index);
                SetListLine1(cpId, name, index);
                SetListLine2(cpId, description, index);
                SetListArtworkUri(cpId, artworkUri, index);
            }

            public static void UpdatePageInfo(string cpId, int page)
            {
                // Stores the zero-based page and shows it 1-based with the MaxPage from
                // ListSetTotal; paging buttons stay as they are.
                AirableModules.GetValue<AirableModule>(cpId).SearchActiveList.CurrentPage = page;
                SetCurrentPage(cpId, page + 1);

                string pageInfo = String.Format("Page {0} of {1}",
                                AirableModules.GetValue<AirableModule>(cpId).SearchActiveList.CurrentPage + 1,
                                AirableModules.GetValue<AirableModule>(cpId).SearchActiveList.MaxPage + 1);
                SetPageInfo(cpId, pageInfo);
            }
            public static string GetItemName(string cpId, int itemIndex)
            {
                return AirableModules.GetValue<AirableModule>(cpId).SearchActiveList.Children[itemIndex].Name;
            }
            public static string GetItemClass(string cpId, int itemIndex)
            {
                return AirableModules.GetValue<AirableModule>(cpId).SearchActiveList.Children[itemIndex].Class;
            }
            public static string GetItemId(string cpId, int itemIndex)
            {
                return AirableModules.GetValue<AirableModule>(cpId).SearchActiveList.Children[itemIndex].Id;
            }
            public static void SetItemFavouriteStatus(string cpId, int itemIndex, bool favouriteStatus)
            {
                AirableModules.GetValue<AirableModule>(cpId).SearchActiveList.Children[itemIndex].FavouriteStatus = favouriteStatus;
            }

            //Stack
            public static void StackReset(string cpId, string firstLevelName, string newSearchArg)
            {
                // Starts a new search path: empties the stack, hides return and pushes a MATCH
                // level that carries the new search argument.
                AirableModules.GetValue<AirableModule>(cpId).SearchActiveStack.Clear();
                SetReturnAvailable(cpId, false);
                AddNewMatchLevelToStack(cpId, firstLevelName, newSearchArg);
            }
            public static void AddNewMatchLevelToStack(string cpId, string header, string searchArg)
            {
                // MATCH levels carry the search argument; the BROWSE levels pushed by the next
                // method carry only a header.
                AirableModules.GetValue<AirableModule>(cpId).SearchActiveStack.Push(
                    new BrowseLevel()
                    {
                        Header = header,
                        Type = RequestType.MATCH,
                        SearchArg = searchArg
                    });
            }
            public static void AddNewBrowseLevelToStack(string cpId, string header)
            {
                AirableModules.GetValue<AirableModule>(cpId).SearchActiveStack.Push(
                    new BrowseLevel()
                    {
                        Header = header,
                        Type = RequestType.BROWSE
                    });
            }
            public static void AddJsonToStackLevel(string cpId, JObject browseJson)
            {
                // Stores the response on the top level; return becomes available once there are at
                // least two levels.
                AirableModules.GetValue<AirableModule>(cpId).SearchActiveStack.Peek().BrowseJson = browseJson;


                if (AirableModules.GetValue<AirableModule>(cpId).SearchActiveStack.Count() > 1) SetReturnAvailable(cpId, true);
            }
            public static BrowseLevel MoveDownStack(string cpId)
            {
                // Pops one level, hides return when one level or none is left, and returns the new
                // top; two or more levels are needed beforehand.
                AirableModules.GetValue<AirableModule>(cpId).SearchActiveStack.Pop();
                if (AirableModules.GetValue<AirableModule>(cpId).SearchActiveStack.Count() <= 1) SetReturnAvailable(cpId, false);
                return AirableModules.GetValue<AirableModule>(cpId).SearchActiveStack.Peek();
            }

            public static void Reset(string cpId)
            {
                // Resets the search UI and stack. SearchActiveList and SearchActiveArg keep their
                // values, so IsSearchActive stays true after a reset if a search was started
                // earlier.
                AirableModules.GetValue<AirableModule>(cpId).SearchPageLoading.Value = false;
                AirableModules.GetValue<AirableModule>(cpId).SearchActiveStack.Clear();
                SetReturnAvailable(cpId, false);
                SetHeader(cpId, "");
                SetPrevPageAvailable(cpId, false);
                SetNextPageAvailable(cpId, false);
                SetCurrentPage(cpId, 0);
                SetMaxPage(cpId, 0);
                SetPageInfo(cpId, "");
                ListClear(cpId);
                SetPageSize(cpId, 0);
            }
            public static void ListClear(string cpId)
            {
                // Blanks text, artwork and action visibility across MaxSearchPageSize slots.
                for (int i = 0; i < CPHub.Airable.MaxSearchPageSize(cpId); i++)
                {
                    SetListLine1(cpId, "", i);
                    SetListLine2(cpId, "", i);
                    SetListArtworkUri(cpId, "", i);
                    SetListActionVisible(cpId, false, i);
                }
            }
            #endregion General

            #region Controller Specific
            public static void SetReturnAvailable(string cpId, bool val)
            {
                AirableModules.GetValue<AirableModule>(cpId).SetSearchReturnAvailable(val);
            }
            public static bool GetReturnAvailable(string cpId)
            {
                return AirableModules.GetValue<AirableModule>(cpId).searchReturnAvailable;
            }
            public static void SetPrevPageAvailable(string cpId, bool val)
            {
                AirableModules.GetValue<AirableModule>(cpId).SetSearchPrevPageAvailable(val);
            }
            public static void SetNextPageAvailable(string cpId, bool val)
            {
                AirableModules.GetValue<AirableModule>(cpId).SetSearchNextPageAvailable(val);
            }

            public static int GetCurrentPage(string cpId)
            {
                return AirableModules.GetValue<AirableModule>(cpId).SearchActiveList.CurrentPage;
            }
            public static void SetCurrentPage(string cpId, int val)
            {
                AirableModules.GetValue<AirableModule>(cpId).SetSearchCurrentPage(val);
            }
            public static int GetMaxPage(string cpId)
            {
                return AirableModules.GetValue<AirableModule>(cpId).SearchActiveList.MaxPage;
            }
            public static void SetMaxPage(string cpId, int val)
            {
                AirableModules.GetValue<AirableModule>(cpId).SetSearchMaxPage(val);
            }
            public static void SetPageSize(string cpId, int val)
            {
                AirableModules.GetValue<AirableModule>(cpId).SetSearchPageSize(val);
            }
            public static void SetHeader(string cpId, string val)
            {
                AirableModules.GetValue<AirableModule>(cpId).SetSearchHeader(val);
            }
            public static void SetPageInfo(string cpId, string val)
            {
                AirableModules.GetValue<AirableModule>(cpId).SetSearchPageInfo(val);
            }
            
            public static void SetListActionVisible(string cpId, bool val, int index)
            {
                AirableModules.GetValue<AirableModule>(cpId).SetSearchListActionVisible(val, index);
            }

            public static void SetListLine1(string cpId, string val, int index)
            {
                AirableModules.GetValue<AirableModule>(cpId).SetSearchListLine1(val, index);
            }
            public static void SetListLine2(string cpId, string val, int index)
            {
                AirableModules.GetValue<AirableModule>(cpId).SetSearchListLine2(val, index);
            }
            public static void SetListArtworkUri(string cpId, string val, int index)
            {
                AirableModules.GetValue<AirableModule>(cpId).SetSearchListArtworkUri(val, index);
            }
            #endregion Controller Specific
        }

        /// <summary>
        /// Detail view for the item chosen from a browse or search list, stored on the module as
        /// ActiveActionItem.
        /// </summary>
        public static class AirableActions
        {
            #region General
            public static string GetItemId(string cpId)
            {
                // Getters read ActiveActionItem directly; Reset replaces it with a new
                // AirableActiveActionItem, so it is not null after a reset.
                return AirableModules.GetValue<AirableModule>(cpId).ActiveActionItem.Id;
            }
            public static string GetItemType(string cpId)
            {
                return AirableModules.GetValue<AirableModule>(cpId).ActiveActionItem.Type;
            }
            public static int GetItemIndex(string cpId)
            {
                return AirableModules.GetValue<AirableModule>(cpId).ActiveActionItem.Index;
            }
            public static bool GetItemFavouriteStatus(string cpId)
            {
                return AirableModules.GetValue<AirableModule>(cpId).ActiveActionItem.favouriteStatus;
            }
            public static void SetItemFavouriteStatus(string cpId, bool favouriteStatus)
            {
                // Only the UI favourite indicator is written. ActiveActionItem keeps its stored
                // status, so GetItemFavouriteStatus still returns the earlier value.
                SetFavouriteStatus(cpId, favouriteStatus);
            }

            public static void Reset(string cpId)
            {
                // Replaces the active item, then blanks the favourite indicator, both lines and
                // the artwork.
                AirableModules.GetValue<AirableModule>(cpId).ActiveActionItem = new AirableModule.AirableActiveActionItem();

                SetFavouriteStatus(cpId, false);
                SetLine1(cpId, "");
                SetLine2(cpId, "");
                SetArtworkUri(cpId, "");
            }
            #endregion General

            #region Controller Specific
            public static void SetFavouriteStatus(string cpId, bool val)
            {
                AirableModules.GetValue<AirableModule>(cpId).SetActionsFavouriteStatus(val);
            }

            public static void SetLine1(string cpId, string val)
            {
                AirableModules.GetValue<AirableModule>(cpId).SetActionsLine1(val);
            }
            public static void SetLine2(string cpId, string val)
            {
                AirableModules.GetValue<AirableModule>(cpId).SetActionsLine2(val);
            }
            public static void SetArtworkUri(string cpId, string val)
            {
                AirableModules.GetValue<AirableModule>(cpId).SetActionsArtworkUri(val);
            }
            #endregion Controller Specific
        }
        #endregion Airable

        #region Streaming Services
        /// <summary>
        /// Shared logic for streaming services whose modules use the StreamingServiceModule shape.
        /// The constructor only records the name. AddServiceModules binds a ModuleDict and builds
        /// the Browse, Search, Collection and Actions helpers on it, so it must run before any
        /// method that uses serviceModules or the helpers.
        /// </summary>
        public class StreamingService
        {
            public readonly string name;
            /// <summary>
            /// Registry this service works on; QobuzService and TidalService bind it to
            /// QobuzModules and TidalModules in their constructors.
            /// </summary>
            public ModuleDict serviceModules;
            public StreamingService.Browse browse;
            public StreamingService.Search search;
            public StreamingService.Collection collection;
            public StreamingService.Actions actions;
            public StreamingService(string name)
            {
                this.name = name;
            }
            public void AddServiceModules(ModuleDict serviceModules)
            {
                // Each helper receives the same name and dictionary, so all four views of one
                // service resolve modules from one registry.
                this.serviceModules = serviceModules;
                browse = new Browse(name, this.serviceModules);
                search = new Search(name, this.serviceModules);
                collection = new Collection(name, this.serviceModules);
                actions = new Actions(name, this.serviceModules);
            }

            public void AddModule(StreamingServiceModule serviceModule)
            {
                // Registers a module under its cpId in this service's dictionary. Duplicates are
                // thrown and caught here, logged with the service name, and leave the first module
                // registered.
                if (Tools.log != null) Tools.log.Print(cphub, "Adding " + name + " service module with name <" + serviceModule.cpId + "> to system...");

                try
                {
                    if (serviceModules.ContainsKey(serviceModule.cpId))
                    {
                        throw new ServiceModuleRegisterException("A registered " + name + " service module was found of the same name. Choose unqiue names for control points");
                    }
                    else
                    {
                        serviceModules.Add(serviceModule.cpId, serviceModule);
                        serviceModule.Registered = true;
                        if (Tools.log != null) Tools.log.Print(cphub, "Finished registering " + name + " service module <" + serviceModule.cpId + ">");
                    }
                }
                catch (Exception e)
                {
                    if (Tools.log != null) Tools.log.Print(string.Format("ERROR: {0}", e));
                }
            }

            public void LinkModules()
            {
                // With no modules registered for the service, only a log line is written.
                if (serviceModules.Count() == 0)
                {
                    if (Tools.log != null) Tools.log.Print("No modules found for service: " + name);
                    return;
                }

                if (Tools.log != null) Tools.log.Print("Linking modules for service: " + name);
                for (int i = 0; i < serviceModules.Count(); i++)
                {
                    // Entries are read as ServiceModule when taking the key and as
                    // StreamingServiceModule when setting Linked; a module is linked only when
                    // ControlPointModules holds the same cpId.
                    string key = serviceModules.GetValueByIndex<ServiceModule>(i).cpId;
                    if (!ControlPointModules.ContainsKey(key))
                    {
                        if (Tools.log != null) Tools.log.Print(cphub, "ERROR: No registered control point found where the name/ID matches that of the " + name + " module: <" + key + ">");
                    }
                    else
                    {
                        if (Tools.log != null) Tools.log.Print(cphub, "Control point module found with matching name/ID for " + name + " module <" + key + ">. Linking...");
                        serviceModules.GetValue<StreamingServiceModule>(key).Linked = true;
                    }
                }
            }

            public bool IsModuleLinked(string cpId)
            {
                // Returns false for an unknown id, because ContainsKey is tested first.
                return serviceModules.ContainsKey(cpId) && serviceModules.GetValue<StreamingServiceModule>(cpId).Linked;
            }

            public bool IsPolling(string cpId)
            {
                // Read-and-clear like Airable.IsPolling: it returns true once for each Polling =
                // true set by Browse.ListInitialize, Collection.Initialize, Collection.NewList or
                // Search.ListInitialize.
                if (serviceModules.GetValue<StreamingServiceModule>(cpId).Polling)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).Polling = false;
                    return true;
                }
                return false;
            }

            #region Controller Specific
            public int MaxBrowseContainers(string cpId)
            {
                // Slot counts and page sizes per view. The helpers use them both as loop bounds
                // when clearing and as divisors in page arithmetic.
                return serviceModules.GetValue<StreamingServiceModule>(cpId).MaxBrowseContainers;
            }
            public int MaxBrowsePageSize(string cpId)
            {
                return serviceModules.GetValue<StreamingServiceModule>(cpId).MaxBrowsePageSize;
            }
            public int MaxSearchPageSize(string cpId)
            {
                return serviceModules.GetValue<StreamingServiceModule>(cpId).MaxSearchPageSize;
            }
            public int MaxCollectionPageSize(string cpId)
            {
                return serviceModules.GetValue<StreamingServiceModule>(cpId).MaxCollectionPageSize;
            }

            public void HomePageFlip(string cpId)
            {
                // Each page flip pulses the module setter true, then false.
                serviceModules.GetValue<StreamingServiceModule>(cpId).SetHomePageFlip(true);
                serviceModules.GetValue<StreamingServiceModule>(cpId).SetHomePageFlip(false);
            }
            public void BrowsePageFlip(string cpId)
            {
                serviceModules.GetValue<StreamingServiceModule>(cpId).SetBrowsePageFlip(true);
                serviceModules.GetValue<StreamingServiceModule>(cpId).SetBrowsePageFlip(false);
            }
            public void SearchPageFlip(string cpId)
            {
                serviceModules.GetValue<StreamingServiceModule>(cpId).SetSearchPageFlip(true);
                serviceModules.GetValue<StreamingServiceModule>(cpId).SetSearchPageFlip(false);
            }
            public void CollectionPageFlip(string cpId)
            {
                // This overload flips to the collection page without touching
                // lastCollectionOrigin. ActionsReturnPageFlip uses it, so coming back from actions
                // keeps the collection's own origin.
                serviceModules.GetValue<StreamingServiceModule>(cpId).SetCollectionPageFlip(true);
                serviceModules.GetValue<StreamingServiceModule>(cpId).SetCollectionPageFlip(false);
            }
            /// <summary>
            /// Origin of the last collection opening, kept per service instance rather than per
            /// control point; CollectionReturnPageFlip returns to BROWSE or SEARCH from it.
            /// </summary>
            private STREAMING_SERVICE_PAGES lastCollectionOrigin;
            public void CollectionPageFlip(string cpId, STREAMING_SERVICE_PAGES origin)
            {
                lastCollectionOrigin = origin;
                serviceModules.GetValue<StreamingServiceModule>(cpId).SetCollectionPageFlip(true);
                serviceModules.GetValue<StreamingServiceModule>(cpId).SetCollectionPageFlip(false);
            }
            public void CollectionReturnPageFlip(string cpId)
            {
                // Any origin other than BROWSE or SEARCH leaves the page as it is.
                switch (lastCollectionOrigin)
                {
                    case STREAMING_SERVICE_PAGES.BROWSE: BrowsePageFlip(cpId); break;
                    case STREAMING_SERVICE_PAGES.SEARCH: SearchPageFlip(cpId); break;
                    default: break;
                }
            }

            /// <summary>
            /// Origin of the last actions opening, shared by all control points of this service.
            /// ActionsReturnPageFlip can go back to BROWSE, SEARCH or COLLECTION; other values do
            /// nothing.
            /// </summary>
            private STREAMING_SERVICE_PAGES lastActionsOrigin;
            public void ActionsPageFlip(string cpId, STREAMING_SERVICE_PAGES origin)
            {
                lastActionsOrigin = origin;
                serviceModules.GetValue<StreamingServiceModule>(cpId).SetActionsPageFlip(true);
                serviceModules.GetValue<StreamingServiceModule>(cpId).SetActionsPageFlip(false);
            }
            public void ActionsReturnPageFlip(string cpId)
            {
                switch (lastActionsOrigin)
                {
                    case STREAMING_SERVICE_PAGES.BROWSE: BrowsePageFlip(cpId); break;
                    case STREAMING_SERVICE_PAGES.SEARCH: SearchPageFlip(cpId); break;
                    case STREAMING_SERVICE_PAGES.COLLECTION: CollectionPageFlip(cpId); break;
                    default: break;
                }
            }

            public string GetSelectedRoom(string cpId)
            {
                return serviceModules.GetValue<StreamingServiceModule>(cpId).SelectedRoom;
            }
            public void SetSelectedRoom(string cpId, string room)
            {
                serviceModules.GetValue<StreamingServiceModule>(cpId).SelectedRoom = room;
            }
            public void SetAvailable(string cpId, bool available)
            {
                // Available and Active are plain module properties, set without checks.
                serviceModules.GetValue<StreamingServiceModule>(cpId).Available = available;
            }
            public bool IsActive(string cpId)
            {
                return serviceModules.GetValue<StreamingServiceModule>(cpId).Active;
            }
            public void SetActive(string cpId, bool active)
            {
                serviceModules.GetValue<StreamingServiceModule>(cpId).Active = active;
            }

            public void ServiceInitialize(string cpId, string serviceId)
            {
                // Passes the service id to the module's Initialize; the tab, browse, collection
                // and search tags are read back from the module by the getters below.
                serviceModules.GetValue<StreamingServiceModule>(cpId).Initialize(serviceId);
            }
            public string GetServiceId(string cpId)
            {
                return serviceModules.GetValue<StreamingServiceModule>(cpId).ServiceId;
            }
            public string GetTabsTag(string cpId)
            {
                return serviceModules.GetValue<StreamingServiceModule>(cpId).TabsTag;
            }
            public string GetBrowseTag(string cpId)
            {
                return serviceModules.GetValue<StreamingServiceModule>(cpId).BrowseTag;
            }
            public string GetCollectionTag(string cpId)
            {
                return serviceModules.GetValue<StreamingServiceModule>(cpId).CollectionTag;
            }
            public string GetSearchTag(string cpId)
            {
                return serviceModules.GetValue<StreamingServiceModule>(cpId).SearchTag;
            }

            public virtual void Reset(string cpId)
            {
                // Overridden by QobuzService and TidalService, which call this first and then
                // reset their tabs. Polling and the room are cleared before browse, collection,
                // search and actions are reset in that order.
                serviceModules.GetValue<StreamingServiceModule>(cpId).Polling = false;
                serviceModules.GetValue<StreamingServiceModule>(cpId).SelectedRoom = "";
                browse.Reset(cpId);
                collection.Reset(cpId);
                search.Reset(cpId);
                actions.Reset(cpId);
            }
            #endregion Controller Specific

            /// <summary>
            /// Detail view for one item on a streaming service, reading the module's
            /// ActiveActionItem through the owning service's name and dictionary.
            /// </summary>
            public class Actions
            {
                public readonly string name;
                public readonly ModuleDict serviceModules;
                public Actions(string name, ModuleDict serviceModules)
                {
                    this.name = name;
                    this.serviceModules = serviceModules;
                }

                #region General
                public string GetItemId(string cpId)
                {
                    return serviceModules.GetValue<StreamingServiceModule>(cpId).ActiveActionItem.Id;
                }
                public string GetItemSource(string cpId)
                {
                    return serviceModules.GetValue<StreamingServiceModule>(cpId).ActiveActionItem.Source;
                }
                public int GetItemIndex(string cpId)
                {
                    return serviceModules.GetValue<StreamingServiceModule>(cpId).ActiveActionItem.Index;
                }
                public bool? GetItemFavouriteStatus(string cpId)
                {
                    // Returns the nullable bool held in ActiveActionItem.FavouriteStatus, unlike
                    // the plain bool stored on list entries.
                    return serviceModules.GetValue<StreamingServiceModule>(cpId).ActiveActionItem.FavouriteStatus;
                }
                public void SetItemFavouriteStatus(string cpId, bool favouriteStatus)
                {
                    // Writes only the UI favourite indicator through SetFavouriteStatus;
                    // ActiveActionItem is not changed.
                    SetFavouriteStatus(cpId, favouriteStatus);
                }

                public void Reset(string cpId)
                {
                    // Replaces ActiveActionItem with a new ActionItem, then clears the favourite
                    // indicator and its availability, the three text lines and the artwork.
                    serviceModules.GetValue<StreamingServiceModule>(cpId).ActiveActionItem = new ActionItem();
                
                    SetFavouriteStatus(cpId, false);
                    SetFavouriteAvailable(cpId, false);
                    SetLine1(cpId, "");
                    SetLine2(cpId, "");
                    SetLine3(cpId, "");
                    SetArtworkUri(cpId, "");
                }
                #endregion General

                #region Controller Specific
                public void SetFavouriteStatus(string cpId, bool val)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SetActionsFavouriteStatus(val);
                }
                public void SetFavouriteAvailable(string cpId, bool val)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SetActionsFavouriteAvailable(val);
                }

                public void SetLine1(string cpId, string val)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SetActionsLine1(val);
                }
                public void SetLine2(string cpId, string val)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SetActionsLine2(val);
                }
                public void SetLine3(string cpId, string val)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SetActionsLine3(val);
                }
                public void SetArtworkUri(string cpId, string val)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SetActionsArtworkUri(val);
                }
                #endregion Controller Specific
            }

            /// <summary>
            /// Browse view for a streaming service: container tabs, a genres drill-down stack, a
            /// paged list holding either single items (three text lines) or collections (two
            /// lines), and the last browse request kept on the module.
            /// </summary>
            public class Browse
            {
                public readonly string name;
                public readonly ModuleDict serviceModules;
                public Browse(string name, ModuleDict serviceModules)
                {
                    this.name = name;
                    this.serviceModules = serviceModules;
                }

                #region General
                public void ContainersInitialize(string cpId, int containerCount)
                {
                    // Reports the container count to the UI and allocates BrowseContainers with
                    // that exact length, so SetContainer indices must be below containerCount.
                    if (Tools.log != null) Tools.log.Print(cpId, "Initializing " + name + " containers...");
                    SetNumberOfContainers(cpId, containerCount);
                    serviceModules.GetValue<StreamingServiceModule>(cpId).BrowseContainers = new BrowseContainer[containerCount];
                }
                public void ContainersClear(string cpId)
                {
                    // Clears MaxBrowseContainers UI slots without touching the BrowseContainers
                    // array.
                    for (int i = 0; i < serviceModules.GetValue<StreamingServiceModule>(cpId).MaxBrowseContainers; i++)
                    {
                        SetContainerSelected(cpId, false, i);
                        SetContainerName(cpId, "", i);
                    }
                }
                public void SetContainer(string cpId, string id, string name, string @class, int index)
                {
                    // Stores id, name and class for one container and shows its name in the same
                    // slot; GetContainerClass reads the class back later.
                    serviceModules.GetValue<StreamingServiceModule>(cpId).BrowseContainers[index] = new BrowseContainer
                    {
                        Id = id,
                        Name = name,
                        Class = @class
                    };
                    SetContainerName(cpId, name, index);
                }
                public string GetContainerName(string cpId, int containerIndex)
                {
                    return serviceModules.GetValue<StreamingServiceModule>(cpId).BrowseContainers[containerIndex].Name;
                }
                public string GetContainerId(string cpId, int containerIndex)
                {
                    return serviceModules.GetValue<StreamingServiceModule>(cpId).BrowseContainers[containerIndex].Id;
                }
                public string GetContainerClass(string cpId, int containerIndex)
                {
                    return serviceModules.GetValue<StreamingServiceModule>(cpId).BrowseContainers[containerIndex].Class;
                }
                public void UnhighlightContainers(string cpId)
                {
                    for (int i = 0; i < serviceModules.GetValue<StreamingServiceModule>(cpId).MaxBrowseContainers; i++)
                    {
                        SetContainerSelected(cpId, false, i);
                    }
                }
                public void HighlightContainer(string cpId, int containerIndex)
                {
                    UnhighlightContainers(cpId);
                    SetContainerSelected(cpId, true, containerIndex);
                }
                #endregion General
                #region Genres Handling
                public void SetGenresActive(string cpId, bool val, JObject firstLevel)
                {
                    // Turning genres on discards any earlier path and seeds GenresStack with
                    // firstLevel as its only entry. Turning it off leaves the stack contents as
                    // they are; Browse.Reset is where the stack is emptied.
                    serviceModules.GetValue<StreamingServiceModule>(cpId).GenresActive = val;
                    if (val)
                    {
                        serviceModules.GetValue<StreamingServiceModule>(cpId).GenresStack.Clear();
                        serviceModules.GetValue<StreamingServiceModule>(cpId).GenresStack.Add(new GenresLevel()
                        {
                            JsonObject = firstLevel
                        });
                    }
                }
                public bool IsGenresActive(string cpId)
                {
                    return serviceModules.GetValue<StreamingServiceModule>(cpId).GenresActive;
                }
                public void AddToGenresStack(string cpId, JObject level)
                {
                    // Appends one level. The stack is an indexed list, so index 0 is the root and
                    // higher indices are deeper levels.
                    serviceModules.GetValue<StreamingServiceModule>(cpId).GenresStack.Add(new GenresLevel()
                    {
                        JsonObject = level
                    });
                }
                public int GenresStackSize(string cpId)
                {
                    return serviceModules.GetValue<StreamingServiceModule>(cpId).GenresStack.Count;
                }
                public JObject GenresReturn(string cpId)
                {
                    // Returns to the genres root: trims the list to its first entry, resets the
                    // container and list UI, and returns the root JSON. At least one level must
                    // exist, since GenresStack[0] is read first.
                    JObject firstLevel = serviceModules.GetValue<StreamingServiceModule>(cpId).GenresStack[0].JsonObject;
                    int stackCount = serviceModules.GetValue<StreamingServiceModule>(cpId).GenresStack.Count;

                    if (stackCount > 1)
                    {
                        // With four levels, RemoveRange(1, 3) leaves only index 0; with a single
                        // level nothing is removed.
                        serviceModules.GetValue<StreamingServiceModule>(cpId).GenresStack.RemoveRange(1, (stackCount - 1));
                    }

                    SetContainerReturnAvailable(cpId, false);
                    SetActiveActionsAvailable(cpId, false);
                    SetPrevPageAvailable(cpId, false);
                    SetNextPageAvailable(cpId, false);
                    SetNumberOfContainers(cpId, 0);
                    SetCurrentPage(cpId, 0);
                    SetMaxPage(cpId, 0);
                    SetPreviousContainerName(cpId, "");
                    SetPageInfo(cpId, "");
                    ContainersClear(cpId);
                    ListClear(cpId);

                    return firstLevel;
                }
                public void SetGenresName(string cpId, string name)
                {
                    // The selected name is kept on the root level and shown as the previous
                    // container name.
                    serviceModules.GetValue<StreamingServiceModule>(cpId).GenresStack[0].SelectedName = name;
                    SetPreviousContainerName(cpId, name);
                }
                public bool CheckPreviousBrowseRequest(string cpId, string id)
                {
                    // Compares an id with the "id" value in the JSON of level 2, the third entry,
                    // so the list must hold at least three levels or the indexer throws.
                    return id == (string)serviceModules.GetValue<StreamingServiceModule>(cpId).GenresStack[2].JsonObject["id"];
                }
                public JObject GetPreviousBrowseRequest(string cpId)
                {
                    return serviceModules.GetValue<StreamingServiceModule>(cpId).GenresStack[2].JsonObject;
                }
                public void NewGenreBrowseRequest(string cpId)
                {
                    // Removes level 2; any deeper levels shift down one place, so the new level 2
                    // is what was level 3.
                    serviceModules.GetValue<StreamingServiceModule>(cpId).GenresStack.RemoveAt(2);
                }
                #endregion Genres Handling
                #region List Handling
                public bool IsPageLoading(string cpId)
                {
                    return serviceModules.GetValue<StreamingServiceModule>(cpId).BrowsePageLoading.Value;
                }
                /// <summary>
                /// Static, so one field is shared by every Browse instance of both services and by
                /// every control point; the latest StartPageLoading replaces it.
                /// </summary>
                private static Timeout pageLoadTimeout;
                public void StartPageLoading(string cpId)
                {
                    // Raises BrowsePageLoading, then creates a Timeout that receives that flag,
                    // the gateway-timeout error code and DriverHub.DriverModule.ErrorOccurred.
                    serviceModules.GetValue<StreamingServiceModule>(cpId).BrowsePageLoading.Value = true;

                    pageLoadTimeout = new Timeout(
                        5,
                        DRIVER_ERROR_CODES.GATEWAY_REQUEST_TIMED_OUT_ERROR,
                        DriverHub.DriverModule.ErrorOccurred,
                        serviceModules.GetValue<StreamingServiceModule>(cpId).BrowsePageLoading
                        );
                }

                public void FinishPageLoading(string cpId)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).BrowsePageLoading.Value = false;
                    // The null check lets FinishPageLoading run before any StartPageLoading has
                    // created a Timeout.
                    if (pageLoadTimeout != null) pageLoadTimeout.Cancel();
                }
                public void ListInitialize(string cpId, string containerId, string containerName, bool? favouriteStatus = null)
                {
                    // Starts a list for one container: polling turns on, and page info, active
                    // actions and paging are cleared. The new BrowseList records the container's
                    // name, id, optional favourite status (null when omitted), page 0 and empty
                    // children. The UI slots are not cleared here; ListClear does that.
                    serviceModules.GetValue<StreamingServiceModule>(cpId).Polling = true;
                    SetPageInfo(cpId, "");
                    SetActiveActionsAvailable(cpId, false);
                    SetPrevPageAvailable(cpId, false);
                    SetNextPageAvailable(cpId, false);
                    serviceModules.GetValue<StreamingServiceModule>(cpId).BrowseActiveList = new BrowseList()
                    {
                        Name = containerName,
                        Id = containerId,
                        FavouriteStatus = favouriteStatus,
                        CurrentPage = 0,
                        Children = new Dictionary<int, ListChild>()
                    };
                }

                public int ListGetTotal(string cpId)
                {
                    // Returns 0 both when no list has been started and when its Total is 0; any
                    // other Total is returned as stored.
                    if (serviceModules.GetValue<StreamingServiceModule>(cpId).BrowseActiveList == null || serviceModules.GetValue<StreamingServiceModule>(cpId).BrowseActiveList.Total == 0)
                    {
                        return 0;
                    }
                    return serviceModules.GetValue<StreamingServiceModule>(cpId).BrowseActiveList.Total;
                }
                public void ListSetTotal(string cpId, int totalItems)
                {
                    // Same page arithmetic with MaxBrowsePageSize: size 12 and a total of 24 give
                    // 2, corrected to 1, so MaxPage is 1, the UI shows 2 pages and a fresh list
                    // reads "Page 1 of 2". Next is switched on only when more than one page
                    // exists.
                    serviceModules.GetValue<StreamingServiceModule>(cpId).BrowseActiveList.Total = totalItems;

                    int maxPageSize = serviceModules.GetValue<StreamingServiceModule>(cpId).MaxBrowsePageSize;
                    int maxPageIndex = totalItems / maxPageSize;
                    if (totalItems > 0 && totalItems % maxPageSize == 0) maxPageIndex--;

                    serviceModules.GetValue<StreamingServiceModule>(cpId).BrowseActiveList.MaxPage = maxPageIndex;
                    SetMaxPage(cpId, maxPageIndex + 1);

                    string pageInfo = String.Format("Page {0} of {1}",
                                    serviceModules.GetValue<StreamingServiceModule>(cpId).BrowseActiveList.CurrentPage + 1,
                                    serviceModules.GetValue<StreamingServiceModule>(cpId).BrowseActiveList.MaxPage + 1);
                    SetPageInfo(cpId, pageInfo);

                    if (GetMaxPage(cpId) > 0) SetNextPageAvailable(cpId, true);
                }
                public void ListClear(string cpId)
                {
                    // Zeroes the page size, hides both the item and the collection layouts, and
                    // blanks all item and collection lines and artwork across MaxBrowsePageSize
                    // slots.
                    SetPageSize(cpId, 0);
                    SetListCollectionsVisible(cpId, false);
                    SetListItemsVisible(cpId, false);
                    for (int i = 0; i < serviceModules.GetValue<StreamingServiceModule>(cpId).MaxBrowsePageSize; i++)
                    {
                        SetListItemLine1(cpId, "", i);
                        SetListItemLine2(cpId, "", i);
                        SetListItemLine3(cpId, "", i);
                        SetListCollectionLine1(cpId, "", i);
                        SetListCollectionLine2(cpId, "", i);
                        SetListArtworkUri(cpId, "", i);
                    }
                }
                public void SetItemsVisible(string cpId, bool visible)
                {
                    // SetItemsVisible and SetListItemsVisible reach the same module setter, as do
                    // the two collection visibility methods.
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SetBrowseListItemsVisible(visible);
                }
                public void SetCollectionsVisible(string cpId, bool visible)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SetBrowseListCollectionsVisible(visible);
                }

                public string GetActiveContainerId(string cpId)
                {
                    // Reads the id of the active list, which IsContainerActive shows to exist.
                    return serviceModules.GetValue<StreamingServiceModule>(cpId).BrowseActiveList.Id;
                }
                public bool IsContainerActive(string cpId)
                {
                    return serviceModules.GetValue<StreamingServiceModule>(cpId).BrowseActiveList != null;
                }

                public void SetListItem(string cpId, string id, string @class, string name, string artist, string album, string artworkUri, bool favouriteStatus, int itemIndex)
                {
                    //If the index exists, remove it and replace, else, add item normally
                    if (serviceModules.GetValue<StreamingServiceModule>(cpId).BrowseActiveList.Children.ContainsKey(itemIndex))
                    {
                        serviceModules.GetValue<StreamingServiceModule>(cpId).BrowseActiveList.Children.Remove(itemIndex);
                    }
                    serviceModules.GetValue<StreamingServiceModule>(cpId).BrowseActiveList.Children.Add(
                        itemIndex,
                        new ListChild()
                        {
                            Id = id,
                            Class = @class,
                            Name = name,
                            Artist = artist,
                            Album = album,
                            ArtworkUri = artworkUri,
                            FavouriteStatus = favouriteStatus,
                            Source = "browse.listitem",
                            Index = itemIndex
                        }
                    );

                    //Control connect update
                    SetListItemLine1(cpId, name, itemIndex);
                    SetListItemLine2(cpId, artist, itemIndex);
                    SetListItemLine3(cpId, album, itemIndex);
                    SetListArtworkUri(cpId, artworkUri, itemIndex);
                }

                #region For resending browse request (recursive) without parsing, duplication of code
                public string GetLastBrowseRequestId(string cpId)
                {
                    // PreviousQuery on the module holds the latest browse request id and its
                    // response; these accessors only store and return them.
                    return serviceModules.GetValue<StreamingServiceModule>(cpId).PreviousQuery.requestId;
                }
                public void SetLastBrowseRequestId(string cpId, string requestId)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).PreviousQuery.requestId = requestId;
                }
                public JObject GetLastBrowseResponse(string cpId)
                {
                    return serviceModules.GetValue<StreamingServiceModule>(cpId).PreviousQuery.response;
                }
                public void SetLastBrowseResponse(string cpId, JObject response)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).PreviousQuery.response = response;
                }
                #endregion

                public void SetListCollection(string cpId, string id, string @class, string line1, string line2, string artworkUri, bool favouriteStatus, int collectionIndex)
                {
                    //If the collectionIndex exists, remove it and replace, else, add collection normally
                    if (serviceModules.GetValue<StreamingServiceModule>(cpId).BrowseActiveList.Children.ContainsKey(collectionIndex))
                    {
                        serviceModules.GetValue<StreamingServiceModule>(cpId).BrowseActiveList.Children.Remove(collectionIndex);
                    }
                    serviceModules.GetValue<StreamingServiceModule>(cpId).BrowseActiveList.Children.Add(
                        collectionIndex,
                        new ListChild()
                        {
                            Id = id,
                            Class = @class,
                            Line1 = line1,
                            Line2 = line2,
                            ArtworkUri = artworkUri,
                            FavouriteStatus = favouriteStatus,
                            Source = "browse.listitem",
                            Index = collectionIndex
                        }
                    );

                    //Control connect update
                    SetListCollectionLine1(cpId, line1, collectionIndex);
                    SetListCollectionLine2(cpId, line2, collectionIndex);
                    SetListArtworkUri(cpId, artworkUri, collectionIndex);
                }

                public void UpdatePageInfo(string cpId, int currentPage)
                {
                    // Stores a zero-based page, shows it 1-based and rebuilds the text with
                    // MaxPage from ListSetTotal: page 2 with MaxPage 4 shows "Page 3 of 5".
                    serviceModules.GetValue<StreamingServiceModule>(cpId).BrowseActiveList.CurrentPage = currentPage;
                    SetCurrentPage(cpId, currentPage + 1);

                    string pageInfo = String.Format("Page {0} of {1}",
                                                    serviceModules.GetValue<StreamingServiceModule>(cpId).BrowseActiveList.CurrentPage + 1,
                                                    serviceModules.GetValue<StreamingServiceModule>(cpId).BrowseActiveList.MaxPage + 1);
                    SetPageInfo(cpId, pageInfo);
                }
                public string GetListItemClass(string cpId, int itemIndex)
                {
                    return serviceModules.GetValue<StreamingServiceModule>(cpId).BrowseActiveList.Children[itemIndex].Class;
                }
                public string GetListItemId(string cpId, int itemIndex)
                {
                    return serviceModules.GetValue<StreamingServiceModule>(cpId).BrowseActiveList.Children[itemIndex].Id;
                }
                public string GetListItemLine1(string cpId, int itemIndex)
                {
                    // The Line1, Line2 and ArtworkUri getters suit entries made by
                    // SetListCollection. Entries from SetListItem fill Name, Artist and Album
                    // instead, so their Line1 and Line2 hold whatever ListChild starts with.
                    return serviceModules.GetValue<StreamingServiceModule>(cpId).BrowseActiveList.Children[itemIndex].Line1;
                }
                public string GetListItemLine2(string cpId, int itemIndex)
                {
                    return serviceModules.GetValue<StreamingServiceModule>(cpId).BrowseActiveList.Children[itemIndex].Line2;
                }
                public string GetListItemArtworkUri(string cpId, int itemIndex)
                {
                    return serviceModules.GetValue<StreamingServiceModule>(cpId).BrowseActiveList.Children[itemIndex].ArtworkUri;
                }
                public bool? GetActiveListFavouriteStatus(string cpId)
                {
                    // Favourite status of the list as a whole, nullable and set by ListInitialize
                    // or SetActiveListFavouriteStatus; BrowseActiveList must exist.
                    return serviceModules.GetValue<StreamingServiceModule>(cpId).BrowseActiveList.FavouriteStatus;
                }
                public void SetActiveListFavouriteStatus(string cpId, bool? favouriteStatus)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).BrowseActiveList.FavouriteStatus = favouriteStatus;
                }
                public bool GetListItemFavouriteStatus(string cpId, int itemIndex)
                {
                    return serviceModules.GetValue<StreamingServiceModule>(cpId).BrowseActiveList.Children[itemIndex].FavouriteStatus;
                }
                public void SetListItemFavouriteStatus(string cpId, int itemIndex, bool favouriteStatus)
                {
                    // Updates only the stored entry; the UI is not touched.
                    serviceModules.GetValue<StreamingServiceModule>(cpId).BrowseActiveList.Children[itemIndex].FavouriteStatus = favouriteStatus;
                }
                #endregion List Handling

                #region Controller Specific
                public void Reset(string cpId)
                {
                    //need to cancel genres
                    serviceModules.GetValue<StreamingServiceModule>(cpId).GenresActive = false;
                    // Ends genres mode and empties its stack, then lowers the loading flag.
                    // Return, actions and paging are turned off, container count and page numbers
                    // zeroed, and tab name, previous container name and page info blanked.
                    // Container and list slots are cleared, and BrowseActiveList is left in place.
                    serviceModules.GetValue<StreamingServiceModule>(cpId).GenresStack.Clear();
                    serviceModules.GetValue<StreamingServiceModule>(cpId).BrowsePageLoading.Value = false;
                    SetContainerReturnAvailable(cpId, false);
                    SetActiveActionsAvailable(cpId, false);
                    SetPrevPageAvailable(cpId, false);
                    SetNextPageAvailable(cpId, false);
                    SetNumberOfContainers(cpId, 0);
                    SetCurrentPage(cpId, 0);
                    SetMaxPage(cpId, 0);
                    SetActiveTabName(cpId, "");
                    SetPreviousContainerName(cpId, "");
                    SetPageInfo(cpId, "");
                    ContainersClear(cpId);
                    ListClear(cpId);
                }

                public void SetContainerReturnAvailable(string cpId, bool val)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SetBrowseContainerReturnAvailable(val);
                }
                public void SetActiveActionsAvailable(string cpId, bool val)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SetBrowseActiveActionsAvailable(val);
                }
                public void SetPrevPageAvailable(string cpId, bool val)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SetBrowsePrevPageAvailable(val);
                }
                public void SetNextPageAvailable(string cpId, bool val)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SetBrowseNextPageAvailable(val);
                }
                public void SetListItemsVisible(string cpId, bool val)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SetBrowseListItemsVisible(val);
                }
                public void SetListCollectionsVisible(string cpId, bool val)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SetBrowseListCollectionsVisible(val);
                }
                public void SetNumberOfContainers(string cpId, int val)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SetBrowseNumberOfContainers(val);
                }

                public int GetCurrentPage(string cpId)
                {
                    return serviceModules.GetValue<StreamingServiceModule>(cpId).BrowseActiveList.CurrentPage;
                }
                public void SetCurrentPage(string cpId, int val)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SetBrowseCurrentPage(val);
                }
                public int GetMaxPage(string cpId)
                {
                    return serviceModules.GetValue<StreamingServiceModule>(cpId).BrowseActiveList.MaxPage;
                }
                public void SetMaxPage(string cpId, int val)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SetBrowseMaxPage(val);
                }
                public void SetPageSize(string cpId, int val)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SetBrowsePageSize(val);
                }
                public string GetActiveTabName(string cpId)
                {
                    // Reads the module's browseActiveTabName field directly; SetActiveTabName goes
                    // through the module's setter.
                    return serviceModules.GetValue<StreamingServiceModule>(cpId).browseActiveTabName;
                }
                public void SetActiveTabName(string cpId, string tabName)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SetBrowseActiveTabName(tabName);
                }
                public void SetPreviousContainerName(string cpId, string tabName)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SetBrowsePreviousContainerName(tabName);
                }
                public void SetPageInfo(string cpId, string val)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SetBrowsePageInfo(val);
                }


                public void SetContainerSelected(string cpId, bool val, int index)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SetBrowseContainerSelected(val, index);
                }
                public void SetContainerName(string cpId, string val, int index)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SetBrowseContainerName(val, index);
                }
                public void SetListItemLine1(string cpId, string val, int index)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SetBrowseListItemLine1(val, index);
                }
                public void SetListItemLine2(string cpId, string val, int index)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SetBrowseListItemLine2(val, index);
                }
                public void SetListItemLine3(string cpId, string val, int index)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SetBrowseListItemLine3(val, index);
                }
                public void SetListCollectionLine1(string cpId, string val, int index)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SetBrowseListCollectionLine1(val, index);
                }
                public void SetListCollectionLine2(string cpId, string val, int index)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SetBrowseListCollectionLine2(val, index);
                }
                public void SetListArtworkUri(string cpId, string val, int index)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SetBrowseListArtworkUri(val, index);
                }
                #endregion Controller Specific
            }

            /// <summary>
            /// Opened collection view on a streaming service: a header with two lines and artwork
            /// above a paged item list, with its own loading flag and a Timeout per instance.
            /// </summary>
            public class Collection
            {
                public readonly string name;
                public readonly ModuleDict serviceModules;
                public Collection(string name, ModuleDict serviceModules)
                {
                    this.name = name;
                    this.serviceModules = serviceModules;
                }

                #region General
                public bool IsPageLoading(string cpId)
                {
                    return serviceModules.GetValue<StreamingServiceModule>(cpId).CollectionPageLoading.Value;
                }
                /// <summary>
                /// One Timeout per Collection instance, shared by that service's control points.
                /// FinishPageLoading cancels it without a null check, so StartPageLoading must have
                /// run.
                /// </summary>
                private Timeout pageLoadTimeout;
                public void StartPageLoading(string cpId)
                {
                    // Raises CollectionPageLoading, then creates a Timeout that receives that
                    // flag.
                    serviceModules.GetValue<StreamingServiceModule>(cpId).CollectionPageLoading.Value = true;

                    pageLoadTimeout = new Timeout(
                        5,
                        DRIVER_ERROR_CODES.GATEWAY_REQUEST_TIMED_OUT_ERROR,
                        DriverHub.DriverModule.ErrorOccurred,
                        serviceModules.GetValue<StreamingServiceModule>(cpId).CollectionPageLoading
                        );
                }
                public void FinishPageLoading(string cpId)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).CollectionPageLoading.Value = false;
                    pageLoadTimeout.Cancel();
                }
                public void Initialize(string cpId, string collectionId, string collectionLine1, string collectionLine2, string collectionArtworkUri, bool favouriteStatus)
                {
                    // Opens a collection: polling turns on, the view is reset, header lines and
                    // artwork are shown, and a new CollectionList holds the header data, id,
                    // favourite status, page 0 and no children.
                    serviceModules.GetValue<StreamingServiceModule>(cpId).Polling = true;
                    // Reset runs after Polling is raised and before the header is written, so the
                    // header values set below survive it. It also lowers CollectionPageLoading, so
                    // a load started before Initialize does not stay flagged.
                    Reset(cpId);

                    SetLine1(cpId, collectionLine1);
                    SetLine2(cpId, collectionLine2);
                    SetArtworkUri(cpId, collectionArtworkUri);
                    serviceModules.GetValue<StreamingServiceModule>(cpId).CollectionActiveList = new CollectionList()
                    {
                        Name = collectionLine1,
                        Line2 = collectionLine2,
                        ArtworkUri = collectionArtworkUri,
                        Id = collectionId,
                        FavouriteStatus = favouriteStatus,
                        CurrentPage = 0,
                        Children = new Dictionary<int, ListChild>()
                    };
                }
                public void NewList(string cpId, string collectionId)
                {
                    // Reloads the item list under a new id while keeping the header: children are
                    // cleared, the id replaced and the item slots blanked. CollectionActiveList
                    // must already exist from Initialize, and the page numbers are not reset.
                    serviceModules.GetValue<StreamingServiceModule>(cpId).Polling = true;
                    serviceModules.GetValue<StreamingServiceModule>(cpId).CollectionActiveList.Children.Clear();
                    serviceModules.GetValue<StreamingServiceModule>(cpId).CollectionActiveList.Id = collectionId;
                    ListClear(cpId);
                }

                public void SetTotal(string cpId, int totalItems)
                {
                    // Same page arithmetic with MaxCollectionPageSize, writing the max page and
                    // page text through the module setters directly. Size 15 and a total of 45
                    // give 3, corrected to 2, so a fresh list reads "Page 1 of 3". Next is only
                    // ever switched on here.
                    serviceModules.GetValue<StreamingServiceModule>(cpId).CollectionActiveList.Total = totalItems;

                    int maxPageSize = serviceModules.GetValue<StreamingServiceModule>(cpId).MaxCollectionPageSize;
                    int maxPageIndex = totalItems / maxPageSize;
                    if (totalItems > 0 && totalItems % maxPageSize == 0) maxPageIndex--;

                    serviceModules.GetValue<StreamingServiceModule>(cpId).CollectionActiveList.MaxPage = maxPageIndex;
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SetCollectionMaxPage(maxPageIndex + 1);

                    string pageInfo = String.Format("Page {0} of {1}",
                                    serviceModules.GetValue<StreamingServiceModule>(cpId).CollectionActiveList.CurrentPage + 1,
                                    serviceModules.GetValue<StreamingServiceModule>(cpId).CollectionActiveList.MaxPage + 1);
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SetCollectionPageInfo(pageInfo);

                    if (GetMaxPage(cpId) > 0) SetNextPageAvailable(cpId, true);
                }

                public string GetActiveId(string cpId)
                {
                    return serviceModules.GetValue<StreamingServiceModule>(cpId).CollectionActiveList.Id;
                }
                public bool IsActive(string cpId)
                {
                    return serviceModules.GetValue<StreamingServiceModule>(cpId).CollectionActiveList != null;
                }

                public void SetListItem(string cpId, string id, string @class, string name, string artist, string album, string artworkUri, bool favouriteStatus, int itemIndex)
                {
                    //If the index exists, remove it and replace, else, add item normally
                    if (serviceModules.GetValue<StreamingServiceModule>(cpId).CollectionActiveList.Children.ContainsKey(itemIndex))
                    {
                        serviceModules.GetValue<StreamingServiceModule>(cpId).CollectionActiveList.Children.Remove(itemIndex);
                    }

                    // "md.empty" is a placeholder: the entry keeps id, class and name, but the
                    // slot shows "No Results" with empty lines and no artwork.
                    if (@class == "md.empty")
                    {
                        serviceModules.GetValue<StreamingServiceModule>(cpId).CollectionActiveList.Children.Add(
                            itemIndex,
                            new ListChild()
                            {
                                Id = id,
                                Class = @class,
                                Name = name,
                                FavouriteStatus = favouriteStatus,
                                Source = "collection.list",
                                Index = itemIndex
                            }
                        );

                        //Control connect update
                        SetItemLine1(cpId, "No Results", itemIndex);
                        SetItemLine2(cpId, "", itemIndex);
                        SetItemLine3(cpId, "", itemIndex);
                        SetItemArtworkUri(cpId, "", itemIndex);
                    }
                    else if (@class == "md.track.qobuz" || @class == "md.track.tidal")
                    {
                        // The track classes "md.track.qobuz" and "md.track.tidal" store Name,
                        // Artist and Album and fill all three slot lines.
                        serviceModules.GetValue<StreamingServiceModule>(cpId).CollectionActiveList.Children.Add(
                            itemIndex,
                            new ListChild()
                            {
                                Id = id,
                                Class = @class,
                                Name = name,
                                Artist = artist,
                                Album = album,
                                ArtworkUri = artworkUri,
                                FavouriteStatus = favouriteStatus,
                                Source = "collection.list",
                                Index = itemIndex
                            }
                        );

                        //Control connect update
                        SetItemLine1(cpId, name, itemIndex);
                        SetItemLine2(cpId, artist, itemIndex);
                        SetItemLine3(cpId, album, itemIndex);
                        SetItemArtworkUri(cpId, artworkUri, itemIndex);
                    }
                    else
                    {
                        // Any other class is stored as a collection-style entry: name goes to
                        // Line1 and artist to Line2, album is dropped and the third slot line is
                        // blanked. Read these entries with GetListItemLine1/Line2 rather than
                        // GetListItemName/Artist.
                        serviceModules.GetValue<StreamingServiceModule>(cpId).CollectionActiveList.Children.Add(
                            itemIndex,
                            new ListChild()
                            {
                                Id = id,
                                Class = @class,
                                Line1 = name,
                                Line2 = artist,
                                ArtworkUri = artworkUri,
                                FavouriteStatus = favouriteStatus,
                                Source = "collection.list",
                                Index = itemIndex
                            }
                        );

                        //Control connect update
                        SetItemLine1(cpId, name, itemIndex);
                        SetItemLine2(cpId, artist, itemIndex);
                        SetItemLine3(cpId, "", itemIndex);
                        SetItemArtworkUri(cpId, artworkUri, itemIndex);
                    }
                }

                public void UpdatePageInfo(string cpId, int page)
                {
                    // Moves to a zero-based page and shows it 1-based with the MaxPage from
                    // SetTotal; paging buttons stay as they are.
                    serviceModules.GetValue<StreamingServiceModule>(cpId).CollectionActiveList.CurrentPage = page;
                    SetCurrentPage(cpId, page + 1);

                    string pageInfo = String.Format("Page {0} of {1}",
                                    serviceModules.GetValue<StreamingServiceModule>(cpId).CollectionActiveList.CurrentPage + 1,
                                    serviceModules.GetValue<StreamingServiceModule>(cpId).CollectionActiveList.MaxPage + 1);
                    SetPageInfo(cpId, pageInfo);
                }
                public string GetListItemClass(string cpId, int itemIndex)
                {
                    return serviceModules.GetValue<StreamingServiceModule>(cpId).CollectionActiveList.Children[itemIndex].Class;
                }
                public string GetListItemId(string cpId, int itemIndex)
                {
                    return serviceModules.GetValue<StreamingServiceModule>(cpId).CollectionActiveList.Children[itemIndex].Id;
                }
                public string GetListItemName(string cpId, int itemIndex)
                {
                    // Name and Artist are filled only for "md.empty" and track entries; other
                    // classes keep their text in Line1 and Line2.
                    return serviceModules.GetValue<StreamingServiceModule>(cpId).CollectionActiveList.Children[itemIndex].Name;
                }
                public string GetListItemArtist(string cpId, int itemIndex)
                {
                    return serviceModules.GetValue<StreamingServiceModule>(cpId).CollectionActiveList.Children[itemIndex].Artist;
                }

                public string GetListItemLine1(string cpId, int itemIndex)
                {
                    return serviceModules.GetValue<StreamingServiceModule>(cpId).CollectionActiveList.Children[itemIndex].Line1;
                }
                public string GetListItemLine2(string cpId, int itemIndex)
                {
                    return serviceModules.GetValue<StreamingServiceModule>(cpId).CollectionActiveList.Children[itemIndex].Line2;
                }
                public string GetListItemArtworkUri(string cpId, int itemIndex)
                {
                    return serviceModules.GetValue<StreamingServiceModule>(cpId).CollectionActiveList.Children[itemIndex].ArtworkUri;
                }
                public bool? GetActiveListFavouriteStatus(string cpId)
                {
                    // The null-conditional access returns null before any collection has been
                    // opened; SetActiveListFavouriteStatus has no such guard.
                    return serviceModules.GetValue<StreamingServiceModule>(cpId).CollectionActiveList?.FavouriteStatus;
                }
                public void SetActiveListFavouriteStatus(string cpId, bool? favouriteStatus)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).CollectionActiveList.FavouriteStatus = favouriteStatus;
                }
                public bool GetListItemFavouriteStatus(string cpId, int itemIndex)
                {
                    return serviceModules.GetValue<StreamingServiceModule>(cpId).CollectionActiveList.Children[itemIndex].FavouriteStatus;
                }
                public void SetListItemFavouriteStatus(string cpId, int itemIndex, bool favouriteStatus)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).CollectionActiveList.Children[itemIndex].FavouriteStatus = favouriteStatus;
                }
                #endregion General

                #region Controller Specific
                public void ListClear(string cpId)
                {
                    // Blanks the three item lines and artwork across MaxCollectionPageSize slots;
                    // the header is handled by Reset.
                    for (int i = 0; i < serviceModules.GetValue<StreamingServiceModule>(cpId).MaxCollectionPageSize; i++)
                    {
                        SetItemLine1(cpId, "", i);
                        SetItemLine2(cpId, "", i);
                        SetItemLine3(cpId, "", i);
                        SetItemArtworkUri(cpId, "", i);
                    }
                }

                public void Reset(string cpId)
                {
                    // Clears the collection view: the loading flag goes off, actions and paging
                    // are turned off, page numbers and size are zeroed, and the page text and
                    // header blanked before the item slots are cleared. CollectionActiveList is
                    // not replaced.
                    serviceModules.GetValue<StreamingServiceModule>(cpId).CollectionPageLoading.Value = false;
                    SetActiveActionsAvailable(cpId, false);
                    SetPrevPageAvailable(cpId, false);
                    SetNextPageAvailable(cpId, false);
                    SetCurrentPage(cpId, 0);
                    SetMaxPage(cpId, 0);
                    SetPageSize(cpId, 0);
                    SetPageInfo(cpId, "");

                    SetLine1(cpId, "");
                    SetLine2(cpId, "");
                    SetArtworkUri(cpId, "");

                    ListClear(cpId);
                }

                public void SetActiveActionsAvailable(string cpId, bool val)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SetCollectionActiveActionsAvailable(val);
                }
                public void SetPrevPageAvailable(string cpId, bool val)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SetCollectionPrevPageAvailable(val);
                }
                public void SetNextPageAvailable(string cpId, bool val)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SetCollectionNextPageAvailable(val);
                }
                
                public int GetCurrentPage(string cpId)
                {
                    return serviceModules.GetValue<StreamingServiceModule>(cpId).CollectionActiveList.CurrentPage;
                }
                public void SetCurrentPage(string cpId, int val)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SetCollectionCurrentPage(val);
                }
                public int GetMaxPage(string cpId)
                {
                    return serviceModules.GetValue<StreamingServiceModule>(cpId).CollectionActiveList.MaxPage;
                }
                public void SetMaxPage(string cpId, int val)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SetCollectionMaxPage(val);
                }
                public void SetPageSize(string cpId, int val)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SetCollectionPageSize(val);
                }
                public void SetPageInfo(string cpId, string val)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SetCollectionPageInfo(val);
                }

                public void SetLine1(string cpId, string val)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SetCollectionLine1(val);
                }
                public void SetLine2(string cpId, string val)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SetCollectionLine2(val);
                }
                public void SetArtworkUri(string cpId, string val)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SetCollectionArtworkUri(val);
                }

                public void SetItemLine1(string cpId, string val, int index)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SetCollectionItemLine1(val, index);
                }
                public void SetItemLine2(string cpId, string val, int index)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SetCollectionItemLine2(val, index);
                }
                public void SetItemLine3(string cpId, string val, int index)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SetCollectionItemLine3(val, index);
                }
                public void SetItemArtworkUri(string cpId, string val, int index)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SetCollectionItemArtworkUri(val, index);
                }
                #endregion Controller Specific
            }

            /// <summary>
            /// Search view for a streaming service: a type selector with four options, a paged
            /// result list of items or collections, the active search text and type on the module,
            /// and a Timeout per instance.
            /// </summary>
            public class Search
            {
                public readonly string name;
                public readonly ModuleDict serviceModules;

                public Search(string name, ModuleDict serviceModules)
                {
                    this.name = name;
                    this.serviceModules = serviceModules;
                }

                #region General
                public bool IsPageLoading(string cpId)
                {
                    return serviceModules.GetValue<StreamingServiceModule>(cpId).SearchPageLoading.Value;
                }
                /// <summary>
                /// One Timeout per Search instance. FinishPageLoading cancels it without a null
                /// check, so it must follow StartPageLoading.
                /// </summary>
                private Timeout pageLoadTimeout;
                public void StartPageLoading(string cpId)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SearchPageLoading.Value = true;

                    pageLoadTimeout = new Timeout(
                        5,
                        DRIVER_ERROR_CODES.GATEWAY_REQUEST_TIMED_OUT_ERROR,
                        DriverHub.DriverModule.ErrorOccurred,
                        serviceModules.GetValue<StreamingServiceModule>(cpId).SearchPageLoading
                        );
                }

                public void FinishPageLoading(string cpId)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SearchPageLoading.Value = false;
                    pageLoadTimeout.Cancel();
                }

                public void UnhighlightTypes(string cpId)
                {
                    // Clears all four type highlights; SetActiveSearchType and Reset call it
                    // before choosing or clearing one.
                    SetArtistsSelected(cpId, false);
                    SetTracksSelected(cpId, false);
                    SetAlbumsSelected(cpId, false);
                    SetPlaylistsSelected(cpId, false);
                }
                public string GetActiveSearch(string cpId)
                {
                    return serviceModules.GetValue<StreamingServiceModule>(cpId).ActiveSearch;
                }
                public void SetActiveSearch(string cpId, string searchArg)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).ActiveSearch = searchArg;
                }
                public string GetActiveSearchType(string cpId)
                {
                    return serviceModules.GetValue<StreamingServiceModule>(cpId).ActiveSearchType;
                }
                public void SetActiveSearchType(string cpId, string searchType)
                {
                    // Highlights exactly one type and records it. The accepted strings are
                    // "audio.artist", "audio.tracks", "audio.album" and "audio.playlist", compared
                    // exactly. Any other value throws after the highlights were cleared and before
                    // ActiveSearchType is assigned, so the UI shows no type while the earlier
                    // stored type remains.
                    UnhighlightTypes(cpId);
                    switch (searchType)
                    {
                        case "audio.artist": SetArtistsSelected(cpId, true); break;
                        case "audio.tracks": SetTracksSelected(cpId, true); break;
                        case "audio.album": SetAlbumsSelected(cpId, true); break;
                        case "audio.playlist": SetPlaylistsSelected(cpId, true); break;
                        default: throw new Exception("Unknown " + name + " search type");
                    }
                    serviceModules.GetValue<StreamingServiceModule>(cpId).ActiveSearchType = searchType;
                }

                public void ListInitialize(string cpId)
                {
                    // Starts a result list: polling turns on, page info and paging are cleared,
                    // and a new SearchList starts at page 0 with no children. Unlike Browse, no id
                    // is stored.
                    serviceModules.GetValue<StreamingServiceModule>(cpId).Polling = true;
                    SetPageInfo(cpId, "");
                    SetPrevPageAvailable(cpId, false);
                    SetNextPageAvailable(cpId, false);
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SearchActiveList = new SearchList()
                    {
                        CurrentPage = 0,
                        Children = new Dictionary<int, ListChild>()
                    };
                }
                public void ListSetTotal(string cpId, int totalItems)
                {
                    // Same page arithmetic with MaxSearchPageSize: size 20 and a total of 41 give
                    // 2 with remainder 1, so MaxPage is 2 and three pages are shown. Next is only
                    // switched on here.
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SearchActiveList.Total = totalItems;

                    int maxPageSize = serviceModules.GetValue<StreamingServiceModule>(cpId).MaxSearchPageSize;
                    int maxPageIndex = totalItems / maxPageSize;
                    if (totalItems > 0 && totalItems % maxPageSize == 0) maxPageIndex--;

                    serviceModules.GetValue<StreamingServiceModule>(cpId).SearchActiveList.MaxPage = maxPageIndex;
                    SetMaxPage(cpId, maxPageIndex + 1);

                    string pageInfo = String.Format("Page {0} of {1}",
                                    serviceModules.GetValue<StreamingServiceModule>(cpId).SearchActiveList.CurrentPage + 1,
                                    serviceModules.GetValue<StreamingServiceModule>(cpId).SearchActiveList.MaxPage + 1);
                    SetPageInfo(cpId, pageInfo);

                    if (GetMaxPage(cpId) > 0) SetNextPageAvailable(cpId, true);
                }
                public void ListClear(string cpId)
                {
                    // Besides blanking all slots across MaxSearchPageSize, it hides the type
                    // selector and both list layouts and zeroes the page size.
                    SetPageSize(cpId, 0);
                    SetTypesAvailable(cpId, false);
                    SetListCollectionsVisible(cpId, false);
                    SetListItemsVisible(cpId, false);
                    for (int i = 0; i < serviceModules.GetValue<StreamingServiceModule>(cpId).MaxSearchPageSize; i++)
                    {
                        SetListItemLine1(cpId, "", i);
                        SetListItemLine2(cpId, "", i);
                        SetListItemLine3(cpId, "", i);
                        SetListCollectionLine1(cpId, "", i);
                        SetListCollectionLine2(cpId, "", i);
                        SetListArtworkUri(cpId, "", i);
                    }
                }
                public void SetItemsVisible(string cpId, bool visible)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SetSearchListItemsVisible(visible);
                }
                public void SetCollectionsVisible(string cpId, bool visible)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SetSearchListCollectionsVisible(visible);
                }

                public bool IsActive(string cpId)
                {
                    // True once ListInitialize has created a result list; Reset does not set it
                    // back to null.
                    return serviceModules.GetValue<StreamingServiceModule>(cpId).SearchActiveList != null;
                }

                public void SetListItem(string cpId, string id, string @class, string name, string artist, string album, string artworkUri, bool favouriteStatus, int itemIndex)
                {
                    //If the index exists, remove it and replace, else, add item normally
                    if (serviceModules.GetValue<StreamingServiceModule>(cpId).SearchActiveList.Children.ContainsKey(itemIndex))
                    {
                        serviceModules.GetValue<StreamingServiceModule>(cpId).SearchActiveList.Children.Remove(itemIndex);
                    }
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SearchActiveList.Children.Add(
                        itemIndex,
                        new ListChild()
                        {
                            Id = id,
                            Class = @class,
                            Name = name,
                            Artist = artist,
                            Album = album,
                            ArtworkUri = artworkUri,
                            FavouriteStatus = favouriteStatus,
                            Source = "search.listitem",
                            Index = itemIndex
                        }
                    );

                    //Control connect update
                    SetListItemLine1(cpId, name, itemIndex);
                    SetListItemLine2(cpId, artist, itemIndex);
                    SetListItemLine3(cpId, album, itemIndex);
                    SetListArtworkUri(cpId, artworkUri, itemIndex);
                }

                public void SetListCollection(string cpId, string id, string @class, string line1, string line2, string artworkUri, bool favouriteStatus, int collectionIndex)
                {
                    //If the collectionIndex exists, remove it and replace, else, add collection normally
                    if (serviceModules.GetValue<StreamingServiceModule>(cpId).SearchActiveList.Children.ContainsKey(collectionIndex))
                    {
                        serviceModules.GetValue<StreamingServiceModule>(cpId).SearchActiveList.Children.Remove(collectionIndex);
                    }
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SearchActiveList.Children.Add(
                        collectionIndex,
                        new ListChild()
                        {
                            Id = id,
                            Class = @class,
                            Line1 = line1,
                            Line2 = line2,
                            ArtworkUri = artworkUri,
                            FavouriteStatus = favouriteStatus,
                            Source = "search.listcollection",
                            Index = collectionIndex
                        }
                    );

                    //Control connect update
                    SetListCollectionLine1(cpId, line1, collectionIndex);
                    SetListCollectionLine2(cpId, line2, collectionIndex);
                    SetListArtworkUri(cpId, artworkUri, collectionIndex);
                }

                public void UpdatePageInfo(string cpId, int currentPage)
                {
                    // Stores a zero-based page, shows it 1-based and formats the text with MaxPage
                    // from ListSetTotal; paging buttons are not recalculated.
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SearchActiveList.CurrentPage = currentPage;
                    SetCurrentPage(cpId, currentPage + 1);

                    string pageInfo = String.Format("Page {0} of {1}",
                                                    serviceModules.GetValue<StreamingServiceModule>(cpId).SearchActiveList.CurrentPage + 1,
                                                    serviceModules.GetValue<StreamingServiceModule>(cpId).SearchActiveList.MaxPage + 1);
                    SetPageInfo(cpId, pageInfo);
                }
                public string GetListItemId(string cpId, int itemIndex)
                {
                    return serviceModules.GetValue<StreamingServiceModule>(cpId).SearchActiveList.Children[itemIndex].Id;
                }
                
                public string GetListItemLine1(string cpId, int itemIndex)
                {
                    // These getters read Line1, Line2 and ArtworkUri, which SetListCollection
                    // fills; results from SetListItem keep their text in Name, Artist and Album.
                    return serviceModules.GetValue<StreamingServiceModule>(cpId).SearchActiveList.Children[itemIndex].Line1;
                }
                public string GetListItemLine2(string cpId, int itemIndex)
                {
                    return serviceModules.GetValue<StreamingServiceModule>(cpId).SearchActiveList.Children[itemIndex].Line2;
                }
                public string GetListItemArtworkUri(string cpId, int itemIndex)
                {
                    return serviceModules.GetValue<StreamingServiceModule>(cpId).SearchActiveList.Children[itemIndex].ArtworkUri;
                }
                public bool GetListItemFavouriteStatus(string cpId, int itemIndex)
                {
                    return serviceModules.GetValue<StreamingServiceModule>(cpId).SearchActiveList.Children[itemIndex].FavouriteStatus;
                }
                public void SetListItemFavouriteStatus(string cpId, int itemIndex, bool favouriteStatus)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SearchActiveList.Children[itemIndex].FavouriteStatus = favouriteStatus;
                }
                #endregion General

                #region Controller Specific
                public void Reset(string cpId)
                {
                    // Clears the stored search type to an empty string and lowers the loading
                    // flag. Paging is turned off, page numbers zeroed, page text blanked, the
                    // types hidden and unhighlighted, and the list cleared. ActiveSearch and
                    // SearchActiveList keep their values.
                    serviceModules.GetValue<StreamingServiceModule>(cpId).ActiveSearchType = "";
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SearchPageLoading.Value = false;
                    SetPrevPageAvailable(cpId, false);
                    SetNextPageAvailable(cpId, false);
                    SetCurrentPage(cpId, 0);
                    SetMaxPage(cpId, 0);
                    SetPageInfo(cpId, "");
                    SetTypesAvailable(cpId, false);
                    UnhighlightTypes(cpId);
                    ListClear(cpId);
                }

                public void SetTypesAvailable(string cpId, bool val)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SetSearchTypesAvailable(val);
                }
                public void SetArtistsSelected(string cpId, bool val)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SetSearchArtistsSelected(val);
                }
                public void SetTracksSelected(string cpId, bool val)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SetSearchTracksSelected(val);
                }
                public void SetAlbumsSelected(string cpId, bool val)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SetSearchAlbumsSelected(val);
                }
                public void SetPlaylistsSelected(string cpId, bool val)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SetSearchPlaylistsSelected(val);
                }

                public void SetPrevPageAvailable(string cpId, bool val)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SetSearchPrevPageAvailable(val);
                }
                public void SetNextPageAvailable(string cpId, bool val)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SetSearchNextPageAvailable(val);
                }
                public void SetListItemsVisible(string cpId, bool val)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SetSearchListItemsVisible(val);
                }
                public void SetListCollectionsVisible(string cpId, bool val)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SetSearchListCollectionsVisible(val);
                }

                public int GetCurrentPage(string cpId)
                {
                    return serviceModules.GetValue<StreamingServiceModule>(cpId).SearchActiveList.CurrentPage;
                }
                public void SetCurrentPage(string cpId, int val)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SetSearchCurrentPage(val);
                }
                public int GetMaxPage(string cpId)
                {
                    return serviceModules.GetValue<StreamingServiceModule>(cpId).SearchActiveList.MaxPage;
                }
                public void SetMaxPage(string cpId, int val)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SetSearchMaxPage(val);
                }
                public void SetPageSize(string cpId, int val)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SetSearchPageSize(val);
                }
                public void SetPageInfo(string cpId, string val)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SetSearchPageInfo(val);
                }


                public void SetListItemLine1(string cpId, string val, int index)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SetSearchListItemLine1(val, index);
                }
                public void SetListItemLine2(string cpId, string val, int index)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SetSearchListItemLine2(val, index);
                }
                public void SetListItemLine3(string cpId, string val, int index)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SetSearchListItemLine3(val, index);
                }
                public void SetListCollectionLine1(string cpId, string val, int index)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SetSearchListCollectionLine1(val, index);
                }
                public void SetListCollectionLine2(string cpId, string val, int index)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SetSearchListCollectionLine2(val, index);
                }
                public void SetListArtworkUri(string cpId, string val, int index)
                {
                    serviceModules.GetValue<StreamingServiceModule>(cpId).SetSearchListArtworkUri(val, index);
                }
                #endregion Controller Specific
            }
        }

        /// <summary>
        /// StreamingService bound to QobuzModules. It adds ids for the Discover, Genres and My
        /// Qobuz tabs and a hand-off of the gateway client to each module.
        /// </summary>
        public class QobuzService : StreamingService
        {
            public QobuzTabs tabs = new QobuzTabs();
            public QobuzService(string name, ModuleDict qobuzModules) : base(name)
            {
                // The base constructor stores the name first; AddServiceModules then binds
                // QobuzModules and builds the four view helpers.
                this.AddServiceModules(qobuzModules);
            }

            #region General
            public void AddServiceToModules(Crestron.ZaltaLio.GatewayClient gwClient)
            {
                // Gives the same gateway client to each Qobuz module registered so far through
                // InitializeStreamingService; modules added after this call are not reached by it.
                for(int i = 0; i < QobuzModules.Count(); i++)
                {
                    QobuzModules.GetValueByIndex<QobuzModule>(i).InitializeStreamingService(gwClient);
                }
            }
            public override void Reset(string cpId)
            {
                // Runs the shared streaming reset first, then clears the tab ids and availability.
                base.Reset(cpId);
                tabs.Reset(cpId);
            }
            #endregion
            
            /// <summary>
            /// Per-tab ids for Qobuz modules. Each setter marks its tab available and stores the
            /// id. Each getter logs an error when the tab is unavailable but still returns the
            /// stored id, which is an empty string after Reset.
            /// </summary>
            public class QobuzTabs
            {
                public JObject prevResponse;
                public void SetDiscoverId(string cpId, string tabId)
                {
                    QobuzModules.GetValue<QobuzModule>(cpId).SetDiscoverAvailable(true);
                    QobuzModules.GetValue<QobuzModule>(cpId).DiscoverId = tabId;
                }
                public string GetDiscoverId(string cpId)
                {
                    // No exception is raised for an unavailable tab; the caller receives the
                    // stored id, with the log line as the only signal.
                    if (!QobuzModules.GetValue<QobuzModule>(cpId).discoverAvailable)
                    {
                        Tools.log?.PrintCP(cpId, Qobuz.name, "Error: 'Discover' tab is not available");
                    }
                    return QobuzModules.GetValue<QobuzModule>(cpId).DiscoverId;
                }

                public void SetGenresId(string cpId, string tabId)
                {
                    QobuzModules.GetValue<QobuzModule>(cpId).SetGenresAvailable(true);
                    QobuzModules.GetValue<QobuzModule>(cpId).GenresId = tabId;
                }
                public string GetGenresId(string cpId)
                {
                    if (!QobuzModules.GetValue<QobuzModule>(cpId).genresAvailable)
                    {
                        Tools.log?.PrintCP(cpId, Qobuz.name, "Error: 'Genres' tab is not available");
                    }
                    return QobuzModules.GetValue<QobuzModule>(cpId).GenresId;
                }

                public void SetMyQobuzId(string cpId, string tabId)
                {
                    QobuzModules.GetValue<QobuzModule>(cpId).SetMyQobuzAvailable(true);
                    QobuzModules.GetValue<QobuzModule>(cpId).MyQobuzId = tabId;
                }
                public string GetMyQobuzId(string cpId)
                {
                    if (!QobuzModules.GetValue<QobuzModule>(cpId).myQobuzAvailable)
                    {
                        Tools.log?.PrintCP(cpId, Qobuz.name, "Error: 'My Qobuz' tab is not available");
                    }
                    return QobuzModules.GetValue<QobuzModule>(cpId).MyQobuzId;
                }

                public void Reset(string cpId)
                {
                    // Blanks all three ids and marks all three tabs unavailable.
                    QobuzModules.GetValue<QobuzModule>(cpId).DiscoverId = "";
                    QobuzModules.GetValue<QobuzModule>(cpId).GenresId = "";
                    QobuzModules.GetValue<QobuzModule>(cpId).MyQobuzId = "";

                    QobuzModules.GetValue<QobuzModule>(cpId).SetDiscoverAvailable(false);
                    QobuzModules.GetValue<QobuzModule>(cpId).SetGenresAvailable(false);
                    QobuzModules.GetValue<QobuzModule>(cpId).SetMyQobuzAvailable(false);
                }
            }
        }

        /// <summary>
        /// Same structure as QobuzService, bound to TidalModules, with six tabs: What's New, My
        /// Mixes, TIDAL Rising, Genres, Moods and My TIDAL.
        /// </summary>
        public class TidalService : StreamingService
        {
            public TidalTabs tabs = new TidalTabs();
            public TidalService(string name, ModuleDict tidalModules) : base(name)
            {
                this.AddServiceModules(tidalModules);
            }

            #region General
            public void AddServiceToModules(Crestron.ZaltaLio.GatewayClient gwClient)
            {
                // Gives the same gateway client to each Tidal module registered so far through
                // InitializeStreamingService.
                for (int i = 0; i < TidalModules.Count(); i++)
                {
                    TidalModules.GetValueByIndex<TidalModule>(i).InitializeStreamingService(gwClient);
                }
            }
            public override void Reset(string cpId)
            {
                // Runs the shared streaming reset first, then clears the six tab ids and flags.
                base.Reset(cpId);
                tabs.Reset(cpId);
            }

            #endregion

            /// <summary>
            /// Tidal tab ids follow the Qobuz pattern: setters mark the tab available and store the
            /// id, and getters log when the tab is unavailable but return the stored id anyway.
            /// </summary>
            public class TidalTabs
            {
                public JObject prevResponse;
                public void SetWhatsNewId(string cpId, string tabId)
                {
                    TidalModules.GetValue<TidalModule>(cpId).SetWhatsNewAvailable(true);
                    TidalModules.GetValue<TidalModule>(cpId).WhatsNewId = tabId;
                }
                public string GetWhatsNewId(string cpId)
                {
                    // Like the other getters, this logs for an unavailable tab and still returns
                    // whatever id is stored.
                    if (!TidalModules.GetValue<TidalModule>(cpId).whatsNewAvailable)
                    {
                        Tools.log?.PrintCP(cpId, Tidal.name, "Error: 'What's New' tab is not available");
                    }
                    return TidalModules.GetValue<TidalModule>(cpId).WhatsNewId;
                }

                public void SetMyMixesId(string cpId, string tabId)
                {
                    TidalModules.GetValue<TidalModule>(cpId).SetMyMixesAvailable(true);
                    TidalModules.GetValue<TidalModule>(cpId).MyMixesId = tabId;
                }
                public string GetMyMixesId(string cpId)
                {
                    if (!TidalModules.GetValue<TidalModule>(cpId).myMixesAvailable)
                    {
                        Tools.log?.PrintCP(cpId, Tidal.name, "Error: 'My Mixes' tab is not available");
                    }
                    return TidalModules.GetValue<TidalModule>(cpId).MyMixesId;
                }

                public void SetTidalRisingId(string cpId, string tabId)
                {
                    TidalModules.GetValue<TidalModule>(cpId).SetTidalRisingAvailable(true);
                    TidalModules.GetValue<TidalModule>(cpId).TidalRisingId = tabId;
                }
                public string GetTidalRisingId(string cpId)
                {
                    if (!TidalModules.GetValue<TidalModule>(cpId).tidalRisingAvailable)
                    {
                        Tools.log?.PrintCP(cpId, Tidal.name, "Error: 'TIDAL Rising' tab is not available");
                    }
                    return TidalModules.GetValue<TidalModule>(cpId).TidalRisingId;
                }

                public void SetGenresId(string cpId, string tabId)
                {
                    TidalModules.GetValue<TidalModule>(cpId).SetGenresAvailable(true);
                    TidalModules.GetValue<TidalModule>(cpId).GenresId = tabId;
                }
                public string GetGenresId(string cpId)
                {
                    if (!TidalModules.GetValue<TidalModule>(cpId).genresAvailable)
                    {
                        Tools.log?.PrintCP(cpId, Tidal.name, "Error: 'Genres' tab is not available");
                    }
                    return TidalModules.GetValue<TidalModule>(cpId).GenresId;
                }

                public void SetMoodsId(string cpId, string tabId)
                {
                    TidalModules.GetValue<TidalModule>(cpId).SetMoodsAvailable(true);
                    TidalModules.GetValue<TidalModule>(cpId).MoodsId = tabId;
                }
                public string GetMoodsId(string cpId)
                {
                    if (!TidalModules.GetValue<TidalModule>(cpId).moodsAvailable)
                    {
                        Tools.log?.PrintCP(cpId, Tidal.name, "Error: 'Moods' tab is not available");
                    }
                    return TidalModules.GetValue<TidalModule>(cpId).MoodsId;
                }

                public void SetMyTidalId(string cpId, string tabId)
                {
                    TidalModules.GetValue<TidalModule>(cpId).SetMyTidalAvailable(true);
                    TidalModules.GetValue<TidalModule>(cpId).MyTidalId = tabId;
                }
                public string GetMyTidalId(string cpId)
                {
                    if (!TidalModules.GetValue<TidalModule>(cpId).myTidalAvailable)
                    {
                        Tools.log?.PrintCP(cpId, Tidal.name, "Error: 'My TIDAL' tab is not available");
                    }
                    return TidalModules.GetValue<TidalModule>(cpId).MyTidalId;
                }

                public void Reset(string cpId)
                {
                    // Blanks all six ids and marks all six tabs unavailable.
                    TidalModules.GetValue<TidalModule>(cpId).WhatsNewId = "";
                    TidalModules.GetValue<TidalModule>(cpId).MyMixesId = "";
                    TidalModules.GetValue<TidalModule>(cpId).TidalRisingId = "";
                    TidalModules.GetValue<TidalModule>(cpId).GenresId = "";
                    TidalModules.GetValue<TidalModule>(cpId).MoodsId = "";
                    TidalModules.GetValue<TidalModule>(cpId).MyTidalId = "";

                    TidalModules.GetValue<TidalModule>(cpId).SetWhatsNewAvailable(false);
                    TidalModules.GetValue<TidalModule>(cpId).SetMyMixesAvailable(false);
                    TidalModules.GetValue<TidalModule>(cpId).SetTidalRisingAvailable(false);
                    TidalModules.GetValue<TidalModule>(cpId).SetGenresAvailable(false);
                    TidalModules.GetValue<TidalModule>(cpId).SetMoodsAvailable(false);
                    TidalModules.GetValue<TidalModule>(cpId).SetMyTidalAvailable(false);
                }
            }
        }
        #endregion Streaming Services
    }
}
