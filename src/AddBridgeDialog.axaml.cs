/*
 * Avalonia dialog that gathers the settings for a new bridge: a name, a serial port, line settings
 * and a TCP port. It checks the chosen ports against the sets the caller passes in, and closes
 * with a Result record, or null on cancel. The parameterless constructor starts with no ports in
 * use and suggests TCP port 5000.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace EthernetBridgeConnector;

public partial class AddBridgeDialog : Window
{
    private readonly HashSet<string> _usedCom;
    private readonly HashSet<int> _usedTcp;

    public sealed record Result(
        string Name,
        string ComPort,
        int BaudRate,
        int DataBits,
        string Parity,
        string StopBits,
        int TcpPort);

    public AddBridgeDialog()
        : this(Array.Empty<string>(), Array.Empty<int>(), 5000)
    {
    }

    public AddBridgeDialog(IEnumerable<string> usedComPorts, IEnumerable<int> usedTcpPorts, int suggestedTcpPort)
    {
        InitializeComponent();
        // Case-insensitive, so "COM3" and "com3" count as the same port.
        _usedCom = usedComPorts.ToHashSet(StringComparer.OrdinalIgnoreCase);
        _usedTcp = usedTcpPorts.ToHashSet();
        TxtTcpPort.Text = suggestedTcpPort.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // The default name is numbered from the count of distinct used TCP ports, so two used
        // ports give "Modem 3".
        TxtName.Text = $"Modem {_usedTcp.Count + 1}";
        LoadPorts();
    }

    private void LoadPorts()
    {
        CmbComPort.Items.Clear();
        foreach (string name in BridgeService.GetSerialPorts())
            CmbComPort.Items.Add(name);
        // Selects the first port when any are found. Otherwise nothing is selected and OnAdd
        // refuses to continue.
        if (CmbComPort.ItemCount > 0)
            CmbComPort.SelectedIndex = 0;
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Close(null);

    private void OnAdd(object? sender, RoutedEventArgs e)
    {
        var name = TxtName.Text?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(name))
        {
            MessageBox.Show(this, "Enter a bridge name.", "Add bridge");
            return;
        }

        var com = CmbComPort.SelectedItem?.ToString();
        if (string.IsNullOrWhiteSpace(com))
        {
            MessageBox.Show(this, "Select a serial port.", "Add bridge");
            return;
        }

        if (_usedCom.Contains(com))
        {
            MessageBox.Show(this, $"Serial port {com} is already used by another bridge.", "Add bridge");
            return;
        }

        // Rejects text that is not an integer and values outside 1–65535. For example, "70000"
        // parses but fails the range check.
        if (!int.TryParse(TxtTcpPort.Text?.Trim(), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out int tcpPort) || tcpPort is < 1 or > 65535)
        {
            MessageBox.Show(this, "Enter a valid TCP port (1–65535).", "Add bridge");
            return;
        }

        if (_usedTcp.Contains(tcpPort))
        {
            MessageBox.Show(this, $"TCP port {tcpPort} is already used by another bridge.", "Add bridge");
            return;
        }

        // Each combo without a selection falls back to a default. The int.Parse calls below need
        // the baud and data-bit items to be numeric text.
        var baudText = ComboText(CmbBaud) ?? "115200";
        var dataText = ComboText(CmbData) ?? "8";
        var parityText = ComboText(CmbParity) ?? "None";
        var stopText = ComboText(CmbStop) ?? "1";

        Close(new Result(
            name,
            com,
            int.Parse(baudText, System.Globalization.CultureInfo.InvariantCulture),
            int.Parse(dataText, System.Globalization.CultureInfo.InvariantCulture),
            parityText,
            stopText,
            tcpPort));
    }

    /// <summary>
    /// Items declared as ComboBoxItem give their Content; any other item gives its own ToString.
    /// </summary>
    private static string? ComboText(ComboBox combo) =>
        combo.SelectedItem is ComboBoxItem item ? item.Content?.ToString() : combo.SelectedItem?.ToString();
}
