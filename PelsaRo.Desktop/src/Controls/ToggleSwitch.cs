/*
 * Draws a checkbox as a pill-shaped on/off switch. The rounded body takes the on or off back
 * color. A round knob sits at the right end when checked and at the left end when not. Every color
 * setter and each change of Checked invalidates the control so it repaints. Resizing widens the
 * control to at least twice its height, so the body stays wider than the knob.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PelsaRo.Desktop.Controls;

public class ToggleSwitch : CheckBox
{
    private Color _onBackColor = Color.FromArgb(0, 120, 215);
    private Color _offBackColor = Color.FromArgb(189, 189, 189);
    private Color _onToggleColor = Color.White;
    private Color _offToggleColor = Color.White;

    public ToggleSwitch()
    {
        // AutoSize is turned off so that MinimumSize and OnResize, not the checkbox text, decide
        // the control's size.
        MinimumSize = new Size(45, 22);
        AutoSize = false;
        Cursor = Cursors.Hand;
    }

    [Category("Appearance")]
    [DefaultValue(typeof(Color), "0, 120, 215")]
    public Color OnBackColor
    {
        get => _onBackColor;
        set
        {
            _onBackColor = value;
            Invalidate();
        }
    }

    [Category("Appearance")]
    [DefaultValue(typeof(Color), "189, 189, 189")]
    public Color OffBackColor
    {
        get => _offBackColor;
        set
        {
            _offBackColor = value;
            Invalidate();
        }
    }

    [Category("Appearance")]
    [DefaultValue(typeof(Color), "White")]
    public Color OnToggleColor
    {
        get => _onToggleColor;
        set
        {
            _onToggleColor = value;
            Invalidate();
        }
    }

    [Category("Appearance")]
    [DefaultValue(typeof(Color), "White")]
    public Color OffToggleColor
    {
        get => _offToggleColor;
        set
        {
            _offToggleColor = value;
            Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs pevent)
    {
        pevent.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // The control is cleared to the parent's back color, or to the system control color when
        // there is no parent, so the corners outside the rounded body blend in. The base checkbox
        // painting is not called.
        pevent.Graphics.Clear(Parent?.BackColor ?? SystemColors.Control);

        // The body is inset 2 pixels on each side. For example, a 50x24 control gives a 46x20 body
        // at (2,2).
        var padding = 2;
        var w = Width - padding * 2;
        var h = Height - padding * 2;
        // h is held at 1 or more so that a very short control still gets a nonzero body.
        if (h < 1)
        {
            h = 1;
        }
        var bodyBounds = new Rectangle(padding, padding, w, h);
        // The knob is a circle as tall as the body, shrunk to the body's width if the body is
        // narrower than it is tall.
        var switchSize = h;
        if (switchSize > w)
        {
            switchSize = w;
        }

        // A radius of half the height makes both ends full semicircles.
        using (var path = GetRoundedRectangle(bodyBounds, h / 2f))
        using (var brush = new SolidBrush(Checked ? OnBackColor : OffBackColor))
        {
            pevent.Graphics.FillPath(brush, path);
        }

        // With a 46-wide body at x=2 and a 20-pixel knob, a checked switch puts the knob at 48 -
        // 20 = 28, flush right, and an unchecked one puts it at x=2.
        var switchX = Checked ? bodyBounds.Right - switchSize : bodyBounds.Left;
        var switchBounds = new Rectangle(switchX, bodyBounds.Y, switchSize, switchSize);
        using var toggleBrush = new SolidBrush(Checked ? OnToggleColor : OffToggleColor);
        pevent.Graphics.FillEllipse(toggleBrush, switchBounds);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // The Height > 0 check skips a collapsed control. A height of 30 forces the width up to
        // 60. Setting Width raises OnResize again, but then Width equals twice Height, so the
        // check fails and the recursion stops.
        if (Height > 0 && Width < Height * 2)
        {
            Width = Height * 2;
        }
        Invalidate();
    }

    protected override void OnCheckedChanged(EventArgs e)
    {
        base.OnCheckedChanged(e);
        Invalidate();
    }

    /// <summary>
    /// Builds the outline from four quarter arcs, going clockwise from the top-left at 180 degrees.
    /// Each arc uses a square of side 2*radius moved into each corner, and CloseFigure joins them
    /// with straight edges. The caller disposes the returned path.
    /// </summary>
    private static GraphicsPath GetRoundedRectangle(Rectangle bounds, float radius)
    {
        var path = new GraphicsPath();
        var diameter = radius * 2f;
        var size = new SizeF(diameter, diameter);
        var arc = new RectangleF(bounds.Location, size);
        path.AddArc(arc, 180, 90);
        arc.X = bounds.Right - diameter;
        path.AddArc(arc, 270, 90);
        arc.Y = bounds.Bottom - diameter;
        path.AddArc(arc, 0, 90);
        arc.X = bounds.Left;
        path.AddArc(arc, 90, 90);
        path.CloseFigure();
        return path;
    }
}
