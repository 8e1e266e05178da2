using System.Net.Sockets;
using System.Text;
using CafeControl.Shared;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CafeControl.Tests;

/// <summary>
/// Mono's Windows Forms wants every form on one thread: this one runs a message loop for the
/// whole test run, and tests reach it with Run.
/// </summary>
internal static class Ui
{
    private static readonly Form Host = StartHost();

    public static T Run<T>(Func<T> func) => (T)Host.Invoke(func);

    public static void Run(Action action) => Host.Invoke(action);

    public static void WaitUntil(Func<bool> condition, int seconds = 10)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!Run(condition))
        {
            Assert.True(DateTime.Now < end, "Condition not met in time.");
            Thread.Sleep(100);
        }
    }

    public static List<T> Find<T>(Control root) where T : Control
    {
        var found = new List<T>();
        foreach (Control child in root.Controls)
        {
            if (child is T match)
            {
                found.Add(match);
            }

            found.AddRange(Find<T>(child));
        }

        return found;
    }

    /// <summary>
    /// ActionButton is a plain Control with no PerformClick; this raises its Click as a mouse would.
    /// </summary>
    public static void Click(Control control) =>
        typeof(Control).GetMethod("OnClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(control, [EventArgs.Empty]);

    private static Form StartHost()
    {
        Form? host = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            host = new Form();
            _ = host.Handle;
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return host!;
    }
}

internal static class TestEnvironment
{
    /// <summary>
    /// A fresh home, app-data and desktop folder for one test, with stubs/ first on PATH.
    /// </summary>
    public static string NewHome()
    {
        var home = Path.Combine(Path.GetTempPath(), "cafe-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, ".config"));
        Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Path.Combine(home, "Desktop"));
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        if (!path.StartsWith(StubsDirectory, StringComparison.Ordinal))
        {
            Environment.SetEnvironmentVariable("PATH", StubsDirectory + Path.PathSeparator + path);
        }

        return home;
    }

    public static string StubsDirectory { get; } = FindStubs();

    public static int FreePort()
    {
        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static string FindStubs()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
        {
            dir = dir.Parent ?? throw new DirectoryNotFoundException("stubs/ not found above the test output.");
        }

        return Path.Combine(dir.FullName, "stubs");
    }
}

/// <summary>
/// A raw protocol peer on TCP, standing where a client program would.
/// </summary>
internal sealed class Peer : IDisposable
{
    private readonly TcpClient _tcp = new();
    private readonly StreamReader _reader;
    private readonly StreamWriter _writer;

    public Peer(int port)
    {
        _tcp.Connect("127.0.0.1", port);
        _tcp.ReceiveTimeout = 10000;
        _reader = new StreamReader(_tcp.GetStream(), Encoding.UTF8);
        _writer = new StreamWriter(_tcp.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
    }

    public void Send<T>(string type, T data) => WriteLine(Protocol.Serialize(type, data));

    public void WriteLine(string line) => _writer.WriteLine(line);

    public void Hello(string deviceId, string pairingKey) =>
        Send(Protocol.ClientHello, new ClientHello(deviceId, "PC-" + deviceId, "user", "machine", "1", pairingKey));

    /// <summary>
    /// The next message, or null when the admin closed the connection.
    /// </summary>
    public WireMessage? Read() => _reader.ReadLine() is { } line ? Protocol.Parse(line) : null;

    public void Dispose() => _tcp.Close();
}
