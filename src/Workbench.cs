/*
 * Builds the main window as one table with a sidebar (search box, protocol filter, grouped server
 * list), a session deck in the centre and a details inspector on the right. The profile store is
 * created only when the form is first shown, and most actions return early while it is still null.
 * RefreshProfiles rebuilds the list from store.Profiles and then calls ShowDetails. ShowDetails
 * fills the inspector and home page from the active session's profile, or from the list selection
 * when no session is active. Edits, deletes, favourite toggles and fingerprint pins change the
 * in-memory data first, then save, and undo the change if saving throws. Open starts Remote
 * Desktop for non-SSH profiles, or adds a SessionPanel and connects it with a password and a
 * host-key trust callback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
namespace LinkShell.Windows
{
    // Primary window: sidebar connections + multiple SSH tabs + contextual details.
    sealed class Workbench : Form
    {
        /// <summary>
        /// Most methods that read or change profiles check this first and do nothing while it is
        /// null, so the UI stays inert until loading in Shown succeeds.
        /// </summary>
        ProfileStore store; // null until the form has been shown

        readonly ServerList servers = new ServerList();
        readonly TextBox search = new TextBox
        {
            Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.None,
            AccessibleName = "搜索服务器"
        };
        readonly Label serverCount = Ui.Label("服务器", false);
        readonly SessionDeck sessions;
        readonly Label inspectorTitle = Ui.Label("连接详情", true);
        readonly Label inspectorState = Ui.Label("尚未选择服务器", false);
        readonly ActionCard open, files, edit;
        readonly ChromeButton homeOpen, editSelected;
        Label homeTitle, homeSubtitle;
        /// <summary>
        /// Value cells of the inspector tables, filled in order by DetailSection: protocol, host,
        /// port, user, auth method. ShowDetails writes exactly five values by index, so that order
        /// must match the captions passed in BuildInspector.
        /// </summary>
        readonly Label[] detailValues = new Label[5];
        readonly ContextMenuStrip serverMenu = new ContextMenuStrip();
        readonly ContextMenuStrip connectMenu = new ContextMenuStrip();
        readonly ToolStripMenuItem favoriteItem = new ToolStripMenuItem("收藏");
        Control emptyAll, emptyFiltered;
        ChromeButton[] filters;
        /// <summary>
        /// Index into the sidebar filter buttons: 0 all, 1 SSH, 2 RDP, 3 key-based. RefreshProfiles
        /// tests these same numbers, so the button label order must not change on its own.
        /// </summary>
        int filterIndex = 0;
        /// <summary>
        /// Running slot counter used only while the inspector is being built, so each DetailSection
        /// call continues where the previous one stopped.
        /// </summary>
        int detailSlot = 0;
        /// <summary>
        /// Set while RefreshProfiles rebuilds the list, so the many selection changes during the
        /// rebuild do not each trigger ShowDetails; one call is made at the end instead.
        /// </summary>
        bool refreshing = false;
        /// <summary>
        /// Trust reads this before marshalling with Invoke, so it can be read off the UI thread.
        /// Volatile makes the write from FormClosing visible there.
        /// </summary>
        volatile bool exiting = false;

        public Workbench()
        {
            Text = "LinkShell";
            // Layout sizes in this class are written for 96 DPI and are scaled from that base on
            // other displays.
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            Font = new Font("Segoe UI", 9.5F);
            ForeColor = Ui.Ink;
            BackColor = Ui.Paper;
            Size = new Size(1320, 820);
            MinimumSize = new Size(980, 560);
            StartPosition = FormStartPosition.CenterScreen;

            // The deck calls back into this form to close a tab and to show the "＋" connect menu,
            // so tab closing always goes through CloseTab and its busy-transfer check.
            sessions = new SessionDeck(CloseTab, ShowConnectMenu);
            // InspectorProfile is read at click time, so an active session's profile takes
            // priority over the list selection.
            open = Ui.Card("连接服务器", "打开终端会话", Glyph.Terminal, true, delegate { Open(InspectorProfile); });
            files = Ui.Card("文件管理", "上传、下载文件", Glyph.Folder, false, delegate { if (sessions.Active != null) sessions.Active.ShowFiles(); });
            // EditableProfile is the stored copy with the same Id, so a session whose profile was
            // deleted cannot be edited from here.
            edit = Ui.Card("编辑配置", "地址、认证和分组", Glyph.Edit, false, delegate { Edit(EditableProfile); });

            // Primary connect action inside the empty "no sessions" state.
            homeOpen = Ui.Button("连接服务器", delegate { HomeAction(); }, Glyph.Terminal, true);
            editSelected = Ui.Button("编辑", delegate { if (Selected != null) Edit(Selected); }, Glyph.Edit, false);
            editSelected.IconOnly = true;
            editSelected.Width = 32;
            editSelected.Height = 30;
            editSelected.Quiet = true;
            editSelected.AutoSize = false;
            editSelected.AccessibleName = "编辑所选服务器";

            // Five columns: 238 px sidebar, 1 px rule, session deck taking the rest, 1 px rule,
            // 248 px inspector.
            TableLayoutPanel shell = new TableLayoutPanel
            {
                ColumnCount = 5,
                RowCount = 1,
                Dock = DockStyle.Fill,
                BackColor = Ui.Surface,
                Margin = Padding.Empty
            };
            shell.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 238));
            shell.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 1));
            shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            shell.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 1));
            shell.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 248));
            shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            TableLayoutPanel sidebar = BuildSidebar(out filters);
            shell.Controls.Add(sidebar, 0, 0);
            shell.Controls.Add(Chrome.Rule(), 1, 0);
            sessions.Margin = Padding.Empty;
            shell.Controls.Add(sessions, 2, 0);
            shell.Controls.Add(Chrome.Rule(), 3, 0);
            shell.Controls.Add(BuildInspector(), 4, 0);
            Controls.Add(shell);

            // BuildHome assigns homeTitle and homeSubtitle, so ShowDetails can only update the
            // home page after this call.
            sessions.SetHome(BuildHome());
            search.TextChanged += delegate { RefreshProfiles(); };
            // The refreshing guard stops per-item selection events during a rebuild from
            // refreshing the inspector mid-way.
            servers.SelectedIndexChanged += delegate { if (!refreshing) ShowDetails(); };
            servers.ItemActivate += delegate { OpenSelected(); };
            servers.FavoriteToggle += ToggleFavorite;
            servers.MouseDown += delegate(object sender, MouseEventArgs e)
            {
                // Only right clicks on an actual item open the menu; the item is selected first,
                // so the menu commands, which act on Selected, target that row.
                if (e.Button != MouseButtons.Right) return;
                ListViewItem item = servers.GetItemAt(e.X, e.Y);
                if (item == null) return;
                item.Selected = item.Focused = true;
                Profile tagged = item.Tag as Profile;
                // The favourite entry's text is set per click to match the clicked profile's
                // current state.
                favoriteItem.Text = tagged != null && tagged.Favorite ? "取消收藏" : "收藏";
                serverMenu.Show(servers, e.Location);
            };
            serverMenu.Items.Add("连接服务器", null, delegate(object sender, EventArgs e) { OpenSelected(); });
            serverMenu.Items.Add("编辑配置", null, delegate(object sender, EventArgs e) { if (Selected != null) Edit(Selected); });
            serverMenu.Items.Add(favoriteItem);
            favoriteItem.Click += delegate { if (Selected != null) ToggleFavorite(Selected); };
            serverMenu.Items.Add(new ToolStripSeparator());
            serverMenu.Items.Add("删除配置", null, delegate(object sender, EventArgs e) { DeleteSelected(); });

            // Gives the list a status for each profile id by picking the best state among that
            // profile's tabs: Connected, then Connecting, then anything else. For example, two
            // tabs with one Connecting and one Connected report Connected. It returns null when no
            // tab uses the profile.
            servers.StateFor = delegate(Guid id)
            {
                SessionPanel match = sessions.Sessions.Where(delegate(SessionPanel s) { return s.Profile.Id == id; })
                    .OrderBy(delegate(SessionPanel s) { return s.Status == SessionStatus.Connected ? 0 : s.Status == SessionStatus.Connecting ? 1 : 2; })
                    .FirstOrDefault();
                return match == null ? (SessionStatus?)null : match.Status;
            };
            // Session changes can alter list status indicators and the inspector, so both are
            // refreshed.
            sessions.Changed += delegate { servers.Invalidate(); ShowDetails(); };

            FormClosing += delegate(object sender, FormClosingEventArgs args)
            {
                // Only a user-initiated close is cancelled while a file transfer runs; other close
                // reasons skip this check.
                if (args.CloseReason == CloseReason.UserClosing && sessions.Sessions.Any(delegate(SessionPanel t) { return t.TransferBusy; }))
                {
                    args.Cancel = true;
                    MessageBox.Show(this, "请等待文件操作完成后再退出。", "LinkShell");
                    return;
                }
                // exiting is set before the tabs are stopped, so trust prompts raised while they
                // shut down return false instead of opening dialogs.
                exiting = true;
                foreach (SessionPanel item in sessions.Sessions) item.Stop();
            };
            Shown += delegate
            {
                // If the store cannot be created, the error is shown and store stays null, leaving
                // profile actions disabled.
                try { store = new ProfileStore(null); RefreshProfiles(); }
                catch (Exception ex) { Ui.Error(this, ex); }
            };
            // First pass runs with no store and no selection, so the inspector shows its
            // placeholders and homeOpen is disabled.
            ShowDetails();
        }

        TableLayoutPanel BuildSidebar(out ChromeButton[] choices)
        {
            TableLayoutPanel left = Ui.Column();
            left.BackColor = Ui.Sidebar;
            left.Padding = new Padding(12, 11, 11, 10);
            // Brand lockup: logo mark + wordmark.
            Label title = new Label
            {
                Text = "LinkShell",
                AutoSize = true,
                Font = new Font("Segoe UI", 14F, FontStyle.Bold),
                ForeColor = Ui.Ink,
                Margin = new Padding(2, 0, 4, 0)
            };
            FlowLayoutPanel titleRow = Ui.Row(Chrome.Logo(28), title);
            Ui.Top(left, titleRow);
            search.BackColor = Ui.Paper;
            search.ForeColor = Ui.Ink;
            search.Font = Ui.BodyFont;
            Chrome.Cue(search, "搜索服务器   Ctrl+F");
            GlyphBox searchIcon = new GlyphBox { Dock = DockStyle.Left, Width = 19, Icon = Glyph.Search, Tint = Ui.Soft, Margin = Padding.Empty };
            RoundedPanel border = new RoundedPanel { Dock = DockStyle.Fill, Height = 32, Fill = Ui.Paper, Radius = 8, Padding = new Padding(7, 6, 8, 3), Margin = new Padding(0, 10, 2, 8) };
            border.Controls.Add(search);
            border.Controls.Add(searchIcon);
            Ui.Top(left, border);
            // The order of these labels defines filterIndex values 0–3 used in RefreshProfiles.
            string[] labels = new[] { "全部", "SSH", "RDP", "密钥" };
            ChromeButton[] items = new ChromeButton[labels.Length];
            choices = items;
            RoundedPanel segControl = new RoundedPanel { Dock = DockStyle.Fill, Height = 30, Fill = Ui.Paper, Radius = 8, Padding = new Padding(2), Margin = new Padding(0, 0, 2, 9) };
            TableLayoutPanel segments = new TableLayoutPanel { ColumnCount = labels.Length, RowCount = 1, Dock = DockStyle.Fill, Margin = Padding.Empty };
            for (int n = 0; n < labels.Length; n++)
            {
                // Copy of the loop counter for the click handler, because a for-loop variable is
                // shared across iterations and would read as labels.Length inside the delegate.
                int index = n;
                segments.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F / labels.Length));
                ChromeButton item = new ChromeButton { Text = labels[n], Segment = true, SelectedStyle = n == 0, AutoSize = false, Dock = DockStyle.Fill, Margin = new Padding(1, 0, 1, 0), AccessibleName = "按" + labels[n] + "筛选", Font = new Font("Segoe UI", 9F) };
                // Clicking a segment restyles all buttons so only the chosen one looks selected
                // and is announced as current, then rebuilds the list.
                item.Click += delegate { filterIndex = index; for (int i = 0; i < items.Length; i++) { items[i].SelectedStyle = i == index; items[i].AccessibleDescription = i == index ? "当前筛选" : null; items[i].Invalidate(); } RefreshProfiles(); };
                items[n] = item;
                segments.Controls.Add(item, n, 0);
            }
            segControl.Controls.Add(segments);
            Ui.Top(left, segControl);
            serverCount.Margin = new Padding(3, 0, 3, 5);
            Ui.Top(left, serverCount);
            // First-run / filter-empty states replace the bare blank server list.
            Panel emptyHost = new Panel { Dock = DockStyle.Fill, BackColor = Ui.Sidebar };
            emptyAll = BuildEmptyState(Glyph.Server, "还没有服务器", "添加一台服务器开始连接", "添加服务器", delegate { Edit(null); }, true);
            // Clearing the search text already fires TextChanged and a refresh; the explicit
            // RefreshProfiles afterwards applies the reset filter index too.
            emptyFiltered = BuildEmptyState(Glyph.Search, "没有匹配的服务器", "换个关键词，或切回「全部」", "清除筛选", delegate { search.Clear(); filterIndex = 0; for (int i = 0; i < items.Length; i++) { items[i].SelectedStyle = i == 0; items[i].Invalidate(); } RefreshProfiles(); }, false);
            // The list and both empty states share one host; RefreshProfiles decides which one is
            // visible and brought to the front.
            emptyHost.Controls.Add(servers);
            emptyHost.Controls.Add(emptyAll);
            emptyHost.Controls.Add(emptyFiltered);
            // Both empty states start hidden so nothing covers the list before the first refresh.
            emptyAll.Visible = emptyFiltered.Visible = false;
            Ui.Fill(left, emptyHost);
            Ui.Top(left, Chrome.Rule());
            TableLayoutPanel actions = new TableLayoutPanel { ColumnCount = 2, RowCount = 1, Dock = DockStyle.Fill, Height = 34, Margin = new Padding(0, 7, 0, 0) };
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 38));
            // Ghost-style "添加服务器" (icon + label, no border) pairs with a square edit button.
            ChromeButton addServer = Ui.Button("添加服务器", delegate { Edit(null); }, Glyph.Plus, false);
            addServer.AutoSize = false; addServer.Dock = DockStyle.Fill; addServer.Height = 32; addServer.Quiet = true;
            addServer.Padding = new Padding(6, 0, 8, 0); addServer.Margin = new Padding(0, 0, 4, 0);
            editSelected.Dock = DockStyle.Fill; editSelected.Margin = Padding.Empty;
            actions.Controls.Add(addServer, 0, 0);
            actions.Controls.Add(editSelected, 1, 0);
            Ui.Top(left, actions);
            return left;
        }

        /// <summary>A centered icon / title / detail / action state shown when there is nothing to list.</summary>
        Control BuildEmptyState(Glyph icon, string title, string detail, string action, Action run, bool brand)
        {
            Panel host = new Panel { Dock = DockStyle.Fill, BackColor = Ui.Sidebar };
            TableLayoutPanel col = Ui.Column();
            col.BackColor = Ui.Sidebar;
            col.Padding = new Padding(16, 10, 16, 10);
            // The branded variant shows the logo; otherwise the glyph is drawn inside a 46×46
            // rounded tile.
            Control mark = brand ? (Control)Chrome.Logo(46) : new RoundedPanel { Size = new Size(46, 46), Fill = Ui.Surface, Radius = 12 };
            if (!brand) ((RoundedPanel)mark).Controls.Add(new GlyphBox { Dock = DockStyle.Fill, Icon = icon, Tint = Ui.Soft });
            Label head = new Label { Text = title, AutoSize = true, Font = Ui.LabelFont, ForeColor = Ui.Ink, TextAlign = ContentAlignment.MiddleCenter };
            Label info = new Label { Text = detail, AutoSize = false, Width = 176, Height = 32, Font = Ui.SmallFont, ForeColor = Ui.Soft, TextAlign = ContentAlignment.TopCenter };
            ChromeButton cta = Ui.Button(action, run, null, false);
            cta.AutoSize = false; cta.Width = 116; cta.Height = 30;
            foreach (Control item in new Control[] { mark, head, info, cta })
            {
                // A filler panel is added only while the column is still empty, i.e. before the
                // first item; with the filler added after the loop, the four items sit between two
                // filler rows.
                if (col.RowCount == 0) Ui.Fill(col, new Panel());
                // Anchor None centres each item inside its table cell instead of stretching it.
                item.Anchor = AnchorStyles.None;
                item.Margin = new Padding(3, 5, 3, 5);
                Ui.Top(col, item);
            }
            Ui.Fill(col, new Panel());
            host.Controls.Add(col);
            return host;
        }

        /// <summary>Home page, shown in the deck until a session exists.</summary>
        Control BuildHome()
        {
            TableLayoutPanel home = Ui.Column();
            home.BackColor = Ui.Surface;
            // Kept in fields because ShowDetails rewrites these labels, and it checks homeTitle
            // for null in case it runs before this method.
            homeTitle = new Label { Text = "远程工作台", AutoSize = true, Font = Ui.HeroFont, ForeColor = Ui.Ink, TextAlign = ContentAlignment.MiddleCenter };
            homeSubtitle = new Label { Text = "双击左侧服务器，或在标签栏点击「＋」打开连接", AutoSize = true, Font = Ui.BodyFont, ForeColor = Ui.Soft, TextAlign = ContentAlignment.MiddleCenter };
            homeOpen.AutoSize = false; homeOpen.Width = 148; homeOpen.Height = 36;
            homeOpen.Padding = new Padding(10, 0, 10, 0);
            // Same pattern as BuildEmptyState: leading filler, logo, title, subtitle and button,
            // then a trailing filler.
            foreach (Control item in new Control[] { Chrome.Logo(58), homeTitle, homeSubtitle, homeOpen })
            {
                if (home.RowCount == 0) Ui.Fill(home, new Panel());
                item.Anchor = AnchorStyles.None;
                item.Margin = new Padding(4, 7, 4, 7);
                Ui.Top(home, item);
            }
            Ui.Fill(home, new Panel());
            return home;
        }

        Control BuildInspector()
        {
            TableLayoutPanel panel = Ui.Column();
            panel.BackColor = Ui.Surface;
            panel.Padding = new Padding(14, 12, 14, 10);
            Ui.Top(panel, Ui.Label("连接详情", true));
            Ui.Top(panel, Chrome.Rule());
            inspectorTitle.AutoSize = false;
            inspectorTitle.AutoEllipsis = true;
            inspectorTitle.Height = 26;
            inspectorTitle.Dock = DockStyle.Fill;
            inspectorTitle.Font = Ui.TitleFont;
            inspectorTitle.ForeColor = Ui.Ink;
            inspectorTitle.TextAlign = ContentAlignment.MiddleLeft;
            inspectorTitle.Margin = new Padding(2, 8, 2, 0);
            Ui.Top(panel, inspectorTitle);
            inspectorState.AutoSize = false;
            inspectorState.Dock = DockStyle.Fill;
            inspectorState.Height = 18;
            inspectorState.TextAlign = ContentAlignment.MiddleLeft;
            inspectorState.Margin = new Padding(3, 0, 2, 8);
            inspectorState.Font = Ui.SmallFont;
            Ui.Top(panel, inspectorState);
            // Grouped connection/auth details, one card per section, each a rounded table.
            detailSlot = 0;
            Ui.Top(panel, DetailSection("连接", new[] { "协议", "主机", "端口" }));
            Ui.Top(panel, DetailSection("认证", new[] { "用户", "方式" }));
            foreach (ActionCard card in new[] { open, files, edit })
                Ui.Top(panel, card);
            // Filler row between the action cards and the footer label.
            Ui.Fill(panel, new Panel());
            Ui.Top(panel, Ui.Label("LinkShell  /  Windows", false));
            return panel;
        }

        /// <summary>A caption over a rounded label/value table; binds <see cref="Label"/> value cells in order.</summary>
        Control DetailSection(string caption, string[] labels)
        {
            TableLayoutPanel table = new TableLayoutPanel
            {
                ColumnCount = 2, Dock = DockStyle.Fill, Margin = Padding.Empty, BackColor = Ui.Paper
            };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 44));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            table.RowCount = labels.Length;
            for (int r = 0; r < labels.Length; r++)
            {
                table.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
                Label key = new Label { Text = labels[r], Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Ui.Soft, Font = Ui.SmallFont, Margin = Padding.Empty, AutoEllipsis = true };
                Label value = new Label { Text = "—", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight, ForeColor = Ui.Ink, Font = Ui.BodyFont, Margin = Padding.Empty, AutoEllipsis = true, AccessibleName = labels[r] };
                table.Controls.Add(key, 0, r);
                table.Controls.Add(value, 1, r);
                // Value labels beyond the fifth slot are still shown, but they are not bound and
                // ShowDetails never updates them.
                if (detailSlot < detailValues.Length) detailValues[detailSlot++] = value;
            }
            // Each row is 30 px plus 10 px of inset; three rows give 100 px and, with the 20 px
            // caption row, a 120 px section. Two rows give 70 and 90.
            int height = labels.Length * 30 + 10; // rows + vertical inset
            RoundedPanel card = new RoundedPanel { Dock = DockStyle.Fill, Fill = Ui.Paper, Radius = 8, Padding = new Padding(11, 5, 11, 5), Margin = Padding.Empty };
            card.Controls.Add(table);
            TableLayoutPanel section = new TableLayoutPanel { ColumnCount = 1, RowCount = 2, Dock = DockStyle.Fill, Height = 20 + height, Margin = new Padding(0, 0, 0, 10), BackColor = Ui.Surface, RowStyles = { new RowStyle(SizeType.Absolute, 20), new RowStyle(SizeType.Absolute, height) } };
            Label head = new Label { Text = caption, Dock = DockStyle.Fill, TextAlign = ContentAlignment.BottomLeft, ForeColor = Ui.Soft, Font = Ui.SmallFont, Margin = new Padding(2, 0, 0, 3) };
            section.Controls.Add(head, 0, 0);
            section.Controls.Add(card, 0, 1);
            return section;
        }

        /// <summary>
        /// Null unless exactly one list item is selected and its Tag is a Profile.
        /// </summary>
        Profile Selected { get { return servers.SelectedItems.Count == 1 ? servers.SelectedItems[0].Tag as Profile : null; } }
        /// <summary>
        /// The active session's profile wins over the list selection; with no active session the
        /// list selection is used.
        /// </summary>
        Profile InspectorProfile { get { return sessions.Active != null && sessions.Active.Profile != null ? sessions.Active.Profile : Selected; } }
        /// <summary>
        /// Looks up the stored profile by Id, so it is null when nothing is shown, when the store
        /// is not loaded, or when the shown profile no longer exists in the store.
        /// </summary>
        Profile EditableProfile { get { return store == null ? null : store.Profiles.Find(delegate(Profile p) { return p.Id == (InspectorProfile == null ? (Guid?)null : InspectorProfile.Id); }); } }

        void RefreshProfiles()
        {
            if (store == null) return;
            // The selected Id is remembered so the same profile can be reselected after the list
            // is rebuilt.
            Guid? selectedId = Selected == null ? (Guid?)null : Selected.Id;
            string needle = search.Text.Trim();
            Profile[] visible = store.Profiles
                .Where(delegate(Profile p)
                {
                    // Filter 1 uses IsSsh, filter 2 compares Protocol with "RDP", and filter 3
                    // keeps profiles that use a key.
                    bool protocolMatch = filterIndex == 0 || (filterIndex == 1 && p.IsSsh) || (filterIndex == 2 && p.Protocol == "RDP") || (filterIndex == 3 && p.UsesKey);
                    // Case-insensitive substring match on name, host, user or group, skipping null
                    // fields; an empty or all-space search matches everything. For example, "prod"
                    // matches a group named "Production".
                    bool searchMatch = needle.Length == 0 || new[] { p.Name, p.Host, p.User, p.Group }.Any(delegate(string s) { return s != null && s.IndexOf(needle, StringComparison.CurrentCultureIgnoreCase) >= 0; });
                    return protocolMatch && searchMatch;
                })
                .OrderBy(delegate(Profile p) { return p.Group; })
                .ThenByDescending(delegate(Profile p) { return p.Favorite; })
                .ThenBy(delegate(Profile p) { return p.Name; })
                .ToArray();
            // The finally block below resets this and calls EndUpdate even if building the list
            // throws.
            refreshing = true;
            servers.BeginUpdate();
            try
            {
                servers.Items.Clear(); servers.Groups.Clear();
                foreach (var group in visible.GroupBy(delegate(Profile p) { return p.Group; }))
                {
                    ListViewGroup heading = new ListViewGroup(group.Key, HorizontalAlignment.Left);
                    servers.Groups.Add(heading);
                    foreach (Profile profile in group)
                    {
                        ListViewItem item = new ListViewItem(profile.Name, heading) { Tag = profile, ToolTipText = profile.Protocol + " · " + profile.Endpoint };
                        servers.Items.Add(item);
                        // Reselects the profile that was selected before the rebuild, if it is
                        // still visible.
                        if (profile.Id == selectedId) item.Selected = item.Focused = true;
                    }
                }
                // Falls back to the first item when the previous selection was filtered out or
                // nothing was selected.
                if (servers.SelectedItems.Count == 0 && servers.Items.Count > 0) servers.Items[0].Selected = true;
            }
            finally { servers.EndUpdate(); refreshing = false; }
            // The count is of profiles passing the current filter, not the total stored.
            serverCount.Text = "服务器  ·  " + visible.Length;
            // Swap the server list for the right empty-state (none at all vs. none matching the filter).
            emptyAll.Visible = store.Profiles.Count == 0;
            emptyFiltered.Visible = store.Profiles.Count > 0 && visible.Length == 0;
            if (emptyFiltered.Visible) emptyFiltered.BringToFront(); else if (emptyAll.Visible) emptyAll.BringToFront();
            servers.Visible = !emptyAll.Visible && !emptyFiltered.Visible;
            ShowDetails();
        }

        void ShowDetails()
        {
            // The inspector can describe a session's profile even when the list selection points
            // elsewhere.
            Profile shown = InspectorProfile;
            SessionPanel active = sessions.Active;
            inspectorTitle.Text = shown == null || shown.Name == null ? "尚未选择服务器" : shown.Name;
            // A live session's status text takes priority; otherwise the state reads as "not
            // connected", or as a selection prompt when nothing is shown.
            inspectorState.Text = active == null || active.StatusText == null ? (shown == null ? "在左侧选择一台服务器" : "未连接") : active.StatusText;
            inspectorState.ForeColor = active == null ? Ui.Soft : Chrome.StatusColor(active.Status);
            // Same order as detailValues. Auth shows key file or password for SSH profiles and
            // Windows account for the others; null or empty values become an em dash.
            string[] values = new[] { shown == null ? null : shown.Protocol, shown == null ? null : shown.Host, shown == null ? null : shown.Port.ToString(),
                shown == null ? null : shown.User, shown == null ? null : shown.IsSsh ? (shown.UsesKey ? "私钥文件" : "密码") : "Windows 账号" };
            for (int i = 0; i < values.Length; i++) detailValues[i].Text = string.IsNullOrEmpty(values[i]) ? "—" : values[i];
            // The primary card reads "new session" when a tab is active, "remote desktop" for a
            // non-SSH profile, and "connect" otherwise.
            open.Text = active != null ? "打开新会话" : shown != null && !shown.IsSsh ? "打开远程桌面" : "连接服务器";
            open.Subtitle = active != null ? "再开一个终端标签" : shown != null && !shown.IsSsh ? "使用 Windows 远程桌面" : "打开终端会话";
            open.Enabled = shown != null;
            files.Enabled = active != null && active.CanShowFiles;
            files.Subtitle = active == null ? "连接后可浏览文件" : "上传、下载文件";
            edit.Enabled = EditableProfile != null;
            // The home button follows the list selection only, not the active session; with no
            // selection it becomes "add server" with a plus icon.
            homeOpen.Text = Selected == null ? "添加服务器" : (Selected.IsSsh ? "连接 " + Selected.Name : "打开远程桌面");
            homeOpen.Icon = Selected == null ? Glyph.Plus : Glyph.Terminal;
            // Keep a drawn icon on the primary action in every state — never text-only.
            homeOpen.Enabled = store != null;
            if (homeTitle != null)
            {
                homeTitle.Text = shown == null ? "远程工作台" : shown.Name;
                homeSubtitle.Text = shown == null ? "双击左侧服务器，或在标签栏点击「＋」打开连接" : ((shown.IsSsh ? shown.User + "@" : "") + shown.Endpoint + "  ·  " + shown.Protocol);
            }
            editSelected.Enabled = Selected != null;
            editSelected.Invalidate();
        }

        void ToggleFavorite(Profile profile)
        {
            if (store == null) return;
            // Looks up the stored instance by Id, so the flag changes on the object that is saved
            // even if a different instance was passed.
            Profile stored = store.Profiles.Find(delegate(Profile p) { return p.Id == profile.Id; });
            if (stored == null) return;
            stored.Favorite = !stored.Favorite;
            // If saving fails the flag is flipped back and the list is not rebuilt, so the UI
            // keeps matching what is on disk.
            try { store.SaveProfiles(); } catch (Exception ex) { stored.Favorite = !stored.Favorite; Ui.Error(this, ex); return; }
            RefreshProfiles();
        }

        void HomeAction()
        {
            // With nothing selected the home button creates a new profile instead of connecting.
            if (Selected == null) { Edit(null); return; }
            OpenSelected();
        }

        void ShowConnectMenu(Control anchor)
        {
            if (store == null) return;
            // Tab-bar "＋" menu: server groups as submenus after the "add server" entry.
            foreach (ToolStripItem item in connectMenu.Items.Cast<ToolStripItem>().ToArray()) item.Dispose();
            connectMenu.Items.Add("添加服务器…", null, delegate { Edit(null); });
            foreach (var group in store.Profiles.OrderBy(delegate(Profile p) { return p.Group; }).ThenBy(delegate(Profile p) { return p.Name; }).GroupBy(delegate(Profile p) { return p.Group; }))
            {
                // Ampersands are doubled so menu text does not turn them into access-key markers;
                // profiles without a group go under a default heading.
                ToolStripMenuItem submenu = new ToolStripMenuItem((group.Key ?? "我的服务器").Replace("&", "&&"));
                foreach (Profile item in group)
                    submenu.DropDownItems.Add(item.Name.Replace("&", "&&") + "  ·  " + item.Protocol, null, delegate { Open(item); });
                connectMenu.Items.Add(submenu);
            }
            // The menu opens just below the anchor control.
            connectMenu.Show(anchor, new Point(0, anchor.Height));
        }

        void Edit(Profile previous)
        {
            if (store == null) return;
            using (ProfileEditor editor = new ProfileEditor(previous))
            {
                if (editor.ShowDialog(this) != DialogResult.OK) return;
                Profile profile = editor.Value;
                // -1 means add as new. A previous profile that is not found in the list is also
                // appended instead of replacing anything.
                int slot = previous == null ? -1 : store.Profiles.IndexOf(previous);
                try
                {
                    if (slot < 0) store.Profiles.Add(profile); else store.Profiles[slot] = profile;
                    try { store.SaveProfiles(); }
                    catch
                    {
                        // Undoes the in-memory add or replace, then rethrows so the outer catch
                        // reports the failure.
                        if (slot < 0) store.Profiles.Remove(profile); else store.Profiles[slot] = previous;
                        throw;
                    }
                    // After a successful save, the old saved password is dropped when remembering
                    // is turned off, the endpoint or user changed, the profile is no longer SSH,
                    // or it now uses a key.
                    if (previous != null && (!profile.RememberPassword || previous.Endpoint != profile.Endpoint || previous.User != profile.User || !profile.IsSsh || profile.UsesKey)) store.ForgetPassword(previous);
                }
                catch (Exception ex) { Ui.Error(this, ex); }
                // Runs on success, on failure and on save errors, so the list always reflects the
                // current in-memory profiles.
                RefreshProfiles();
            }
        }

        void DeleteSelected()
        {
            Profile victim = Selected;
            // Nothing is deleted unless the user confirms with OK.
            if (victim == null || MessageBox.Show(this, "删除本机连接配置「" + victim.Name + "」？不会更改服务器。", "删除配置", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            int slot = store.Profiles.IndexOf(victim);
            // On a failed save the profile is put back at its old index; the saved password is
            // forgotten only after the save succeeds.
            try { store.Profiles.RemoveAt(slot); try { store.SaveProfiles(); } catch { store.Profiles.Insert(slot, victim); throw; } store.ForgetPassword(victim); }
            catch (Exception ex) { Ui.Error(this, ex); }
            RefreshProfiles();
        }

        void OpenSelected() { Open(Selected); }

        void Open(Profile profile)
        {
            if (profile == null || store == null) return;
            // The stored instance with the same Id is preferred; the passed profile is used only
            // when no stored one matches.
            Profile candidate = store.Profiles.Find(delegate(Profile item) { return item.Id == profile.Id; }) ?? profile;
            try
            {
                // Anything Validate throws goes to the catch below, and nothing is opened.
                candidate.Validate();
                if (!candidate.IsSsh)
                {
                    // RDP entries hand graphical access to Windows Remote Desktop.
                    ProcessStartInfo info = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "mstsc.exe"), "/v:" + candidate.Endpoint);
                    info.UseShellExecute = false;
                    using (Process.Start(info)) { }
                    return;
                }
                // A saved password is used directly; otherwise the user is prompted, and
                // cancelling returns before any tab is created.
                string password = store.ReadPassword(candidate);
                if (password == null)
                {
                    using (CredentialDialog prompt = new CredentialDialog(candidate))
                    {
                        if (prompt.ShowDialog(this) != DialogResult.OK) return;
                        password = prompt.Secret;
                    }
                }
                SessionPanel panel = new SessionPanel(candidate);
                // The tab is added before Connect, so it is visible while the connection is being
                // made.
                sessions.Add(panel);
                panel.Connect(password,
                    delegate(string endpoint, string fingerprint) { return Trust(panel, endpoint, fingerprint); },
                    delegate(string clear)
                    {
                        Profile latest = store.Profiles.Find(delegate(Profile item) { return item.Id == candidate.Id; });
                        if (latest != null && latest.RememberPassword && latest.Endpoint == candidate.Endpoint && latest.User == candidate.User) store.SavePassword(latest, clear);
                    });
            }
            catch (Exception ex) { Ui.Error(this, ex); }
        }

        bool Trust(SessionPanel tab, string endpoint, string fingerprint)
        {
            // Cheap early refusal before blocking on the UI thread.
            if (exiting || tab.IsStopped || IsDisposed) return false;
            // Invoke runs the check on the UI thread and blocks the caller until the user answers.
            return (bool)Invoke(new Func<bool>(delegate
            {
                // Checked again on the UI thread because the state may change while the call is
                // waiting to run.
                if (exiting || tab.IsStopped) return false; // A removed or closing tab must not open a trust modal.
                // The endpoint is lowercased, so pins do not depend on letter case in the host
                // name.
                string key = endpoint.ToLowerInvariant(), stored;
                if (store.Pins.TryGetValue(key, out stored))
                {
                    // A matching pin is accepted silently; a different fingerprint only shows a
                    // warning and always refuses, with no option to accept the new key.
                    if (stored == fingerprint) return true;
                    MessageBox.Show(this, endpoint + " 的主机指纹已变更。连接已阻止。\r\n\r\n已保存：" + stored + "\r\n本次：" + fingerprint + "\r\n\r\n请先与管理员核对。", "SSH 指纹不匹配", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
                // For an unknown host the default button is No, so pressing Enter refuses.
                if (MessageBox.Show(this, endpoint + "\r\n\r\n" + fingerprint + "\r\n\r\n请向管理员核对指纹。确认一致后才点「是」。", "首次连接 · 核对 SSH 指纹", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return false;
                store.Pins[key] = fingerprint;
                // The pin counts only if it can be saved; on failure it is removed again and the
                // connection is refused.
                try { store.SavePins(); return true; }
                catch (Exception ex) { store.Pins.Remove(key); Ui.Error(this, ex); return false; }
            }));
        }

        void CloseTab(SessionPanel panel)
        {
            if (panel == null) return;
            // Tabs with a running file transfer cannot be closed; the user is told to wait.
            if (panel.TransferBusy) { MessageBox.Show(this, "请等待文件操作完成后再关闭标签。", "LinkShell"); return; }
            // The session is stopped before it is removed from the deck and disposed.
            panel.Stop();
            sessions.Remove(panel);
            panel.Dispose();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == (Keys.Control | Keys.F)) { search.Focus(); search.SelectAll(); return true; }
            if (keyData == (Keys.Control | Keys.W) && sessions.Active != null) { CloseTab(sessions.Active); return true; }
            // Ctrl+Tab and Ctrl+Shift+Tab both switch tabs; Next receives whether Shift was held.
            if (keyData == (Keys.Control | Keys.Tab) || keyData == (Keys.Control | Keys.Shift | Keys.Tab)) { sessions.Next((keyData & Keys.Shift) != 0); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void Dispose(bool disposing)
        {
            // The two context menus are not in the Controls collection, so they are disposed here
            // explicitly.
            if (disposing) { serverMenu.Dispose(); connectMenu.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
