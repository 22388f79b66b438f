/*
 * Connects to a bridge server over TCP, sends text commands as raw UTF-8, and reports whatever the
 * server sends back through the Logged event. Connect opens the socket and starts a background
 * receive thread. That thread and Disconnect share the _connected flag, which tells the loop when
 * to stop and whether a closing error is expected. SendSms builds a timed sequence of AT commands
 * from SendCommand calls, so a send failure disconnects and the remaining steps log "Not
 * connected" instead of throwing.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace EthernetBridgeConnector
{
    /// <summary>TCP client (multiple clients allowed per server).</summary>
    public sealed class BridgeClient : IDisposable
    {
        private TcpClient? _tcp;
        private NetworkStream? _stream;
        private Thread? _receiveThread;
        /// <summary>
        /// Volatile so the receive thread sees a Disconnect made on another thread.
        /// </summary>
        private volatile bool _connected;
        private bool _disposed;

        public event Action<string>? Logged;
        public event Action<string, bool>? ConnectionChanged; // message, isConnected

        public bool IsConnected => _connected;

        public void Connect(string host, int port)
        {
            if (port < 1 || port > 65535)
                throw new ArgumentOutOfRangeException(nameof(port), "Port must be 1–65535.");
            if (string.IsNullOrWhiteSpace(host))
                throw new ArgumentException("Enter the server IP address.", nameof(host));
            // A second Connect while connected returns silently, even if host or port differ.
            if (_connected) return;

            var tcp = new TcpClient();
            try
            {
                tcp.Connect(host.Trim(), port);
            }
            catch
            {
                tcp.Dispose();
                throw;
            }
            _tcp = tcp;
            _stream = tcp.GetStream();
            _connected = true;

            _receiveThread = new Thread(ReceiveLoop) { IsBackground = true };
            _receiveThread.Start();

            RaiseConnection($"Connected to {host.Trim()}:{port}", true);
            Log($"Connected to bridge server {host.Trim()}:{port}");
        }

        public void Disconnect()
        {
            if (!_connected && _tcp == null) return;
            _connected = false;
            try
            {
                _stream?.Close();
                _tcp?.Close();
            }
            catch { /* ignore */ }
            _stream = null;
            _tcp = null;
            RaiseConnection("Disconnected", false);
            Log("Disconnected from bridge server");
        }

        /// <summary>
        /// No line terminator is added; the bytes go out exactly as given.
        /// </summary>
        public void SendCommand(string command)
        {
            if (!_connected || _stream == null)
            {
                Log("Not connected to server");
                return;
            }

            try
            {
                var data = Encoding.UTF8.GetBytes(command);
                _stream.Write(data, 0, data.Length);
                Log("Sent: " + command);
            }
            catch (Exception ex)
            {
                Log("Send failed: " + ex.Message);
                Disconnect();
            }
        }

        public void SendSms(string phoneNumber, string message)
        {
            if (!_connected)
            {
                Log("Not connected to server");
                return;
            }

            var to = BridgeService.NormalizeSmsPhone(phoneNumber);
            if (to != phoneNumber.Trim())
                Log($"SMS number normalized: {phoneNumber} → {to}");
            Log($"Sending SMS to {to}: {message}");
            // The pauses give the modem time to answer each step. Ctrl+Z (0x1A) ends the message
            // text after AT+CMGS, as GSM text-mode SMS expects.
            SendCommand("AT+CMGF=1");
            Thread.Sleep(400);
            SendCommand($"AT+CMGS=\"{to}\"");
            Thread.Sleep(1500);
            SendCommand(message);
            Thread.Sleep(400);
            SendCommand("\x1A");
            Log("SMS command sequence sent");
        }

        private void ReceiveLoop()
        {
            var buffer = new byte[4096];
            // The decoder keeps an incomplete multi-byte UTF-8 sequence between reads, so a
            // character split across two reads is still decoded. chars is sized by GetMaxCharCount
            // so one full buffer always fits.
            var decoder = Encoding.UTF8.GetDecoder();
            var chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
            try
            {
                while (_connected && _tcp != null && _tcp.Connected && _stream != null)
                {
                    var bytesRead = _stream.Read(buffer, 0, buffer.Length);
                    // Zero bytes means the server closed the connection.
                    if (bytesRead == 0) break;
                    var response = new string(chars, 0, decoder.GetChars(buffer, 0, bytesRead, chars, 0));
                    Log("Server: " + response);
                }
            }
            catch (Exception ex)
            {
                // Disconnect clears _connected before closing the stream, so the exception caused
                // by that close is not logged and Disconnect is not run a second time.
                if (_connected) Log("Receive error: " + ex.Message);
            }
            finally
            {
                if (_connected) Disconnect();
            }
        }

        private void Log(string message) => Logged?.Invoke(message);

        private void RaiseConnection(string status, bool ok) => ConnectionChanged?.Invoke(status, ok);

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            Disconnect();
        }
    }
}
