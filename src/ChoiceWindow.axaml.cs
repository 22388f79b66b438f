/*
 * Shows the license status and lets the user choose server or client mode. The license button
 * opens an activation dialog. When that dialog allows access, the license is checked again locally
 * and the banner is redrawn. Choosing a mode makes the new window the desktop main window and
 * closes this one.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using EthernetBridgeConnector.Licensing;

namespace EthernetBridgeConnector;

public partial class ChoiceWindow : Window
{
    public ChoiceWindow()
    {
        InitializeComponent();
        ApplyLicenseBanner();
    }

    private void ApplyLicenseBanner()
    {
        var access = App.CurrentAccess;
        // With no stored access result, the banner shows a neutral text and keeps its default
        // colour.
        if (access == null)
        {
            LblLicense.Text = "License status unknown";
            return;
        }

        LblLicense.Text = access.StatusLine;
        LblLicense.Foreground = access.Kind == AccessKind.None
            ? new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#B91C1C"))
            : new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#1D4ED8"));
        BtnLicense.Content = access.Kind == AccessKind.None ? "License" : "Activate";
    }

    private async void OnLicenseClick(object? sender, RoutedEventArgs e)
    {
        // If nothing was stored yet, the local check supplies the state the dialog shows.
        var access = App.CurrentAccess ?? LicenseGate.EvaluateLocal();
        var dlg = new ActivationWindow(access);
        await dlg.ShowDialog(this);
        if (dlg.Allowed)
        {
            App.CurrentAccess = LicenseGate.EvaluateLocal();
            ApplyLicenseBanner();
        }
    }

    private void OnServerClick(object? sender, RoutedEventArgs e) => OpenMain(new MainWindow());
    private void OnClientClick(object? sender, RoutedEventArgs e) => OpenMain(new ClientWindow());

    private void OpenMain(Window window)
    {
        // The main window is switched only under a classic desktop lifetime.
        if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime life)
        {
            life.MainWindow = window;
        }
        // The new window is shown before this one closes, so an open window is never missing.
        window.Show();
        Close();
    }
}
