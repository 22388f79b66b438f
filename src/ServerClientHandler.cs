using System;
using System.Net.Sockets;
using System.Threading;

namespace EthernetBridgeConnector
{
    public sealed class ServerClientHandler
    {
        public TcpClient Client {get;}
        public string ClientEndPoint { get; }
        private NetworkStream? _stream;
        private readonly BridgeService _bridge;
        private int _disconnectGate;

        public ServerClientHandler(TcpClient client, BridgeService bridge)
        {
            Client = client;
            ClientEndPoint = client.Client.RemoteEndPoint?.ToString() ?? "?";
            _stream = client.GetStream();
            _bridge = bridge;
        }

        public void HandleClient()
        {
            try 
            {
                var stream = _stream;
                if (stream == null) return; // Disconnected before we started
                byte[] buffer = new byte[4096];
                // One decoder for the whole connection keeps a multi-byte UTF-8 character that is
                // split across two reads until its last byte arrives.
                var decoder = System.Text.Encoding.UTF8.GetDecoder();
                char[] chars = new char[System.Text.Encoding.UTF8.GetMaxCharCount(buffer.Length)];
                while (Client.Connected)
                {
                    // Blocks until data arrives; a read of zero bytes means the peer closed, which
                    // ends the loop.
                    int bytesRead = stream.Read(buffer, 0, buffer.Length);
                    if (bytesRead == 0)
                        break; // client closed connection
                    string received = new string(chars, 0, decoder.GetChars(buffer, 0, bytesRead, chars, 0));
                    _bridge.Log($"Client {ClientEndPoint}: {received}");
                    // Forward to serial port
                    _bridge.SendToSerial(received.Trim());
                }
            } 
            catch (Exception ex) 
            { 
                _bridge.Log($"Error handling client {ClientEndPoint}: {ex.Message}"); 
            }
            finally 
            { 
                // Runs on every exit path, normal close or exception, so the client is always
                // removed from the bridge.
                Disconnect(); 
            }
        }

        /// <summary>
        /// Returns silently once Disconnect has begun, also when it closes the stream mid-write.
        /// </summary>
        public void SendMessage(string message) 
        {
            var stream = _stream;
            if (stream is null) return;
            byte[] data = System.Text.Encoding.UTF8.GetBytes(message);
            try
            {
                stream.Write(data, 0, data.Length);
            }
            catch (Exception) when (Volatile.Read(ref _disconnectGate) != 0)
            {
                // Disconnect closed the stream during the write.
            }
        }

        public void Disconnect()
        {
            // Reentrant-safe: the handler thread's finally-block calls us,
            // and other callers may too. Run once.
            if (Interlocked.Exchange(ref _disconnectGate, 1) != 0) return;

            try
            {
                // The stream is nulled after closing so HandleClient and SendMessage see it as
                // gone.
                _stream?.Close(); 
                _stream = null; 
                Client.Close(); 
                // Called inside the gate, so the bridge sees at most one removal per handler even
                // when several threads disconnect.
                _bridge.RemoveClient(this);
            } 
            catch (Exception ex) 
            { 
                _bridge.Log($"Error disconnecting client: {ex.Message}"); 
            }
        }
    }
}
