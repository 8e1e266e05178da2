/*
 * Builds client settings from positional command-line arguments and provides a full-screen lock
 * window. The lock form stays maximized and topmost, and it reasserts that every second and
 * whenever it loses activation. It refuses user-started closing until AllowClose is set. Every
 * public setter stores its value and calls UpdateText, so the labels always show the latest
 * reason, countdown, name, message and language. Typing a password and pressing Enter or the
 * button raises UnlockRequested with the text, and the subscriber can answer through ShowError.
 */
using CafeControl.Shared;

namespace CafeControl.Client;

public sealed class ClientSettings
{
    public string ServerHost { get; set; } = "";
    public string PairingKey { get; set; } = Protocol.DefaultPairingKey;
    public string AdminPassword { get; set; } = Protocol.DefaultAdminPassword;

    /// <summary>
    /// Arguments are positional: host, pairing key, then admin password. ElementAtOrDefault yields
    /// null past the end, so missing trailing arguments fall back to the defaults, and with no
    /// arguments at all ServerHost is empty.
    /// </summary>
    public static ClientSettings FromArgs(string[] args) => new()
    {
        ServerHost = args.ElementAtOrDefault(0) ?? "",
        PairingKey = args.ElementAtOrDefault(1) ?? Protocol.DefaultPairingKey,
        AdminPassword = args.ElementAtOrDefault(2) ?? Protocol.DefaultAdminPassword
    };
}

public sealed class LockForm : Form
{
    readonly Label _title = new();
    readonly Label _brand = new();
    readonly PictureBox _logo = new();
    readonly Label _message = new();
    readonly Label _remaining = new();
    readonly TextBox _password = new();
    readonly Button _unlockButton = new();
    readonly Label _error = new();
    readonly System.Windows.Forms.Timer _focusTimer = new();
    /// <summary>
    /// Backing fields for the properties below; each setter writes one and calls UpdateText, which
    /// reads them all together.
    /// </summary>
    string _reason = "Locked";
    string _appName = "cafe control - التحكم بالكافي";
    string _displayMessage = "Please contact the counter";
    string _language = "en";
    int _remainingSeconds;
    /// <summary>
    /// Raised with the typed password; the box is cleared right after the handlers return, so a
    /// handler must copy the value if it needs it later.
    /// </summary>
    public event Action<string>? UnlockRequested;

    public LockForm()
    {
        FormBorderStyle = FormBorderStyle.None;
        WindowState = FormWindowState.Maximized;
        TopMost = true;
        BackColor = System.Drawing.Color.FromArgb(18, 24, 38);
        ForeColor = System.Drawing.Color.White;
        ShowInTaskbar = false;
        Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application;

        // Six rows top to bottom: spacer, logo, brand name, title, password row, message. The two
        // percent rows share the leftover height 22:78, so the fixed block sits above the middle
        // of the screen.
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 6, ColumnCount = 1 };
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 22));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 94));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 90));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 78));

        _logo.Dock = DockStyle.Fill;
        _logo.SizeMode = PictureBoxSizeMode.CenterImage;
        _logo.Image = (System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application).ToBitmap();

        _brand.Dock = DockStyle.Fill;
        _brand.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
        _brand.Font = new System.Drawing.Font("Segoe UI Semibold", 22, System.Drawing.FontStyle.Bold);

        _title.Dock = DockStyle.Fill;
        _title.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
        _title.Font = new System.Drawing.Font("Segoe UI", 34, System.Drawing.FontStyle.Bold);

        _remaining.Dock = DockStyle.Fill;
        _remaining.TextAlign = System.Drawing.ContentAlignment.TopCenter;
        _remaining.Font = new System.Drawing.Font("Segoe UI", 18);

        _message.Dock = DockStyle.Fill;
        _message.TextAlign = System.Drawing.ContentAlignment.TopCenter;
        _message.Font = new System.Drawing.Font("Segoe UI", 15);
        _message.ForeColor = System.Drawing.Color.FromArgb(210, 220, 235);

        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(0, 8, 0, 0)
        };
        // With no anchors the button row keeps its own size, which fits its contents, and stays
        // centered in its cell.
        actions.Anchor = AnchorStyles.None;

        _password.Width = 220;
        _password.Height = 34;
        _password.UseSystemPasswordChar = true;
        _password.Font = new System.Drawing.Font("Segoe UI", 12);
        _password.KeyDown += (_, e) =>
        {
            // Enter submits the same way the button does; SuppressKeyPress stops the key from also
            // being processed by the text box.
            if (e.KeyCode == Keys.Enter)
            {
                RequestUnlock();
                e.SuppressKeyPress = true;
            }
        };

        _unlockButton.Text = ButtonText();
        _unlockButton.Width = 90;
        _unlockButton.Height = 34;
        _unlockButton.Click += (_, _) => RequestUnlock();

        _error.AutoSize = true;
        _error.ForeColor = System.Drawing.Color.FromArgb(255, 190, 120);
        _error.Padding = new Padding(12, 8, 0, 0);

        actions.Controls.Add(_password);
        actions.Controls.Add(_unlockButton);
        actions.Controls.Add(_error);

        // An empty panel occupies row 0, leaving it as blank space above the logo.
        root.Controls.Add(new System.Windows.Forms.Panel(), 0, 0);
        root.Controls.Add(_logo, 0, 1);
        root.Controls.Add(_brand, 0, 2);
        root.Controls.Add(_title, 0, 3);
        root.Controls.Add(actions, 0, 4);
        root.Controls.Add(_message, 0, 5);
        Controls.Add(root);
        // Once a second the timer reapplies topmost, maximized and active, in case another window
        // came forward.
        _focusTimer.Interval = 1000;
        _focusTimer.Tick += (_, _) => KeepOnTop();
        _focusTimer.Start();
        // Fills the labels from the initial field values before the form is first shown.
        UpdateText();
    }

    public string Reason
    {
        get => _reason;
        set { _reason = value; UpdateText(); }
    }

    public int Remaining
    {
        get => _remainingSeconds;
        set { _remainingSeconds = value; UpdateText(); }
    }

    public bool AllowClose { get; set; }

    public string AppName
    {
        get => _appName;
        // Blank or whitespace-only values restore the default name instead of leaving the brand
        // row empty.
        set { _appName = string.IsNullOrWhiteSpace(value) ? "cafe control - التحكم بالكافي" : value; UpdateText(); }
    }

    public string DisplayMessage
    {
        get => _displayMessage;
        set { _displayMessage = string.IsNullOrWhiteSpace(value) ? "Please contact the counter" : value; UpdateText(); }
    }

    public string Language
    {
        get => _language;
        set
        {
            // Any value other than "ar" becomes "en". Arabic mirrors the layout right to left, and
            // the button caption is refreshed here because UpdateText does not set it.
            _language = value == "ar" ? "ar" : "en";
            RightToLeft = IsArabic ? RightToLeft.Yes : RightToLeft.No;
            RightToLeftLayout = IsArabic;
            _unlockButton.Text = ButtonText();
            UpdateText();
        }
    }

    /// <summary>
    /// Shows the message beside the button and returns focus to the password box so the user can
    /// retype at once.
    /// </summary>
    public void ShowError(string message)
    {
        _error.Text = message;
        _password.SelectAll();
        _password.Focus();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only closes started by the user are blocked; closes from code, from the application
        // exiting or from Windows shutting down still go through. Setting AllowClose lets user
        // closes through too.
        if (!AllowClose && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            return;
        }

        base.OnFormClosing(e);
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Returning true marks these key combinations as handled while the form has input focus,
        // so they are not processed further.
        if (keyData == (Keys.Alt | Keys.F4)
            || keyData == (Keys.Control | Keys.Escape)
            || keyData == (Keys.Alt | Keys.Tab))
            return true;

        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void OnDeactivate(EventArgs e)
    {
        base.OnDeactivate(e);
        KeepOnTop();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Stopping and disposing the timer keeps its Tick from calling KeepOnTop on a closed form.
        _focusTimer.Stop();
        _focusTimer.Dispose();
        base.OnFormClosed(e);
    }

    void UpdateText()
    {
        _brand.Text = _appName;
        _title.Text = _reason;
        // A positive count shows as hours, minutes and seconds, e.g. 3725 becomes 01:02:05. Zero
        // or below shows the contact text in the current language instead.
        var timeText = Remaining > 0 ? TimeSpan.FromSeconds(Remaining).ToString(@"hh\:mm\:ss") : DefaultContactText();
        _message.Text = _displayMessage + Environment.NewLine + timeText;
    }

    bool IsArabic => _language == "ar";

    string ButtonText() => IsArabic ? "\u0641\u062a\u062d" : "Unlock";
    string DefaultContactText() => IsArabic
        ? "\u064a\u0631\u062c\u0649 \u0627\u0644\u062a\u0648\u0627\u0635\u0644 \u0645\u0639 \u0627\u0644\u0643\u0627\u0648\u0646\u062a\u0631"
        : "Please contact the counter";

    void RequestUnlock()
    {
        // The old error is cleared before the handler runs, so only an error set during this
        // attempt stays visible.
        _error.Text = "";
        UnlockRequested?.Invoke(_password.Text);
        _password.Clear();
    }

    void KeepOnTop()
    {
        // Does nothing once closing is allowed or the form is gone, so the timer and the
        // deactivation handler stop pulling it forward.
        if (AllowClose || IsDisposed)
            return;

        TopMost = true;
        WindowState = FormWindowState.Maximized;
        Activate();
    }
}
