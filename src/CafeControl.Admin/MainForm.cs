/*
 * Builds the admin's main window in code as a five-row layout: a title band, a licence row, the
 * device list, the command buttons and a status line. Each command button is enabled only when the
 * signed-in employee holds the matching permission. On a click, the button builds its command
 * through a delegate and sends it to the selected device through ClientServer.SendCommandAsync,
 * then shows the outcome or the exception's message in the status line. The device list is rebuilt
 * from ClientServer.Devices whenever the server raises DevicesChanged, marshalled onto the
 * window's thread with BeginInvoke. Texts and layout direction follow UiText's language.
 */
using CafeControl.Shared;

namespace CafeControl.Admin;

/// <summary>
/// The counter's window after sign-in: licence, backup, the connected devices and the commands
/// that the signed-in employee may send them.
/// </summary>
public sealed class MainForm : Form
{
    private readonly AdminStore _store;
    private readonly EmployeeRecord _employee;
    private readonly ClientServer _server;
    private readonly LicenseManager _license;
    private readonly UiText _t;
    private readonly Label _summary = new();
    private readonly Label _status = new();
    private readonly TextBox _licenseKey = new();
    private readonly ListView _devices = new();
    private readonly NumericUpDown _minutes = new();
    private readonly TextBox _message = new();
    private readonly FlowLayoutPanel _commands = new();

    public MainForm(AdminStore store, EmployeeRecord employee, ClientServer server)
    {
        _store = store;
        _employee = employee;
        _server = server;
        _license = new LicenseManager(store);
        // The language is read once here, so a language change in settings only shows in a window
        // made later.
        _t = new UiText(store.Settings.Language);
        Text = store.Settings.AppName;
        Width = 1100;
        Height = 700;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(243, 246, 250);
        Font = new Font("Segoe UI", 9.5f);
        // Setting both RightToLeft and RightToLeftLayout mirrors the whole window for Arabic, not
        // just the text direction.
        RightToLeft = _t.IsArabic ? RightToLeft.Yes : RightToLeft.No;
        RightToLeftLayout = _t.IsArabic;

        var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(18), RowCount = 5, ColumnCount = 1 };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 96f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 100f));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 110f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));

        var hero = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(17, 24, 39), Padding = new Padding(18) };
        // With DockStyle.Top the label added last sits highest, so the app name appears above the
        // employee's name.
        hero.Controls.Add(HeroLabel(employee.DisplayName, 28, new Font("Segoe UI", 10f), Color.FromArgb(209, 213, 219)));
        hero.Controls.Add(HeroLabel(store.Settings.AppName, 38, new Font("Segoe UI Semibold", 18f), Color.White));

        _summary.Dock = DockStyle.Fill;
        _summary.Text = _license.Summary;
        _licenseKey.Width = 320;
        _licenseKey.Text = store.Settings.LicenseKey;
        // The licence check needs CanManageLicense and the backup needs CanManageSettings. A
        // disallowed button is disabled as well as greyed.
        var check = Button(_t.CheckLicense, employee.CanManageLicense, Color.FromArgb(37, 99, 235));
        check.Click += async (_, _) => await CheckLicenseAsync();
        var export = Button(_t.ExportBackup, employee.CanManageSettings, Color.FromArgb(55, 65, 81));
        export.Click += (_, _) => ExportBackup();
        var license = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1 };
        license.Controls.Add(_summary, 0, 0);
        var keyRow = new FlowLayoutPanel { Dock = DockStyle.Fill };
        keyRow.Controls.AddRange([new Label { Text = _t.LicenseKey, AutoSize = true, Margin = new Padding(0, 14, 0, 0) }, _licenseKey, check, export]);
        license.Controls.Add(keyRow, 0, 1);

        _devices.Dock = DockStyle.Fill;
        _devices.View = View.Details;
        _devices.FullRowSelect = true;
        _devices.MultiSelect = false;
        // Keeps the selected row highlighted while focus is on a command button.
        _devices.HideSelection = false;
        _devices.Columns.Add(_t.Device, 260);
        _devices.Columns.Add(_t.Address, 220);
        _devices.Columns.Add(_t.State, 200);
        _devices.Columns.Add(_t.TimeLeft, 140);

        _minutes.Minimum = 1;
        // The session length runs from 1 minute to a full day of 1440 minutes, starting at 60.
        _minutes.Maximum = 1440;
        _minutes.Value = 60;
        // Digits stay left-to-right even when the window is mirrored.
        _minutes.RightToLeft = RightToLeft.No;
        _message.Width = 300;
        _commands.Dock = DockStyle.Fill;
        _commands.Controls.Add(new Label { Text = _t.Minutes, AutoSize = true, Margin = new Padding(4, 14, 0, 0) });
        _commands.Controls.Add(_minutes);
        _commands.Controls.Add(new Label { Text = _t.Message, AutoSize = true, Margin = new Padding(4, 14, 0, 0) });
        _commands.Controls.Add(_message);
        // The break after the message box puts all the command buttons on the next line.
        _commands.SetFlowBreak(_message, true);
        // Reads the box when a command is built, not when the window is made.
        var minutes = () => (int)_minutes.Value;
        // Duration and end time are both taken at click time: 60 minutes clicked now ends an hour
        // from now.
        AddCommand(_t.StartSession, employee.CanStartSessions, () => new AdminCommand(AdminCommands.StartSession, minutes(), DateTimeOffset.Now.AddMinutes(minutes())));
        AddCommand(_t.StopSession, employee.CanStopSessions, () => new AdminCommand(AdminCommands.StopSession));
        AddCommand(_t.Lock, employee.CanLockUnlock, () => new AdminCommand(AdminCommands.Lock));
        AddCommand(_t.Unlock, employee.CanLockUnlock, () => new AdminCommand(AdminCommands.Unlock));
        AddCommand(_t.SendMessage, employee.CanSendMessages, () => new AdminCommand(AdminCommands.ShowMessage, DisplayMessage: _message.Text));
        // A method group, so the settings are read again on each click.
        AddCommand(_t.Configure, employee.CanManageSettings, _server.ConfigureCommand);
        AddCommand(_t.Shutdown, employee.CanShutdownRestart, () => new AdminCommand(AdminCommands.Shutdown));
        AddCommand(_t.Restart, employee.CanShutdownRestart, () => new AdminCommand(AdminCommands.Restart));

        _status.Dock = DockStyle.Fill;
        _status.ForeColor = Color.FromArgb(55, 65, 81);
        root.Controls.Add(hero, 0, 0);
        root.Controls.Add(license, 0, 1);
        root.Controls.Add(_devices, 0, 2);
        root.Controls.Add(_commands, 0, 3);
        root.Controls.Add(_status, 0, 4);
        Controls.Add(root);

        _server.DevicesChanged += OnDevicesChanged;
        // The first fill shows devices that connected before this window subscribed.
        RefreshDevices();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Unsubscribing keeps the server from queueing refreshes for a closed window.
        _server.DevicesChanged -= OnDevicesChanged;
        base.OnFormClosed(e);
    }

    private void OnDevicesChanged()
    {
        // BeginInvoke needs a window handle, so a change before the handle exists is skipped.
        if (IsHandleCreated)
        {
            BeginInvoke(new Action(RefreshDevices));
        }
    }

    private void RefreshDevices()
    {
        // The selection is remembered by its ConnectedDevice object. A client that reconnects gets
        // a new object, so its row comes back unselected.
        var selected = _devices.SelectedItems.Count > 0 ? _devices.SelectedItems[0].Tag : null;
        _devices.BeginUpdate();
        _devices.Items.Clear();
        foreach (var device in _server.Devices)
        {
            var s = device.Status;
            // No status yet counts as Locked. An unlocked device with no end time is Unlocked, and
            // one with an end time is In session.
            var state = s is null || s.IsLocked ? _t.Locked : s.SessionEndsAt is null ? _t.Unlocked : _t.InSession;
            // Only a running session shows time left: 3725 seconds shows as 01:02:05.
            var left = s is { IsLocked: false, SessionEndsAt: not null } ? TimeSpan.FromSeconds(s.RemainingSeconds).ToString(@"hh\:mm\:ss") : "-";
            var item = new ListViewItem([device.Hello.DeviceName, device.Connection.IpAddress, state, left]) { Tag = device };
            _devices.Items.Add(item);
            item.Selected = device == selected;
        }

        _devices.EndUpdate();
    }

    private void AddCommand(string text, bool allowed, Func<AdminCommand> command)
    {
        // Power commands are recognised by their label and painted red.
        var isPower = text == _t.Shutdown || text == _t.Restart;
        var button = Button(text, allowed, isPower ? Color.FromArgb(185, 28, 28) : Color.FromArgb(37, 99, 235));
        button.Click += async (_, _) =>
        {
            // Reads the device from the row's Tag at click time, so a refresh between clicks still
            // picks the current row.
            if (_devices.SelectedItems.Count == 0 || _devices.SelectedItems[0].Tag is not ConnectedDevice device)
            {
                _status.Text = _t.NoDeviceSelected;
                return;
            }

            try
            {
                // The command is built only now, from the boxes' current values.
                await _server.SendCommandAsync(device, command(), _employee);
                _status.Text = $"{text}: {device.Hello.DeviceName}";
            }
            catch (Exception ex)
            {
                // Any send failure, such as a closed connection, is shown instead of thrown.
                _status.Text = ex.Message;
            }
        };
        _commands.Controls.Add(button);
    }

    private async Task CheckLicenseAsync()
    {
        // The trimmed key is saved before the check, so it is kept even when the check fails.
        _store.Settings.LicenseKey = _licenseKey.Text.Trim();
        _store.Save();
        // The current number of connected devices is passed with the check.
        var (_, message) = await _license.CheckOnlineAsync(_server.Devices.Count);
        _status.Text = message;
        _summary.Text = _license.Summary;
    }

    private void ExportBackup()
    {
        try
        {
            // ExportBackup returns the path it wrote, which is shown after the text.
            _status.Text = _t.BackupSaved + " " + _store.ExportBackup();
        }
        catch (Exception ex)
        {
            _status.Text = ex.Message;
        }
    }

    /// <summary>
    /// ActionButton paints the same whether enabled or not, so a button the employee may not use
    /// is painted grey.
    /// </summary>
    private static ActionButton Button(string text, bool allowed, Color color)
    {
        return new ActionButton(text, allowed ? color : Color.FromArgb(156, 163, 175), Color.White) { Enabled = allowed, Width = 118 };
    }

    private Label HeroLabel(string text, int height, Font font, Color color)
    {
        return new Label
        {
            Dock = DockStyle.Top,
            Height = height,
            Text = text,
            ForeColor = color,
            Font = font,
            TextAlign = _t.IsArabic ? ContentAlignment.MiddleRight : ContentAlignment.MiddleLeft
        };
    }
}
