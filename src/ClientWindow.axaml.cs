/*
 * Runs a window that connects a BridgeClient to a server and sends it commands and SMS requests.
 * The connect button checks the port before connecting, or disconnects when a connection is
 * already open. The client's Logged and ConnectionChanged events are posted to the UI thread,
 * where they add timestamped log lines and switch which inputs are enabled. Commands are sent by
 * button or Enter. SMS requests come from a modal dialog and are sent on a worker thread. The
 * client is disposed when the window closes.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using System.Globalization;
using System;
using System.Threading.Tasks;

namespace EthernetBridgeConnector;

/// <summary>
/// TCP client UI. Connects to the bridge server and sends AT-style commands and SMS requests.
/// </summary>
public partial class ClientWindow : Window
{
    private static readonly IBrush StatusOk = new SolidColorBrush(Color.Parse("#1D4ED8"));
    private static readonly IBrush StatusBad = new SolidColorBrush(Color.Parse("#B91C1C"));

    private readonly BridgeClient _client = new();

    public ClientWindow()
    {
        InitializeComponent();

        // The client may raise these events off the UI thread, so each handler posts to the
        // dispatcher before it touches any control.
        _client.Logged += msg => Dispatcher.UIThread.Post(() => AppendLog(msg));
        _client.ConnectionChanged += (status, ok) => Dispatcher.UIThread.Post(() =>
        {
            LblStatus.Text = $"Status: {status}";
            LblStatus.Foreground = ok ? StatusOk : StatusBad;
            SetConnectedUi(ok);
        });

        Closed += (_, _) => _client.Dispose();
    }

    private void OnConnectClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (!_client.IsConnected)
            {
                // A blank or null box fails TryParse, and the range check rejects values such as
                // "0" or "70000" before any connect attempt is made.
                if (!int.TryParse(TxtPort.Text?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var port) ||
                    port < 1 || port > 65535)
                {
                    MessageBox.Show(this, "Enter a valid TCP port (1–65535).", "Invalid port");
                    return;
                }

                // A null IP box is passed as an empty string. Any exception Connect throws is
                // caught below and shown to the user.
                _client.Connect(TxtServerIp.Text ?? "", port);
            }
            else
            {
                _client.Disconnect();
            }
        }
        catch (Exception ex)
        {
            AppendLog($"Connection failed: {ex.Message}");
            MessageBox.Show(this, ex.Message, "Connection Error");
        }
    }

    private void SetConnectedUi(bool connected)
    {
        BtnConnect.Content = connected ? "Disconnect" : "Connect";
        // Only one of the two style classes is set at a time, so the button's look matches its
        // current action.
        BtnConnect.Classes.Set("accent", !connected);
        BtnConnect.Classes.Set("danger", connected);

        TxtServerIp.IsEnabled = !connected;
        TxtPort.IsEnabled = !connected;

        TxtCommand.IsEnabled = connected;
        BtnSend.IsEnabled = connected;
        BtnSms.IsEnabled = connected;
    }

    private void OnSendClick(object? sender, RoutedEventArgs e) => SendCommand();

    private void OnCommandKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            SendCommand();
            // Marking the key as handled stops Enter from being processed further once the command
            // has been sent.
            e.Handled = true;
        }
    }

    private void SendCommand()
    {
        var cmd = TxtCommand.Text?.Trim();
        // Blank input is ignored and the box keeps its text, so nothing empty is ever sent.
        if (string.IsNullOrWhiteSpace(cmd)) return;
        _client.SendCommand(cmd);
        TxtCommand.Text = "";
    }

    private async void OnSmsClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            var result = await new SmsDialog().ShowDialog<SmsDialog.Result?>(this);
            if (result == null) return; // User cancelled

            // Do the work off the UI thread so the window doesn’t freeze during socket write
            await Task.Run(() => _client.SendSms(result.Phone, result.Message));
        }
        catch (Exception ex)
        {
            AppendLog($"Error in SMS dialog: {ex.Message}");
        }
    }

    private void OnClearClick(object? sender, RoutedEventArgs e) => TxtLog.Text = "";

    private void AppendLog(string message)
    {
        // The time uses the local clock in 24-hour form, for example 14:05:09.
        var ts = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        TxtLog.Text += $"[{ts}] {message}{Environment.NewLine}";
        // Moving the caret to the end keeps the newest log line in view.
        TxtLog.CaretIndex = TxtLog.Text?.Length ?? 0;
    }
}
