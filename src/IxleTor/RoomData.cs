/*
 * Tracks, for one named room, which gateway status subscriptions are active and decides when the
 * room counts as ready. Each endpoint has a subscribe method that sends the request through
 * GatewayClient, and a Subscribed property whose setter passes the new value into
 * UpdateSubscription. UpdateSubscription logs the change and recomputes readiness. A listening
 * room needs only the Product and Volume subscriptions, while a non-listening room needs all nine.
 * Setting readiness to true invokes the callback from the constructor, so the owner can check the
 * whole topology. Rooms that are not Kustom zones can also hold an LpecClient connection for
 * sending raw commands.
 */
using Crestron.ZaltaLio;
using Crestron.PelsaLix;
using System;
using System.Collections.Generic;

namespace IxleTor
{
    public class RoomData
    {

        /// <summary>
        /// The room name is passed to every gateway subscription call and used in every log line
        /// for this room.
        /// </summary>
        public readonly string name;
        public readonly bool isKustomZone;

        /// <summary>
        /// Every subscribe call except LPEC goes through this client.
        /// </summary>
        private readonly GatewayClient gwClient;

        /// <summary>
        /// This backing field can be written directly, which bypasses the Ready setter's log line
        /// and topology callback.
        /// </summary>
        private bool ready = false;
        public bool Ready
        {
            get
            {
                return ready;
            }
            private set
            {
                // The assignment happens inside the condition, so the new value is always stored.
                // The log and callback run only when the value is true, and they run on each true
                // assignment, even when the room was already ready.
                if (ready = value)
                {
                    Tools.log?.Print($"All subscriptions for room <{name}> are ready");
                    // Lets the owner re-check every room each time any single room becomes ready.
                    CheckIfTopologyIsReady.Invoke();
                }
            }
        }

        #region Endpoint Management

        /* Endpoints are added here once subscribed. This allows keeping track of endpoints
         * that are actually subscribed correctly. A room is only ready when all endpoints 
         * are subscribed */


        #region gwClient endpoints

        private void UpdateSubscription(ref bool currentState, ref bool newState, string service)
        {
            // Repeated reports of the same state are ignored. For example, a second "subscribed"
            // for Volume logs "No change" and leaves readiness alone.
            if (currentState == newState)
            {
                Tools.log?.Print($"No change in {service} subscription for room {name}");
                return;
            }
            // The flag is stored before the listener check. A listening room that reports a
            // non-listener service keeps the flag set, but that path returns without recomputing
            // readiness.
            currentState = newState;
            if (currentState)
            {
                // A listening room should hold only Product and Volume, so any of the seven
                // services in nonListenerServices is reported as an error here.
                if (isListener && nonListenerServices.Contains(service))
                {
                    Tools.log?.Print($"ERROR: {service} subscribed for listening room {name}");
                    return;
                }
                Tools.log?.Print($"{service} subscription successful for room {name}");
                // Goes through the Ready setter, so gaining the last required subscription fires
                // the topology callback.
                Ready = CheckIfRoomIsReady();
            }
            else
            {
                Tools.log?.Print($"{service} subscription closed for room {name}");
                // Writes the backing field directly, so losing a subscription can make the room
                // not ready without a log line or a callback.
                ready = CheckIfRoomIsReady();
            }
        }

        /// <summary>
        /// The constant doubles as the service name in log lines and as an entry in
        /// nonListenerServices. The same pattern repeats for each endpoint below.
        /// </summary>
        private const string productEP = "Product";
        private bool productSubscribed = false;
        public bool ProductSubscribed
        {
            get { return productSubscribed; }
            set { UpdateSubscription(ref productSubscribed, ref value, productEP); }
        }

        /// <summary>
        /// Sends the request with subscribe converted to 1 or 0. Subscribing does not set
        /// ProductSubscribed. Only unsubscribing clears it right away, so the flag becomes true
        /// only when a caller sets the public property. The other subscribe methods follow the same
        /// pattern.
        /// </summary>
        public void ProductSubscribe(bool subscribe)
        {
            gwClient.GetProductStatus(Tools.MainTag, Tools.MainId, name,
                Convert.ToInt16(subscribe));
            if (!subscribe) ProductSubscribed = false;
        }

        private const string volumeEP = "Volume";
        private bool volumeSubscribed = false;
        public bool VolumeSubscribed
        {
            get { return volumeSubscribed; }
            set { UpdateSubscription(ref volumeSubscribed, ref value, volumeEP); }
        }

        public void VolumeSubscribe(bool subscribe)
        {
            gwClient.GetVolumeStatus(Tools.MainTag, Tools.MainId, name, Convert.ToInt16(subscribe));
            if (!subscribe) VolumeSubscribed = false;
        }

        private const string transportEP = "Transport";
        private bool transportSubscribed = false;
        public bool TransportSubscribed
        {
            get { return transportSubscribed; }
            set { UpdateSubscription(ref transportSubscribed, ref value, transportEP); }
        }

        public void TransportSubscribe(bool subscribe)
        {
            gwClient.GetTransportStatus(Tools.MainTag, Tools.MainId, name, Convert.ToInt16(subscribe));
            if (!subscribe) TransportSubscribed = false;
        }

        private const string metadataEP = "Metadata";
        private bool metadataSubscribed = false;
        public bool MetadataSubscribed
        {
            get { return metadataSubscribed; }
            set { UpdateSubscription(ref metadataSubscribed, ref value, metadataEP); }
        }

        public void MetadataSubscribe(bool subscribe)
        {
            gwClient.GetMetadataStatus(Tools.MainTag, Tools.MainId, name, Convert.ToInt16(subscribe));
            if (!subscribe) MetadataSubscribed = false;
        }

        private const string queueEP = "Queue";
        private bool queueSubscribed = false;
        public bool QueueSubscribed
        {
            get { return queueSubscribed; }
            set { UpdateSubscription(ref queueSubscribed, ref value, queueEP); }
        }

        public void QueueSubscribe(bool subscribe)
        {
            gwClient.GetQueueStatus(Tools.MainTag, Tools.MainId, name, Convert.ToInt16(subscribe));
            if (!subscribe) QueueSubscribed = false;
        }

        private const string sourcesEP = "Sources";
        private bool sourcesSubscribed = false;
        public bool SourcesSubscribed
        {
            get { return sourcesSubscribed; }
            set { UpdateSubscription(ref sourcesSubscribed, ref value, sourcesEP); }
        }

        public void SourcesSubscribe(bool subscribe)
        {
            gwClient.GetSourcesStatus(Tools.MainTag, Tools.MainId, name, Convert.ToInt16(subscribe));
            if (!subscribe) SourcesSubscribed = false;
        }

        private const string pinsEP = "Pins";
        public int pinSubscribeAttempt = 0;
        private bool pinsSubscribed = false;
        public bool PinsSubscribed
        {
            get { return pinsSubscribed; }
            set { UpdateSubscription(ref pinsSubscribed, ref value, pinsEP); }
        }

        public void PinsSubscribe(bool subscribe)
        {
            gwClient.GetPinsStatus(Tools.MainTag, Tools.MainId, name, Convert.ToInt16(subscribe));
            if (!subscribe) PinsSubscribed = false;
        }

        private const string seekEP = "Seek";
        private bool seekSubscribed = false;
        public bool SeekSubscribed
        {
            get { return seekSubscribed; }
            set { UpdateSubscription(ref seekSubscribed, ref value, seekEP); }
        }

        public void SeekSubscribe(bool subscribe)
        {
            gwClient.GetSeekStatus(Tools.MainTag, Tools.MainId, name, Convert.ToInt16(subscribe));
            if (!subscribe) SeekSubscribed = false;
        }

        private const string servicesEP = "Services";
        private bool servicesSubscribed = false;
        public bool ServicesSubscribed
        {
            get { return servicesSubscribed; }
            set { UpdateSubscription(ref servicesSubscribed, ref value, servicesEP); }
        }

        public void ServicesSubscribe(bool subscribe)
        {
            gwClient.GetServicesStatus(Tools.MainTag, Tools.MainId, name, Convert.ToInt16(subscribe));
            if (!subscribe) ServicesSubscribed = false;
        }

        #endregion

        // Only endpoint that doesn't use gwClient
        public LpecClient LpecClient { get; set; } = null;

        /// <summary>
        /// This callback is supplied by the owner and invoked from the Ready setter.
        /// </summary>
        private readonly Action CheckIfTopologyIsReady;
        /// <summary>
        /// Starts as true, so a constructor call with isListener true leaves the non-listener
        /// endpoints unsubscribed, and one with false subscribes them.
        /// </summary>
        private bool isListener = true;
        /// <summary>
        /// Seven services are listed here. Product and Volume are left out because both room kinds
        /// need them.
        /// </summary>
        private readonly List<string> nonListenerServices = new List<string>
        {
            // Only includes non-listener endpoints
            transportEP, metadataEP, queueEP, sourcesEP, pinsEP, servicesEP, seekEP
        };

        #endregion // Endpoint Management


        /// <summary>
        /// Assigns name, the client and the callback before anything else, because the subscribe
        /// calls and logging below depend on them.
        /// </summary>
        public RoomData(GatewayClient gwClient, string name, bool isListener, bool isKustomZone,
                             Action CheckIfTopologyIsReady)
        {
            Tools.log?.Print("Creating room: " + name);
            this.name = name;
            this.isKustomZone = isKustomZone;
            this.gwClient = gwClient;
            this.CheckIfTopologyIsReady = CheckIfTopologyIsReady;
            // Runs before the Product and Volume requests, so for a non-listening room the seven
            // non-listener requests are sent first.
            SetRoomListeningState(isListener);
            ProductSubscribe(true);
            VolumeSubscribe(true);
        }

        #region Manage RoomData Object

        /// <summary>
        /// Returns true only when the listening state actually changed. Either way it sends the
        /// matching subscribe or unsubscribe requests for the seven non-listener endpoints.
        /// </summary>
        public bool SetRoomListeningState(bool isListener)
        {
            if (this.isListener == isListener)
            {
                Tools.log?.Print($"No change in listening state for room <{this.name}> -- current listening state: {isListener}");
                return false;
            }
            Tools.log?.Print($"Updating listening state for room <{this.name}> -- new listening state: {isListener}");
            this.isListener = isListener;

            // Both branches of the log choice lead to the same unsubscribe. The check only changes
            // the message.
            if (isListener)
            {
                if (NonListeningRoomReady())
                {
                    Tools.log?.Print($"Room <{this.name}> is a listener and subscribed to non-listener updates. Unsubscribing...");
                }
                else Tools.log?.Print($"Room <{this.name}> a listener and not subscribed to all non-listener updates. Unsubscribing...");
                NonListenerEndpointsSubscribe(false);
            }
            else
            {
                Tools.log?.Print($"Room <{this.name}> subscribing to non-listener updates");
                // Becoming a non-listener requests all seven extra endpoints. The room becomes
                // ready again only once every flag is set true.
                NonListenerEndpointsSubscribe(true);
            }

            return true;
        }

        /// <summary>
        /// The requests go out in a fixed order. Each unsubscribe clears its own flag at once.
        /// </summary>
        public void NonListenerEndpointsSubscribe(bool subscribe)
        {
            // Subscribe only to non-listener gwClient endpoints
            TransportSubscribe(subscribe);
            MetadataSubscribe(subscribe);
            QueueSubscribe(subscribe);
            SourcesSubscribe(subscribe);
            PinsSubscribe(subscribe);
            ServicesSubscribe(subscribe);
            SeekSubscribe(subscribe);
        }

        /// <summary>
        /// A room is ready as a listener with Product and Volume, or with all nine subscriptions. A
        /// listening room holding all nine therefore also counts as ready.
        /// </summary>
        public bool CheckIfRoomIsReady()
        {
            return ListeningRoomReady() || NonListeningRoomReady();
        }

        public bool ListeningRoomReady()
        {
            return isListener && ProductSubscribed && VolumeSubscribed;
        }

        /// <summary>
        /// This check does not look at isListener. It only requires all nine flags.
        /// </summary>
        public bool NonListeningRoomReady()
        {
            return ProductSubscribed && VolumeSubscribed && TransportSubscribed && MetadataSubscribed
                && QueueSubscribed && SourcesSubscribed && PinsSubscribed && ServicesSubscribed
                && SeekSubscribed;
        }

        #endregion

        #region LPEC

        /// <summary>
        /// When the room object is finalized, it disconnects any open LPEC client.
        /// </summary>
        ~RoomData()
     => LpecClient?.Disconnect();

        /// <summary>
        /// Kustom zones never get an LPEC connection. A client that exists but is not connected is
        /// replaced with a new one rather than reconnected.
        /// </summary>
        public void ConnectLpec(string ipAddress)
        {
            if (isKustomZone)
                return;
            if(LpecClient!=null && LpecClient.Connected())
            {
                Tools.log?.Print($"LPEC connection already estabilished for room <{this.name}>");
                return;
            }
            LpecClient = new LpecClient(this.name, ipAddress);
            // Logging on the LPEC client is turned on only when the driver-wide log exists,
            // matching the null checks on Tools.log elsewhere.
            if (Tools.log != null)
                LpecClient.EnableLogging();
            LpecClient.Connect();
        }

        public void DisconnectLpec()
            => LpecClient?.Disconnect();

        /// <summary>
        /// Refuses Kustom zones and missing or disconnected clients, logging an error instead of
        /// sending.
        /// </summary>
        public void SendLpec(string command)
        {
            if (isKustomZone)
            {
                Tools.log?.Print($"ERROR: Attempted to send LPEC command to a Kustom zone - not possible");
                return;
            }
            if(LpecClient == null || !LpecClient.Connected())
            {
                Tools.log?.Print($"ERROR: Attempted to send LPEC command when connection is not active");
                return;
            }
            LpecClient?.Send(command);

        }

        #endregion
    }

    /// <summary>
    /// Exception type for a room that cannot be found by the caller.
    /// </summary>
    public class RoomDataNotFoundException : Exception
    {
        public RoomDataNotFoundException() { }
        public RoomDataNotFoundException(string message) : base(message) { }
    }
}
