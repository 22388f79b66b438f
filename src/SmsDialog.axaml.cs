/*
 * Modal window that collects a phone number and a message, closing with a Result holding both, or
 * with null on cancel or when either field is blank.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace EthernetBridgeConnector;

public partial class SmsDialog : Window
{
    public sealed record Result(string Phone, string Message);

    public SmsDialog()
    {
        InitializeComponent();
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Close(null);

    private void OnSend(object? sender, RoutedEventArgs e)
    {
        var phone = TxtPhone.Text?.Trim() ?? "";
        // The message keeps surrounding whitespace; only the phone is trimmed.
        var msg   = TxtMessage.Text ?? "";
        // Whitespace-only input counts as blank, so Send then closes exactly like Cancel.
        if (string.IsNullOrWhiteSpace(phone) || string.IsNullOrWhiteSpace(msg))
        { Close(null); return; }
        Close(new Result(phone, msg));
    }
}
