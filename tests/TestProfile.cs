using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using EthernetBridgeConnector;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(TestProfile))]
// The tests share HOME and EBC_LICENSE_SERVER, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A fresh temporary profile for each test (HOME), with the licence server pointed at a closed
/// local port unless a test points it at the stand-in.
/// </summary>
public abstract class TestProfile : IDisposable
{
    protected readonly string Home = Directory.CreateTempSubdirectory("ebc-home-").FullName;

    protected TestProfile()
    {
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        Environment.SetEnvironmentVariable("EBC_LICENSE_SERVER", "http://127.0.0.1:1");
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    protected static T Find<T>(Window window, string name) where T : Control =>
        window.FindControl<T>(name) ?? throw new InvalidOperationException(name);

    protected static Button ButtonWith(Window window, string content) =>
        window.GetLogicalDescendants().OfType<Button>().First(b => b.Content is string s && s.StartsWith(content));

    protected static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>Runs the dispatcher until the condition holds, for at most five seconds.</summary>
    protected static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 100 && !done(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(50);
        }
        Assert.True(done());
    }

    protected static string MessageShown(Window owner) =>
        owner.OwnedWindows.Last().GetLogicalDescendants().OfType<TextBlock>().First().Text ?? "";

    public virtual void Dispose()
    {
        try { Directory.Delete(Home, true); } catch (IOException) { }
    }
}
