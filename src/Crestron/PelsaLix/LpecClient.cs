namespace Crestron.PelsaLix
{
    using Crestron.SimplSharp;
    using Crestron.SimplSharp.CrestronSockets;
    using System;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Console logger that puts a fixed tag in front of every line, so this module's output can be
    /// told apart on the processor console.
    /// </summary>
    public class Log
    {
        //defines how all log messages are preceeded
        string logPrependString = "[PelsaLix] ";

        public Log() { }

        public void Print(string message)
        {
            CrestronConsole.PrintLine(logPrependString + message);
        }
    }

    /// <summary>
    /// Keeps one TCP session to the target on port 23, answers ALIVE keepalives with CR CR and
    /// sends CRLF-terminated commands. Nothing is logged until EnableLogging is called, because
    /// every log call is null-conditional.
    /// </summary>
    public class LpecClient
    {
        // main tcp client for sending/recieving commands
        private readonly TCPClient client;

        // maximum size of any message
        private const int bufferSize = 256;
        // cr cr delimiter as defined in LPEC docs
        private readonly byte[] CRCR = { 0x0D, 0x0D };

        // crlf delimiter for formatting messages sent to the PeldevioDS
        private readonly byte[] CRLF = { 0x0D, 0x0A };

        // name of the target (typically name of the actual peldevio product)
        private readonly string targetName;

        // if connection is disconnected, did we initiate it or was it unexpected?
        private bool disconnectInitiated = false;

        // enables verbose logging
        private Log log = null;

        public void EnableLogging()
        {
            this.log = new Log();
        }

        public LpecClient(string targetName, string ipAddress)
        {
            this.targetName = targetName;
            // The buffer size here also sets the command length limit that Send checks.
            this.client = new TCPClient(ipAddress, 23, LpecClient.bufferSize)
            {
                SocketSendOrReceiveTimeOutInMs = 5000
            };
        }

        public void Connect()
        {
            // Cleared before connecting so that any later drop counts as unexpected and starts a
            // reconnect.
            this.disconnectInitiated = false;
            try
            {
                this.client.ConnectToServerAsync(ClientSocketStatusChange);
            }
            catch (Exception ex)
            {
                this.log?.Print($"ERROR: failed to estabilish LPEC connection: {ex}");
            }
        }

        public void Disconnect()
        {
            // Must be set before disconnecting. The status callback fires on the disconnect and
            // reads this flag to decide not to reconnect.
            this.disconnectInitiated = true;
            this.client.DisconnectFromServer();
        }

        /// <summary>
        /// Counts unexpected drops in a row. It goes back to zero on every connected status, so
        /// only five failed retries in a row stop reconnection.
        /// </summary>
        int reconnectAttempt = 0;

        const int maxReconnectAttempts = 5;
        /// <summary>
        /// Runs on every socket status change. On a connected status it does not return: it stays
        /// in the receive loop below until the status changes, holding the callback thread for the
        /// whole session.
        /// </summary>
        private void ClientSocketStatusChange(TCPClient tcpClient)
        {
            if (tcpClient.ClientStatus != SocketStatus.SOCKET_STATUS_CONNECTED && !this.disconnectInitiated)
            { // unexpected disconnect so we immediately reconnect

                if (this.reconnectAttempt < maxReconnectAttempts)
                {
                    reconnectAttempt++;
                    log?.Print($"Warning: Unexpected disconnect of LPEC connection to <{this.targetName}>. Attempting to reconnect...");

                    // The 5 s wait and the retry run on a worker, so the callback returns at once
                    // instead of sleeping.
                    Task.Run(() =>
                    {
                        Thread.Sleep(TimeSpan.FromSeconds(5));

                        // longer send/recieve timeout while reconnecting, reduced again once connected
                        this.client.SocketSendOrReceiveTimeOutInMs = 60000;

                        this.Connect();

                    });
                    return;
                }
                else
                {
                    log?.Print($"Error: Unexpected disconnect of LPEC connection to <{this.targetName}>. Max reconnect attempts reached, restart module");
                    return;
                }
            }
            else if (tcpClient.ClientStatus != SocketStatus.SOCKET_STATUS_CONNECTED)
            {
                log?.Print($"LPEC connection to <{this.targetName}> disconnected. Initiated by user");
                return;
            }
            log?.Print($"Socket status of LPEC connection to <{this.targetName}> changed: {tcpClient.ClientStatus}");
            this.reconnectAttempt = 0;

            // after initial connection and negotiation we reduce our intial send/recieve timeout
            this.client.SocketSendOrReceiveTimeOutInMs = 5000;

            // Each chunk returned by ReceiveData is handled as one whole message. Nothing buffers
            // a message split across two reads.
            while (this.client.ClientStatus == SocketStatus.SOCKET_STATUS_CONNECTED)
            { // actual client send and recieve loop
                if (this.client.DataAvailable)
                {
                    int recievedBytes = this.client.ReceiveData();
                    string recievedString = Encoding.ASCII.GetString(this.client.IncomingDataBuffer, 0, recievedBytes);

                    if (recievedString.StartsWith("ALIVE"))
                    {
                        log?.Print($"Received alive response to LPEC connection: {recievedString}");
                        // The keepalive reply is only the two CR bytes, with no text.
                        this.client.SendData(this.CRCR, 2);
                        continue;
                    }
                    else
                    {
                        log?.Print($"Received something other than an alive message: {recievedString}");
                        continue;
                    }
                }
            }
        }

        /// Translate a generic message (intended primarily for LPEC command usage)
        /// from any criptic or non-human readable format and send LPEC CR/CF and
        /// Line Feed delimiters appropriately. Automatically chunk data where required
        public void Send(string message)
        {
            // The limit is checked before CRLF is added, so a 256-character command is accepted
            // and goes out as 258 bytes.
            if (message.Length > LpecClient.bufferSize)
            {
                log?.Print($"Maximum string length for LPEC commands exceeded. Ignoring send request");
                return;
            }
            else if (this.client.ClientStatus == SocketStatus.SOCKET_STATUS_CONNECTED)
            {
                log?.Print($"Sending LPEC message to <{this.targetName}>...");

                // ASCII encoding replaces any non-ASCII character with '?'.
                byte[] messageBytes = this.Combine(Encoding.ASCII.GetBytes(message), this.CRLF);

                var status = this.client.SendData(messageBytes, messageBytes.Length);
                if (status == SocketErrorCodes.SOCKET_OK)
                {
                    log?.Print($"LPEC message successfully sent to <{this.targetName}>: {message}");
                }
                else
                {
                    log?.Print($"Error sending LPEC message to <{this.targetName}>. Socket error code: " + status.ToString());
                }
            }
            else
            {
                log?.Print($"ERROR: Attempted to send LPEC command whilst client is not connect. Client status: {this.client.ClientStatus}");
            }
        }

        public bool Connected()
        {
            return this.client.ClientStatus == SocketStatus.SOCKET_STATUS_CONNECTED;
        }

        /// <summary>
        /// Joins the arrays in argument order. With no arguments it returns an empty array.
        /// </summary>
        private byte[] Combine(params byte[][] arrays)
        {
            byte[] rv = new byte[arrays.Sum(a => a.Length)];
            int offset = 0;
            foreach (byte[] array in arrays)
            {
                System.Buffer.BlockCopy(array, 0, rv, offset, array.Length);
                offset += array.Length;
            }
            return rv;
        }
    }

    // LPEC Client's Result/Error codes
    public enum LPEC_RESULT_CODES
    {
        LPEC_CLIENT_CONNECT_ERROR = -1,  // General error code for invalid connection status
        LPEC_CLIENT_SUCCESS = 0
    }
}
