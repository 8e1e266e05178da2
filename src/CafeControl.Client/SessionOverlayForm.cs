/*
 * Shows a small borderless, semi-transparent countdown window that stays topmost without taking
 * focus. Each UpdateSession call passes elapsed and remaining time. During the last three minutes
 * it switches the window to a larger red warning look. It also places the window in the top-right
 * corner of the primary work area, unless the user has dragged it elsewhere. The X button raises
 * DismissRequested, and the form, its layout panel and their direct children can be dragged with
 * the left mouse button.
 */
namespace CafeControl.Client;

public sealed class SessionOverlayForm : Form
{
    /// <summary>
    /// Holds the current look; UpdateSession compares against it, so ApplyMode runs only when the
    /// mode actually changes.
    /// </summary>
    bool _warningMode;
    bool _dragging;
    /// <summary>
    /// Set by the first drag move; from then on automatic positioning stops.
    /// </summary>
    bool _userMoved;
    /// <summary>
    /// Where the mouse was pressed, relative to the pressed control, so the window keeps the same
    /// grab point while it moves.
    /// </summary>
    Point _dragOffset;
    public event Action? DismissRequested;
    readonly TableLayoutPanel _root = new();
    readonly Panel _header = new();
    readonly Label _title = new();
    readonly Label _time = new();
    readonly Label _details = new();
    readonly Button _closeButton = new();
    string _language = "en";

    public SessionOverlayForm()
    {
        FormBorderStyle = FormBorderStyle.None;
        ShowInTaskbar = false;
        TopMost = true;
        Width = 360;
        Height = 156;
        BackColor = Color.FromArgb(17, 24, 39);
        Opacity = 0.92;
        Font = new Font("Segoe UI", 9);

        _root.Dock = DockStyle.Fill;
        _root.RowCount = 3;
        _root.ColumnCount = 1;
        _root.Padding = new Padding(18, 14, 18, 14);
        _root.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        _root.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));
        _root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        _header.Dock = DockStyle.Fill;
        _header.BackColor = Color.Transparent;

        _title.Dock = DockStyle.Fill;
        _title.ForeColor = Color.FromArgb(241, 245, 249);
        _title.Font = new Font("Segoe UI Semibold", 13);
        _title.TextAlign = ContentAlignment.MiddleCenter;
        _title.Text = NormalTitle();
        // The side padding keeps the centered title clear of the 22-pixel close button.
        _title.Padding = new Padding(24, 0, 24, 0);

        _closeButton.Size = new Size(22, 22);
        _closeButton.FlatStyle = FlatStyle.Flat;
        _closeButton.FlatAppearance.BorderSize = 0;
        _closeButton.BackColor = Color.Transparent;
        _closeButton.ForeColor = Color.FromArgb(248, 250, 252);
        _closeButton.Font = new Font("Segoe UI Semibold", 10);
        _closeButton.Text = "X";
        _closeButton.Cursor = Cursors.Hand;
        _closeButton.TabStop = false;
        _closeButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _closeButton.Location = new Point(0, 4);
        _closeButton.Click += (_, _) => DismissRequested?.Invoke();

        _time.Dock = DockStyle.Fill;
        _time.ForeColor = Color.White;
        _time.Font = new Font("Segoe UI Semibold", 30);
        _time.TextAlign = ContentAlignment.MiddleCenter;
        _time.Text = "00:00:00";

        _details.Dock = DockStyle.Fill;
        _details.ForeColor = Color.FromArgb(226, 232, 240);
        _details.Font = new Font("Segoe UI", 11);
        _details.TextAlign = ContentAlignment.MiddleCenter;

        // The close button is added first, which places it above the title in z-order, so it stays
        // clickable where the two overlap.
        _header.Controls.Add(_closeButton);
        _header.Controls.Add(_title);
        _root.Controls.Add(_header, 0, 0);
        _root.Controls.Add(_time, 0, 1);
        _root.Controls.Add(_details, 0, 2);
        Controls.Add(_root);

        // Drag handlers go on the form, the layout panel and the panel's direct children (header,
        // time, details). The title and close button inside the header get none.
        AttachDragHandlers(this);
        AttachDragHandlers(_root);
        foreach (Control control in _root.Controls)
            AttachDragHandlers(control);
    }

    public void UpdateSession(TimeSpan elapsed, TimeSpan remaining)
    {
        // Warning covers 0 < remaining ≤ 180 s: 150 s warns, while 181 s and exactly 0 s do not.
        var warning = remaining.TotalSeconds <= 180 && remaining.TotalSeconds > 0;
        if (warning != _warningMode)
        {
            _warningMode = warning;
            ApplyMode();
        }

        _time.Text = remaining.ToString("hh\\:mm\\:ss");
        _details.Text = _language == "ar"
            ? $"المستخدم: {elapsed:hh\\:mm\\:ss}"
            : $"Used: {elapsed:hh\\:mm\\:ss}";
        // Repositioning on every update keeps the window in its corner after size changes.
        PositionOverlay();
    }

    public string Language
    {
        get => _language;
        set
        {
            _language = value == "ar" ? "ar" : "en";
            RightToLeft = _language == "ar" ? RightToLeft.Yes : RightToLeft.No;
            RightToLeftLayout = _language == "ar";
            // The title is chosen again so it matches the current mode in the new language.
            _title.Text = _warningMode ? WarningTitle() : NormalTitle();
            _details.TextAlign = ContentAlignment.MiddleCenter;
        }
    }

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            cp.ExStyle |= 0x80;
            return cp;
        }
    }

    /// <summary>
    /// The window appears without becoming active, so the user's current window keeps focus.
    /// </summary>
    protected override bool ShowWithoutActivation => true;

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // Runs on every size change, including the ones ApplyMode makes; the title fills the
        // header and the close button is pinned to its right edge.
        _title.Bounds = new Rectangle(0, 0, _header.Width, _header.Height);
        _closeButton.Location = new Point(_header.Width - _closeButton.Width, 4);
    }

    void ApplyMode()
    {
        if (_warningMode)
        {
            Width = 430;
            Height = 186;
            BackColor = Color.FromArgb(185, 28, 28);
            Opacity = 0.96;
            TopMost = true;
            _title.Text = WarningTitle();
            _title.Font = new Font("Segoe UI Semibold", 15);
            _time.Font = new Font("Segoe UI Semibold", 34);
            _details.Font = new Font("Segoe UI", 12);
            // Repositioned at once because the wider window must move left to keep its 18-pixel
            // margin. On a 1920-wide work area its X becomes 1920 - 430 - 18 = 1472.
            PositionOverlay();
            return;
        }

        Width = 360;
        Height = 156;
        BackColor = Color.FromArgb(17, 24, 39);
        Opacity = 0.92;
        TopMost = true;
        _title.Text = NormalTitle();
        _title.Font = new Font("Segoe UI Semibold", 13);
        _time.Font = new Font("Segoe UI Semibold", 30);
        _details.Font = new Font("Segoe UI", 11);
    }

    void PositionOverlay()
    {
        // A dragged window stays where the user left it, but a location of (0,0) counts as unset
        // and is repositioned anyway.
        if (_userMoved && Location != Point.Empty)
            return;

        // Falls back to the screen holding the form when no primary screen is reported. Example: a
        // 1920-wide area with the normal width of 360 gives X = 1542, 18 pixels below the top.
        var screen = Screen.PrimaryScreen?.WorkingArea ?? Screen.FromControl(this).WorkingArea;
        Location = new Point(screen.Right - Width - 18, screen.Top + 18);
    }

    void BeginDrag(object? sender, MouseEventArgs e)
    {
        // Only the left button starts a drag.
        if (e.Button != MouseButtons.Left)
            return;
        _dragging = true;
        _dragOffset = e.Location;
    }

    void DragMove(object? sender, MouseEventArgs e)
    {
        if (!_dragging)
            return;
        // Subtracting the stored offset keeps the press point under the cursor as the window
        // follows it.
        var screenPoint = PointToScreen(e.Location);
        Location = new Point(screenPoint.X - _dragOffset.X, screenPoint.Y - _dragOffset.Y);
        _userMoved = true;
    }

    void EndDrag(object? sender, MouseEventArgs e) => _dragging = false;

    void AttachDragHandlers(Control control)
    {
        control.MouseDown += BeginDrag;
        control.MouseMove += DragMove;
        control.MouseUp += EndDrag;
    }

    string NormalTitle() => _language == "ar" ? "\u0648\u0642\u062a \u0627\u0644\u062c\u0644\u0633\u0629" : "Session time";
    string WarningTitle() => _language == "ar" ? "\u0627\u0644\u062c\u0644\u0633\u0629 \u0633\u062a\u0646\u062a\u0647\u064a \u0642\u0631\u064a\u0628\u0627\u064b" : "Session ending soon";
}
