using System.ComponentModel;

namespace EthernetBridgeConnector;

/// <summary>
/// One bridge of the Server window: a serial port and a TCP port joined by its own BridgeService.
/// </summary>
public sealed class BridgeEntry : INotifyPropertyChanged, IDisposable
{
    private readonly int _baudRate;
    private readonly int _dataBits;
    private readonly string _parity;
    private readonly string _stopBits;
    private string _serialStatus = "Serial off";
    private string _serverStatus = "TCP off";

    public BridgeEntry(string name, string comPort, int baudRate, int dataBits, string parity, string stopBits, int tcpPort)
    {
        ComPort = comPort;
        TcpPort = tcpPort;
        _baudRate = baudRate;
        _dataBits = dataBits;
        _parity = parity;
        _stopBits = stopBits;
        Service = new BridgeService(name);
        Service.Logged += msg => Logged?.Invoke(msg);
        Service.ClientsChanged += () => OnPropertyChanged(nameof(ClientCount));
        Service.SerialStatusChanged += (status, _) =>
        {
            _serialStatus = status;
            OnPropertyChanged(nameof(Status));
        };
        Service.ServerStatusChanged += (status, _) =>
        {
            _serverStatus = status;
            OnPropertyChanged(nameof(Status));
        };
    }

    public event Action<string>? Logged;
    public event PropertyChangedEventHandler? PropertyChanged;

    public BridgeService Service { get; }
    public string Name => Service.Name;
    public string ComPort { get; }
    public int TcpPort { get; }
    public int ClientCount => Service.ClientCount;

    /// <summary>The card's text: the serial state, then the TCP state.</summary>
    public string Status => $"{_serialStatus} · {_serverStatus}";

    /// <summary>Opens the serial port, then listens on the TCP port; a failure is thrown to the caller.</summary>
    public void StartAll()
    {
        Service.ConnectSerial(ComPort, _baudRate, _dataBits, _parity, _stopBits);
        Service.StartServer(TcpPort);
    }

    public void StopAll()
    {
        Service.StopServer();
        Service.DisconnectSerial();
    }

    public void Dispose() => Service.Dispose();

    private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
