/*
 * Tests activation and the licence gate against one of two servers: the unreachable address that
 * TestProfile sets, or the Python licence server that StartStandInServer launches on a free port.
 * The server's stderr lines are kept in _requests, which lets a test show that nothing was sent.
 * Its first stdout line is awaited, so the program is pointed at the server only once it is
 * listening. Dispose kills the process, and the base class deletes the temporary profile, so each
 * test starts with no stored licence or trial.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using EthernetBridgeConnector;
using EthernetBridgeConnector.Licensing;
using Xunit;

public class LicenseTests : TestProfile
{
    private Process? _server;
    private readonly List<string> _requests = new();

    /// <summary>Starts stubs/license-server on a free local port and points the program at it.</summary>
    private void StartStandInServer()
    {
        var port = StandInModem.FreeTcpPort();
        _server = Process.Start(new ProcessStartInfo("python3", new[] { StandInModem.RepoFile("stubs/license-server"), port.ToString() })
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        })!;
        // Stderr lines arrive on another thread, hence the lock.
        _server.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_requests) _requests.Add(e.Data); };
        _server.BeginErrorReadLine();
        Assert.StartsWith("licence stand-in listening", _server.StandardOutput.ReadLine());
        Environment.SetEnvironmentVariable("EBC_LICENSE_SERVER", $"http://127.0.0.1:{port}");
    }

    public override void Dispose()
    {
        _server?.Kill();
        base.Dispose();
    }

    /// <summary>
    /// Polls until the feedback leaves the "Checking key…" text, and returns what replaced it.
    /// </summary>
    private static async Task<string?> Activate(ActivationWindow window, string key)
    {
        Find<TextBox>(window, "TxtKey").Text = key;
        Click(Find<Button>(window, "BtnActivate"));
        var feedback = Find<TextBlock>(window, "LblFeedback");
        await Until(() => feedback.Text != "Checking key…");
        return feedback.Text;
    }

    [AvaloniaFact]
    public async Task Activate_EmptyKeyRefusedKeyAndUnreachableServer()
    {
        var window = new ActivationWindow();
        window.Show();
        // With no server started, the address from TestProfile refuses connections, and this is
        // reported as no internet.
        Assert.Equal("No internet connection. Check your network and try again.", await Activate(window, "ABC-123"));

        StartStandInServer();
        Assert.Equal("Enter your subscription key.", await Activate(window, "   "));
        // The blank key is refused locally: no request reached the server.
        lock (_requests) Assert.Empty(_requests);

        Assert.Equal("Subscription key ABC-123 is not valid.", await Activate(window, "ABC-123"));
        Assert.False(window.Allowed);
        // A refused key neither allows the window nor stores a licence.
        Assert.Null(LicenseStore.Load());
    }

    [AvaloniaFact]
    public async Task StartGate_TrialRefusedByServer_BlocksWithEndedNotice()
    {
        StartStandInServer();
        // On a fresh profile this server turns down the trial registration, so the gate opens
        // activation with no access at all.
        var window = await App.StartGateAsync();
        Assert.IsType<ActivationWindow>(window);
        Assert.Equal(AccessKind.None, App.CurrentAccess!.Kind);
        Assert.Equal("Your 3-day free trial has ended. Activate a subscription to continue.", App.CurrentAccess.Notice);
    }

    [AvaloniaFact]
    public void BuySubscription_OpensPricingPage()
    {
        // A browser of the test's own in front of PATH, which records the address it is asked to open.
        var bin = Directory.CreateDirectory(Path.Combine(Home, "bin")).FullName;
        var opened = Path.Combine(Home, "opened.txt");
        // The script writes its first argument, the address it is given, to opened.txt.
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" > {opened}\n");
        // The execute bit is needed for the script to be found and run through PATH.
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            var window = new ActivationWindow();
            Click(ButtonWith(window, "Buy a subscription"));
            // The opening runs in a separate process, so the file is polled for up to five
            // seconds.
            for (var i = 0; i < 100 && !File.Exists(opened); i++)
                Thread.Sleep(50);
            Assert.Equal(LicenseService.PricingUrl, File.ReadAllText(opened).Trim());
        }
        finally
        {
            // The environment is process-wide, so PATH is restored even if the assertion fails.
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    /// <summary>
    /// Only the machine id and the expiry vary; the key and the plan are fixed.
    /// </summary>
    private static void StoreLicense(string machine, string expires) => LicenseStore.Save(new StoredLicense
    {
        Key = "KEY-1", PlanType = "monthly", ExpiresAt = expires, MachineId = machine
    });

    [AvaloniaFact]
    public async Task LicenseGate_StoredLicenseRules()
    {
        // A licence of another computer is cleared, with its notice.
        StoreLicense("0000000000000000", "2099-01-01");
        var access = await LicenseGate.EvaluateAsync();
        Assert.Equal((AccessKind.Trial, "This license was activated on a different computer. Enter your key to activate here."),
            (access.Kind, access.Notice));
        Assert.Null(LicenseStore.Load());

        // With the server unreachable, a stored licence stays while its expiry is ahead...
        StoreLicense(DeviceFingerprint.ShortId(), "2099-01-01");
        access = await LicenseGate.EvaluateAsync();
        Assert.Equal((AccessKind.Subscription, "Offline · using cached subscription"), (access.Kind, access.Notice));

        // ...and once it has passed, the trial takes over and the licence is kept for later.
        StoreLicense(DeviceFingerprint.ShortId(), "2020-01-01");
        access = await LicenseGate.EvaluateAsync();
        Assert.Equal(AccessKind.Trial, access.Kind);
        Assert.StartsWith("Could not reach license server", access.Notice);
        Assert.NotNull(LicenseStore.Load());
    }
}
