// Stand-in for the Crestron processor's SIMPL# sockets (Crestron.SimplSharp.CrestronSockets):
// a TCP client and a UDP server over real System.Net.Sockets, with only the members the driver calls.
// CRESTRON_MULTICAST_TARGET (environment variable), when set, sends datagrams addressed to a multicast group
// to that address instead (same port), so discovery never leaves this machine.
using System;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Crestron.SimplSharp.CrestronSockets
{
    public enum SocketStatus
    {
        SOCKET_STATUS_NO_CONNECT,
        SOCKET_STATUS_WAITING,
        SOCKET_STATUS_CONNECTED,
        SOCKET_STATUS_CONNECT_FAILED,
        SOCKET_STATUS_BROKEN_REMOTELY,
        SOCKET_STATUS_BROKEN_LOCALLY
    }

    public enum SocketErrorCodes
    {
        SOCKET_OK,
        SOCKET_OPERATION_PENDING,
        SOCKET_NOT_CONNECTED,
        SOCKET_INVALID_ADDRESS,
        SOCKET_SEND_FAILED,
        SOCKET_ENABLE_FAILED
    }

    public class IPAddress : System.Net.IPAddress
    {
        public IPAddress(byte[] address) : base(address) { }

        public static new IPAddress Parse(string address)
        {
            return new IPAddress(System.Net.IPAddress.Parse(address).GetAddressBytes());
        }
    }

    public class IPEndPoint : System.Net.IPEndPoint
    {
        public IPEndPoint(IPAddress address, int port) : base(address, port) { }
    }

    public class TCPClient
    {
        private readonly string address;
        private readonly int port;
        private Socket socket;
        private int timeoutInMs;

        public byte[] IncomingDataBuffer { get; }
        public SocketStatus ClientStatus { get; private set; } = SocketStatus.SOCKET_STATUS_NO_CONNECT;

        public TCPClient(string address, int port, int bufferSize)
        {
            this.address = address;
            this.port = port;
            IncomingDataBuffer = new byte[bufferSize];
        }

        public int SocketSendOrReceiveTimeOutInMs
        {
            get { return timeoutInMs; }
            set
            {
                timeoutInMs = value;
                if (socket != null)
                {
                    socket.SendTimeout = socket.ReceiveTimeout = value;
                }
            }
        }

        public SocketErrorCodes ConnectToServerAsync(Action<TCPClient> callback)
        {
            ClientStatus = SocketStatus.SOCKET_STATUS_WAITING;
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            SocketSendOrReceiveTimeOutInMs = timeoutInMs;

            Task.Run(() =>
            {
                try
                {
                    socket.Connect(address, port);
                    ClientStatus = SocketStatus.SOCKET_STATUS_CONNECTED;
                }
                catch (SocketException)
                {
                    ClientStatus = SocketStatus.SOCKET_STATUS_CONNECT_FAILED;
                }
                callback(this);
            });
            return SocketErrorCodes.SOCKET_OPERATION_PENDING;
        }

        public SocketErrorCodes DisconnectFromServer()
        {
            socket?.Close();
            ClientStatus = SocketStatus.SOCKET_STATUS_BROKEN_LOCALLY;
            return SocketErrorCodes.SOCKET_OK;
        }

        public bool DataAvailable
        {
            get
            {
                try
                {
                    if (socket.Poll(1000, SelectMode.SelectRead) && socket.Available == 0)
                    {
                        ClientStatus = SocketStatus.SOCKET_STATUS_BROKEN_REMOTELY;
                    }
                    return socket.Available > 0;
                }
                catch (ObjectDisposedException)
                {
                    return false;
                }
            }
        }

        public int ReceiveData()
        {
            int received = socket.Receive(IncomingDataBuffer);
            if (received == 0)
            {
                ClientStatus = SocketStatus.SOCKET_STATUS_BROKEN_REMOTELY;
            }
            return received;
        }

        public SocketErrorCodes SendData(byte[] data, int length)
        {
            if (ClientStatus != SocketStatus.SOCKET_STATUS_CONNECTED)
            {
                return SocketErrorCodes.SOCKET_NOT_CONNECTED;
            }
            try
            {
                socket.Send(data, 0, length, SocketFlags.None);
                return SocketErrorCodes.SOCKET_OK;
            }
            catch (SocketException)
            {
                ClientStatus = SocketStatus.SOCKET_STATUS_BROKEN_REMOTELY;
                return SocketErrorCodes.SOCKET_SEND_FAILED;
            }
        }
    }

    public class UDPServer : IDisposable
    {
        private Socket socket;

        public byte[] IncomingDataBuffer { get; } = new byte[65536];

        public SocketErrorCodes EnableUDPServer(string addressToAcceptFrom, int localPort, int remotePort)
        {
            try
            {
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                socket.Bind(new System.Net.IPEndPoint(System.Net.IPAddress.Parse(addressToAcceptFrom), localPort));
                return SocketErrorCodes.SOCKET_OK;
            }
            catch (SocketException)
            {
                return SocketErrorCodes.SOCKET_ENABLE_FAILED;
            }
        }

        public SocketErrorCodes ReceiveDataAsync(Action<UDPServer, int> callback)
        {
            Task.Run(() =>
            {
                int received;
                try
                {
                    received = socket.Receive(IncomingDataBuffer);
                }
                catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
                {
                    received = 0;
                }
                callback(this, received);
            });
            return SocketErrorCodes.SOCKET_OPERATION_PENDING;
        }

        public SocketErrorCodes SendData(byte[] data, int length, IPEndPoint endpoint)
        {
            System.Net.IPEndPoint target = endpoint;
            string multicastTarget = Environment.GetEnvironmentVariable("CRESTRON_MULTICAST_TARGET");
            byte first = endpoint.Address.GetAddressBytes()[0];

            if (!string.IsNullOrEmpty(multicastTarget) && first >= 224 && first <= 239)
            {
                target = new System.Net.IPEndPoint(System.Net.IPAddress.Parse(multicastTarget), endpoint.Port);
            }
            try
            {
                socket.SendTo(data, 0, length, SocketFlags.None, target);
                return SocketErrorCodes.SOCKET_OK;
            }
            catch (SocketException)
            {
                return SocketErrorCodes.SOCKET_SEND_FAILED;
            }
        }

        public void Dispose()
        {
            socket?.Close();
        }
    }
}
