/*
 * Manages a list of bridge entries, each pairing a COM port with a TCP port, and shows details for
 * the one selected in LstBridges. Bridges are created through AddBridgeDialog and started, stopped
 * or removed one at a time from per-row buttons, or all at once. RefreshSelectedUi rebuilds the
 * selection panel after every action and whenever the selected bridge raises PropertyChanged. Each
 * bridge's Logged messages, and the window's own messages, go into a timestamped log that is
 * capped in size. Closing the window disposes every bridge.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace EthernetBridgeConnector;

public partial class MainWindow : Window
{
    /// <summary>
    /// Once the log passes this count, AppendLog drops entries from the front until it is back at
    /// the cap.
    /// </summary>
    private const int MaxLogEntries = 400;
    private readonly ObservableCollection<BridgeEntry> _bridges = new();
    private readonly ObservableCollection<LogEntry> _logs = new();

    public MainWindow()
    {
        InitializeComponent();
        LstBridges.ItemsSource = _bridges;
        LstLog.ItemsSource = _logs;
        // Iterates a copy of the list to dispose each bridge, then empties the collection.
        Closed += (_, _) =>
        {
            foreach (var bridge in _bridges.ToList())
                bridge.Dispose();
            _bridges.Clear();
        };
        UpdateBridgeCount();
        AppendLog("Ready.");
    }

    private BridgeEntry? Selected => LstBridges.SelectedItem as BridgeEntry;

    private async void OnAddBridge(object? sender, RoutedEventArgs e)
    {
        // The suggested port is one above the highest port in use. For example, bridges on 5000
        // and 5003 give 5004, and with no bridges it is 5000. The dialog also receives the COM and
        // TCP ports already taken.
        var defaultPort = 5000;
        if (_bridges.Count > 0)
            defaultPort = _bridges.Max(b => b.TcpPort) + 1;

        var dialog = new AddBridgeDialog(_bridges.Select(b => b.ComPort), _bridges.Select(b => b.TcpPort), defaultPort);
        var result = await dialog.ShowDialog<AddBridgeDialog.Result?>(this);
        if (result is null)
            return;

        var entry = new BridgeEntry(
            result.Name, result.ComPort, result.BaudRate,
            result.DataBits, result.Parity, result.StopBits, result.TcpPort);

        // Both handlers post their work through Dispatcher.UIThread, so controls and the log
        // collection are only touched on the UI thread, whichever thread raises the event.
        entry.Logged += msg => Dispatcher.UIThread.Post(() => AppendLog(msg));
        entry.PropertyChanged += (_, _) =>
        {
            Dispatcher.UIThread.Post(() =>
            {
                // The selection is checked when the posted work runs, so a change to a bridge that
                // is no longer selected does not redraw the panel.
                if (Selected == entry)
                    RefreshSelectedUi();
            });
        };

        _bridges.Add(entry);
        LstBridges.SelectedItem = entry;
        UpdateBridgeCount();
        AppendLog($"[{entry.Name}] Added {entry.ComPort} ↔ TCP {entry.TcpPort}");
    }

    private void OnStartAll(object? sender, RoutedEventArgs e)
    {
        // Each bridge has its own try/catch, so one bridge failing to start only logs an error and
        // the remaining bridges are still attempted.
        foreach (var bridge in _bridges)
        {
            try { bridge.StartAll(); }
            catch (Exception ex) { AppendLog($"[{bridge.Name}] Start failed: {ex.Message}"); }
        }
        RefreshSelectedUi();
    }

    private void OnStopAll(object? sender, RoutedEventArgs e)
    {
        foreach (var bridge in _bridges)
        {
            try { bridge.StopAll(); }
            catch (Exception ex) { AppendLog($"[{bridge.Name}] Stop failed: {ex.Message}"); }
        }
        RefreshSelectedUi();
    }

    private void OnBridgeStart(object? sender, RoutedEventArgs e)
    {
        // The per-row buttons carry their bridge in Tag. A click whose sender is not a Button
        // holding a BridgeEntry is ignored.
        if ((sender as Button)?.Tag is not BridgeEntry bridge)
            return;
        try
        {
            bridge.StartAll();
            RefreshSelectedUi();
        }
        catch (Exception ex)
        {
            AppendLog($"[{bridge.Name}] Start failed: {ex.Message}");
            // A single start failure is also shown in a message box, while a failed stop is only
            // logged.
            MessageBox.Show(this, ex.Message, "Start bridge");
        }
    }

    private void OnBridgeStop(object? sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not BridgeEntry bridge)
            return;
        try
        {
            bridge.StopAll();
            RefreshSelectedUi();
        }
        catch (Exception ex) { AppendLog($"[{bridge.Name}] Stop failed: {ex.Message}"); }
    }

    private void OnBridgeRemove(object? sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not BridgeEntry bridge)
            return;
        // The bridge is disposed before it is removed from the list and its removal is logged.
        bridge.Dispose();
        _bridges.Remove(bridge);
        UpdateBridgeCount();
        RefreshSelectedUi();
        AppendLog($"[{bridge.Name}] Removed");
    }

    private void OnBridgeSelectionChanged(object? sender, SelectionChangedEventArgs e) =>
        RefreshSelectedUi();

    private void RefreshSelectedUi()
    {
        var bridge = Selected;
        // The command box and the send and SMS buttons are enabled only when a bridge is selected
        // and its serial side reports connected.
        var active = bridge is not null && bridge.Service.IsSerialConnected;
        TxtCommand.IsEnabled = active;
        BtnSend.IsEnabled = active;
        BtnSms.IsEnabled = active;

        if (bridge is null)
        {
            LblSelected.Text = "";
            LblClientCount.Text = "";
            PnlClients.Children.Clear();
            PnlClients.IsVisible = false;
            return;
        }

        LblSelected.Text = bridge.Name;
        // A count of zero leaves the label blank instead of showing "0 client(s)".
        LblClientCount.Text = bridge.ClientCount == 0 ? "" : $"{bridge.ClientCount} client(s)";

        // The client chips are rebuilt from scratch on every refresh. The panel is hidden when the
        // bridge has no endpoints.
        PnlClients.Children.Clear();
        var endpoints = bridge.Service.GetClientEndpoints();
        PnlClients.IsVisible = endpoints.Count > 0;
        foreach (var endpoint in endpoints)
        {
            PnlClients.Children.Add(new Border
            {
                Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#DBEAFE")),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 4),
                Margin = new Thickness(0, 0, 6, 4),
                Child = new TextBlock
                {
                    Text = endpoint,
                    FontSize = 12,
                    Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#1E40AF")),
                },
            });
        }
    }

    private void OnSendCommand(object? sender, RoutedEventArgs e) => SendCommand();

    private void OnCommandKeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        if (e.Key == Avalonia.Input.Key.Enter)
        {
            SendCommand();
            // Marking the key as handled stops Enter from being processed any further after the
            // command is sent.
            e.Handled = true;
        }
    }

    private void SendCommand()
    {
        var bridge = Selected;
        // The text is trimmed, so a blank or whitespace-only command is ignored. The box is
        // cleared only after SendToSerial returns, so the text stays if that call throws.
        var text = TxtCommand.Text?.Trim();
        if (bridge is null || string.IsNullOrWhiteSpace(text))
            return;
        bridge.Service.SendToSerial(text);
        TxtCommand.Text = "";
    }

    private async void OnSendSms(object? sender, RoutedEventArgs e)
    {
        var bridge = Selected;
        if (bridge is null)
            return;

        try
        {
            var dialog = new SmsDialog();
            var result = await dialog.ShowDialog<SmsDialog.Result?>(this);
            if (result is null)
                return;

            // SendSms runs on the thread pool so the window stays responsive. Errors from the
            // dialog or the send are logged without a bridge name.
            await Task.Run(() => bridge.Service.SendSms(result.Phone, result.Message));
        }
        catch (Exception ex)
        {
            AppendLog($"SMS error: {ex.Message}");
        }
    }

    private void OnClearLog(object? sender, RoutedEventArgs e) => _logs.Clear();

    private void UpdateBridgeCount()
    {
        LblBridgeCount.Text = _bridges.Count.ToString();
        LblEmptyBridges.IsVisible = _bridges.Count == 0;
    }

    private void AppendLog(string message)
    {
        // Times use invariant culture and a 24-hour clock, for example "[14:05:09] Ready.".
        var entry = LogEntry.FromRaw("[" + DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "] " + message);
        _logs.Add(entry);
        while (_logs.Count > MaxLogEntries)
            _logs.RemoveAt(0);
        // Scrolling is posted at Background priority so it runs after higher-priority pending
        // work, which lets the new entry be included in the scroll.
        Dispatcher.UIThread.Post(() => LogScroll.ScrollToEnd(), DispatcherPriority.Background);
    }
}
