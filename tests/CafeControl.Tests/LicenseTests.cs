/*
 * Checks LicenseManager against a local Python license server, started on a free port for each
 * test and killed in Dispose. The constructor waits until that port accepts TCP connections, then
 * points a freshly loaded English store at it. Each test checks the returned (ok, message) pair
 * and the LicenseStatus the manager writes into settings.
 */
using System.Diagnostics;
using System.Net.Sockets;
using CafeControl.Admin;
using Xunit;

namespace CafeControl.Tests;

/// <summary>
/// Runs against stubs/license-server.py, the stand-in that refuses every request.
/// </summary>
public sealed class LicenseTests : IDisposable
{
    private readonly Process _standIn;
    private readonly AdminStore _store;
    private readonly LicenseManager _license;

    public LicenseTests()
    {
        TestEnvironment.NewHome();
        var port = TestEnvironment.FreePort();
        // Relies on python3 being found on PATH. The script path is quoted so that a folder with
        // spaces still arrives as one argument.
        _standIn = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(TestEnvironment.StubsDirectory, "license-server.py")}\" {port}") { UseShellExecute = false })!;
        // Without this wait, the first request could fail as unreachable instead of being refused.
        Ui.WaitUntil(() => CanConnect(port));
        _store = new AdminStore();
        _store.Load();
        // English is set so the status and message texts compare against English strings.
        _store.Settings.Language = "en";
        _store.Settings.LicenseEndpoint = $"http://127.0.0.1:{port}/license.php";
        _license = new LicenseManager(_store);
    }

    public void Dispose() => _standIn.Kill();

    [Fact]
    public async Task CheckNeedsAKeyAndIsRefusedByTheServer()
    {
        var (ok, message) = await _license.CheckOnlineAsync(2);
        Assert.False(ok);
        // No key has been set yet, so the check fails on the empty key and records "Missing
        // license".
        Assert.Equal("License endpoint or key is empty.", message);
        Assert.Equal("Missing license", _store.Settings.LicenseStatus);

        _store.Settings.LicenseKey = "KEY-1";
        (ok, message) = await _license.CheckOnlineAsync(2);
        Assert.False(ok);
        // The refusal message names the action and the key, here validate and KEY-1.
        Assert.Equal("Licence refused: action validate, key KEY-1", message);
        var saved = new AdminStore();
        saved.Load();
        // Reloading from disk shows the refusal text was persisted as the status.
        Assert.Equal(message, saved.Settings.LicenseStatus);
        Assert.False(_license.CanWorkOffline);
    }

    [Fact]
    public async Task UnreachableServerFailsTheOnlineCheck()
    {
        _store.Settings.LicenseKey = "KEY-1";
        // FreePort stops its listener before returning, so nothing is listening on this port and
        // the request cannot connect.
        _store.Settings.LicenseEndpoint = $"http://127.0.0.1:{TestEnvironment.FreePort()}/license.php";
        var (ok, message) = await _license.CheckOnlineAsync(0);
        Assert.False(ok);
        Assert.StartsWith("Online check failed:", message);
        Assert.Equal("Online required", _store.Settings.LicenseStatus);
    }

    [Fact]
    public async Task AdEventIsReportedAndItsRefusalKept()
    {
        _store.Settings.LicenseKey = "KEY-2";
        var (ok, message) = await _license.ReportAdEventAsync("dev-1", true);
        Assert.False(ok);
        Assert.Equal("Licence refused: action ad_event, key KEY-2", message);
        Assert.Equal(message, _store.Settings.LicenseStatus);
    }

    private static bool CanConnect(int port)
    {
        try
        {
            // Connecting and closing at once is the whole probe; any SocketException means the
            // server is not up yet.
            using var probe = new TcpClient("127.0.0.1", port);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }
}
