/*
 * Finds the gateway's address and port, either from values the caller supplies or by multicasting
 * a DNS-style PTR query to the mDNS group and waiting for a JSON reply. Begin blocks the calling
 * thread while it works. It recreates the UDP server and arms an asynchronous receive, then
 * repeatedly sends the query and sleeps in 100 ms steps. The receive callback parses each reply,
 * and when the service field names a known gateway it writes gatewayIP and gatewayPort, which the
 * sleeping loop polls so it can return success. Stop clears the shared discovering flag, which
 * ends the loop and makes the callback ignore further data, and then disposes the server.
 */
using System;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronSockets;

namespace Crestron.ZaltaLio
{
    /// <summary>
    /// Selects which name GetMulticastQuery asks for: ON_DEVICE queries zaltalio-ds, KAZOO_SERVER
    /// queries zaltalio, and ANY queries gateway-peldevio; any other value makes it throw.
    /// </summary>
    public enum GATEWAY_TYPE
    {
        KAZOO_SERVER = -2,//ZaltaLio service, not on device
        ON_DEVICE = -1,//Zaltalio on device

        ANY = 0 //Either mode
    }

    /// <summary>
    /// Returned by Begin; every failure code is negative and success is zero.
    /// </summary>
    public enum DISCOVERY_RESULT_CODES
    {
        DISCOVERY_SOCKET_ENABLE_ERROR = -3,
        DISCOVERY_SOCKET_RECEIVE_ERROR = -2,
        DISCOVERY_CANCELLED = -1,
        DISCOVERY_SUCCESS = 0 // No error
    }

    /// <summary>
    /// Discovers the gateway on the local network by sending a multicast query and waiting for a JSON reply naming the service.
    /// </summary>
    public class GatewayDiscovery
    {
        /// <summary>
        /// UDP Server used to discover other devices on the same LAN
        /// </summary>
        UDPServer udpServer;
        /// <summary>
        /// IPEndpoint (Address / Port)
        /// </summary>
        IPEndPoint multicastEndpoint;

        /// <summary>
        /// Stores the address of the discovered Gateway.
        /// </summary>
        private string gatewayIP;
        /// <summary>
        /// Port taken from the reply or from the caller; it stays zero until a gateway is known.
        /// </summary>
        private int gatewayPort;

        /// <summary>
        /// Set by IsDiscoveryResponse: true for a zaltalio-ds reply and false for a zaltalio reply.
        /// It keeps its earlier value when a reply is rejected.
        /// </summary>
        private bool onDevice;

        /// <summary>
        /// Shared between the blocking Begin loop and the receive callback. Begin sets it and Stop
        /// clears it; once it is false the loop exits and the callback drops incoming data.
        /// </summary>
        private bool discovering;

        /// <summary>
        /// Null until EnableLogging is called, so every Print uses ?. and nothing is printed by
        /// default.
        /// </summary>
        private Log log;


        public string GatewayIP { get { return gatewayIP; } }
        public int GatewayPort { get { return gatewayPort; } }
        public bool OnDevice { get { return onDevice; } }
        /// <summary>
        /// True from the start of Begin until Stop; finding a gateway does not clear it.
        /// </summary>
        public bool Active { get { return discovering; } }

        #region CONSTRUCTOR

        /// <summary>
        /// Class for discivering the ZaltaLio. 
        /// </summary>
        public GatewayDiscovery()
        {
        }
        #endregion

        /// <summary>
        /// Must be called before Begin for discovery messages to be printed, because log is read at
        /// each Print.
        /// </summary>
        public void EnableLogging()
        {
            log = new Log("GatewayDiscovery");
        }

        /// <summary>
        /// Uses the given IP and port when both are valid; otherwise runs multicast discovery until a gateway replies or Stop is called.
        /// </summary>
        public DISCOVERY_RESULT_CODES Begin(string ParamIP, string ParamPort, GATEWAY_TYPE gatewayType)
        {
            // Reset first so that a gateway stored by an earlier run cannot satisfy the
            // empty-string test in the loop below.
            discovering = true;
            gatewayIP = "";
            gatewayPort = 0;

            log?.Print("Checking input IP and port for validity...");

            if (ValidateIPv4(ParamIP) && ValidatePort(ParamPort))
            {
                //VALIDATE IP and PORT
                gatewayIP = ParamIP;
                // Cannot throw here, because ValidatePort has already parsed the same string.
                gatewayPort = Convert.ToInt32(ParamPort);

                return DISCOVERY_RESULT_CODES.DISCOVERY_SUCCESS;
            }

            log?.Print("A valid IP address and port number were not found in symbol parameter fields. Beginning discovery...");

            // Disposing an earlier server before creating a new one keeps repeated Begin calls
            // from leaving the old socket open.
            if (udpServer != null)
            {
                log?.Print("Disposing of existing discovery UDP server");
                udpServer.Dispose();
            }

            int receivePort = 54542;
            IPAddress multicastAddress = IPAddress.Parse("224.0.0.251");
            int multicastPort = 5353;
            // Queries are sent to the mDNS group and port; replies are read by the server enabled
            // below.
            multicastEndpoint = new IPEndPoint(multicastAddress, multicastPort);

            udpServer = new UDPServer();

            SocketErrorCodes udpServerEnableStatus = udpServer.EnableUDPServer("0.0.0.0", receivePort, multicastPort);

            log?.Print("Attempted to enabled UDP server >> enable status: " + udpServerEnableStatus.ToString());

            if (udpServerEnableStatus == SocketErrorCodes.SOCKET_OK)
            {
                // The callback is registered before any query is sent, so it is already in place
                // for the first reply.
                SocketErrorCodes receiveAsyncStatus = udpServer.ReceiveDataAsync(DiscoveryRecieveCallback);

                //CODE 15 IS SUCCESS
                if (receiveAsyncStatus == SocketErrorCodes.SOCKET_OPERATION_PENDING)
                {
                    log?.Print("Discovery socket ready for receiving >> receive status: " + receiveAsyncStatus.ToString());
                }
                else
                {
                    log?.Print("Error in discovery socket receiving data >> receive status: " + receiveAsyncStatus.ToString());
                    return DISCOVERY_RESULT_CODES.DISCOVERY_SOCKET_RECEIVE_ERROR;
                }
            }
            else
            {
                log?.Print("Error enabling discovery socket >> enable status: " + udpServerEnableStatus.ToString());
                return DISCOVERY_RESULT_CODES.DISCOVERY_SOCKET_ENABLE_ERROR;
            }

            // counter grows 1, 2, 3 and then stays at 3, so the waits between queries are 10, 20,
            // 30, 30 ... seconds.
            int counter = 0;
            // Built once and resent each round; an unknown gatewayType throws here, after the
            // server has been enabled.
            byte[] bytes = GetMulticastQuery(gatewayType);
            // The loop ends only through a reply (gatewayIP set by the callback) or through Stop;
            // there is no overall timeout.
            while (discovering)
            {

                // gatewayIP is written by DiscoveryRecieveCallback while this thread sleeps in
                // AwaitDiscoveryResponse.
                if(gatewayIP.Length > 0)
                {
                    return DISCOVERY_RESULT_CODES.DISCOVERY_SUCCESS;
                }

                if (!discovering)
                {
                    return DISCOVERY_RESULT_CODES.DISCOVERY_CANCELLED;
                }

                if (counter < 3)
                {
                    counter++;
                }

                int awaitTime = counter * 10;

                log?.Print("Sending discovery multicast messages (on-device gateway service only), next multicast message in " + awaitTime.ToString() + " seconds");

                udpServer.SendData(bytes, bytes.Length, multicastEndpoint);
                AwaitDiscoveryResponse(awaitTime);
            }

            // Reached when Stop cleared discovering during a wait, even if a reply arrived in the
            // same moment.
            return DISCOVERY_RESULT_CODES.DISCOVERY_CANCELLED;
        }

        /// <summary>
        /// Same flow as the overload above, but with no caller-supplied endpoint, so it goes
        /// straight to socket setup and multicast discovery.
        /// </summary>
        public DISCOVERY_RESULT_CODES Begin(GATEWAY_TYPE gatewayType)
        {
            discovering = true;
            gatewayIP = "";
            gatewayPort = 0;

            if (udpServer != null)
            {
                log?.Print("Disposing of existing discovery UDP server");
                udpServer.Dispose();
            }

            int receivePort = 54542;
            IPAddress multicastAddress = IPAddress.Parse("224.0.0.251"); // BONJOUR/MDNS ADDRESS
            int multicastPort = 5353; // BONJOUR/MDNS PORT
            multicastEndpoint = new IPEndPoint(multicastAddress, multicastPort);

            udpServer = new UDPServer();

            SocketErrorCodes udpServerEnableStatus = udpServer.EnableUDPServer("0.0.0.0", receivePort, multicastPort);

            log?.Print("Attempted to enabled UDP server >> enable status: " + udpServerEnableStatus.ToString());

            if (udpServerEnableStatus == SocketErrorCodes.SOCKET_OK)
            {
                SocketErrorCodes receiveAsyncStatus = udpServer.ReceiveDataAsync(DiscoveryRecieveCallback);

                //CODE 15 IS SUCCESS
                if (receiveAsyncStatus == SocketErrorCodes.SOCKET_OPERATION_PENDING)
                {
                    log?.Print("Discovery socket ready for receiving >> receive status: " + receiveAsyncStatus.ToString());
                }
                else
                {
                    log?.Print("Error in discovery socket receiving data >> receive status: " + receiveAsyncStatus.ToString());
                    return DISCOVERY_RESULT_CODES.DISCOVERY_SOCKET_RECEIVE_ERROR;
                }
            }
            else
            {
                log?.Print("Error enabling discovery socket >> enable status: " + udpServerEnableStatus.ToString());
                return DISCOVERY_RESULT_CODES.DISCOVERY_SOCKET_ENABLE_ERROR;
            }

            int counter = 0;
            byte[] bytes = GetMulticastQuery(gatewayType);
            while (discovering)
            {

                if (gatewayIP.Length > 0)
                {
                    return DISCOVERY_RESULT_CODES.DISCOVERY_SUCCESS;
                }

                if (!discovering)
                {
                    return DISCOVERY_RESULT_CODES.DISCOVERY_CANCELLED;
                }

                if (counter < 3)
                {
                    counter++;
                }

                int awaitTime = counter * 10;

                log?.Print("Sending discovery multicast messages (on-device gateway service only), next multicast message in " + awaitTime.ToString() + " seconds");

                udpServer.SendData(bytes, bytes.Length, multicastEndpoint);
                AwaitDiscoveryResponse(awaitTime);
            }

            return DISCOVERY_RESULT_CODES.DISCOVERY_CANCELLED;
        }

        private void AwaitDiscoveryResponse(int SecondsToAwait)
        {
            // Counts 100 ms ticks. Waiting 10 seconds gives 100 ticks, and the remaining seconds
            // are logged whenever the tick count is a multiple of 10, which is once per second.
            int time = SecondsToAwait * 10;
            while (time > 0)
            {
                // Checked on every tick, so a reply or a Stop ends the wait within about 100 ms.
                if (gatewayIP.Length > 0 || !discovering)
                {
                    return;
                }

                if(time%10 == 0)
                {
                    log?.Print("Time until next search: " + (time/10));
                }

                CrestronEnvironment.Sleep(100);

                time--;
            }
            return;
        }

        /// <summary>
        /// UDP Server Callback for DISCOVERY SOCKET
        /// </summary>
        void DiscoveryRecieveCallback(UDPServer udpServer, int numberOfBytesReceived)
        {
            // Ignores data after Stop as well as empty packets; returning here does not re-arm the
            // receive.
            if (!discovering || numberOfBytesReceived==0)
            {
                return;
            }

            // Only the first numberOfBytesReceived bytes of the server's incoming buffer belong to
            // this datagram.
            string discoveryResponse = Encoding.ASCII.GetString(udpServer.IncomingDataBuffer, 0, numberOfBytesReceived);

            log?.Print("Discovery socket received response: " + discoveryResponse);
            // Once an endpoint is stored, later replies cannot overwrite it.
            if (!String.IsNullOrEmpty(gatewayIP))
            {
                log?.Print("Endpoint already discovered, ignoring");
                return;
            }

            if (IsDiscoveryResponse(discoveryResponse))
            {
                // IsDiscoveryResponse has already confirmed valid JSON with a known service; the
                // port and address are taken as the reply gives them.
                DiscoveryResponse responseObject = JsonConvert.DeserializeObject<DiscoveryResponse>(discoveryResponse);

                gatewayPort = responseObject.port;
                gatewayIP = responseObject.address;

                log?.Print("Stored gateway endpoint: " + gatewayIP + ":" + gatewayPort);
                // No new receive is armed after success, so further replies are not read by this
                // server.
                return;
            }
            log?.Print("Incorrect discovery response, discarding");
            // Re-arms the receive so the next datagram reaches this callback. An ordinary non-JSON
            // packet on the mDNS port, for example, lands here.
            udpServer.ReceiveDataAsync(DiscoveryRecieveCallback);
        }

        /// <summary>
        /// Can be called from another thread while Begin is blocked. The loop sees the cleared flag
        /// within one 100 ms tick and returns DISCOVERY_CANCELLED.
        /// </summary>
        public void Stop()
        {
            discovering = false;
            udpServer?.Dispose();
        }

        /// <summary>
        /// Builds the multicast query for the requested gateway type.
        /// </summary>
        /// <param name="gatewayType"></param>
        /// <returns>the query bytes to send.</returns>
        public byte[] GetMulticastQuery(GATEWAY_TYPE gatewayType)
        {
            /* NEW REQUIREMENTS:
                
                ZaltaLio service on physical device:
                send     'zaltalio-ds.Local' IN PTR

                ZaltaLio service not on device, support AST:
                send     'zaltalio.Local' IN PTR
                recv     'zaltalio.Local' IN PTR

                For support of Kazoo 2.0:
                send     'gateway-peldevio.Local' IN PTR
                recv     'gateway-peldevio.Local' IN PTR
            
             */

            byte[] mDNSHeader = new byte[] { 0X00, 0X00, 0X00, 0X00, 0X00, 0X01, 0X00, 0X00, 0X00, 0X00, 0X00, 0X00 };

            // Each DNS label is written as a length byte followed by its characters, and a zero
            // byte ends the name. Here 0x0b is the 11 characters of zaltalio-ds, which gives 19
            // name bytes.
            byte[] QNAME;
            if (gatewayType == GATEWAY_TYPE.ON_DEVICE)
            {
                QNAME = Combine(new Byte[] { 0x0b },
                                Encoding.ASCII.GetBytes("zaltalio-ds"),
                                new Byte[] { 0x05 },
                                Encoding.ASCII.GetBytes("local"),
                                new Byte[] { 0x00 });
            }
            else if (gatewayType == GATEWAY_TYPE.KAZOO_SERVER)
            {
                // 0x08 is the 8 characters of zaltalio, giving a 16-byte name.
                QNAME = Combine(new Byte[] { 0x08 },
                                Encoding.ASCII.GetBytes("zaltalio"),
                                new Byte[] { 0x05 },
                                Encoding.ASCII.GetBytes("local"),
                                new Byte[] { 0x00 });
            }
            else
            {
                // Only ANY reaches the gateway-peldevio name; any other value not listed above is
                // rejected.
                if (gatewayType != GATEWAY_TYPE.ANY)
                {
                    throw new System.Exception("Unknown gateway type");
                }

                // 0x10 is the 16 characters of gateway-peldevio, giving a 24-byte name.
                QNAME = Combine(new Byte[] { 0x10 },
                                Encoding.ASCII.GetBytes("gateway-peldevio"),
                                new Byte[] { 0x05 },
                                Encoding.ASCII.GetBytes("local"),
                                new Byte[] { 0x00 });
            }

            // Type 12, the PTR record named in the requirements above.
            byte[] QTYPE = { 0x00, 0x0c};

            // Class 1 (IN) with the top bit set; in mDNS that bit asks responders for a unicast
            // reply.
            byte[] QCLASS = { 0x80, 0x01 };

            // Byte order follows argument order. For ON_DEVICE the packet is 12 + 19 + 2 + 2 = 35
            // bytes.
            return Combine(mDNSHeader, QNAME, QTYPE, QCLASS);
        }

        private bool IsDiscoveryResponse(String incomingMsg)
        {
            string service;
            try
            {
                log?.Print("Attempting to parse: " + incomingMsg);

                // Input that is not JSON, or JSON that is not an object, throws and is treated as
                // not a response.
                JObject parsedJSON = JObject.Parse(incomingMsg);
                service = (string)parsedJSON["service"];

                log?.Print("Service found: " + service);
            }
            catch
            {
                return false;
            }


            // Only these two service values are accepted, and each one sets onDevice. A reply
            // naming gateway-peldevio, or one with no service field, returns false.
            if (service == "zaltalio")
            {
                onDevice = false;
                return true;
            }
            else if (service == "zaltalio-ds")
            {
                onDevice = true;
                return true;
            }

            return false;
        }

        private byte[] Combine(params byte[][] arrays)
        {
            // The output length is the sum of the input lengths, and each array is copied directly
            // after the previous one.
            byte[] ret = new byte[arrays.Sum(a => a.Length)];
            int offset = 0;
            foreach (byte[] data in arrays)
            {
                System.Buffer.BlockCopy(data, 0, ret, offset, data.Length);
                offset += data.Length;
            }
            return ret;
        }

        public bool ValidateIPv4(string ipString)
        {
            if (String.IsNullOrWhiteSpace(ipString))
            {
                return false;
            }

            string[] splitValues = ipString.Split('.');
            if (splitValues.Length != 4)
            {
                return false;
            }

            for (int i = 0; i < splitValues.Length; i++)
            {
                try
                {
                    int number = int.Parse(splitValues[i]);
                    if (number > 255 || number < 0)
                    {
                        return false;
                    }

                }
                catch
                {
                    return false;
                }
            }
            return true;
        }

        public bool ValidatePort(string portString)
        {

            try
            {
                int number = int.Parse(portString);
                // Ports up to 1024 are rejected along with values above 65535; null or non-numeric
                // input fails through the caught exception.
                if (number < 1025 || number > 65535)
                {
                    return false;
                }

            }
            catch
            {
                return false;
            }
            return true;
        }
    }
}
