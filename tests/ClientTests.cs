/*
 * Runs BridgeClient against a real BridgeService in the same process. Each test gets its own modem
 * process, a server bridged to that modem's serial port on a free TCP port, and a client whose log
 * lines are collected. Replies arrive on other threads, so tests poll the log or the modem's SMS
 * list with Until. Dispose closes the client, then the server, then the modem.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using EthernetBridgeConnector;
using Xunit;

public class ClientTests : TestProfile
{
    private readonly StandInModem _modem = new();
    private readonly BridgeService _server = new("Modem 1");
    private readonly BridgeClient _client = new();
    private readonly List<string> _log = new();

    public ClientTests()
    {
        _server.ConnectSerial(_modem.Port, 115200, 8, "None", "1");
        _server.StartServer(StandInModem.FreeTcpPort());
        // Logged can fire off the test thread, so the list is locked here and in Logged(start).
        _client.Logged += line => { lock (_log) _log.Add(line); };
    }

    /// <summary>
    /// Matches by prefix, since a logged reply line may carry more text after the expected start.
    /// </summary>
    private bool Logged(string start)
    {
        lock (_log) return _log.Any(l => l.StartsWith(start));
    }

    public override void Dispose()
    {
        _client.Dispose();
        _server.Dispose();
        _modem.Dispose();
        base.Dispose();
    }

    [AvaloniaFact]
    public async Task Client_SendCommandGetsModemReply_DisconnectReportsIt()
    {
        var changes = new List<bool>();
        _client.ConnectionChanged += (_, ok) => changes.Add(ok);
        _client.Connect("127.0.0.1", _server.TcpPort);
        _client.SendCommand("AT");
        await Until(() => Logged("Server: GSM: AT"));

        _client.Disconnect();
        // Exactly one true on Connect and one false on Disconnect.
        Assert.Equal(new[] { true, false }, changes);
        Assert.False(_client.IsConnected);
    }

    [AvaloniaFact]
    public async Task Client_SendSms_ReachesModemWithNormalizedNumber()
    {
        _client.Connect("127.0.0.1", _server.TcpPort);
        _client.SendSms("09171234567", "Class starts at 8");
        // By the time the SMS reaches the modem, 09171234567 has become +639171234567.
        await Until(() => _modem.Sms.Contains("SMS to +639171234567: Class starts at 8"));
    }

    [AvaloniaFact]
    public async Task ClientWindow_RefusesBadPort_ReportsFailure_ConnectsSendsAndClears()
    {
        var window = new ClientWindow();
        window.Show();
        var port = Find<TextBox>(window, "TxtPort");
        var connect = Find<Button>(window, "BtnConnect");
        var log = Find<TextBox>(window, "TxtLog");

        port.Text = "70000";
        Click(connect);
        // 70000 is above 65535, so it is refused before connecting, and the message appears in a
        // window owned by the client window.
        Assert.Equal("Enter a valid TCP port (1–65535).", MessageShown(window));

        port.Text = StandInModem.FreeTcpPort().ToString();
        Click(connect);
        // A port just freed by FreeTcpPort has no listener, so the failure goes only to the log.
        Assert.Contains("] Connection failed: ", log.Text);

        port.Text = _server.TcpPort.ToString();
        Click(connect);
        var status = Find<TextBlock>(window, "LblStatus");
        await Until(() => status.Text == $"Status: Connected to 127.0.0.1:{_server.TcpPort}");
        Find<TextBox>(window, "TxtCommand").Text = "AT+CSQ";
        Click(Find<Button>(window, "BtnSend"));
        await Until(() => log.Text!.Contains("Server: GSM: AT+CSQ"));

        Click(ButtonWith(window, "Clear"));
        Assert.Equal("", log.Text);
        // The same button disconnects while connected.
        Click(connect);
        await Until(() => status.Text == "Status: Disconnected");
        window.Close();
    }

    [AvaloniaFact]
    public async Task SmsDialog_EmptyNumberClosesWithNoResult()
    {
        var owner = new Window();
        owner.Show();
        var dialog = new SmsDialog();
        // The task completes only when the dialog closes, so the fields are filled after
        // ShowDialog starts.
        var result = dialog.ShowDialog<SmsDialog.Result?>(owner);
        Find<TextBox>(dialog, "TxtMessage").Text = "Hello";
        Click(ButtonWith(dialog, "Send"));
        Assert.Null(await result);

        dialog = new SmsDialog();
        result = dialog.ShowDialog<SmsDialog.Result?>(owner);
        Find<TextBox>(dialog, "TxtPhone").Text = " 0917 ";
        Find<TextBox>(dialog, "TxtMessage").Text = "Hello";
        Click(ButtonWith(dialog, "Send"));
        // The number is only trimmed here, not normalized.
        Assert.Equal(new SmsDialog.Result("0917", "Hello"), await result);
    }
}
