/*
 * Tests the start gate, the choice window and LogEntry parsing on a fresh headless profile. There
 * is no desktop lifetime, so the constructor's class handler on WindowOpenedEvent records each
 * window that opens, and tests read which window came last. Dispose removes the handler so that
 * later tests add nothing to this list.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using EthernetBridgeConnector;
using EthernetBridgeConnector.Licensing;
using Xunit;

public class StartTests : TestProfile
{
    private readonly List<Window> _opened = new();
    private readonly IDisposable _watch;

    // The headless session has no desktop lifetime, so the windows that open are watched instead.
    public StartTests() => _watch = Window.WindowOpenedEvent.AddClassHandler<Window>((w, _) => _opened.Add(w));

    public override void Dispose()
    {
        _watch.Dispose();
        base.Dispose();
    }

    [AvaloniaFact]
    public async Task StartGate_FreshProfileServerUnreachable_OffersTrialThatContinuesToChoice()
    {
        // With the server unreachable on a fresh profile, the trial still starts locally and its
        // file is written.
        var activation = Assert.IsType<ActivationWindow>(await App.StartGateAsync());
        Assert.Equal(AccessKind.Trial, App.CurrentAccess!.Kind);
        Assert.True(File.Exists(LicensePaths.TrialFile));
        activation.Show();

        var cont = Find<Button>(activation, "BtnContinueTrial");
        Assert.True(cont.IsVisible);
        Assert.Equal("Continue trial · 3 day(s) left", cont.Content);
        Click(cont);

        // Continuing allows and closes the window; the Closing handler from StartGateAsync then
        // opens the choice window.
        Assert.True(activation.Allowed);
        Assert.False(activation.IsVisible);
        Assert.IsType<ChoiceWindow>(_opened.Last());
    }

    [AvaloniaFact]
    public async Task StartGate_EndedTrial_BlocksAndContinueRefuses()
    {
        // A trial for this device that ended a day ago.
        TrialStore.Save(new StoredTrial
        {
            StartedUtc = DateTime.UtcNow.AddDays(-4),
            EndsUtc = DateTime.UtcNow.AddDays(-1),
            MachineId = DeviceFingerprint.Get()
        });

        var activation = Assert.IsType<ActivationWindow>(await App.StartGateAsync());
        Assert.Equal(AccessKind.None, App.CurrentAccess!.Kind);
        activation.Show();
        var cont = Find<Button>(activation, "BtnContinueTrial");
        // The continue button is hidden, yet a click on it is still refused with feedback.
        Assert.False(cont.IsVisible);

        Click(cont);
        Assert.False(activation.Allowed);
        Assert.True(activation.IsVisible);
        Assert.Equal("Trial has ended. Activate a subscription key to continue.",
            Find<TextBlock>(activation, "LblFeedback").Text);
        // Nothing but the activation window opened.
        Assert.Equal(new Window[] { activation }, _opened);
    }

    [AvaloniaFact]
    public void ChoiceWindow_ServerAndClientButtons_OpenTheirWindows()
    {
        var choice = new ChoiceWindow();
        choice.Show();
        Click(ButtonWith(choice, "Server PC"));
        Assert.IsType<MainWindow>(_opened.Last());
        // The choice window closes once its target is open.
        Assert.False(choice.IsVisible);

        choice = new ChoiceWindow();
        choice.Show();
        Click(ButtonWith(choice, "Client PC"));
        Assert.IsType<ClientWindow>(_opened.Last());
    }

    [AvaloniaFact]
    public void ChoiceWindow_LicenseButton_ReopensActivationAndRefreshesBanner()
    {
        // With 20 hours left, the banner shows 1 day(s).
        App.CurrentAccess = new AccessState
        {
            Kind = AccessKind.Trial,
            Trial = new StoredTrial { StartedUtc = DateTime.UtcNow.AddDays(-2), EndsUtc = DateTime.UtcNow.AddHours(20) }
        };
        var choice = new ChoiceWindow();
        choice.Show();
        var banner = Find<TextBlock>(choice, "LblLicense");
        Assert.Equal("Free trial · 1 day(s) left", banner.Text);

        Click(Find<Button>(choice, "BtnLicense"));
        // The licence button opens activation as a window owned by the choice window.
        var activation = Assert.IsType<ActivationWindow>(Assert.Single(choice.OwnedWindows));
        Click(Find<Button>(activation, "BtnContinueTrial"));
        // Runs the dispatcher's pending work before the banner is read.
        Dispatcher.UIThread.RunJobs();

        // Re-evaluated locally: this fresh profile starts its own 3-day trial.
        Assert.Equal("Free trial · 3 day(s) left", banner.Text);
    }

    [AvaloniaFact]
    public void LogEntry_FromRaw_ReadsTimeBridgeAndKind()
    {
        // The time and then the bridge come in brackets; a "TCP listening" message is classed
        // Client.
        var full = LogEntry.FromRaw("[12:04:31] [Modem 1] TCP listening on port 5000");
        Assert.Equal(("12:04:31", "Modem 1", "TCP listening on port 5000", LogKind.Client),
            (full.Time, full.Bridge, full.Message, full.Kind));

        // A lone bracketed time leaves the bridge empty; "Ready." is classed Ok.
        var timeOnly = LogEntry.FromRaw("[12:04:31] Ready.");
        Assert.Equal(("12:04:31", "", "Ready.", LogKind.Ok), (timeOnly.Time, timeOnly.Bridge, timeOnly.Message, timeOnly.Kind));

        // A first bracket that is no time is the bridge; the time is when the line was read.
        var bridgeOnly = LogEntry.FromRaw("[COM3] Sending SMS to +639171234567: hi");
        Assert.Equal(("COM3", "Sending SMS to +639171234567: hi", LogKind.Gsm), (bridgeOnly.Bridge, bridgeOnly.Message, bridgeOnly.Kind));
        Assert.Matches(@"^\d\d:\d\d:\d\d$", bridgeOnly.Time);

        // With no brackets, the bridge is empty and the kind is Info.
        var plain = LogEntry.FromRaw("plain words");
        Assert.Equal(("", "plain words", LogKind.Info, "INFO"), (plain.Bridge, plain.Message, plain.Kind, plain.KindLabel));

        // Error wins over every other group.
        Assert.Equal(LogKind.Error, LogEntry.FromRaw("[Modem 1] modem connect failed").Kind);
        // A leading "Error" also gives the Error kind, labelled ERR.
        Assert.Equal("ERR", LogEntry.FromRaw("Error sending to GSM").KindLabel);
    }
}
