/*
 * Runs the client with no main form. It shows the lock screen at once, keeps a one-second timer,
 * and loops for as long as it lives, connecting to the admin. The link loop finds the admin from
 * the configured host or by UDP broadcast discovery, sends a hello and a status, then passes each
 * received line to Handle. Handle locks, unlocks, starts sessions, shows messages, applies
 * settings or runs the shutdown command. The locked state, the session end and the writer are
 * shared by the link loop, the timer and the unlock event, which is why all of them stay on the UI
 * thread. Status goes out on each lock and unlock and on every fifth tick.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using CafeControl.Shared;

namespace CafeControl.Client;

/// <summary>
/// Joins the lock screen, the session overlay and the link to the admin. Everything runs on the UI
/// thread: the link's awaits resume there, so commands touch the forms directly.
/// </summary>
public sealed class ClientContext : ApplicationContext
{
    /// <summary>
    /// Both the pause between link attempts and the time discovery waits for a reply.
    /// </summary>
    const int RetrySeconds = 3;
    /// <summary>
    /// A status is sent every this many ticks: every 5 seconds at the 1-second interval.
    /// </summary>
    const int StatusSeconds = 5;
    readonly ClientSettings _settings;
    readonly int _port;
    readonly string _deviceId = LoadDeviceId();
    readonly LockForm _lockForm = new();
    readonly SessionOverlayForm _overlay = new();
    readonly System.Windows.Forms.Timer _timer = new() { Interval = 1000 };
    /// <summary>
    /// Starts from the settings and is replaced only by a Configure command that carries a
    /// non-empty password.
    /// </summary>
    string _unlockPassword;
    /// <summary>
    /// Starts locked, matching the lock screen that the constructor shows.
    /// </summary>
    bool _locked = true;
    bool _closed;
    /// <summary>
    /// Auto shutdown measures locked time from here.
    /// </summary>
    DateTimeOffset _lockedSince = DateTimeOffset.Now;
    DateTimeOffset _sessionStartedAt;
    DateTimeOffset? _sessionEndsAt;
    int _autoShutdownMinutes;
    int _ticks;
    TcpClient? _tcp;
    /// <summary>
    /// Null while there is no link, and Send then does nothing.
    /// </summary>
    StreamWriter? _writer;

    public ClientContext(ClientSettings settings, int port = Protocol.DefaultPort)
    {
        _settings = settings;
        _port = port;
        _unlockPassword = settings.AdminPassword;
        _lockForm.UnlockRequested += OnUnlockRequested;
        // Closing the overlay only hides it. The session and its end time keep running.
        _overlay.DismissRequested += _overlay.Hide;
        _timer.Tick += (_, _) => Tick();
        _timer.Start();
        _lockForm.Show();
        // Started after the lock screen is shown, so the device is locked before any link exists.
        _ = RunLinkAsync();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Stops RunLinkAsync after its current attempt, and closing the socket ends a pending
            // read.
            _closed = true;
            _timer.Dispose();
            _tcp?.Close();
            _overlay.Dispose();
            _lockForm.AllowClose = true;
            _lockForm.Dispose();
        }

        base.Dispose(disposing);
    }

    async Task RunLinkAsync()
    {
        while (!_closed)
        {
            try
            {
                // An empty host means discovery. Otherwise the configured host and the
                // constructor's port are used.
                var (host, port) = string.IsNullOrWhiteSpace(_settings.ServerHost) ? await DiscoverAsync() : (_settings.ServerHost, _port);
                // Kept in _tcp so Send and Dispose can close the live connection.
                using var tcp = _tcp = new TcpClient();
                await tcp.ConnectAsync(host, port);
                var stream = tcp.GetStream();
                var reader = new StreamReader(stream, Encoding.UTF8);
                // UTF-8 without a byte-order mark, flushed after each line, with "\n" ending each
                // message on the line-based link.
                _writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                // The pairing key sent here decides whether the admin accepts this device.
                Send(Protocol.ClientHello, new ClientHello(_deviceId, Environment.MachineName, Environment.UserName, Environment.MachineName, Application.ProductVersion, _settings.PairingKey));
                SendStatus();
                // A null line means the admin closed the link, which leads to a retry.
                while (await reader.ReadLineAsync() is { } line)
                {
                    Handle(Protocol.Parse(line));
                }
            }
            catch (Exception)
            {
                // A refused, dropped or garbled link is tried again below.
            }

            // Cleared so statuses sent while disconnected are dropped.
            _writer = null;
            await Task.Delay(TimeSpan.FromSeconds(RetrySeconds));
        }
    }

    /// <summary>
    /// Asks the local network for the admin with the pairing key; the admin replies with its TCP port.
    /// </summary>
    async Task<(string host, int port)> DiscoverAsync()
    {
        using var udp = new UdpClient { EnableBroadcast = true };
        var request = Encoding.UTF8.GetBytes(Protocol.DiscoveryRequestPrefix + _settings.PairingKey);
        await udp.SendAsync(request, request.Length, new IPEndPoint(IPAddress.Broadcast, Protocol.DiscoveryPort));
        var receive = udp.ReceiveAsync();
        // Waits for the first reply for at most 3 seconds. The timeout exception makes
        // RunLinkAsync try again.
        if (await Task.WhenAny(receive, Task.Delay(TimeSpan.FromSeconds(RetrySeconds))) != receive)
        {
            throw new TimeoutException("No admin answered discovery.");
        }

        var reply = Encoding.UTF8.GetString(receive.Result.Buffer);
        if (!reply.StartsWith(Protocol.DiscoveryResponsePrefix, StringComparison.Ordinal))
        {
            throw new InvalidDataException("Unexpected discovery reply.");
        }

        // The host is whoever answered. The text after the prefix is parsed as the port, and a
        // non-numeric rest throws and leads to a retry.
        return (receive.Result.RemoteEndPoint.Address.ToString(), int.Parse(reply.Substring(Protocol.DiscoveryResponsePrefix.Length)));
    }

    void Handle(WireMessage message)
    {
        if (message.Type == Protocol.ServerNotice)
        {
            // Admin notices, such as a rejected pairing key, are shown on the lock screen.
            _lockForm.DisplayMessage = message.ReadData<ServerNotice>().Message;
            return;
        }

        if (message.Type != Protocol.AdminCommand)
        {
            return;
        }

        var command = message.ReadData<AdminCommand>();
        switch (command.Command)
        {
            case AdminCommands.StartSession:
                _sessionStartedAt = DateTimeOffset.Now;
                // The admin's end time is preferred. Without one, a 5-minute session ends 5
                // minutes after the command arrives.
                Unlock(command.SessionEndsAt ?? _sessionStartedAt.AddMinutes(command.DurationMinutes));
                break;
            case AdminCommands.StopSession:
                Lock(Text("Session stopped", "تم إنهاء الجلسة"));
                break;
            case AdminCommands.Lock:
                Lock(Text("Locked", "مقفل"));
                break;
            case AdminCommands.Unlock:
                // An open-ended unlock: no end time and no overlay.
                Unlock(null);
                break;
            // While locked the message goes onto the lock screen. Otherwise it is shown in a
            // message box.
            case AdminCommands.ShowMessage when _locked:
                _lockForm.DisplayMessage = command.DisplayMessage ?? "";
                break;
            case AdminCommands.ShowMessage:
                // Shown after this handler returns, so the link keeps reading while the box is open.
                _lockForm.BeginInvoke(new Action(() => MessageBox.Show(command.DisplayMessage, _lockForm.AppName)));
                break;
            case AdminCommands.Configure:
                _lockForm.AppName = command.AppName ?? "";
                // Both forms get the language, and Text reads it back from the lock form.
                _lockForm.Language = _overlay.Language = command.Language ?? "";
                _lockForm.DisplayMessage = command.DisplayMessage ?? "";
                // An empty password keeps the current one.
                _unlockPassword = string.IsNullOrEmpty(command.AdminPassword) ? _unlockPassword : command.AdminPassword!;
                // Zero turns auto shutdown off.
                _autoShutdownMinutes = command.AutoShutdownAfterMinutes;
                break;
            case AdminCommands.Shutdown:
                RunShutdown("/s /t 0");
                break;
            case AdminCommands.Restart:
                RunShutdown("/r /t 0");
                break;
        }
    }

    void OnUnlockRequested(string password)
    {
        // An exact, case-sensitive match with the current unlock password.
        if (password != _unlockPassword)
        {
            _lockForm.ShowError(Text("Wrong password", "كلمة المرور غير صحيحة"));
            return;
        }

        Unlock(null);
    }

    void Lock(string reason)
    {
        _locked = true;
        // Resets the auto-shutdown clock and drops any session.
        _lockedSince = DateTimeOffset.Now;
        _sessionEndsAt = null;
        _overlay.Hide();
        _lockForm.Reason = reason;
        _lockForm.AllowClose = false;
        _lockForm.Show();
        SendStatus();
    }

    /// <summary>
    /// With an end time this is a session: the overlay counts down and Tick locks again at the end.
    /// </summary>
    void Unlock(DateTimeOffset? sessionEndsAt)
    {
        _locked = false;
        _sessionEndsAt = sessionEndsAt;
        _lockForm.AllowClose = true;
        _lockForm.Hide();
        if (sessionEndsAt is null)
        {
            _overlay.Hide();
        }
        else
        {
            _overlay.Show();
            // Fills the overlay at once instead of waiting up to a second for the timer.
            Tick();
        }

        SendStatus();
    }

    void Tick()
    {
        var now = DateTimeOffset.Now;
        if (_sessionEndsAt is { } endsAt)
        {
            if (endsAt <= now)
            {
                // The end has passed, so the device locks. Lock sends the status, so this tick
                // does nothing more.
                Lock(Text("Session ended", "انتهت الجلسة"));
                return;
            }

            // Passes the elapsed and the remaining time.
            _overlay.UpdateSession(now - _sessionStartedAt, endsAt - now);
        }

        // With 30 minutes set, a device locked for 30 minutes shuts down. Resetting the start time
        // makes it fire once per period, not on every later tick.
        if (_locked && _autoShutdownMinutes > 0 && now - _lockedSince >= TimeSpan.FromMinutes(_autoShutdownMinutes))
        {
            _lockedSince = now;
            RunShutdown("/s /t 0");
        }

        // Counts ticks, so every fifth one sends a status.
        if (++_ticks % StatusSeconds == 0)
        {
            SendStatus();
        }
    }

    void SendStatus()
    {
        // Whole seconds left, never below 0; 0 when there is no session.
        var remaining = _sessionEndsAt is { } endsAt ? Math.Max(0, (int)(endsAt - DateTimeOffset.Now).TotalSeconds) : 0;
        // The lock reason is sent only while locked.
        Send(Protocol.ClientStatus, new ClientStatus(_deviceId, _locked, _sessionEndsAt, remaining, _locked ? _lockForm.Reason : ""));
    }

    void Send<T>(string type, T data)
    {
        try
        {
            _writer?.WriteLine(Protocol.Serialize(type, data));
        }
        catch (Exception)
        {
            // The link is down; closing it makes RunLinkAsync connect again.
            _tcp?.Close();
        }
    }

    string Text(string english, string arabic) => _lockForm.Language == "ar" ? arabic : english;

    /// <summary>
    /// Windows' own shutdown command, looked up on PATH.
    /// </summary>
    static void RunShutdown(string arguments) =>
        Process.Start(new ProcessStartInfo("shutdown", arguments) { UseShellExecute = false, CreateNoWindow = true });

    /// <summary>
    /// Kept in the user's app data so the admin sees the same device after a restart.
    /// </summary>
    static string LoadDeviceId()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CafeControl", "device-id.txt");
        if (File.Exists(path))
        {
            // Later runs read the saved ID, trimmed.
            return File.ReadAllText(path).Trim();
        }

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The first run writes a new GUID as 32 hex digits without dashes.
        var id = Guid.NewGuid().ToString("N");
        File.WriteAllText(path, id);
        return id;
    }
}
