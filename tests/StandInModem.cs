/*
 * Runs the modem script under bash with a device path in a fresh temporary directory, and waits up
 * to five seconds for that path to exist. Each stdout line is kept and read back as a locked copy
 * through Sms. RepoFile and FreeTcpPort are helpers shared by the tests.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

/// <summary>
/// Runs stubs/gsm-modem on a temporary port for one test and collects the SMS it prints.
/// </summary>
public sealed class StandInModem : IDisposable
{
    private readonly Process _process;
    private readonly List<string> _sms = new();

    public StandInModem()
    {
        Port = Path.Combine(Directory.CreateTempSubdirectory("ebc-modem-").FullName, "ttyGSM0");
        _process = Process.Start(new ProcessStartInfo("bash", new[] { RepoFile("stubs/gsm-modem"), Port })
        {
            RedirectStandardOutput = true
        })!;
        _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_sms) _sms.Add(e.Data); };
        _process.BeginOutputReadLine();
        for (var i = 0; i < 100 && !File.Exists(Port); i++)
            Thread.Sleep(50);
    }

    public string Port { get; }

    public IReadOnlyList<string> Sms
    {
        get { lock (_sms) return _sms.ToList(); }
    }

    public static string RepoFile(string path)
    {
        // Walks up from the build output directory until the path exists, and throws at the
        // filesystem root.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, path)))
            dir = dir.Parent ?? throw new FileNotFoundException(path);
        return Path.Combine(dir.FullName, path);
    }

    public static int FreeTcpPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Port 0 lets the system pick a port; stopping the listener frees it for the caller.
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
    }
}
