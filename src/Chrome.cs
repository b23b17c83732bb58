/*
 * Paints the app's custom control chrome with GDI+: colour blending, rounded-rectangle paths and
 * fills, line-art glyphs drawn on a 20-unit grid, and a five-point star. RoundedPanel fills its
 * client area as one rounded shape, GlyphBox centres one glyph, and ChromeButton and ActionCard
 * paint every state themselves. The two buttons track hover and press in private fields and call
 * Invalidate on each mouse, focus or text change so OnPaint can pick colours from the current
 * state. Every painter first clears to the parent's back colour, so the area outside the rounded
 * corners takes on whatever sits behind the control.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace LinkShell.Windows;

internal static class Chrome
{
    [DllImport("user32.dll", EntryPoint = "SendMessageW", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

    public static Color Mix(Color from, Color to, double amount)
    {
        // Clamping keeps every channel between the two inputs; e.g. Mix(black, white, 0.5) gives
        // each channel Math.Round(0 + 255 * 0.5) = 128.
        amount = Math.Max(0, Math.Min(1, amount));
        return Color.FromArgb(
            (int)Math.Round(from.A + ((to.A - from.A) * amount)),
            (int)Math.Round(from.R + ((to.R - from.R) * amount)),
            (int)Math.Round(from.G + ((to.G - from.G) * amount)),
            (int)Math.Round(from.B + ((to.B - from.B) * amount)));
    }

    public static GraphicsPath Round(Rectangle r, int radius)
    {
        var path = new GraphicsPath();
        // The diameter is capped at the shorter side so opposite arcs never overrun each other;
        // e.g. radius 10 on a 40x12 rectangle gives diameter 12 and fully round ends. At 1 or less
        // (radius 0 or a one-pixel side) a plain rectangle is used.
        var diameter = Math.Min(radius * 2, Math.Min(r.Width, r.Height));
        if (diameter <= 1)
        {
            path.AddRectangle(r);
            return path;
        }

        // The arcs run clockwise from the top-left corner (180°) through top-right, bottom-right
        // and bottom-left; GraphicsPath joins consecutive arcs with straight edges, and
        // CloseFigure adds the left edge.
        path.AddArc(r.Left, r.Top, diameter, diameter, 180, 90);
        path.AddArc(r.Right - diameter, r.Top, diameter, diameter, 270, 90);
        path.AddArc(r.Right - diameter, r.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(r.Left, r.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }

    public static void Shape(Graphics graphics, Rectangle r, Color fill, int radius)
    {
        // An empty rectangle or a fully transparent fill draws nothing, so callers pass
        // Color.Empty (alpha 0) to mean no fill.
        if (r.Width <= 0 || r.Height <= 0 || fill.A == 0) return;
        using var brush = new SolidBrush(fill);
        using var path = Round(r, radius);
        graphics.FillPath(brush, path);
    }

    /// <summary>
    /// The caller owns the brush and disposes it; only the path is created and disposed here.
    /// </summary>
    public static void Shape(Graphics graphics, Rectangle r, Brush brush, int radius)
    {
        if (r.Width <= 0 || r.Height <= 0) return;
        using var path = Round(r, radius);
        graphics.FillPath(brush, path);
    }

    /// <summary>
    /// Any state other than the three listed, including a null-free default, falls back to Ui.Soft.
    /// </summary>
    public static Color StatusColor(SessionStatus state) => state switch
    {
        SessionStatus.Connected => Ui.Green,
        SessionStatus.Failed => Ui.Red,
        SessionStatus.Connecting => Ui.Amber,
        _ => Ui.Soft,
    };

    /// <summary>
    /// Glyph coordinates are on a 20x20 grid, and the transform maps that grid onto box; e.g. a
    /// 16-pixel box scales by 0.8, so the 1.65 pen is about 1.3 pixels wide. Restoring the saved
    /// state in finally undoes the transform and smoothing mode even if drawing throws.
    /// </summary>
    public static void DrawGlyph(Graphics g, Glyph icon, Rectangle box, Color color)
    {
        var state = g.Save();
        try
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TranslateTransform(box.X, box.Y);
            g.ScaleTransform(box.Width / 20f, box.Height / 20f);
            using var pen = new Pen(color, 1.65f)
            {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round,
                LineJoin = LineJoin.Round,
            };
            switch (icon)
            {
                case Glyph.Plus:
                    g.DrawLine(pen, 10, 4, 10, 16); g.DrawLine(pen, 4, 10, 16, 10);
                    break;
                case Glyph.Close:
                    g.DrawLine(pen, 5, 5, 15, 15); g.DrawLine(pen, 5, 15, 15, 5);
                    break;
                case Glyph.Search:
                    g.DrawEllipse(pen, 3, 3, 10, 10); g.DrawLine(pen, 12, 12, 17, 17);
                    break;
                case Glyph.Server:
                    g.DrawRectangle(pen, 2, 4, 16, 12); g.DrawLine(pen, 3, 10, 17, 10);
                    g.DrawLine(pen, 5, 7, 6, 7); g.DrawLine(pen, 5, 13, 6, 13);
                    break;
                case Glyph.Display:
                    g.DrawRectangle(pen, 2, 3, 16, 11); g.DrawLine(pen, 10, 14, 10, 17);
                    g.DrawLine(pen, 6, 17, 14, 17);
                    break;
                case Glyph.Folder:
                    g.DrawPolygon(pen, new[]
                    {
                        new Point(2, 5), new Point(8, 5), new Point(10, 7),
                        new Point(18, 7), new Point(18, 16), new Point(2, 16),
                    });
                    break;
                case Glyph.File:
                    g.DrawLines(pen, new[]
                    {
                        new Point(5, 3), new Point(12, 3), new Point(15, 6),
                        new Point(15, 17), new Point(5, 17), new Point(5, 3),
                    });
                    g.DrawLine(pen, 12, 3, 12, 6); g.DrawLine(pen, 12, 6, 15, 6);
                    break;
                case Glyph.Edit:
                    g.DrawLine(pen, 4, 16, 15, 5); g.DrawLine(pen, 12, 5, 15, 8); g.DrawLine(pen, 4, 16, 8, 16);
                    break;
                case Glyph.ChevronUp:
                    g.DrawLines(pen, new[] { new Point(5, 13), new Point(10, 8), new Point(15, 13) });
                    break;
                case Glyph.ChevronDown:
                    g.DrawLines(pen, new[] { new Point(5, 8), new Point(10, 13), new Point(15, 8) });
                    break;
                case Glyph.ChevronRight:
                    g.DrawLines(pen, new[] { new Point(8, 5), new Point(13, 10), new Point(8, 15) });
                    break;
                case Glyph.ArrowUp:
                    g.DrawLine(pen, 10, 16, 10, 4); g.DrawLines(pen, new[] { new Point(5, 9), new Point(10, 4), new Point(15, 9) });
                    break;
                case Glyph.ArrowDown:
                    g.DrawLine(pen, 10, 4, 10, 16); g.DrawLines(pen, new[] { new Point(5, 11), new Point(10, 16), new Point(15, 11) });
                    break;
                // Every Glyph value without its own case, such as Terminal, is drawn as this
                // chevron with a line to its right.
                default:
                    g.DrawLines(pen, new[] { new Point(4, 5), new Point(9, 10), new Point(4, 15) });
                    g.DrawLine(pen, 11, 15, 17, 15);
                    break;
            }
        }
        finally { g.Restore(state); }
    }

    public static void DrawStar(Graphics g, Rectangle box, bool filled, Color color)
    {
        // Ten points alternate outer tip and inner notch, π/5 (36°) apart, starting straight up at
        // -π/2. The outer radius is cut by half a pixel to keep antialiased edges inside the box;
        // e.g. a 16x16 box at 0,0 has centre 8,8, outer radius 7.5, inner radius 3.375 and first
        // point (8, 0.5).
        var points = new PointF[10];
        var cx = box.X + (box.Width / 2f);
        var cy = box.Y + (box.Height / 2f);
        var outer = Math.Min(box.Width, box.Height) / 2f - 0.5f;
        var inner = outer * 0.45f;
        for (var i = 0; i < 10; i++)
        {
            var angle = -Math.PI / 2 + i * Math.PI / 5;
            var radius = i % 2 == 0 ? outer : inner;
            points[i] = new PointF(cx + (float)(Math.Cos(angle) * radius), cy + (float)(Math.Sin(angle) * radius));
        }
        var state = g.Save();
        try
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            if (filled)
            {
                using var brush = new SolidBrush(color);
                g.FillPolygon(brush, points);
            }
            else
            {
                using var pen = new Pen(color, 1.2f) { LineJoin = LineJoin.Round };
                g.DrawPolygon(pen, points);
            }
        }
        finally { g.Restore(state); }
    }

    /// <summary>
    /// A one-pixel divider in Ui.Line; Dock Fill stretches it across whatever cell or container
    /// holds it.
    /// </summary>
    public static Panel Rule() => new()
    {
        BackColor = Ui.Line,
        Height = 1,
        Dock = DockStyle.Fill,
        Margin = Padding.Empty,
        TabStop = false,
    };

    public static PictureBox Logo(int size)
    {
        var logo = new PictureBox
        {
            Size = new Size(size, size),
            SizeMode = PictureBoxSizeMode.Zoom,
            TabStop = false,
            BackColor = Color.Transparent,
        };
        // Image.FromFile keeps the file open until the image is disposed, so a Bitmap copy is kept
        // and the loaded image is disposed at once. A missing or unreadable file leaves the box
        // without an image instead of throwing.
        try
        {
            using var image = Image.FromFile(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LinkShell.png"));
            logo.Image = new Bitmap(image);
        }
        catch (ArgumentException) { }
        catch (System.IO.IOException) { }
        // The picture box owns the copied bitmap, so the bitmap is disposed along with the
        // control.
        logo.Disposed += (_, _) => logo.Image?.Dispose();
        return logo;
    }

    /// <summary>
    /// The hint is sent as a message to the native handle, which can be recreated; the
    /// HandleCreated subscription reapplies it each time, and the direct send covers a handle that
    /// already exists. A null box or an empty hint does nothing.
    /// </summary>
    public static void Cue(TextBox box, string hint)
    {
        if (box == null || string.IsNullOrEmpty(hint)) return;
        box.HandleCreated += (_, _) => SendMessage(box.Handle, 0x1501, new IntPtr(1), hint);
        if (box.IsHandleCreated) SendMessage(box.Handle, 0x1501, new IntPtr(1), hint);
    }
}

/// <summary>
/// Fill, when set, overrides BackColor for the rounded shape; Color.Empty means use BackColor.
/// </summary>
internal class RoundedPanel : Panel
{
    public int Radius { get; set; } = 8;
    public Color Fill { get; set; } = Color.Empty;

    public RoundedPanel()
    {
        SetStyle(
            ControlStyles.UserPaint
            | ControlStyles.ResizeRedraw
            | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer,
            true);
    }

    /// <summary>
    /// OnPaint clears the whole surface itself, so the default background pass is left empty.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e)
    {
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Pixels outside the rounded path show the parent's colour, or Ui.Surface when there is no
        // parent.
        graphics.Clear(Parent?.BackColor ?? Ui.Surface);
        Chrome.Shape(graphics, ClientRectangle, Fill.IsEmpty ? BackColor : Fill, Radius);
    }
}

internal sealed class GlyphBox : Control
{
    public Glyph Icon { get; set; } = Glyph.Search;
    public Color Tint { get; set; } = Ui.Soft;

    public GlyphBox()
    {
        SetStyle(
            ControlStyles.UserPaint
            | ControlStyles.ResizeRedraw
            | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer,
            true);
        TabStop = false;
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(Parent?.BackColor ?? Ui.Surface);
        // The glyph fills the largest centred square; e.g. a 30x20 client gives side 20 at x=5,
        // y=0. A zero-sized control shows only the cleared backdrop.
        var side = Math.Min(ClientSize.Width, ClientSize.Height);
        if (side <= 0) return;
        var x = (ClientSize.Width - side) / 2;
        var y = (ClientSize.Height - side) / 2;
        Chrome.DrawGlyph(e.Graphics, Icon, new Rectangle(x, y, side, side), Tint);
    }
}

internal sealed class ChromeButton : Button
{
    /// <summary>
    /// hot is set while the pointer is over the button; down is set only by a left press and
    /// cleared on release, leave or focus loss, so the pressed look cannot outlive the press.
    /// </summary>
    private bool hot;
    private bool down;

    public bool SelectedStyle { get; set; }
    public bool Accent { get; set; }
    public Glyph? Icon { get; set; }
    public SessionStatus? Dot { get; set; }
    public bool IconOnly { get; set; }
    public bool Quiet { get; set; }
    public bool Segment { get; set; }

    public ChromeButton()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        AccessibleRole = AccessibleRole.PushButton;
        Cursor = Cursors.Hand;
    }

    /// <summary>
    /// Width adds text, an icon slot (Font.Height, at least 12, plus a 6-pixel gap when labelled),
    /// a dot slot (dot plus 7-pixel gap), the insets and 2 for the one-pixel margin OnPaint leaves
    /// on each side. E.g. 40-pixel text, Font.Height 15 and an icon give 40 + 21 + 0 + (6 + 5) + 2
    /// = 74.
    /// </summary>
    public override Size GetPreferredSize(Size proposedSize)
    {
        var text = IconOnly ? Size.Empty :
            TextRenderer.MeasureText(Text, Font, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
        var icon = Icon.HasValue ? Math.Max(Font.Height, 12) + (IconOnly ? 0 : 6) : 0;
        var dot = Dot.HasValue ? Math.Max(6, Font.Height / 2) + 7 : 0;
        // A label gets the same insets OnPaint leaves before the content and after the text.
        var insets = IconOnly ? Padding.Horizontal : LeadingInset + TrailingInset;
        return new Size(
            Math.Max(MinimumSize.Width, text.Width + icon + dot + insets + 2),
            Math.Max(MinimumSize.Height, Math.Max(Font.Height, text.Height) + 10 + Padding.Vertical));
    }

    // The room a labelled button leaves before its content and after its text.
    private int LeadingInset => Math.Max(6, Padding.Left);
    private int TrailingInset => Math.Max(5, Padding.Right);

    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hot = true; Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hot = false; down = false; Invalidate(); }
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button == MouseButtons.Left) down = true;
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); down = false; Invalidate(); }
    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); down = false; Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? Ui.Surface);
        g.SmoothingMode = SmoothingMode.AntiAlias;

        // Priority runs disabled, then accent, then an unselected segment, otherwise Ui.Ink.
        var foreground = !Enabled ? Ui.Disabled
            : Accent ? Ui.OnAccent
            : Segment && !SelectedStyle ? Ui.Soft
            : Ui.Ink;
        // The first matching state wins, and Color.Empty (quiet or unselected segment) makes Shape
        // draw nothing so the parent backdrop shows through. A disabled accent button gets
        // Ui.Paper rather than a blue fill.
        var fill = !Enabled ? (Segment ? Color.Empty : Ui.Paper)
            : Accent ? (down || hot ? Ui.BlueHover : Ui.Blue)
            : Segment ? (SelectedStyle ? Ui.Surface : Color.Empty)
            : SelectedStyle ? Ui.Selection
            : down || hot ? Ui.Hover
            : Quiet ? Color.Empty
            : Ui.Paper;

        // Segments use a fixed radius 5; other buttons scale with the font, e.g. Font.Height 18
        // gives 6.
        var radius = Segment ? 5 : Math.Max(5, Font.Height / 3);
        // The fill and outline sit one pixel inside the client area, the margin counted by the 2
        // in GetPreferredSize.
        var edge = Rectangle.Inflate(ClientRectangle, -1, -1);
        Chrome.Shape(g, edge, fill, radius);
        if (Segment && SelectedStyle)
        {
            using var outline = new Pen(Ui.Line);
            using var path = Chrome.Round(edge, radius);
            g.DrawPath(outline, path);
        }

        var iconSize = Math.Max(Font.Height, 12);
        // Content is laid out left to right as dot, icon, text, with x advanced by each part's
        // size plus its gap; an icon-only button starts at the centred icon position.
        var x = IconOnly ? (Width - iconSize) / 2 : LeadingInset;
        if (Dot.HasValue)
        {
            var size = Math.Max(6, iconSize / 2);
            using var brush = new SolidBrush(Chrome.StatusColor(Dot.Value));
            g.FillEllipse(brush, x, (Height - size) / 2, size, size);
            x += size + 7;
        }
        if (Icon.HasValue)
        {
            Chrome.DrawGlyph(g, Icon.Value, new Rectangle(x, (Height - iconSize) / 2, iconSize, iconSize), foreground);
            x += iconSize + 6;
        }
        if (!IconOnly)
        {
            // The text takes the width left before the trailing inset, at least 1, and is cut with
            // an ellipsis; it is centred only when no dot or icon precedes it.
            var textBox = new Rectangle(x, 0, Math.Max(1, Width - x - TrailingInset), Height);
            var flags = TextFormatFlags.EndEllipsis
                | TextFormatFlags.NoPrefix
                | TextFormatFlags.SingleLine
                | TextFormatFlags.VerticalCenter;
            if (!Icon.HasValue && !Dot.HasValue) flags |= TextFormatFlags.HorizontalCenter;
            TextRenderer.DrawText(g, Text, Font, textBox, foreground, flags);
        }
        // The focus rectangle sits 3 pixels inside the fill and appears only when Windows reports
        // that focus cues should show.
        if (Focused && ShowFocusCues)
        {
            ControlPaint.DrawFocusRectangle(g, Rectangle.Inflate(edge, -3, -3), foreground, fill);
        }
    }
}
/// <summary>
/// A tall card button with an icon tile, a title, an optional subtitle and a trailing chevron; it
/// defaults to height 58, fills its cell and leaves 8 pixels below.
/// </summary>
internal sealed class ActionCard : Button
{
    private bool hot;
    private bool down;

    public bool Primary { get; set; }
    public Glyph Icon { get; set; } = Glyph.Terminal;
    public string Subtitle { get; set; }

    public ActionCard()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        UseVisualStyleBackColor = false;
        AutoSize = false;
        Height = 58;
        Dock = DockStyle.Fill;
        Margin = new Padding(0, 0, 0, 8);
        Padding = Padding.Empty;
        Font = Ui.BodyFont;
        AccessibleRole = AccessibleRole.PushButton;
        Cursor = Cursors.Hand;
    }

    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hot = true; Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hot = false; down = false; Invalidate(); }
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button == MouseButtons.Left) down = true;
        Invalidate();
    }
    protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); down = false; Invalidate(); }
    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        // The label is painted rather than drawn by the system, so AccessibleName is kept equal to
        // Text.
        AccessibleName = Text;
        Invalidate();
    }
    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var backdrop = Parent?.BackColor ?? Ui.Surface;
        g.Clear(backdrop);
        g.SmoothingMode = SmoothingMode.AntiAlias;

        var r = Rectangle.Inflate(ClientRectangle, -1, -1);
        if (r.Width <= 2 || r.Height <= 2) return;

        Color title;
        Color subtitle;
        Color iconTile;
        Color iconMark;
        if (Primary)
        {
            // The gradient start follows state: disabled blends 58% toward the backdrop, pressed
            // is BlueHover, hover is halfway between Blue and BlueHover. The end blends 34% toward
            // Ink, and the gradient runs at 32°.
            var start = !Enabled
                ? Chrome.Mix(Ui.Blue, backdrop, 0.58)
                : down ? Ui.BlueHover
                : hot ? Chrome.Mix(Ui.Blue, Ui.BlueHover, 0.5)
                : Ui.Blue;
            var end = Chrome.Mix(start, Ui.Ink, 0.34);
            using var brush = new LinearGradientBrush(r, start, end, 32f);
            Chrome.Shape(g, r, brush, 10);
            // Text and tile colours are derived from start, so they stay in proportion to the
            // faded disabled fill as well as the normal one.
            title = Enabled ? Ui.OnAccent : Chrome.Mix(Ui.OnAccent, start, 0.4);
            subtitle = Chrome.Mix(title, start, 0.26);
            iconTile = Chrome.Mix(start, Ui.OnAccent, Enabled ? 0.16 : 0.08);
            iconMark = title;
        }
        else
        {
            // A disabled secondary card takes the backdrop colour for both fill and outline, so
            // only its disabled text and glyph remain visible.
            var surface = !Enabled ? backdrop : down ? Ui.Hover
                : hot ? Chrome.Mix(Ui.Hover, Ui.Paper, 0.45) : Ui.Paper;
            Chrome.Shape(g, r, surface, 10);
            using (var outline = new Pen(Enabled ? Ui.Line : backdrop))
            using (var path = Chrome.Round(r, 10))
                g.DrawPath(outline, path);
            title = Enabled ? Ui.Ink : Ui.Disabled;
            subtitle = Enabled ? Ui.Soft : Ui.Disabled;
            iconTile = Enabled ? Ui.Selection : backdrop;
            iconMark = Enabled ? Ui.Blue : Ui.Disabled;
        }

        // The tile is at least 34 pixels and the glyph about half of it, at least 17; e.g.
        // Font.Height 15 gives tile 34, mark 18 and a 8-pixel offset inside the tile.
        var tile = Math.Max(34, Font.Height + 18);
        var tileRect = new Rectangle(12, (Height - tile) / 2, tile, tile);
        Chrome.Shape(g, tileRect, iconTile, 9);
        var mark = Math.Max(17, tile / 2 + 1);
        Chrome.DrawGlyph(g, Icon, new Rectangle(
            tileRect.X + (tile - mark) / 2,
            tileRect.Y + (tile - mark) / 2,
            mark,
            mark), iconMark);

        var textLeft = tileRect.Right + 11;
        // Text stops before the chevron: 10 pixels of right margin, 16 for the chevron and a
        // 6-pixel gap.
        var textRight = Width - 10 - 16 - 6;
        var titleHeight = Ui.CardTitleFont.Height + 1;
        var detailHeight = Ui.SmallFont.Height + 1;
        // The title and subtitle block, with 1 pixel between, is centred vertically with its top
        // at least 2. Subtitle height is reserved even when there is no subtitle, so a lone title
        // sits slightly above centre.
        var titleTop = Math.Max(2, (Height - (titleHeight + detailHeight + 1)) / 2);
        var width = Math.Max(1, textRight - textLeft);
        var flags = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
        TextRenderer.DrawText(g, Text, Ui.CardTitleFont, new Rectangle(textLeft, titleTop, width, titleHeight), title, flags);
        if (!string.IsNullOrEmpty(Subtitle))
        {
            TextRenderer.DrawText(g, Subtitle, Ui.SmallFont,
                new Rectangle(textLeft, titleTop + titleHeight + 1, width, detailHeight), subtitle, flags);
        }

        // The chevron is 16 pixels, 10 from the right edge, vertically centred and drawn in the
        // subtitle colour.
        var chevron = new Rectangle(Width - 10 - 16, (Height - 16) / 2, 16, 16);
        Chrome.DrawGlyph(g, Glyph.ChevronRight, chevron, subtitle);
        if (Focused && ShowFocusCues)
            ControlPaint.DrawFocusRectangle(g, Rectangle.Inflate(r, -3, -3), title, Color.Empty);
    }
}
