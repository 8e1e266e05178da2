/*
 * Tests the admin server end to end over loopback, with raw protocol peers standing in for client
 * programs. Each test gets a fresh home folder and a newly loaded store. It starts the server on
 * an OS-chosen TCP port and the fixed discovery port, and disposes it afterwards. A peer pairs by
 * sending a hello with the store's pairing key, and the first message it reads back is the
 * Configure command. The last test drives MainForm on the shared UI thread and checks that button
 * clicks reach the selected peer and are saved as activity records.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using CafeControl.Admin;
using CafeControl.Shared;
using Xunit;

namespace CafeControl.Tests;

public sealed class ClientServerTests : IDisposable
{
    /// <summary>
    /// Fixed rather than chosen by the OS because the discovery test has to address it directly.
    /// Test parallelization is turned off for the assembly, so two servers never hold it at once.
    /// </summary>
    internal const int DiscoveryPort = 47051;
    private readonly AdminStore _store;
    private readonly ClientServer _server;

    public ClientServerTests()
    {
        // Must run before the store loads, so that the single activity counted later can only come
        // from this test.
        TestEnvironment.NewHome();
        _store = new AdminStore();
        _store.Load();
        _server = new ClientServer(_store);
        // TCP port 0 lets the OS pick a free port. Every peer connects to whatever _server.Port
        // reports.
        _server.Start(0, DiscoveryPort);
    }

    public void Dispose() => _server.Dispose();

    [Fact]
    public void PairedClientIsListedConfiguredUpdatedAndRemovedOnClose()
    {
        var peer = new Peer(_server.Port);
        peer.Hello("dev-1", _store.Settings.PairingKey);

        var configure = peer.Read()!.ReadData<AdminCommand>();
        Assert.Equal(AdminCommands.Configure, configure.Command);
        Assert.Equal((_store.Settings.AppName, _store.Settings.Language, "admin123"), (configure.AppName, configure.Language, configure.AdminPassword));
        var device = Assert.Single(_server.Devices);
        Assert.Equal("dev-1", device.Hello.DeviceId);

        peer.Send(Protocol.ClientStatus, new ClientStatus("dev-1", false, DateTimeOffset.Now.AddMinutes(5), 300, ""));
        // The status is applied on the server's own schedule, so the test polls on the UI thread
        // for up to 10 seconds instead of asserting at once.
        Ui.WaitUntil(() => device.Status?.RemainingSeconds == 300);
        peer.Dispose();
        // Closing the socket must be enough to drop the device from the list.
        Ui.WaitUntil(() => _server.Devices.Count == 0);
    }

    [Fact]
    public void WrongKeyIsToldAndClosedAndGarbageEndsOnlyItsConnection()
    {
        using var paired = new Peer(_server.Port);
        paired.Hello("dev-1", _store.Settings.PairingKey);
        paired.Read();

        using var stranger = new Peer(_server.Port);
        // A status sent before any hello must not pair the connection.
        stranger.Send(Protocol.ClientStatus, new ClientStatus("dev-x", true, null, 0, ""));
        stranger.Hello("dev-x", "wrong-key");
        var notice = stranger.Read()!;
        Assert.Equal(Protocol.ServerNotice, notice.Type);
        Assert.Contains("pairing key", notice.ReadData<ServerNotice>().Message);
        // Read returns null only when the server has closed the stream, so this proves a wrong key
        // ends the connection after the notice.
        Assert.Null(stranger.Read());

        using var garbled = new Peer(_server.Port);
        // A line that is not JSON must end only this connection, and the check below shows dev-1
        // is still listed.
        garbled.WriteLine("{ not json");
        Assert.Null(garbled.Read());
        Assert.Equal("dev-1", Assert.Single(_server.Devices).Hello.DeviceId);
    }

    [Fact]
    public void DiscoveryAnswersTheRightKeyWithTheTcpPort()
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        udp.Client.ReceiveTimeout = 3000;
        var target = new IPEndPoint(IPAddress.Loopback, DiscoveryPort);
        // The wrong key is sent first and the right key second, and exactly one reply is expected.
        // If the wrong key were answered, the second receive would get data instead of timing out
        // with a SocketException.
        foreach (var key in new[] { "wrong-key", _store.Settings.PairingKey })
        {
            var request = Encoding.UTF8.GetBytes(Protocol.DiscoveryRequestPrefix + key);
            udp.Send(request, request.Length, target);
        }

        var from = new IPEndPoint(IPAddress.Any, 0);
        // The reply is the response prefix followed by the TCP port in decimal, so a server on
        // port 51234 answers with the prefix plus "51234".
        Assert.Equal(Protocol.DiscoveryResponsePrefix + _server.Port, Encoding.UTF8.GetString(udp.Receive(ref from)));
        udp.Client.ReceiveTimeout = 500;
        Assert.Throws<SocketException>(() => udp.Receive(ref from));
    }

    [Fact]
    public void MainWindowSendsCommandsToTheSelectedDeviceAndRecordsThem()
    {
        using var first = new Peer(_server.Port);
        first.Hello("dev-1", _store.Settings.PairingKey);
        first.Read();
        using var second = new Peer(_server.Port);
        second.Hello("dev-2", _store.Settings.PairingKey);
        second.Read();
        var clerk = new EmployeeRecord { UserName = "clerk", DisplayName = "Clerk" };
        var t = new UiText(_store.Settings.Language);
        // The form is created on the UI thread because Windows Forms controls belong to the thread
        // that makes them, and every later access also goes through Ui.Run.
        var form = Ui.Run(() =>
        {
            var main = new MainForm(_store, clerk, _server);
            main.Show();
            return main;
        });
        ActionButton Button(string text) => Ui.Find<ActionButton>(form).Single(b => b.Text == text);
        var list = Ui.Run(() => Ui.Find<ListView>(form).Single());

        // Both paired peers appear in the list asynchronously.
        Ui.WaitUntil(() => list.Items.Count == 2);
        Ui.Run(() =>
        {
            // With nothing selected, Start only shows the NoDeviceSelected label. Shutdown,
            // Restart and CheckLicense stay disabled while Lock is enabled.
            Ui.Click(Button(t.StartSession));
            Assert.Contains(Ui.Find<Label>(form), l => l.Text == t.NoDeviceSelected);
            Assert.False(Button(t.Shutdown).Enabled || Button(t.Restart).Enabled || Button(t.CheckLicense).Enabled);
            Assert.True(Button(t.Lock).Enabled);
            Ui.Find<NumericUpDown>(form).Single().Value = 30;
            list.Items.Cast<ListViewItem>().Single(i => ((ConnectedDevice)i.Tag).Hello.DeviceId == "dev-2").Selected = true;
            Ui.Click(Button(t.StartSession));
        });
        var start = second.Read()!.ReadData<AdminCommand>();
        Assert.Equal((AdminCommands.StartSession, 30), (start.Command, start.DurationMinutes));
        // The end time should be about now plus the 30 minutes set above. The one-minute margin on
        // each side absorbs the delay between the click and this check.
        Assert.InRange(start.SessionEndsAt!.Value, DateTimeOffset.Now.AddMinutes(29), DateTimeOffset.Now.AddMinutes(31));

        Ui.WaitUntil(() => _store.Activities.Count == 1);
        // A second store reloads from disk, which proves the activity was saved and not only held
        // in memory.
        var saved = new AdminStore();
        saved.Load();
        var record = Assert.Single(saved.Activities);
        Assert.Equal(("dev-2", "Clerk", AdminCommands.StartSession, 2.5m), (record.DeviceId, record.EmployeeName, record.Action, record.Amount));

        Ui.Run(() =>
        {
            list.Items.Cast<ListViewItem>().Single(i => ((ConnectedDevice)i.Tag).Hello.DeviceId == "dev-1").Selected = true;
            Ui.Click(Button(t.Lock));
        });
        // After dev-1 is reselected, the Lock command must reach the first peer.
        Assert.Equal(AdminCommands.Lock, first.Read()!.ReadData<AdminCommand>().Command);
        Ui.Run(form.Dispose);
    }
}
