using System;
using Avalonia;
using Avalonia.Logging;

namespace EthernetBridgeConnector;

static class Program
{
    /// <summary>
    /// Windows clipboard, drag-and-drop and native dialogs need a single-threaded COM apartment.
    /// </summary>
    [STAThread]
    public static void Main(string[] args) =>
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    // Must be public — required by design-time previewer and build
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
                  .UsePlatformDetect()
                  .LogToTrace(LogEventLevel.Warning);
}
