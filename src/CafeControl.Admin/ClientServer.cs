/*
 * Runs the admin side of the link. A TCP listener accepts client connections and gives each one's
 * read loop OnMessageAsync and OnClosed, and a UDP loop answers discovery requests that carry the
 * pairing key by replying with the TCP port. A client whose hello holds the matching pairing key
 * is marked authorised, added to the shared device list and sent the current settings. Its later
 * status messages update that entry, and closing its connection removes it. The list is guarded by
 * locking on itself and is read through Devices as a copy. Start must run before anything is
 * accepted, and Dispose cancels the loops and closes every socket.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using CafeControl.Shared;

namespace CafeControl.Admin;

/// <summary>
/// A client that said hello with the right pairing key, and the last status it sent.
/// </summary>
public sealed class ConnectedDevice(ClientConnection connection, ClientHello hello)
{
    public ClientConnection Connection { get; } = connection;
    public ClientHello Hello { get; } = hello;
    /// <summary>
    /// Null until the client's first status message arrives. OnMessageAsync sets it from that
    /// connection's read loop.
    /// </summary>
    public ClientStatus? Status { get; set; }
}

/// <summary>
/// Accepts the clients on TCP, lists the paired ones, sends them commands, and answers discovery
/// requests on UDP.
/// </summary>
public sealed class ClientServer : IDisposable
{
    private readonly AdminStore _store;
    /// <summary>
    /// Shared by the read loops, OnClosed and the window. Every access locks on the list itself.
    /// </summary>
    private readonly List<ConnectedDevice> _devices = [];
    /// <summary>
    /// Cancelled by Dispose. Both loops check it, and it is passed to every read loop and send.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private TcpListener? _listener;
    private UdpClient? _discovery;

    public ClientServer(AdminStore store)
    {
        _store = store;
    }

    /// <summary>
    /// Raised on a pool thread when a device joins, changes or leaves.
    /// </summary>
    public event Action? DevicesChanged;

    public int Port { get; private set; }

    public IReadOnlyList<ConnectedDevice> Devices
    {
        get
        {
            lock (_devices)
            {
                // Returns a copy, so callers can enumerate it while read loops add or remove
                // devices.
                return _devices.ToList();
            }
        }
    }

    public void Start(int port = Protocol.DefaultPort, int discoveryPort = Protocol.DiscoveryPort)
    {
        _listener = new TcpListener(IPAddress.Any, port);
        _listener.Start();
        // With port 0 the system picks a free port. Reading it back from the bound endpoint gives
        // the real number, which discovery replies then send.
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _discovery = new UdpClient(discoveryPort);
        // Neither loop is awaited. They end when Dispose stops the listener or closes the UDP
        // socket.
        _ = AcceptLoopAsync(_listener);
        _ = DiscoveryLoopAsync(_discovery);
    }

    /// <summary>
    /// Built from the settings each time it is called, so a client gets whatever is saved at the
    /// moment it pairs or the button is pressed.
    /// </summary>
    public AdminCommand ConfigureCommand()
    {
        var s = _store.Settings;
        return new AdminCommand(AdminCommands.Configure, AdminPassword: s.AdminPassword, DisplayMessage: s.ClientMessage, AppName: s.AppName, Language: s.Language, AutoShutdownAfterMinutes: s.AutoShutdownAfterMinutes);
    }

    /// <summary>
    /// Sends the command and records it as an activity; a session is charged at the hourly rate.
    /// </summary>
    public async Task SendCommandAsync(ConnectedDevice device, AdminCommand command, EmployeeRecord employee)
    {
        await device.Connection.SendAsync(Protocol.AdminCommand, command, _cts.Token);
        // The activity is recorded only after the send returns. If SendAsync throws, nothing is
        // added or saved.
        var isSession = command.Command == AdminCommands.StartSession;
        _store.Activities.Add(new ActivityRecord
        {
            DeviceId = device.Hello.DeviceId,
            DeviceName = device.Hello.DeviceName,
            EmployeeName = string.IsNullOrWhiteSpace(employee.DisplayName) ? employee.UserName : employee.DisplayName,
            Action = command.Command,
            Details = isSession ? $"{command.DurationMinutes} min" : command.DisplayMessage ?? "",
            Amount = isSession ? _store.Settings.HourlyRate * command.DurationMinutes / 60 : 0
        });
        _store.Save();
    }

    public void Dispose()
    {
        // Cancelling first lets both loops see the request once Stop and Close wake their pending
        // awaits.
        _cts.Cancel();
        _listener?.Stop();
        _discovery?.Close();
        // Iterates a copy, so removals from _devices while connections close cannot disturb the
        // loop.
        foreach (var device in Devices)
        {
            device.Connection.Close();
        }
    }

    private async Task AcceptLoopAsync(TcpListener listener)
    {
        while (!_cts.IsCancellationRequested)
        {
            TcpClient tcpClient;
            try
            {
                tcpClient = await listener.AcceptTcpClientAsync();
            }
            catch
            {
                // Any accept failure ends the loop, including the one that Stop causes during
                // Dispose.
                return;
            }

            var connection = new ClientConnection(tcpClient);
            _ = connection.ReadLoopAsync(OnMessageAsync, OnClosed, _cts.Token);
        }
    }

    private async Task OnMessageAsync(ClientConnection connection, string line)
    {
        var message = Protocol.Parse(line);
        if (message.Type == Protocol.ClientHello)
        {
            var hello = message.ReadData<ClientHello>();
            // A wrong key gets a notice, then the connection is closed without joining the list.
            if (hello.PairingKey != _store.Settings.PairingKey)
            {
                await connection.SendAsync(Protocol.ServerNotice, new ServerNotice("Wrong pairing key: this device is not accepted."), _cts.Token);
                connection.Close();
                return;
            }

            // Marked authorised before it is listed, so its status messages are accepted from then
            // on.
            connection.Authorized = true;
            connection.DeviceId = hello.DeviceId;
            lock (_devices)
            {
                _devices.Add(new ConnectedDevice(connection, hello));
            }

            DevicesChanged?.Invoke();
            // Sends the saved settings right after pairing, so every new client starts with the
            // current name, language, message and password.
            await connection.SendAsync(Protocol.AdminCommand, ConfigureCommand(), _cts.Token);
        }
        else if (message.Type == Protocol.ClientStatus && connection.Authorized)
        {
            var status = message.ReadData<ClientStatus>();
            var device = Devices.FirstOrDefault(d => d.Connection == connection);
            if (device != null)
            {
                device.Status = status;
                DevicesChanged?.Invoke();
            }
        }
    }

    private void OnClosed(ClientConnection connection)
    {
        lock (_devices)
        {
            // RemoveAll returns 0 for a connection that never paired, such as one rejected for its
            // key, so no change is raised.
            if (_devices.RemoveAll(d => d.Connection == connection) == 0)
            {
                return;
            }
        }

        DevicesChanged?.Invoke();
    }

    private async Task DiscoveryLoopAsync(UdpClient udp)
    {
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                var request = await udp.ReceiveAsync();
                // The whole datagram, decoded as UTF-8, must equal the prefix followed by the
                // pairing key exactly. The reply is the response prefix followed by the TCP port's
                // digits.
                if (Encoding.UTF8.GetString(request.Buffer) == Protocol.DiscoveryRequestPrefix + _store.Settings.PairingKey)
                {
                    var reply = Encoding.UTF8.GetBytes(Protocol.DiscoveryResponsePrefix + Port);
                    await udp.SendAsync(reply, reply.Length, request.RemoteEndPoint);
                }
            }
            catch (ObjectDisposedException)
            {
                // Raised once Dispose has closed the socket, which ends the loop.
                return;
            }
            catch (SocketException)
            {
                // A reply that cannot be sent drops only that request.
            }
        }
    }
}
