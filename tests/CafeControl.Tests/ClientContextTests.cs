using System.Diagnostics;
using CafeControl.Admin;
using CafeControl.Client;
using CafeControl.Shared;
using Xunit;

namespace CafeControl.Tests;

/// <summary>
/// The client as Program starts it, against the real admin server on a loopback port.
/// </summary>
public sealed class ClientContextTests : IDisposable
{
    private readonly string _home = TestEnvironment.NewHome();
    private readonly AdminStore _store;
    private readonly ClientServer _server;
    private readonly EmployeeRecord _admin;
    private ClientContext? _client;

    public ClientContextTests()
    {
        _store = new AdminStore();
        _store.Load();
        // English is forced so texts such as "Session ended" and "Wrong password" can be matched.
        _store.Settings.Language = "en";
        _admin = _store.Employees[0];
        _server = new ClientServer(_store);
        // Port 0 lets the system pick a free port, which the tests read back from _server.Port.
        _server.Start(0, ClientServerTests.DiscoveryPort);
    }

    public void Dispose()
    {
        // The client is disposed before the server it talks to.
        Ui.Run(() => _client?.Dispose());
        _server.Dispose();
    }

    private static LockForm LockScreen => Ui.Run(() => Application.OpenForms.OfType<LockForm>().Single());

    /// <summary>
    /// The overlay is listed once it has been shown.
    /// </summary>
    private static SessionOverlayForm? Overlay => Ui.Run(() => Application.OpenForms.OfType<SessionOverlayForm>().SingleOrDefault());

    [Fact]
    public void ClientLinksUpWithItsOwnIdAndReconnectsWhenDropped()
    {
        var device = Connect();

        // The hello's ID matches the file that LoadDeviceId wrote.
        Assert.Equal(File.ReadAllText(Path.Combine(_home, ".config", "CafeControl", "device-id.txt")), device.Hello.DeviceId);
        Assert.True(device.Status!.IsLocked);
        Assert.True(Ui.Run(() => LockScreen.Visible));
        Assert.Equal(_store.Settings.AppName, Ui.Run(() => LockScreen.AppName));

        device.Connection.Close();
        // Closing from the server side makes the client reconnect within 15 seconds, which creates
        // a new device entry with the same ID.
        Ui.WaitUntil(() => _server.Devices.Count == 1 && _server.Devices[0] != device, 15);
        Assert.Equal(device.Hello.DeviceId, _server.Devices[0].Hello.DeviceId);
    }

    [Fact]
    public void WrongPairingKeyShowsTheAdminsNotice()
    {
        _client = Ui.Run(() => new ClientContext(ClientSettings.FromArgs(["127.0.0.1", "wrong-key"]), _server.Port));

        Ui.WaitUntil(() => LockScreen.DisplayMessage.Contains("pairing key"));
        // The rejected client never joins the device list.
        Assert.Empty(_server.Devices);
    }

    [Fact]
    public async Task SessionUnlocksCountsDownAndLocksAgainAtItsEnd()
    {
        var device = Connect();
        // The end time is 4 seconds ahead even though the duration says 1 minute. The client
        // follows the end time, so the session ends after about 4 seconds.
        await _server.SendCommandAsync(device, new AdminCommand(AdminCommands.StartSession, 1, DateTimeOffset.Now.AddSeconds(4)), _admin);

        Ui.WaitUntil(() => !LockScreen.Visible && Overlay is { Visible: true });
        Ui.WaitUntil(() => device.Status is { IsLocked: false, RemainingSeconds: > 0 });
        Assert.Equal(Color.FromArgb(185, 28, 28), Ui.Run(() => Overlay!.BackColor));

        Ui.WaitUntil(() => LockScreen.Visible && !Overlay!.Visible);
        // The reason that Tick passes to Lock when the session ends.
        Assert.Equal("Session ended", Ui.Run(() => LockScreen.Reason));
        Ui.WaitUntil(() => device.Status!.IsLocked);
    }

    [Fact]
    public async Task AdminCommandsReachTheLockScreenAndTheShutdownCommand()
    {
        var device = Connect();

        await _server.SendCommandAsync(device, new AdminCommand(AdminCommands.Unlock), _admin);
        Ui.WaitUntil(() => !LockScreen.Visible && device.Status!.IsLocked == false);
        await _server.SendCommandAsync(device, new AdminCommand(AdminCommands.Lock), _admin);
        Ui.WaitUntil(() => LockScreen.Visible && LockScreen.Reason == "Locked");
        await _server.SendCommandAsync(device, new AdminCommand(AdminCommands.ShowMessage, DisplayMessage: "Pay at the counter"), _admin);
        Ui.WaitUntil(() => LockScreen.DisplayMessage == "Pay at the counter");
        await _server.SendCommandAsync(device, new AdminCommand(AdminCommands.Configure, AppName: "Net Cafe", Language: "ar"), _admin);
        Ui.WaitUntil(() => LockScreen.AppName == "Net Cafe" && LockScreen.RightToLeft == RightToLeft.Yes);

        await _server.SendCommandAsync(device, new AdminCommand(AdminCommands.Shutdown), _admin);
        await _server.SendCommandAsync(device, new AdminCommand(AdminCommands.Restart), _admin);
        var log = Path.Combine(_home, "cafe-shutdown.log");
        Ui.WaitUntil(() => File.Exists(log) && File.ReadAllText(log).Contains("/r /t 0"));
        // Both power commands must reach cafe-shutdown.log in the test home, each with its own
        // argument string.
        Assert.Contains("/s /t 0", File.ReadAllText(log));
    }

    [Fact]
    public async Task LockScreenTakesTheConfiguredPasswordAndOverlayCloseKeepsTheSession()
    {
        // Set before Connect, so the Configure command sent at pairing gives the client this
        // password.
        _store.Settings.AdminPassword = "s3cret";
        var device = Connect();
        Ui.Run(() =>
        {
            var password = Ui.Find<TextBox>(LockScreen).Single();
            // The default admin password is refused once Configure has replaced it.
            password.Text = "admin123";
            var unlock = Ui.Find<Button>(LockScreen).Single();
            unlock.PerformClick();
            var error = Ui.Find<Label>(LockScreen).Single(l => l.Text == "Wrong password");
            // The button and the error label must lie inside their parents' client areas.
            Assert.All(new Control[] { unlock, error }, c => Assert.True(c.Parent!.ClientRectangle.Contains(c.Bounds), c.Text));
            Assert.True(LockScreen.Visible);
            password.Text = "s3cret";
            Ui.Find<Button>(LockScreen).Single().PerformClick();
            Assert.False(LockScreen.Visible);
        });

        // No end time, so the client computes 5 minutes ahead. More than 240 seconds left after
        // the overlay closes shows the session kept running.
        await _server.SendCommandAsync(device, new AdminCommand(AdminCommands.StartSession, 5), _admin);
        Ui.WaitUntil(() => Overlay is { Visible: true });
        Ui.Run(() => Ui.Find<Button>(Overlay!).Single(b => b.Text == "X").PerformClick());
        Assert.False(Ui.Run(() => Overlay!.Visible));
        Ui.WaitUntil(() => device.Status is { IsLocked: false, RemainingSeconds: > 240 });
        Assert.False(Ui.Run(() => LockScreen.Visible));
    }

    [Fact]
    public void FatalErrorIsLoggedAndTheClientRelaunchesWithItsArguments()
    {
        var appData = Path.Combine(_home, ".config", "CafeControl");
        var blocker = Path.Combine(appData, "device-id.txt");
        // A folder where the device ID file belongs makes LoadDeviceId fail, forcing a fatal
        // error.
        Directory.CreateDirectory(blocker);
        // A unique key with a space in it lets pgrep and pkill find only this process and checks
        // that quoting survives the relaunch.
        var key = "key " + Guid.NewGuid().ToString("N");
        var exe = Path.Combine(AppContext.BaseDirectory, "CafeControl.Client.exe");
        Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" 127.0.0.1 \"{key}\" pw") { UseShellExecute = false });
        try
        {
            var log = Path.Combine(appData, "client-error.log");
            // Two log entries beginning with "[" show that the client failed at least twice.
            Ui.WaitUntil(() => File.Exists(log) && File.ReadAllLines(log).Count(l => l.StartsWith("[")) >= 2, 30);
            Directory.Delete(blocker);
            // With the folder gone, a later launch writes the ID file.
            Ui.WaitUntil(() => File.Exists(blocker), 30);
            var arguments = Ui.Run(() => RunningArguments(key));
            // Skips the mono host: the relaunched process must keep the executable path and all
            // three arguments.
            Assert.Equal([exe, "127.0.0.1", key, "pw"], arguments.Skip(1));
        }
        finally
        {
            // Ends every process started with this key, whether the test passed or not.
            Process.Start("pkill", $"-f \"{key}\"")!.WaitForExit();
        }
    }

    private static string[] RunningArguments(string key)
    {
        var pgrep = Process.Start(new ProcessStartInfo("pgrep", $"-f \"{key}\"") { UseShellExecute = false, RedirectStandardOutput = true })!;
        var pid = pgrep.StandardOutput.ReadToEnd().Split('\n')[0].Trim();
        // /proc cmdline holds the arguments separated by NUL characters.
        return File.ReadAllText($"/proc/{pid}/cmdline").TrimEnd('\0').Split('\0');
    }

    private ConnectedDevice Connect()
    {
        _client = Ui.Run(() => new ClientContext(ClientSettings.FromArgs(["127.0.0.1"]), _server.Port));
        // Waits for the first status, so callers can read device.Status right away.
        Ui.WaitUntil(() => _server.Devices.Count == 1 && _server.Devices[0].Status != null);
        return _server.Devices[0];
    }
}
