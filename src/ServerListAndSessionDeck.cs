/*
 * Two WinForms controls for a connection window: an owner-drawn sidebar list of server profiles,
 * and a tabbed deck that hosts open session panels. ServerList paints each row from the Profile in
 * the item's Tag. It colors the icon through the StateFor callback and turns left clicks on the
 * star area into FavoriteToggle instead of selection. SessionDeck keeps its entries list in step
 * with a strip of tab chips and a content panel. Add, Remove, Next, chip clicks and the "all
 * sessions" menu all end in Select, which shows one session (or the home control when none),
 * restyles every chip and raises Changed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace LinkShell.Windows
{
    /// <summary>
    /// Icon identifiers handed to Chrome drawing and to ChromeButton.Icon.
    /// </summary>
    internal enum Glyph { Plus, Close, Search, Server, Display, Folder, File, Edit, Terminal, ChevronUp, ChevronDown, ChevronRight, ArrowUp, ArrowDown, Star }
    /// <summary>
    /// Drives the icon color through Chrome.StatusColor and the status dot on session tabs.
    /// </summary>
    internal enum SessionStatus { Connecting, Connected, Closed, Failed }

    internal sealed class ServerList : ListView
    {
        /// <summary>
        /// The image list only sets row height: ListView sizes rows from its small images, so a
        /// 1-pixel-wide bitmap of the wanted height stretches every row.
        /// </summary>
        private ImageList spacing; private Bitmap placeholder;
        /// <summary>
        /// A null result means the profile has no session, and the icon is then drawn in Ui.Soft.
        /// </summary>
        public Func<Guid, SessionStatus?> StateFor { get; set; }
        public event Action<Profile> FavoriteToggle;

        public ServerList()
        {
            AccessibleName = "服务器列表";
            Dock = DockStyle.Fill; View = View.Details; HeaderStyle = ColumnHeaderStyle.None;
            MultiSelect = false; FullRowSelect = true; HideSelection = false; BorderStyle = BorderStyle.None;
            BackColor = Ui.Sidebar; OwnerDraw = true;
            Columns.Add("服务器", 100); ShowItemToolTips = true;
            DrawColumnHeader += (_, e) => e.DrawDefault = true;
            DrawSubItem += DrawRow;
            // Keeps the single column as wide as the client area after every resize.
            Resize += (_, __) => FitColumn();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            using var g = CreateGraphics();
            // The row height scales 50 px with DPI and is clamped to 44..112. At 96 DPI it is 50,
            // at 144 DPI it is 75, and at 240 DPI the 125 is cut to 112.
            var height = Math.Min(112, Math.Max(44, (int)Math.Round(50f * g.DpiY / 96f)));
            // The handle can be recreated, so the previous list and bitmap are disposed only after
            // the new list is assigned.
            var oldSpacing = spacing; var oldPlaceholder = placeholder;
            spacing = new ImageList { ImageSize = new Size(1, height), ColorDepth = ColorDepth.Depth32Bit };
            placeholder = new Bitmap(1, height); spacing.Images.Add(placeholder);
            SmallImageList = spacing;
            oldSpacing?.Dispose(); oldPlaceholder?.Dispose();
            FitColumn();
        }

        public void FitColumn()
        {
            // Subtracting the scrollbar width plus 2 keeps a horizontal scrollbar from appearing,
            // and Max(1) keeps the width positive when the client area is tiny.
            if (Columns.Count > 0)
                Columns[0].Width = Math.Max(1, ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 2);
        }

        /// <summary>
        /// An 18x18 box whose right edge sits 12 px inside the row, vertically centered. Hit
        /// testing and drawing both use it, so the clickable area matches the painted star.
        /// </summary>
        private static Rectangle StarBox(Rectangle row) => new Rectangle(row.Right - 30, row.Top + (row.Height - 18) / 2, 18, 18);
        /// <summary>
        /// Index of the item under the mouse, or -1 for none. It decides the hover fill and the
        /// hollow star.
        /// </summary>
        private int hot = -1;
        protected override void OnMouseMove(MouseEventArgs e)
        {
            var item = GetItemAt(e.X, e.Y); var i = item == null ? -1 : item.Index;
            // Repaints only when the hovered index changes, not on every mouse move.
            if (i != hot) { hot = i; Cursor = item == null ? Cursors.Default : Cursors.Hand; Invalidate(); }
            base.OnMouseMove(e);
        }
        protected override void OnMouseLeave(EventArgs e) { if (hot != -1) { hot = -1; Invalidate(); } base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            var item = GetItemAt(e.X, e.Y);
            // A star click is not passed to the base handler, so toggling a favorite does not
            // select the row.
            if (e.Button == MouseButtons.Left && item?.Tag is Profile profile && StarBox(item.Bounds).Contains(e.Location)) FavoriteToggle?.Invoke(profile);
            else base.OnMouseDown(e);
        }
        private void DrawRow(object sender, DrawListViewSubItemEventArgs e)
        {
            // Items without a Profile tag fall back to default drawing.
            if (!(e.Item.Tag is Profile profile)) { e.DrawDefault = true; return; }
            var g = e.Graphics; g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // Clears the cell with the sidebar color first, then lays a rounded selection or hover
            // shape inset by 2 px.
            var b = e.Bounds; using (var bg = new SolidBrush(Ui.Sidebar)) g.FillRectangle(bg, b);
            var row = Rectangle.Inflate(b, -2, -2);
            if (e.Item.Selected) Chrome.Shape(g, row, Ui.Selection, 7);
            else if (e.Item.Index == hot) Chrome.Shape(g, row, Ui.Hover, 7);
            var icon = new Rectangle(b.Left + 10, b.Top + (b.Height - 18) / 2, 18, 18);
            var state = StateFor?.Invoke(profile.Id);
            Chrome.DrawGlyph(g, profile.IsSsh ? Glyph.Server : Glyph.Display, icon, state.HasValue ? Chrome.StatusColor(state.Value) : Ui.Soft);
            var x = icon.Right + 9;
            var mid = b.Top + (b.Height / 2);
            var star = StarBox(b);
            // Text runs from x to 6 px before the star. For a row at Left 0 and 300 px wide, x is
            // 37 and the star starts at 270, so 227 px remain.
            var available = Math.Max(1, star.Left - 6 - x);
            var flags = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
            // The name fills a band ending at the vertical midline and the protocol/endpoint line
            // starts at it; the band is at least 15 px tall.
            var typographyHeight = Math.Max(Ui.LabelFont.Height, 14) + 1;
            TextRenderer.DrawText(g, profile.Name, Ui.LabelFont, new Rectangle(x, mid - typographyHeight, available, typographyHeight), Ui.Ink, flags);
            TextRenderer.DrawText(g, profile.Protocol + " · " + profile.Endpoint, Ui.SmallFont, new Rectangle(x, mid, available, Ui.SmallFont.Height + 2), Ui.Soft, flags);
            // A favorite always shows a filled star, while other profiles show a hollow star only
            // on the hovered row.
            if (profile.Favorite) Chrome.DrawStar(g, star, true, Ui.Star);
            else if (e.Item.Index == hot) Chrome.DrawStar(g, star, false, Ui.Soft);
            if (e.Item.Focused && Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(g, Rectangle.Inflate(row, -3, -3));
        }
        protected override void Dispose(bool disposing)
        {
            // The image list is detached from the control before it and its bitmap are disposed.
            if (disposing) { SmallImageList = null; spacing?.Dispose(); placeholder?.Dispose(); }
            base.Dispose(disposing);
        }
    }

    internal sealed class SessionDeck : UserControl
    {
        private const int TabHeight = 38;
        private readonly Panel content = new Panel { Dock = DockStyle.Fill, BackColor = Ui.Surface };
        private readonly FlowLayoutPanel tabs = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, AutoScroll = true, Margin = Padding.Empty, Padding = new Padding(10, 7, 4, 6), BackColor = Ui.Surface };
        /// <summary>
        /// Entry order matches chip order and decides Next and which neighbor Remove selects.
        /// </summary>
        private readonly List<Tab> entries = new List<Tab>();
        private readonly ContextMenuStrip menu = new ContextMenuStrip();
        private Control home; private readonly ChromeButton switchMenu;
        /// <summary>
        /// The close button only forwards its session here; a tab leaves the deck only when Remove
        /// is called.
        /// </summary>
        private readonly Action<SessionPanel> close;
        public SessionPanel Active { get; private set; }
        public IEnumerable<SessionPanel> Sessions => entries.Select(x => x.Session);
        public event Action Changed;

        public SessionDeck(Action<SessionPanel> close, Action<Control> connectMenu)
        {
            this.close = close; BackColor = Ui.Surface; Dock = DockStyle.Fill; AccessibleName = "会话工作区";
            var header = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Margin = Padding.Empty, BackColor = Ui.Surface };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tabs.AccessibleName = "会话标签"; header.Controls.Add(tabs, 0, 0);
            // Hidden until the first session is added, and hidden again when the last one is
            // removed.
            switchMenu = new ChromeButton { Text = "所有会话", AccessibleName = "列出所有会话", Size = new Size(78, 30), Margin = new Padding(3, 8, 8, 0), Quiet = true, Visible = false };
            switchMenu.Click += (_, __) => ShowMenu();
            var add = new ChromeButton { Text = "添加会话", AccessibleName = "添加会话，选择服务器", Icon = Glyph.Plus, IconOnly = true, Size = new Size(32, 30), Margin = new Padding(2, 8, 6, 0), Quiet = true };
            add.Click += (_, __) => connectMenu(add);
            header.Controls.Add(add, 1, 0); header.Controls.Add(switchMenu, 2, 0);
            var table = Ui.Column(); table.Padding = Padding.Empty; Ui.Top(table, header); table.RowStyles[0] = new RowStyle(SizeType.Absolute, 52);
            Ui.Top(table, Chrome.Rule()); Ui.Fill(table, content); Controls.Add(table);
        }
        /// <summary>
        /// Home visibility is updated only by Select, so home stays shown until a session is
        /// selected.
        /// </summary>
        public void SetHome(Control control) { home = control; home.Dock = DockStyle.Fill; content.Controls.Add(home); }

        public void Add(SessionPanel session)
        {
            var select = new ChromeButton { Text = session.Profile.Name, AccessibleName = "切换至 " + session.Profile.Name, Dock = DockStyle.Fill, Margin = Padding.Empty, Padding = new Padding(10, 0, 2, 0), Quiet = true };
            var closeButton = new ChromeButton { Text = "关闭", AccessibleName = "关闭 " + session.Profile.Name, Icon = Glyph.Close, IconOnly = true, Dock = DockStyle.Fill, Margin = Padding.Empty, Quiet = true };
            // Chip width is the name's text width plus 74, clamped to 126..232. A 40 px name gives
            // 126 and a 200 px name gives 232.
            var chip = new TableLayoutPanel { ColumnCount = 2, RowCount = 1, Margin = new Padding(0, 0, 4, 0), Width = Math.Max(126, Math.Min(232, TextRenderer.MeasureText(session.Profile.Name, Font).Width + 74)), Height = TabHeight, BackColor = Ui.Surface };
            chip.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); chip.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 28)); chip.Controls.Add(select, 0, 0); chip.Controls.Add(closeButton, 1, 0);
            var entry = new Tab { Session = session, Control = chip, Title = select, Close = closeButton };
            select.Click += (_, __) => Select(session); closeButton.Click += (_, __) => close(session);
            // Any status change restyles this chip and raises Changed so listeners can refresh.
            session.StatusChanged += (_, __) => { Style(entry); Changed?.Invoke(); };
            // The panel joins the shared content area, and Select then leaves it as the only
            // visible session.
            entries.Add(entry); tabs.Controls.Add(chip); content.Controls.Add(session); switchMenu.Visible = true; Select(session);
        }

        private void Style(Tab t)
        {
            var selected = t.Session == Active; t.Control.BackColor = selected ? Ui.Selection : Ui.Surface;
            t.Title.SelectedStyle = selected; t.Title.Dot = t.Session.Status; t.Title.AccessibleDescription = t.Session.StatusText;
            t.Title.Invalidate(); t.Close.Invalidate();
        }

        public void Select(SessionPanel session)
        {
            // Sessions not in the deck are ignored, while null is accepted and means show the home
            // control.
            if (session != null && !entries.Any(x => x.Session == session)) return;
            Active = session; if (home != null) home.Visible = session == null;
            // Every chip is restyled because the previously active one must lose its highlight.
            foreach (var t in entries) { t.Session.Visible = t.Session == session; Style(t); }
            var entry = entries.FirstOrDefault(t => t.Session == session); if (entry != null) tabs.ScrollControlIntoView(entry.Control);
            Changed?.Invoke();
        }

        public void Remove(SessionPanel session)
        {
            var index = entries.FindIndex(x => x.Session == session); if (index < 0) return;
            var entry = entries[index]; entries.RemoveAt(index); content.Controls.Remove(session); tabs.Controls.Remove(entry.Control); entry.Control.Dispose();
            // If the active tab was removed, the entry that moved into its index is selected, or
            // the last one when it was at the end. From A, B, C, removing active C selects B, and
            // removing active B selects C. Otherwise Active stays, but Select still restyles and
            // raises Changed.
            switchMenu.Visible = entries.Count > 0; Select(session == Active ? (entries.Count == 0 ? null : entries[Math.Min(index, entries.Count - 1)].Session) : Active);
        }

        public void Next(bool backwards)
        {
            if (entries.Count == 0) return;
            var index = entries.FindIndex(x => x.Session == Active);
            // A missing active session counts as index 0. Going backwards adds Count-1 so the
            // modulo steps back by one: with 3 entries and index 0, (0+2)%3 selects index 2.
            Select(entries[(Math.Max(0, index) + (backwards ? entries.Count - 1 : 1)) % entries.Count].Session);
        }

        private void ShowMenu()
        {
            // The menu is rebuilt on every open so names and status texts are current, and old
            // items are disposed first.
            foreach (var item in menu.Items.Cast<ToolStripItem>().ToArray()) item.Dispose();
            foreach (var entry in entries)
            {
                var item = new ToolStripMenuItem(entry.Session.Profile.Name + " · " + entry.Session.StatusText) { Checked = entry.Session == Active };
                item.Click += (_, __) => Select(entry.Session);
                menu.Items.Add(item);
            }
            // Opens the menu directly below the switch button.
            menu.Show(switchMenu, new Point(0, switchMenu.Height));
        }
        /// <summary>
        /// Ties a session to its chip and the chip's title and close buttons.
        /// </summary>
        private sealed class Tab { public SessionPanel Session; public TableLayoutPanel Control; public ChromeButton Title; public ChromeButton Close; }
        /// <summary>
        /// The context menu is not a child control, so it is disposed here explicitly.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) menu.Dispose(); base.Dispose(disposing); }
    }
}
