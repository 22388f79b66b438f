using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using EthernetBridgeConnector.Licensing;

namespace EthernetBridgeConnector;

public partial class App : Application
{
    /// <summary>
    /// Access found by the start gate; the choice window's banner shows it.
    /// </summary>
    public static AccessState? CurrentAccess { get; set; }

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override async void OnFrameworkInitializationCompleted()
    {
        base.OnFrameworkInitializationCompleted();
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime)
            ShowMain(await StartGateAsync());
    }

    /// <summary>
    /// Registers this device's trial with the license server, evaluates access and returns the
    /// first window: the choice window for a subscription, otherwise the activation window.
    /// </summary>
    public static async Task<Window> StartGateAsync()
    {
        await TrialStore.EnsureStartedOnlineAsync();
        CurrentAccess = await LicenseGate.EvaluateAsync();
        if (CurrentAccess.Kind == AccessKind.Subscription)
            return new ChoiceWindow();

        var activation = new ActivationWindow(CurrentAccess);
        // The choice window opens while the activation window is still closing, so the lifetime
        // keeps running; closed without access, the last window closes and the program ends.
        activation.Closing += (_, _) =>
        {
            if (!activation.Allowed)
                return;
            // Re-evaluated as the choice window does after activation, so its banner is current.
            CurrentAccess = LicenseGate.EvaluateLocal();
            ShowMain(new ChoiceWindow());
        };
        return activation;
    }

    private static void ShowMain(Window window)
    {
        if (Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime life)
            life.MainWindow = window;
        window.Show();
    }
}
