/*
 * Builds the app's shared look and small layout helpers. It holds one colour palette and one set
 * of fonts, plus factories for labels, buttons, action cards, rows, single-column tables and
 * padded rounded wells. The palette swaps every tone for a system colour under high contrast.
 * Column, Top and Fill work together: Column makes an empty one-column table, and each Top or Fill
 * call appends one row below the last.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace LinkShell.Windows
{

static class Ui
{
    /// <summary>
    /// Static readonly fields are set once, when the class is first used. So each colour reflects
    /// the high-contrast setting at that moment.
    /// </summary>
    internal static readonly Color Ink = Tone(0x18273D, SystemColors.WindowText);
    internal static readonly Color Soft = Tone(0x52627A, SystemColors.WindowText);
    internal static readonly Color Paper = Tone(0xF3F6FA, SystemColors.Control);
    internal static readonly Color Surface = Tone(0xFFFFFF, SystemColors.Window);
    internal static readonly Color Sidebar = Tone(0xF0F6FB, SystemColors.Window);
    internal static readonly Color Line = Tone(0xDCE4EE, SystemColors.WindowText);
    internal static readonly Color Blue = Tone(0x095CC9, SystemColors.Highlight);
    internal static readonly Color BlueHover = Tone(0x054AA4, SystemColors.Highlight);
    internal static readonly Color Selection = Tone(0xDEEAFF, SystemColors.Control);
    internal static readonly Color Hover = Tone(0xE8EFF9, SystemColors.Control);
    internal static readonly Color Disabled = Tone(0x64768C, SystemColors.GrayText);
    internal static readonly Color OnAccent = Tone(0xFFFFFF, SystemColors.HighlightText);
    internal static readonly Color Green = Tone(0x187A49, SystemColors.WindowText);
    internal static readonly Color Amber = Tone(0x965D00, SystemColors.WindowText);
    internal static readonly Color Red = Tone(0xAB2738, SystemColors.WindowText);
    internal static readonly Color Star = Tone(0xC98A12, SystemColors.WindowText);
    internal static readonly Color Terminal = Tone(0x0C1622, SystemColors.Window);
    internal static readonly Color TerminalInk = Tone(0xDEECEF, SystemColors.WindowText);
    internal static readonly Color TerminalBar = Tone(0x162437, SystemColors.Control);
    internal static readonly Color TerminalPrompt = Tone(0x74D6A6, SystemColors.WindowText);

    // In high-contrast mode every tone gives way to the matching system colour.
    static Color Tone(int rgb, Color contrast) =>
        SystemInformation.HighContrast ? contrast
                                       : Color.FromArgb(unchecked((int) 0xFF000000) | rgb);



    /// <summary>
    /// One Font instance per style is shared by every control that is given it.
    /// </summary>
    internal static readonly Font LabelFont = new Font("Segoe UI", 9.5f, FontStyle.Bold);
    internal static readonly Font SmallFont = new Font("Segoe UI", 8.5f);
    internal static readonly Font BodyFont = new Font("Segoe UI", 9.5f);
    internal static readonly Font CardTitleFont = new Font("Segoe UI", 10f, FontStyle.Bold);
    internal static readonly Font TitleFont = new Font("Segoe UI", 13f, FontStyle.Bold);
    internal static readonly Font HeroFont = new Font("Segoe UI", 20f, FontStyle.Bold);
    internal static readonly Font MonoFont = new Font("Consolas", 8.5f);
    internal static readonly Font TerminalFont = new Font("Consolas", 10f);

    /// <summary>
    /// A heading gets Ink with bold LabelFont; any other label gets Soft with the smaller
    /// SmallFont.
    /// </summary>
    public static Label Label(string text, bool heading = false)
        => new Label { Text = text, AutoSize = true, ForeColor = heading ? Ink : Soft,
                       Font = heading ? LabelFont : SmallFont, Margin = new Padding(4, 6, 4, 5) };

    public static ChromeButton Button(string label, Action action, Glyph? icon = null, bool accent = false)
    {
        // A zero width in MinimumSize sets no width floor, so AutoSize sizes the width to the
        // text. The height never drops below 30.
        var b = new ChromeButton
        {
            Text = label, AutoSize = true, MinimumSize = new Size(0, 30),
            Padding = new Padding(8, 0, 8, 0), Icon = icon, Accent = accent
        };
        // The action runs on each click and is not checked when the button is made. A null action
        // fails only once the button is clicked.
        b.Click += (_, __) => action();
        return b;
    }

    public static ActionCard Card(string title, string subtitle, Glyph icon, bool primary, Action action)
    {
        var c = new ActionCard { Text = title, Subtitle = subtitle, Icon = icon, Primary = primary };
        // Like Button, the card forwards its Click event to the given action.
        c.Click += (_, __) => action();
        return c;
    }

    public static FlowLayoutPanel Row(params Control[] controls)
    {
        // With WrapContents off, all controls stay on one line. GrowAndShrink fits the panel to
        // them, and AddRange keeps the order given.
        var r = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false,
            Margin = Padding.Empty
        };
        r.Controls.AddRange(controls);
        return r;
    }

    public static TableLayoutPanel Column()
        => new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 1,
            Margin = Padding.Empty, Padding = new Padding(10)
        };

    public static void Top(TableLayoutPanel column, Control child)
    {
        // The post-increment returns the old count, so r is the new row's index. For example, the
        // first call gets 0 and leaves RowCount at 1. The style is added in step so its index
        // matches that row.
        int r = column.RowCount++;
        column.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        column.Controls.Add(child, 0, r);
    }

    // Fill is 100% of the remaining room.
    public static void Fill(TableLayoutPanel column, Control child)
    {
        int r = column.RowCount++;
        // Percent rows split the room left after AutoSize rows. One Fill row takes all of it; two
        // would share it 50/50.
        column.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        child.Dock = DockStyle.Fill;
        column.Controls.Add(child, 0, r);
    }

    public static RoundedPanel Well(Control inner, int height, Padding? padding = null)
    {
        var well = new RoundedPanel
        {
            Dock = DockStyle.Fill, Height = height, Fill = Paper, Radius = 8,
            Padding = padding ?? new Padding(9, 5, 9, 3),
            Margin = new Padding(0, 0, 0, 6)
        };
        // Docking fills the well's area inside its padding.
        inner.Dock = DockStyle.Fill;
        well.Controls.Add(inner);
        return well;
    }

    /// <summary>
    /// Only the exception's message is shown, in a modal warning box over the owner.
    /// </summary>
    public static void Error(IWin32Window owner, Exception e)
        => MessageBox.Show(owner, e.Message, "LinkShell",
                           MessageBoxButtons.OK, MessageBoxIcon.Warning);

}
}
