/*
 * Represents one control point between a touch-panel program and DriverHub.DriverModule. Command
 * methods forward presses with cpId, shifting 1-based room, source and pin selections to 0-based,
 * while Set* methods raise digital, analog, string and indexed events through the Module helpers.
 * Metadata, times, progress, skip availability and pin artwork are cached by the ref setters, so
 * Get* methods can return the last value sent. Reset clears that cached state and the loaded flags
 * without raising events. Volume work shares a cancellation token source that can be cancelled and
 * replaced.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Linq;

namespace IxleTor.Modules
{
    public class ControlPointModule : Module
    {
        /// <summary>
        /// Register sleeps this many milliseconds before taking the registration lock, so a control
        /// point module finishes registering no sooner than 3 seconds after Register is called.
        /// </summary>
        public override int StartDelayInMs { get { return 3000; } }

        /// <summary>
        /// One entry per pin, for six pins addressed 0 to 5. Reset marks every entry empty.
        /// </summary>
        public bool[] PinEmpty = new bool[6];

        /// <summary>
        /// Reset clears this flag's Value together with the other loaded-state flags.
        /// </summary>
        public RequestFlag PinLoadingFlag = new RequestFlag();

        /// <summary>
        /// These private caches are written only by the ref setters below and by Reset, and each
        /// has a matching Get* method.
        /// </summary>
        private bool skipAvailable;
        private int mediaProgress;
        /// <summary>
        /// The strings start empty, so the getters return "" rather than null until a setter or
        /// Reset assigns them.
        /// </summary>
        private string metadataLine1 = "", metadataLine2 = "", metadataLine3 = "", metadataArtworkUri = "",
            metadataAudioFormat = "", metadataSampleRate = "", metadataBitDepth = "";
        private string timeElapsed = "", timeRemaining = "";
        /// <summary>
        /// Marking the array readonly fixes only the array reference; SetPinArtworkUri and Reset
        /// still replace its six elements.
        /// </summary>
        private readonly string[] pinArtworkURIs = new string[6];
        /// <summary>
        /// Public and replaceable: ResetVolumeTokenSource swaps in a new instance, so code that
        /// took a token earlier keeps the old, cancelled one.
        /// </summary>
        public CancellationTokenSource VolumeTokenSource = new CancellationTokenSource();

        /// <summary>
        /// Name of the control point, as it was initialized on the Peldevio Service Node
        /// </summary>
        public string DeviceLock { get; set; }
        /// <summary>
        /// The Udn of the currently selected Songcast sender
        /// </summary>
        public string SelectedRoom { get; set; }
        /// <summary>
        /// The Udn of the Songcast sender that the currently selected room's Songcast receiver is subscribed to
        /// </summary>
        public string SelectedListeningRoom { get; set; }
        /// <summary>
        /// Used to prevent listener room reselection from triggering after the module's Reset()
        /// </summary>
        public string ReselectionUdn { get; set; }
        public string SelectedSourceDisplayName { get; set; }
        public string SelectedSourceSystemName { get; set; }
        public string SelectedSourceType { get; set; }
        /// <summary>
        /// Whether the sources list has been loaded in
        /// </summary>
        public bool SourcesLoaded { get; set; }
        /// <summary>
        /// Whether the transport for the current source has been updated by the client
        /// </summary>
        public bool TransportLoaded { get; set; }
        /// <summary>
        /// Whether the metadata for the current source has been updated by the client
        /// </summary>
        public bool MetadataLoaded { get; set; }
        /// <summary>
        /// Whether the online Source's Queue Count == 0
        /// </summary>
        public bool QueueEmpty { get; set; }
        /// <summary>
        /// Whether Seek is available on the online Source as an Action
        /// </summary>
        public bool Seekable { get; set; }

        public ControlPointModule()
        {
        }

        public override void AddModule()
        {
            CPHub.AddControlPoint(this);
        }

        public CancellationToken GetVolumeToken()
        {
            // Returns the token of the source that is current at call time; after
            // ResetVolumeTokenSource, call again to get an uncancelled token.
            return VolumeTokenSource.Token;
        }

        public void ResetVolumeTokenSource()
        {
            // Cancel must come before Dispose, because cancelling a disposed
            // CancellationTokenSource throws ObjectDisposedException. Work observing tokens from
            // the old source then sees cancellation.
            VolumeTokenSource.Cancel();
            VolumeTokenSource.Dispose();
            VolumeTokenSource = new CancellationTokenSource();
        }

        /// <summary>
        /// Resets the online state of the control point
        /// </summary>
        public void Reset()
        {
            // Assigns fields directly instead of calling the setters, so no events are raised and
            // panel outputs keep their previous values until the next Set* call. DeviceLock,
            // ReselectionUdn and Seekable are left unchanged.
            SelectedRoom = "";
            SelectedListeningRoom = "";
            SelectedSourceDisplayName = "";
            SelectedSourceSystemName = "";
            SelectedSourceType = "";
            skipAvailable = false;
            mediaProgress = 0;
            metadataLine1 = "";
            metadataLine2 = "";
            metadataLine3 = "";
            metadataArtworkUri = "";
            metadataAudioFormat = "";
            metadataSampleRate = "";
            metadataBitDepth = "";
            timeElapsed = "";
            timeRemaining = "";
            // The fixed bound of 6 matches the lengths of PinEmpty and pinArtworkURIs.
            for (int i = 0; i < 6; i++)
            {
                pinArtworkURIs[i] = "";
                PinEmpty[i] = true;
            }
            // Only the flag's Value is cleared; the RequestFlag instance itself is kept.
            PinLoadingFlag.Value = false;
            SourcesLoaded = false;
            MetadataLoaded = false;
            TransportLoaded = false;
            QueueEmpty = false;
        }

        public void StandbyToggle()
        {
            // The transport and volume commands from here on pass only cpId, which identifies this
            // control point to DriverModule.
            DriverHub.DriverModule.StandbyToggle(cpId);
        }

        public void Play()
        {
            DriverHub.DriverModule.Play(cpId);
        }

        public void Pause()
        {
            DriverHub.DriverModule.Pause(cpId);
        }

        public void PlayPauseToggle()
        {
            DriverHub.DriverModule.PlayPauseToggle(cpId);
        }

        public void VolumeInc()
        {
            DriverHub.DriverModule.VolumeInc(cpId);
        }

        public void VolumeDec()
        {
            DriverHub.DriverModule.VolumeDec(cpId);
        }

        public void VolumeStop()
        {
            DriverHub.DriverModule.VolumeStop(cpId);
        }

        public void MuteToggle()
        {
            DriverHub.DriverModule.MuteToggle(cpId);
        }

        public void ShuffleToggle()
        {
            DriverHub.DriverModule.ShuffleToggle(cpId);
        }

        public void RepeatToggle()
        {
            DriverHub.DriverModule.RepeatToggle(cpId);
        }

        public void SkipPrev()
        {
            DriverHub.DriverModule.SkipPrev(cpId);
        }

        public void SkipNext()
        {
            DriverHub.DriverModule.SkipNext(cpId);
        }

        public void Pin(int pinIndex)
        {
            // Shifts the 1-based pin button to 0-based: pinIndex 1 selects pin 0 and pinIndex 6
            // selects pin 5.
            DriverHub.DriverModule.SelectPin(cpId, pinIndex - 1);
        }

        public void SetAnyRoomSelected(bool val)
        {
            SetDigitalOutput(AnyRoomSelected, val);
        }

        /// <summary>
        /// The digital signal that informs SIMPL+ that a specific room has been selected
        /// </summary>
        public event EventHandler<DigitalEventArgs> AnyRoomSelected;

        public void SetStandbyStatus(bool val)
        {
            SetDigitalOutput(StandbyStatus, val);
        }

        public event EventHandler<DigitalEventArgs> StandbyStatus;

        public void SetStandbyAvailable(bool val)
        {
            SetDigitalOutput(StandbyAvailable, val);
        }

        public event EventHandler<DigitalEventArgs> StandbyAvailable;

        public void SetPlayStatus(bool val)
        {
            SetDigitalOutput(PlayStatus, val);
        }

        public event EventHandler<DigitalEventArgs> PlayStatus;

        public void SetPauseStatus(bool val)
        {
            SetDigitalOutput(PauseStatus, val);
        }

        public event EventHandler<DigitalEventArgs> PauseStatus;

        public void SetPlayPauseAvailable(bool val)
        {
            SetDigitalOutput(PlayPauseAvailable, val);
        }

        public event EventHandler<DigitalEventArgs> PlayPauseAvailable;

        public bool GetSkipAvailable()
        {
            // Returns the value last passed to SetSkipAvailable, or false after construction or
            // Reset.
            return skipAvailable;
        }

        public void SetSkipAvailable(bool val)
        {
            // The ref overload stores the value in skipAvailable before raising SkipAvailable, so
            // GetSkipAvailable already matches inside the handlers.
            SetDigitalOutput(SkipAvailable, val, ref skipAvailable);
        }

        public event EventHandler<DigitalEventArgs> SkipAvailable;

        public void SetMuteStatus(bool val)
        {
            SetDigitalOutput(MuteStatus, val);
        }

        public event EventHandler<DigitalEventArgs> MuteStatus;

        public void SetShuffleStatus(bool val)
        {
            SetDigitalOutput(ShuffleStatus, val);
        }

        public event EventHandler<DigitalEventArgs> ShuffleStatus;

        public void SetRepeatStatus(bool val)
        {
            SetDigitalOutput(RepeatStatus, val);
        }

        public event EventHandler<DigitalEventArgs> RepeatStatus;

        public void SetShuffleRepeatAvailable(bool val)
        {
            SetDigitalOutput(ShuffleRepeatAvailable, val);
        }

        public event EventHandler<DigitalEventArgs> ShuffleRepeatAvailable;

        public void SetMetadataVisible(bool val)
        {
            SetDigitalOutput(MetadataVisible, val);
        }

        public event EventHandler<DigitalEventArgs> MetadataVisible;

        public void SetErrorMessageVisible(bool val)
        {
            SetDigitalOutput(ErrorMessageVisible, val);
        }

        public event EventHandler<DigitalEventArgs> ErrorMessageVisible;

        public void SetRoomSelected(bool val, int index)
        {
            // The index passes unchanged into DigitalArrayEventArgs; no 1-based shift is made on
            // output.
            SetDigitalOutput(RoomSelected, val, index);
        }

        /// <summary>
        /// The digital signal that informs SIMPL+ which room has been selected
        /// </summary>
        public event EventHandler<DigitalArrayEventArgs> RoomSelected;

        public void SetSourceSelected(bool val, int index)
        {
            SetDigitalOutput(SourceSelected, val, index);
        }

        public event EventHandler<DigitalArrayEventArgs> SourceSelected;

        public void SetPinAvailable(bool val, int index)
        {
            SetDigitalOutput(PinAvailable, val, index);
        }

        public event EventHandler<DigitalArrayEventArgs> PinAvailable;

        public void RoomSelect(int val)
        {
            // Shifts the 1-based room number to 0-based before calling SelectRoom; this entry
            // point always passes true as the third argument.
            DriverHub.DriverModule.SelectRoom(cpId, val - 1, true);
        }

        public void SourceSelect(int val)
        {
            // Shifts 1-based to 0-based: source 1 is sent as index 0.
            DriverHub.DriverModule.SelectSource(cpId, val - 1);
        }

        public void VolumeAbs(int val)
        {
            // Unlike the selection inputs, the absolute volume value is forwarded as received,
            // with no offset and no range check.
            DriverHub.DriverModule.VolumeAbs(cpId, val);
        }

        public void MediaSeek(int val)
        {
            // The seek value is also forwarded unchanged, with no offset.
            DriverHub.DriverModule.MediaSeek(cpId, val);
        }

        public int GetMediaProgress()
        {
            // Returns the value last sent through SetMediaProgress, or 0 after construction or
            // Reset.
            return mediaProgress;
        }

        public void SetMediaProgress(int val)
        {
            // Stores the value in mediaProgress before raising the event, so GetMediaProgress
            // matches what was last sent.
            SetAnalogOutput(MediaProgress, val, ref mediaProgress);
        }

        /// <summary>
        /// The analog signal that shows the media playback progress for remote tracks in percent
        /// </summary>
        public event EventHandler<AnalogEventArgs> MediaProgress;

        public void SetNumberOfSources(int val)
        {
            SetAnalogOutput(NumberOfSources, val);
        }

        /// <summary>
        /// The analog signal that shows the number of sources
        /// </summary>
        public event EventHandler<AnalogEventArgs> NumberOfSources;

        public void SetHeaderStatus(string val)
        {
            SetStringOutput(HeaderStatus, val);
        }

        public event EventHandler<StringEventArgs> HeaderStatus;

        public void SetSubHeaderStatus(string val)
        {
            SetStringOutput(SubHeaderStatus, val);
        }

        public event EventHandler<StringEventArgs> SubHeaderStatus;

        public void SetSourceStatus(string val)
        {
            SetStringOutput(SourceStatus, val);
        }

        public event EventHandler<StringEventArgs> SourceStatus;

        public void SetVolumeStatus(string val)
        {
            SetStringOutput(VolumeStatus, val);
        }

        public event EventHandler<StringEventArgs> VolumeStatus;

        public string GetMetadataLine1()
        {
            // The metadata getters return the cached copies only; they do not query the driver.
            return metadataLine1;
        }

        public void SetMetadataLine1(string val)
        {
            SetStringOutput(MetadataLine1, val, ref metadataLine1);
        }

        public event EventHandler<StringEventArgs> MetadataLine1;

        public string GetMetadataLine2()
        {
            return metadataLine2;
        }

        public void SetMetadataLine2(string val)
        {
            SetStringOutput(MetadataLine2, val, ref metadataLine2);
        }

        public event EventHandler<StringEventArgs> MetadataLine2;

        public string GetMetadataLine3()
        {
            return metadataLine3;
        }

        public void SetMetadataLine3(string val)
        {
            SetStringOutput(MetadataLine3, val, ref metadataLine3);
        }

        public event EventHandler<StringEventArgs> MetadataLine3;

        public string GetMetadataArtworkUri()
        {
            return metadataArtworkUri;
        }

        public void SetMetadataArtworkUri(string val)
        {
            SetStringOutput(MetadataArtworkUri, val, ref metadataArtworkUri);
        }

        public event EventHandler<StringEventArgs> MetadataArtworkUri;

        public string GetMetadataAudioFormat()
        {
            return metadataAudioFormat;
        }

        public void SetMetadataAudioFormat(string val)
        {
            SetStringOutput(MetadataAudioFormat, val, ref metadataAudioFormat);
        }

        public event EventHandler<StringEventArgs> MetadataAudioFormat;

        public string GetMetadataSampleRate()
        {
            return metadataSampleRate;
        }

        public void SetMetadataSampleRate(string val)
        {
            SetStringOutput(MetadataSampleRate, val, ref metadataSampleRate);
        }

        public event EventHandler<StringEventArgs> MetadataSampleRate;

        public string GetMetadataBitDepth()
        {
            return metadataBitDepth;
        }

        public void SetMetadataBitDepth(string val)
        {
            SetStringOutput(MetadataBitDepth, val, ref metadataBitDepth);
        }

        public event EventHandler<StringEventArgs> MetadataBitDepth;

        public string GetTimeElapsed()
        {
            return timeElapsed;
        }

        public void SetTimeElapsed(string val)
        {
            SetStringOutput(TimeElapsed, val, ref timeElapsed);
        }

        public event EventHandler<StringEventArgs> TimeElapsed;

        public string GetTimeRemaining()
        {
            return timeRemaining;
        }

        public void SetTimeRemaining(string val)
        {
            SetStringOutput(TimeRemaining, val, ref timeRemaining);
        }

        public event EventHandler<StringEventArgs> TimeRemaining;

        public void SetErrorMessage(string val)
        {
            // The error text is not cached, unlike the metadata strings.
            SetStringOutput(ErrorMessage, val);
        }

        public event EventHandler<StringEventArgs> ErrorMessage;

        public void SetPinName(string val, int index)
        {
            SetStringOutput(PinName, val, index);
        }

        /// <summary>
        /// The string array signal that sets the names of the Source pins
        /// </summary>
        public event EventHandler<StringArrayEventArgs> PinName;

        public string GetPinArtworkUri(int pinIndex)
        {
            // pinIndex is 0-based here, unlike Pin; any value outside 0 to 5 throws
            // IndexOutOfRangeException.
            return pinArtworkURIs[pinIndex];
        }

        public void SetPinArtworkUri(string val, int pinIndex)
        {
            // Passes the array element by ref, so that pin's cached URI is updated before
            // PinArtworkUri fires with the same 0-based index. An out-of-range index throws before
            // any event is raised.
            SetStringOutput(PinArtworkUri, val, pinIndex, ref pinArtworkURIs[pinIndex]);
        }

        public event EventHandler<StringArrayEventArgs> PinArtworkUri;

        public void SetSourceText(string val, int index)
        {
            SetStringOutput(SourceText, val, index);
        }

        /// <summary>
        /// The string array signal that displays source strings on a touch panel
        /// </summary>
        public event EventHandler<StringArrayEventArgs> SourceText;
    }
}
