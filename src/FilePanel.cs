/*
 * Shows a two-pane file browser, with the local disk on the left and an SFTP directory on the
 * right, and copies single regular files between them. Directory loads build Entry objects, and
 * RefreshRows sorts them into owner-drawn FileList rows, keeping each Entry in its row's Tag for
 * selection, double-click and transfers. Every SFTP action goes through Run, which sets Busy,
 * disables the panes, runs the work off the UI thread and then applies the results back on it.
 * While Busy, loads and transfers return early. localDirectory and remoteDirectory stay null until
 * a load succeeds, and UpdateActions keeps the matching transfer button off until then.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Renci.SshNet;
using Renci.SshNet.Sftp;

namespace LinkShell.Windows {
    sealed class FilePanel : UserControl {
        /// <summary>
        /// One listing row as read from disk or SFTP. Link marks local reparse points and remote
        /// symlinks or non-regular files, and such rows can't be opened or transferred. Size is 0
        /// for local directories.
        /// </summary>
        private sealed class Entry {
            public string Name;
            public string Path;
            public bool Directory;
            public bool Link;
            public long Size;
        }

        /// <summary>
        /// ListView that sets its row height through a 1-pixel-wide small image list, because a
        /// details view sizes its rows to the small image height.
        /// </summary>
        private sealed class FileList : ListView {
            private ImageList spacing;
            private Bitmap placeholder;

            /// <summary>
            /// Runs on every handle creation, so the row height follows the current DPI: 26 px at
            /// 96 DPI, 39 at 144, clamped to 20–56 (at 240 DPI, 65 becomes 56). The new list is
            /// attached before the old list and bitmap are disposed, so the view never holds a
            /// disposed list.
            /// </summary>
            protected override void OnHandleCreated(EventArgs e) {
                base.OnHandleCreated(e);
                using (var measure = CreateGraphics()) {
                    int height = Math.Min(56, Math.Max(20, (int)Math.Round(26f * measure.DpiY / 96f)));
                    var oldSpacing = spacing;
                    var oldPlaceholder = placeholder;
                    spacing = new ImageList { ImageSize = new Size(1, height), ColorDepth = ColorDepth.Depth32Bit };
                    placeholder = new Bitmap(1, height);
                    spacing.Images.Add(placeholder);
                    SmallImageList = spacing;
                    if (oldSpacing != null) oldSpacing.Dispose();
                    if (oldPlaceholder != null) oldPlaceholder.Dispose();
                }
            }

            /// <summary>
            /// Detaches the image list from the view before disposing the list and its bitmap.
            /// </summary>
            protected override void Dispose(bool disposing) {
                if (disposing) {
                    SmallImageList = null;
                    if (spacing != null) spacing.Dispose();
                    if (placeholder != null) placeholder.Dispose();
                }
                base.Dispose(disposing);
            }
        }

        private readonly SshEndpoint endpoint;
        private readonly ListView local = MakeList("本地文件"), remote = MakeList("远程文件");
        private readonly TextBox localPath = new TextBox { Dock = DockStyle.Fill, AccessibleName = "本地目录" };
        private readonly TextBox remotePath = new TextBox { Dock = DockStyle.Fill, AccessibleName = "远程目录" };
        private readonly ChromeButton upload, download;
        private readonly TableLayoutPanel panes;
        private readonly Label status = Ui.Label("传输队列空闲", false);
        /// <summary>
        /// Null until the first successful load of that side. UpdateActions keeps the transfer that
        /// targets a null side disabled.
        /// </summary>
        private string localDirectory, remoteDirectory;
        /// <summary>
        /// True while Run has work in flight; every load and transfer checks it to avoid
        /// overlapping.
        /// </summary>
        public bool Busy { get; private set; }

        /// <summary>
        /// Builds the panes (50% / 1 px rule / 50%) and the bottom action bar, then wires events.
        /// UpdateActions runs once here so both transfer buttons start disabled. Double-click
        /// enters only real directories, not links. Enter in a path box loads the typed path, and
        /// SuppressKeyPress keeps the key from reaching the TextBox.
        /// </summary>
        public FilePanel(SshEndpoint endpoint) {
            this.endpoint = endpoint;
            Dock = DockStyle.Fill; BackColor = Ui.Surface;
            var stack = Ui.Column();
            stack.Padding = Padding.Empty;
            panes = new TableLayoutPanel {
                ColumnCount = 3, RowCount = 1, Dock = DockStyle.Fill,
                Margin = Padding.Empty, BackColor = Ui.Surface
            };
            panes.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            panes.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 1f));
            panes.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            // Local refresh is skipped before the first load. The remote one passes
            // remoteDirectory, and while that is null it reloads the server's current working
            // directory.
            var localPane = Pane("本地", local, localPath, Mini("上一级", LocalUp), Mini("刷新", () => { if (localDirectory != null) LoadLocal(localDirectory); }), Mini("选择目录", ChooseLocal, Glyph.Folder));
            var remotePane = Pane("远程", remote, remotePath, Mini("上一级", RemoteUp), Mini("刷新", () => LoadRemote(remoteDirectory)));
            panes.Controls.Add(localPane, 0, 0);
            panes.Controls.Add(Chrome.Rule(), 1, 0);
            panes.Controls.Add(remotePane, 2, 0);
            Ui.Fill(stack, panes);
            Ui.Top(stack, Chrome.Rule());

            upload = Ui.Button("上传到远程", Upload, Glyph.ArrowUp, true);
            download = Ui.Button("下载到本地", Download, Glyph.ArrowDown);
            foreach (var button in new[] { upload, download }) {
                button.MinimumSize = new Size(0, 28);
                button.Font = Ui.SmallFont;
                button.Padding = new Padding(6, 0, 8, 0);
                button.Margin = new Padding(4, 8, 0, 8);
            }
            var actionBar = new TableLayoutPanel {
                ColumnCount = 2, RowCount = 1, Dock = DockStyle.Fill, Height = 44,
                BackColor = Ui.Paper, Margin = Padding.Empty, Padding = new Padding(13, 0, 9, 0)
            };
            actionBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            actionBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            status.AutoSize = false; status.AutoEllipsis = true; status.Dock = DockStyle.Fill;
            status.TextAlign = ContentAlignment.MiddleLeft; status.Margin = Padding.Empty;
            actionBar.Controls.Add(status, 0, 0);
            actionBar.Controls.Add(Ui.Row(upload, download), 1, 0);
            Ui.Top(stack, actionBar);
            Controls.Add(stack);

            local.SelectedIndexChanged += (_, __) => UpdateActions();
            remote.SelectedIndexChanged += (_, __) => UpdateActions();
            UpdateActions();
            local.DoubleClick += (_, __) => { var e = Selected(local); if (e != null && e.Directory && !e.Link) LoadLocal(e.Path); };
            remote.DoubleClick += (_, __) => { var e = Selected(remote); if (e != null && e.Directory && !e.Link) LoadRemote(e.Path); };
            localPath.KeyDown += (_, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; LoadLocal(localPath.Text); } };
            remotePath.KeyDown += (_, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; LoadRemote(remotePath.Text); } };
        }

        /// <summary>
        /// Compact quiet header button, 24 px tall, used for the up, refresh and choose-directory
        /// actions.
        /// </summary>
        private static ChromeButton Mini(string label, Action action, Glyph? icon = null) {
            var b = Ui.Button(label, action, icon);
            b.AutoSize = true; b.MinimumSize = new Size(0, 24); b.Height = 24;
            b.Quiet = true; b.Font = Ui.SmallFont; b.Padding = new Padding(4, 0, 4, 0); b.Margin = new Padding(3, 0, 0, 0);
            return b;
        }

        /// <summary>
        /// Stacks a header row (title on the left, auto-sized action buttons on the right), then
        /// the path box inside a rounded shell, then the list filling the rest.
        /// </summary>
        private static Control Pane(string title, ListView list, TextBox path, params ChromeButton[] actions) {
            var pane = Ui.Column();
            pane.BackColor = Ui.Surface;
            pane.Padding = new Padding(12, 10, 10, 10);
            var head = new TableLayoutPanel {
                ColumnCount = 2, RowCount = 1, Dock = DockStyle.Fill, Height = 26,
                Margin = new Padding(0, 0, 0, 6)
            };
            head.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            head.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            head.Controls.Add(new Label {
                Text = title, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft,
                Font = Ui.LabelFont, ForeColor = Ui.Ink, Margin = Padding.Empty
            }, 0, 0);
            head.Controls.Add(Ui.Row(actions), 1, 0);
            Ui.Top(pane, head);
            path.BackColor = Ui.Paper; path.BorderStyle = BorderStyle.None;
            path.ForeColor = Ui.Ink; path.Font = Ui.MonoFont;
            var pathShell = new RoundedPanel {
                Dock = DockStyle.Fill, Height = 28, Fill = Ui.Paper, Radius = 7,
                Padding = new Padding(9, 6, 9, 2), Margin = new Padding(0, 0, 0, 7)
            };
            pathShell.Controls.Add(path);
            Ui.Top(pane, pathShell);
            Ui.Fill(pane, list);
            return pane;
        }

        /// <summary>
        /// Creates an owner-drawn, single-select, two-column FileList. The fit handler runs on
        /// resize and on handle creation. With a 400 px client, a 17 px scrollbar and a 15 px font,
        /// inset is 381 and size is min(127, 75) = 75, so the name column gets 306. Both values are
        /// floored so they stay positive on tiny widths.
        /// </summary>
        private static ListView MakeList(string label) {
            var list = new FileList {
                View = View.Details, FullRowSelect = true, MultiSelect = false,
                AccessibleName = label, BackColor = Ui.Surface, ForeColor = Ui.Ink,
                BorderStyle = BorderStyle.None, HeaderStyle = ColumnHeaderStyle.None,
                HideSelection = false, ShowItemToolTips = true, Margin = Padding.Empty,
                OwnerDraw = true
            };
            list.Columns.Add("文件名", 150);
            list.Columns.Add("大小", 66, HorizontalAlignment.Right);
            list.DrawSubItem += DrawRow;
            EventHandler fit = (_, __) => {
                int inset = Math.Max(2, list.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 2);
                int size = Math.Max(1, Math.Min(inset / 3, list.Font.Height * 5));
                list.Columns[0].Width = inset - size;
                list.Columns[1].Width = size;
            };
            list.Resize += fit;
            list.HandleCreated += fit;
            return list;
        }

        /// <summary>
        /// Paints each cell by hand: the background first, then a rounded highlight across the
        /// whole row when it is selected. Column 0 draws a folder or file glyph and the name, with
        /// a link marker or a '/' for directories added to the end. Other columns draw the size
        /// right-aligned in the small font. Rows without an Entry fall back to the item text.
        /// </summary>
        private static void DrawRow(object sender, DrawListViewSubItemEventArgs e) {
            var graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            var row = e.Item.Bounds;
            using (var fill = new SolidBrush(Ui.Surface)) graphics.FillRectangle(fill, e.Bounds);
            if (e.Item.Selected) Chrome.Shape(graphics, Rectangle.Inflate(row, -2, -1), Ui.Selection, 6);
            var entry = e.Item.Tag as Entry;
            var flags = TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
                | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix;
            if (e.ColumnIndex == 0) {
                bool directory = entry != null && entry.Directory;
                var icon = new Rectangle(row.Left + 5, row.Top + (row.Height - 15) / 2, 15, 15);
                Chrome.DrawGlyph(graphics, directory ? Glyph.Folder : Glyph.File, icon, directory ? Ui.Blue : Ui.Soft);
                string name = entry == null ? e.Item.Text : entry.Name + (entry.Link ? "（链接）" : (directory ? "/" : ""));
                var textBounds = new Rectangle(icon.Right + 8, row.Top, Math.Max(1, e.Bounds.Right - icon.Right - 10), row.Height);
                TextRenderer.DrawText(graphics, name, Ui.BodyFont, textBounds, Ui.Ink, flags);
                return;
            }
            var sizeBounds = Rectangle.Inflate(e.Bounds, -7, 0);
            TextRenderer.DrawText(graphics, e.SubItem.Text, Ui.SmallFont, sizeBounds, Ui.Soft,
                flags | TextFormatFlags.Right);
        }

        /// <summary>
        /// Null unless exactly one row is selected, and callers treat null as nothing to act on.
        /// </summary>
        private static Entry Selected(ListView list) {
            if (list.SelectedItems.Count != 1) return null;
            return (Entry)list.SelectedItems[0].Tag;
        }

        /// <summary>
        /// Repopulates a list inside BeginUpdate/EndUpdate, directories first, then by name
        /// ignoring case in the current culture. Directories and links show a dash for size. Files
        /// use grouped digits, so 1234567 shows as 1,234,567 in an English culture.
        /// </summary>
        private static void RefreshRows(ListView view, Entry[] entries) {
            view.BeginUpdate();
            try {
                view.Items.Clear();
                foreach (var e in entries.OrderBy(x => !x.Directory).ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)) {
                    var item = new ListViewItem(e.Name) { Tag = e, ToolTipText = e.Name };
                    item.SubItems.Add(e.Directory || e.Link ? "—" : e.Size.ToString("N0", CultureInfo.CurrentCulture));
                    view.Items.Add(item);
                }
            } finally { view.EndUpdate(); }
        }

        /// <summary>
        /// Upload needs a selected local regular file and a known remote directory, and Download
        /// mirrors this. Both stay off while Busy.
        /// </summary>
        private void UpdateActions() {
            var l = Selected(local); var r = Selected(remote);
            upload.Enabled = !Busy && remoteDirectory != null && l != null && !l.Directory && !l.Link;
            download.Enabled = !Busy && localDirectory != null && r != null && !r.Directory && !r.Link;
        }

        /// <summary>
        /// Starts the local side at the user profile folder. Passing null makes LoadRemote list
        /// wherever the SFTP session starts.
        /// </summary>
        public void Open() {
            LoadLocal(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
            LoadRemote(null);
        }

        /// <summary>
        /// The dialog opens at the current local directory, or at an empty path if none was loaded.
        /// </summary>
        private void ChooseLocal() {
            if (Busy) return;
            using (var chooser = new FolderBrowserDialog { Description = "选择本地目录", SelectedPath = localDirectory ?? "" })
                if (chooser.ShowDialog(this) == DialogResult.OK) LoadLocal(chooser.SelectedPath);
        }

        /// <summary>
        /// GetParent returns null at a root such as C:\, so nothing happens there.
        /// </summary>
        private void LocalUp() {
            if (localDirectory == null) return;
            var parent = Directory.GetParent(localDirectory);
            if (parent != null) LoadLocal(parent.FullName);
        }

        /// <summary>
        /// Strips trailing slashes and cuts at the last '/'. "/home/user/" gives "/home". "/home"
        /// gives index 0 and so "/". "/" trims to empty, gives -1, and also yields "/".
        /// </summary>
        private void RemoteUp() {
            if (string.IsNullOrEmpty(remoteDirectory)) return;
            int i = remoteDirectory.TrimEnd('/').LastIndexOf('/');
            LoadRemote(i <= 0 ? "/" : remoteDirectory.Substring(0, i));
        }

        /// <summary>
        /// Enumerates at most 3000 entries synchronously on the UI thread. The path box and
        /// localDirectory change only after the listing succeeds, so an error shown through
        /// Ui.Error leaves the previous view and state as they were.
        /// </summary>
        private void LoadLocal(string path) {
            if (Busy) return;
            try {
                var dir = new DirectoryInfo(path);
                var entries = dir.EnumerateFileSystemInfos().Take(3000).Select(item => new Entry {
                    Name = item.Name, Path = item.FullName, Directory = item is DirectoryInfo,
                    Link = (item.Attributes & FileAttributes.ReparsePoint) != 0,
                    Size = (item as FileInfo)?.Length ?? 0
                }).ToArray();
                RefreshRows(local, entries);
                localPath.Text = localDirectory = dir.FullName;
                UpdateActions();
            } catch (Exception exception) { Ui.Error(this, exception); }
        }

        /// <summary>
        /// Returns false at once if Busy. Otherwise it sets Busy, shows label, disables the panes
        /// and runs perform on the thread pool. update and the status change run after the await,
        /// back on the UI context, and only if the control still exists. Returns true on success;
        /// on failure it shows the error and returns false. Busy is cleared in finally either way.
        /// </summary>
        private async Task<bool> Run(string label, Action perform, Action update = null) {
            if (Busy) return false;
            Busy = true; status.Text = label; panes.Enabled = false; UpdateActions();
            try {
                await Task.Run(perform);
                if (!IsDisposed) { if (update != null) update(); status.Text = "完成"; }
                return true;
            } catch (Exception exception) {
                if (!IsDisposed) { status.Text = "未完成"; Ui.Error(this, exception); }
                return false;
            } finally {
                Busy = false;
                if (!IsDisposed) { panes.Enabled = true; UpdateActions(); }
            }
        }

        /// <summary>
        /// Loads a remote directory through Run. A non-null path must start with '/' and contain no
        /// control characters; null means the session's current directory. The shown path is read
        /// from WorkingDirectory after ChangeDirectory, so the box displays the server's resolved
        /// form. Results go into locals on the worker thread and are applied in the update
        /// callback.
        /// </summary>
        private async void LoadRemote(string path) {
            if (path != null && (!path.StartsWith("/", StringComparison.Ordinal) || path.Any(char.IsControl))) {
                Ui.Error(this, new ArgumentException("请输入以 / 开头的远程目录。")); return;
            }
            Entry[] entries = null; string canonical = null;
            await Run("读取远程目录…", () => endpoint.WithSftp(sftp => {
                if (path != null) sftp.ChangeDirectory(path);
                canonical = sftp.WorkingDirectory;
                // Drops the "." and ".." entries and caps the list at 3000. Anything that is
                // neither a directory nor a regular file is flagged as Link, so it can't be opened
                // or transferred.
                entries = sftp.ListDirectory(canonical).Where(i => i.Name != "." && i.Name != "..").Take(3000).Select(i => new Entry {
                    Name = i.Name, Path = i.FullName, Directory = i.IsDirectory,
                    Link = i.IsSymbolicLink || (!i.IsDirectory && !i.IsRegularFile), Size = i.Length
                }).ToArray();
            }), () => {
                remotePath.Text = remoteDirectory = canonical;
                RefreshRows(remote, entries);
            });
        }

        /// <summary>
        /// Copies the selected local file into the current remote directory. The directory and
        /// source are captured before awaiting, so navigating during the transfer doesn't change
        /// the target. The remote name goes through CombineRemote, and UploadFile gets false for
        /// overwrite, matching the status text. On success the remote list reloads from the
        /// captured directory.
        /// </summary>
        private async void Upload() {
            var source = Selected(local);
            string directory = remoteDirectory;
            if (Busy || directory == null || source == null || source.Directory || source.Link) return;
            if (await Run("上传中（不覆盖同名文件）…", () => endpoint.WithSftp(sftp => {
                string target = SshText.CombineRemote(directory, source.Name);
                using (var file = File.OpenRead(source.Path)) sftp.UploadFile(file, target, false);
            })) && !IsDisposed) LoadRemote(directory);
        }

        /// <summary>
        /// Copies the selected remote file into the current local directory without replacing
        /// existing files. LocalFileName checks the remote name before any local path is built from
        /// it.
        /// </summary>
        private async void Download() {
            var source = Selected(remote);
            string directory = localDirectory;
            if (Busy || directory == null || source == null || source.Directory || source.Link) return;
            if (await Run("下载中（不覆盖同名文件）…", () => endpoint.WithSftp(sftp => {
                string finalPath = Path.Combine(directory, SshText.LocalFileName(source.Name));
                // Refuses early if the target exists. File.Move below also throws if that name
                // appears while the download runs.
                if (File.Exists(finalPath)) throw new IOException("本地已有同名文件，请选择其他目录。");
                // The download is written to a unique temporary name with CreateNew, so a partial
                // file never appears under the final name.
                string temporary = Path.Combine(directory, ".linkshell-" + Guid.NewGuid().ToString("N") + ".partial");
                try {
                    using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        sftp.DownloadFile(source.Path, file);
                    // Renames only after the stream is closed. The finally then deletes the
                    // temporary file, which is still present only if the download or the move
                    // failed.
                    File.Move(temporary, finalPath);
                } finally { if (File.Exists(temporary)) File.Delete(temporary); }
            })) && !IsDisposed) LoadLocal(directory);
        }
    }
}
