/*
 * Bridges a serial GSM modem and any number of TCP clients. StartServer runs a listener thread
 * that wraps each accepted socket in a ServerClientHandler on its own thread and records it in
 * _connectedClients. ConnectSerial opens the port and runs a reader thread that polls the modem
 * and broadcasts its output to every recorded client. Commands reach the modem through
 * SendToSerial or the timed SMS sequence in SendSms, both serialized by _serialWriteLock. The
 * volatile _isListening and _isSerialConnected flags are how stopping and disconnecting tell the
 * background loops to end, and state changes are reported through events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace EthernetBridgeConnector
{
    public sealed class BridgeService : IDisposable
    {
        private SerialPort? _serialPort;
        private TcpListener? _tcpListener;
        private Thread? _listenerThread;
        private Thread? _serialReaderThread;
        private volatile bool _isListening;
        private volatile bool _isSerialConnected;
        private bool _disposed;

        /// <summary>
        /// Guarded by locking the list itself; loops work on SnapshotClients copies so clients can
        /// be disconnected without holding the lock.
        /// </summary>
        private readonly List<ServerClientHandler> _connectedClients = new();
        /// <summary>
        /// Serializes every write to the serial port, so an SMS sequence from SendSms cannot
        /// interleave with single commands from SendToSerial.
        /// </summary>
        private readonly object _serialWriteLock = new();

        public event Action<string>? Logged;
        public event Action? ClientsChanged;
        public event Action<string, bool>? ServerStatusChanged; // status, isListening
        public event Action<string, bool>? SerialStatusChanged;

        public BridgeService(string name)
        {
            // Blank or whitespace names fall back to "Bridge"; Name prefixes every log line.
            Name = string.IsNullOrWhiteSpace(name) ? "Bridge" : name.Trim();
        }

        public string Name { get; }
        public int TcpPort { get; private set; }
        public string? SerialPortName { get; private set; }
        public int BaudRate { get; private set; }
        public bool IsListening => _isListening;
        public bool IsSerialConnected => _isSerialConnected;

        public IReadOnlyList<string> GetClientEndpoints()
        {
            // Returns a copy, so callers can enumerate it while clients connect or leave.
            lock (_connectedClients)
                return _connectedClients.Select(c => c.ClientEndPoint).ToList();
        }

        public int ClientCount
        {
            get
            {
                lock (_connectedClients)
                    return _connectedClients.Count;
            }
        }

        public static string[] GetSerialPorts() => SerialPort.GetPortNames();

        public void StartServer(int port)
        {
            if (port < 1 || port > 65535)
                throw new ArgumentOutOfRangeException(nameof(port), "Port must be 1–65535.");
            if (_isListening) return;

            // IPAddress.Any accepts connections on every local interface. Start throws if the port
            // is in use, before any flag or property changes.
            _tcpListener = new TcpListener(IPAddress.Any, port);
            _tcpListener.Start();
            _isListening = true;
            TcpPort = port;

            _listenerThread = new Thread(ListenForClients) { IsBackground = true };
            _listenerThread.Start();

            RaiseServerStatus($"Listening on {port}", true);
            Log($"TCP listening on port {port}");
        }

        public void StopServer()
        {
            if (!_isListening && _tcpListener == null) return;

            // Clearing the flag and stopping the listener makes the blocked AcceptTcpClient throw,
            // which ends ListenForClients.
            _isListening = false;
            try
            {
                _tcpListener?.Stop();
            }
            catch { /* ignore */ }

            _tcpListener = null;
            // Clients are disconnected from a snapshot outside the lock, then the list is cleared
            // so no handler stays recorded.
            var toStop = SnapshotClients();
            foreach (var c in toStop)
                c.Disconnect();

            lock (_connectedClients)
                _connectedClients.Clear();

            RaiseClientsChanged();
            RaiseServerStatus("Stopped", false);
            Log("TCP stopped");
        }

        public void ConnectSerial(string portName, int baudRate, int dataBits, string parity, string stopBits)
        {
            if (string.IsNullOrWhiteSpace(portName))
                throw new ArgumentException("Select a COM / serial port.", nameof(portName));
            if (_isSerialConnected) return;

            // Enum.Parse accepts a Parity name in any case, such as "even", and throws on anything
            // else. Any stopBits other than "2" gives one stop bit. A write blocked longer than
            // 1000 ms throws a TimeoutException, which the senders catch and log.
            _serialPort = new SerialPort
            {
                PortName = portName,
                BaudRate = baudRate,
                DataBits = dataBits,
                Parity = Enum.Parse<Parity>(parity, true),
                StopBits = stopBits == "2" ? StopBits.Two : StopBits.One,
                Handshake = Handshake.None,
                ReadTimeout = 500,
                WriteTimeout = 1000,
                NewLine = "\r\n",
                Encoding = Encoding.UTF8,
            };

            // Open throws if the port is missing or busy; the reader thread and status event
            // follow only on success.
            _serialPort.Open();
            _isSerialConnected = true;
            SerialPortName = _serialPort.PortName;
            BaudRate = _serialPort.BaudRate;

            _serialReaderThread = new Thread(ReadSerialData) { IsBackground = true };
            _serialReaderThread.Start();

            RaiseSerialStatus("Connected " + _serialPort.PortName, true);
            Log($"Serial connected: {_serialPort.PortName} @ {_serialPort.BaudRate}");
        }

        public void DisconnectSerial()
        {
            if (!_isSerialConnected && _serialPort == null) return;
            // Clearing the flag first lets ReadSerialData leave its loop, and closing the port
            // makes a pending read throw, which it also treats as the end.
            _isSerialConnected = false;
            try
            {
                _serialPort?.Close();
                _serialPort?.Dispose();
            }
            catch { /* ignore */ }

            _serialPort = null;
            RaiseSerialStatus("Disconnected", false);
            Log("Serial disconnected");
        }

        public void SendToSerial(string command)
        {
            if (!_isSerialConnected || _serialPort is null || !_serialPort.IsOpen)
            {
                Log("Serial port not connected");
                return;
            }

            lock (_serialWriteLock)
            {
                try
                {
                    // The port is read once into sp inside the lock, so a concurrent
                    // DisconnectSerial nulling the field cannot break the code between the check
                    // and the write.
                    var sp = _serialPort;
                    if (sp == null || !sp.IsOpen)
                    {
                        Log("Serial port not connected");
                        return;
                    }

                    // A lone Ctrl+Z goes out as one raw byte with no carriage return, since it
                    // ends SMS text rather than forming a command line.
                    if (command.Length == 1 && command[0] == '\x1A')
                    {
                        sp.Write(new byte[] { 0x1A }, 0, 1);
                        Log("→ GSM: ^Z (Ctrl+Z)");
                        return;
                    }

                    // Embedded CR and LF are removed and a single CR appended; "AT\r\n" becomes
                    // "AT\r", and multi-line input is joined into one line. The log shows the
                    // command as received.
                    var cleanCommand = command.Replace("\r", "").Replace("\n", "");
                    sp.Write(cleanCommand + "\r");
                    Log("→ GSM: " + command);
                }
                catch (Exception ex)
                {
                    Log("Error sending to GSM: " + ex.Message);
                }
            }
        }

        public void SendSms(string phoneNumber, string message)
        {
            if (!_isSerialConnected)
            {
                Log("Serial port not connected");
                return;
            }

            // The lock is held through the whole sequence, pauses included (about 2.3 s), so other
            // writes wait until the SMS is complete.
            lock (_serialWriteLock)
            {
                if (!_isSerialConnected || _serialPort is null || !_serialPort.IsOpen)
                {
                    Log("Serial port not connected");
                    return;
                }

                var to = NormalizeSmsPhone(phoneNumber);
                if (to != phoneNumber.Trim())
                    Log($"SMS number normalized: {phoneNumber} → {to}");
                Log($"Sending SMS to {to}: {message}");
                try
                {
                    // The first failing write aborts the remaining steps and the error is logged.
                    WriteSerialUnlocked("AT+CMGF=1");
                    Thread.Sleep(400);
                    WriteSerialUnlocked($"AT+CMGS=\"{to}\"");
                    Thread.Sleep(1500);
                    WriteSerialUnlocked(message);
                    Thread.Sleep(400);
                    WriteSerialUnlocked("\x1A");
                    Log("SMS command sequence sent");
                }
                catch (Exception ex)
                {
                    Log("Error sending SMS: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Callers must hold _serialWriteLock. Unlike SendToSerial it throws on a closed port
        /// instead of logging, so SendSms stops at the first failed step.
        /// </summary>
        private void WriteSerialUnlocked(string command)
        {
            var sp = _serialPort;
            if (sp == null || !sp.IsOpen)
                throw new InvalidOperationException("Serial port not connected");

            if (command.Length == 1 && command[0] == '\x1A')
            {
                sp.Write(new byte[] { 0x1A }, 0, 1);
                Log("→ GSM: ^Z (Ctrl+Z)");
                return;
            }

            var cleanCommand = command.Replace("\r", "").Replace("\n", "");
            sp.Write(cleanCommand + "\r");
            Log("→ GSM: " + command);
        }

        internal void Log(string message)
        {
            Logged?.Invoke($"[{Name}] {message}");
        }

        internal void RemoveClient(ServerClientHandler client)
        {
            // Removing a handler that is not in the list changes nothing, but ClientsChanged is
            // still raised and the disconnect still logged.
            lock (_connectedClients)
                _connectedClients.Remove(client);
            RaiseClientsChanged();
            Log($"Client disconnected: {client.ClientEndPoint}");
        }

        internal void BroadcastToClients(string message)
        {
            // A failing client is disconnected and the loop goes on with the rest; the snapshot
            // keeps iteration valid if that disconnect changes the list.
            foreach (var client in SnapshotClients())
            {
                try
                {
                    client.SendMessage(message);
                }
                catch (Exception ex)
                {
                    Log("Error sending to client: " + ex.Message);
                    client.Disconnect();
                }
            }
        }

        private ServerClientHandler[] SnapshotClients()
        {
            lock (_connectedClients)
                return _connectedClients.ToArray();
        }

        private void RaiseClientsChanged() => ClientsChanged?.Invoke();

        private void RaiseServerStatus(string status, bool ok) => ServerStatusChanged?.Invoke(status, ok);
        private void RaiseSerialStatus(string status, bool ok) => SerialStatusChanged?.Invoke(status, ok);

        private void ReadSerialData()
        {
            try
            {
                // ReadExisting returns whatever is buffered, not whole lines, so one chunk may
                // hold several modem lines or part of one; it is trimmed and broadcast as is.
                // Whitespace-only chunks such as a bare CRLF are dropped. IOException or
                // InvalidOperationException, as when the port is closed, end the loop.
                while (_isSerialConnected && _serialPort is not null && _serialPort.IsOpen)
                {
                    try
                    {
                        var data = _serialPort.ReadExisting();
                        if (!string.IsNullOrEmpty(data))
                        {
                            var line = data.Trim();
                            if (line.Length > 0)
                            {
                                Log($"GSM → {line}");
                                BroadcastToClients("GSM: " + line);
                            }
                        }

                        // Polling every 50 ms instead of blocking means a cleared
                        // _isSerialConnected is noticed within that time.
                        Thread.Sleep(50);
                    }
                    catch (IOException) { break; }
                    catch (InvalidOperationException) { break; }
                }
            }
            catch (Exception ex)
            {
                if (_isSerialConnected) Log("Serial read error: " + ex.Message);
            }
        }

        private void ListenForClients()
        {
            while (_isListening)
            {
                // SocketException or ObjectDisposedException comes from the listener being stopped
                // and ends the loop; any other error is logged and accepting continues.
                try
                {
                    if (_tcpListener == null) break;
                    var tcpClient = _tcpListener.AcceptTcpClient();
                    string endpoint;
                    // The peer may already have closed the socket; RemoteEndPoint then throws and
                    // "?" is used.
                    try { endpoint = tcpClient.Client.RemoteEndPoint?.ToString() ?? "?"; }
                    catch (ObjectDisposedException) { endpoint = "?"; }

                    // The handler is recorded before its thread starts, so StopServer and
                    // BroadcastToClients see it at once.
                    var handler = new ServerClientHandler(tcpClient, this);
                    lock (_connectedClients)
                        _connectedClients.Add(handler);

                    new Thread(handler.HandleClient) { IsBackground = true }.Start();
                    RaiseClientsChanged();
                    Log($"Client connected: {endpoint}");
                }
                catch (SocketException)
                {
                    break;
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    Log("Error accepting client: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Normalizes user input for GSM AT+CMGS, converting local formats (09…, 9…) to international (+63…).
        /// </summary>
        public static string NormalizeSmsPhone(string raw)
        {
            // A number starting with "+" is returned trimmed. "09171234567" drops its leading 0
            // and, with 10 digits left, becomes "+639171234567"; a bare 10-digit "9171234567"
            // gives the same result. Anything else, such as "0917-123-4567" with dashes, is
            // returned trimmed and unchanged.
            var trimmed = raw.Trim();
            if (trimmed.StartsWith("+", StringComparison.Ordinal))
                return trimmed;
            if (trimmed.StartsWith("09", StringComparison.Ordinal))
            {
                var rest = trimmed[1..];
                // After the 0 is dropped 9 or 10 digits must remain, so only 10- or 11-character
                // inputs qualify here.
                if (rest.Length is >= 9 and <= 10 && rest.All(char.IsDigit))
                    return "+63" + rest;
            }

            if (trimmed.StartsWith("9", StringComparison.Ordinal) && trimmed.Length == 10 && trimmed.All(char.IsDigit))
                return "+63" + trimmed;

            return trimmed;
        }

        public void Dispose()
        {
            // A repeat call returns at once; the server is stopped before the serial port is
            // closed.
            if (_disposed) return;
            _disposed = true;
            StopServer();
            DisconnectSerial();
        }
    }
}
