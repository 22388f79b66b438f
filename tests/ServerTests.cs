/*
 * Tests the server side. BridgeEntry and BridgeService are run over the modem's serial path and
 * real TCP sockets. Also covered are the SMS phone-number rules, AddBridgeDialog's checks, and the
 * Server window from adding a bridge up to its log cap. Each test has its own modem from the field
 * initializer. Bridges come from NewBridge on a free TCP port and are disposed by using before
 * Dispose kills the modem.
 */
using System.Net.Sockets;
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using EthernetBridgeConnector;
using Xunit;

public class ServerTests : TestProfile
{
    private readonly StandInModem _modem = new();

    public override void Dispose()
    {
        _modem.Dispose();
        base.Dispose();
    }

    /// <summary>
    /// Every bridge here is named "Modem 1", which the log assertions expect, and runs at 115200
    /// baud, 8 data bits, no parity and one stop bit.
    /// </summary>
    private BridgeEntry NewBridge(string comPort) =>
        new("Modem 1", comPort, 115200, 8, "None", "1", StandInModem.FreeTcpPort());

    private static string ReadUntil(NetworkStream stream, string expected)
    {
        var text = "";
        var buffer = new byte[4096];
        // Each Read then waits at most five seconds and throws IOException on timeout, so a silent
        // bridge fails the test instead of hanging it.
        stream.ReadTimeout = 5000;
        while (!text.Contains(expected))
            text += Encoding.UTF8.GetString(buffer, 0, stream.Read(buffer, 0, buffer.Length));
        return text;
    }

    /// <summary>Lists the stand-in modem as the dialog's only serial port, selected.</summary>
    private void OfferModemPort(AddBridgeDialog dialog)
    {
        var ports = Find<ComboBox>(dialog, "CmbComPort");
        // Removes the ports the dialog listed itself, so the modem path is the only choice.
        ports.Items.Clear();
        ports.Items.Add(_modem.Port);
        ports.SelectedIndex = 0;
    }

    [AvaloniaFact]
    public async Task Bridge_Start_RelaysTcpClientAndModemAndStopClosesThem()
    {
        using var bridge = NewBridge(_modem.Port);
        bridge.StartAll();
        Assert.True(bridge.Service.IsSerialConnected);
        // Status joins the serial and TCP texts with a middle dot.
        Assert.Equal($"Connected {_modem.Port} · Listening on {bridge.TcpPort}", bridge.Status);

        using var first = new TcpClient("127.0.0.1", bridge.TcpPort);
        await Until(() => bridge.ClientCount == 1);
        first.GetStream().Write(Encoding.UTF8.GetBytes("AT"));
        // The reply starts with the command after "GSM: " and is complete once "OK" arrives.
        Assert.StartsWith("GSM: AT", ReadUntil(first.GetStream(), "OK"));
        first.Close();
        await Until(() => bridge.ClientCount == 0);

        using var second = new TcpClient("127.0.0.1", bridge.TcpPort);
        await Until(() => bridge.ClientCount == 1);
        bridge.StopAll();
        // A Read of 0 bytes shows that StopAll closed the connected client.
        Assert.Equal(0, second.GetStream().Read(new byte[16]));
        Assert.Equal((false, false, 0), (bridge.Service.IsListening, bridge.Service.IsSerialConnected, bridge.ClientCount));
        Assert.Equal("Disconnected · Stopped", bridge.Status);
    }

    [AvaloniaFact]
    public async Task SendSms_ModemRecordsNormalizedNumberAndText()
    {
        using var bridge = NewBridge(_modem.Port);
        var log = new List<string>();
        bridge.Logged += line => { lock (log) log.Add(line); };
        bridge.StartAll();

        bridge.Service.SendSms("09171234567", "Meeting at 3");

        await Until(() => _modem.Sms.Contains("SMS to +639171234567: Meeting at 3"));
        lock (log) Assert.Contains("[Modem 1] → GSM: AT+CMGF=1", log);
    }

    [AvaloniaFact]
    public void StartAll_MissingPort_ThrowsAndDoesNotListen()
    {
        using var bridge = NewBridge(_modem.Port + "-missing");
        // ConnectSerial throws on the missing path, and because it runs before StartServer, no
        // listener is opened.
        Assert.ThrowsAny<Exception>(bridge.StartAll);
        Assert.False(bridge.Service.IsListening);
    }

    [Fact]
    public void NormalizeSmsPhone_Rules()
    {
        // These cases show the rules. Surrounding spaces are trimmed and a number starting with +
        // is kept. 09171234567 drops its 0 and gains +63, and 9171234567 gains +63. Shorter
        // numbers, nine digits, or a non-digit leave the input unchanged.
        Assert.Equal("+15551234567", BridgeService.NormalizeSmsPhone(" +15551234567 "));
        Assert.Equal("+639171234567", BridgeService.NormalizeSmsPhone("09171234567"));
        Assert.Equal("+639171234567", BridgeService.NormalizeSmsPhone("9171234567"));
        Assert.Equal("0917123", BridgeService.NormalizeSmsPhone("0917123"));
        Assert.Equal("0917123456x", BridgeService.NormalizeSmsPhone("0917123456x"));
        Assert.Equal("917123456", BridgeService.NormalizeSmsPhone("917123456"));
        Assert.Equal("12345", BridgeService.NormalizeSmsPhone("12345"));
    }

    [AvaloniaFact]
    public void AddBridgeDialog_SuggestsNameAndPort_RefusesUsedTcpPortAndEmptyName()
    {
        // Per the checks below, 5000 is treated as used and 5001 is the prefilled port.
        var dialog = new AddBridgeDialog(new[] { "/dev/ttyUSB0" }, new[] { 5000 }, 5001);
        dialog.Show();
        Assert.Equal(("Modem 2", "5001"), (Find<TextBox>(dialog, "TxtName").Text, Find<TextBox>(dialog, "TxtTcpPort").Text));
        OfferModemPort(dialog);

        Find<TextBox>(dialog, "TxtTcpPort").Text = "5000";
        Click(ButtonWith(dialog, "Add"));
        Assert.Equal("TCP port 5000 is already used by another bridge.", MessageShown(dialog));

        Find<TextBox>(dialog, "TxtTcpPort").Text = "5001";
        Find<TextBox>(dialog, "TxtName").Text = "  ";
        Click(ButtonWith(dialog, "Add"));
        Assert.Equal("Enter a bridge name.", MessageShown(dialog));
        // A refused entry leaves the dialog open.
        Assert.True(dialog.IsVisible);
    }

    [AvaloniaFact]
    public async Task ServerWindow_AddStartSendCommandAndClearLog()
    {
        var window = new MainWindow();
        window.Show();
        Click(ButtonWith(window, "Add bridge"));
        var dialog = Assert.IsType<AddBridgeDialog>(Assert.Single(window.OwnedWindows));
        OfferModemPort(dialog);
        Find<TextBox>(dialog, "TxtTcpPort").Text = StandInModem.FreeTcpPort().ToString();
        Click(ButtonWith(dialog, "Add"));
        var bridges = Find<ListBox>(window, "LstBridges");
        // The new bridge shows up as the selection only after dispatcher work runs, so it is
        // polled.
        await Until(() => bridges.SelectedItem is BridgeEntry);
        var bridge = (BridgeEntry)bridges.SelectedItem!;

        Click(ButtonWith(window, "Start all"));
        Assert.True(bridge.Service.IsListening);
        var command = Find<TextBox>(window, "TxtCommand");
        Assert.True(command.IsEnabled);
        command.Text = "AT+CSQ";
        Click(Find<Button>(window, "BtnSend"));

        var log = (IList<LogEntry>)Find<ItemsControl>(window, "LstLog").ItemsSource!;
        // The sent command appears as a Gsm entry under the bridge name.
        await Until(() => log.Any(e => e.Kind == LogKind.Gsm && e.Bridge == "Modem 1" && e.Message.StartsWith("GSM → AT+CSQ")));
        Click(ButtonWith(window, "Clear"));
        Assert.Empty(log);

        Click(ButtonWith(window, "Stop all"));
        Assert.False(bridge.Service.IsSerialConnected);

        // The log keeps the newest 400 lines: the two of Stop all go first.
        for (var i = 0; i < 401; i++)
            bridge.Service.SendToSerial("AT");
        // The 401 failure lines push out the two Stop all lines and one failure line, leaving
        // exactly 400 failures.
        await Until(() => log.Count == 400 && log.All(e => e.Message == "Serial port not connected"));
        window.Close();
    }
}
