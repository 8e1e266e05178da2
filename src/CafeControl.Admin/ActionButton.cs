/*
 * Draws a flat, rounded, owner-painted button whose fill follows mouse state: the base color at
 * rest, a lighter shade while hovered and a darker shade while the left button is held. The mouse
 * overrides only set two flags and invalidate, and OnPaint picks the fill from those flags.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace CafeControl.Admin;

public sealed class ActionButton : Control
{
    private readonly Color _backColor;
    private readonly Color _hoverColor;
    private readonly Color _downColor;
    private bool _hover;
    private bool _down;

    public ActionButton(string text, Color backColor, Color foreColor)
    {
        Text = text;
        _backColor = backColor;
        // Both shades are derived once from the constructor's color, and painting never reads the
        // control's BackColor property.
        _hoverColor = ControlPaint.Light(backColor);
        _downColor = ControlPaint.Dark(backColor);
        ForeColor = foreColor;
        Font = new Font("Segoe UI Semibold", 9.5F);
        Cursor = Cursors.Hand;
        Height = 42;
        MinimumSize = new Size(92, 38);
        Margin = new Padding(4);
        // UserPaint sends all drawing through OnPaint, double buffering stops flicker on each
        // Invalidate, and ResizeRedraw repaints the whole control after a resize.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        _hover = true;
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _hover = false;
        // Leaving also clears the pressed flag, so dragging off while holding the button does not
        // leave the dark shade showing.
        _down = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left)
        {
            _down = true;
            Invalidate();
        }

        base.OnMouseDown(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        // Releasing any mouse button clears the pressed state, not only the left button.
        _down = false;
        Invalidate();
        base.OnMouseUp(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Pressed is checked before hover, so a held button stays dark while the pointer is over
        // it.
        using var brush = new SolidBrush(_down ? _downColor : _hover ? _hoverColor : _backColor);
        using var path = RoundedRect(ClientRectangle, 6);
        e.Graphics.FillPath(brush, path);
        TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }

    /// <summary>
    /// Joins four corner arcs clockwise from the top-left, and AddArc's connecting lines form the
    /// straight edges. The -1 keeps the right and bottom arcs inside the client rectangle; with
    /// radius 6, each corner sits in a 12 by 12 box.
    /// </summary>
    private static GraphicsPath RoundedRect(Rectangle bounds, int radius)
    {
        var diameter = radius * 2;
        var path = new GraphicsPath();
        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
        path.AddArc(bounds.Right - diameter - 1, bounds.Top, diameter, diameter, 270, 90);
        path.AddArc(bounds.Right - diameter - 1, bounds.Bottom - diameter - 1, diameter, diameter, 0, 90);
        path.AddArc(bounds.Left, bounds.Bottom - diameter - 1, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }
}
