/*
 * Runs one interactive SSH shell inside a Windows Forms panel. Connect starts a background task
 * that opens the shell through SshEndpoint. It passes each chunk read through Transcript to strip
 * terminal escape sequences, and queues completed lines with Publish while the unfinished line
 * goes to currentLine. A 50 ms UI timer drains that queue in Render and redraws the output box, so
 * the reader never touches controls; status changes reach the UI through OnUi. Stop sets the
 * shared stopped flag, which ends the read loop, blocks later UI callbacks and disposes the shell.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace LinkShell.Windows
{
    internal sealed class SessionPanel : UserControl
    {
        /// <summary>
        /// Set by the reader task once the shell opens and cleared when that task ends; Send and
        /// Stop take a local snapshot because it can change on another thread.
        /// </summary>
        private volatile ShellStream shell;
        private volatile bool stopped;
        /// <summary>
        /// Assigned only on the UI thread after login; while it is non-null the file area can open,
        /// and FilePanel receives it.
        /// </summary>
        private SshEndpoint endpoint;
        /// <summary>
        /// True while a Send is in flight; Enter and further sends are ignored until it is reset.
        /// </summary>
        private bool writing;
        private readonly TextBox output = new TextBox { Multiline = true, ReadOnly = true, WordWrap = false, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Both, BackColor = Ui.Terminal, ForeColor = Ui.TerminalInk, BorderStyle = BorderStyle.None, Font = Ui.TerminalFont, AccessibleName = "SSH 会话输出", Margin = new Padding(0, 0, 0, 10) };
        private readonly TextBox input = new TextBox { Dock = DockStyle.Fill, AccessibleName = "SSH 命令", BorderStyle = BorderStyle.None, BackColor = Ui.TerminalBar, ForeColor = Ui.TerminalInk, Font = Ui.TerminalFont };
        private readonly ChromeButton files;
        private readonly ChromeButton interrupt;
        private readonly Label status = new Label { Text = "●  连接中…", AutoSize = false, Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, ForeColor = Ui.Amber, Font = Ui.SmallFont, Margin = Padding.Empty };
        private readonly SplitContainer tools = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, Panel2Collapsed = true, BackColor = Ui.Line, SplitterWidth = 6, Margin = Padding.Empty };
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
        /// <summary>
        /// Text of completed lines, owned by the UI thread and trimmed in Render.
        /// </summary>
        private readonly StringBuilder log = new StringBuilder();
        private readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
        /// <summary>
        /// Unfinished last line from Transcript, written by the reader task and shown after log on
        /// each render.
        /// </summary>
        private volatile string currentLine = "";
        /// <summary>
        /// Partial line last drawn; setting it to null forces the next tick to redraw.
        /// </summary>
        private string lastLine = "";
        private FilePanel manager;
        /// <summary>
        /// Counts the chunks in lines, kept with Interlocked so Publish can cap the queue without
        /// counting it.
        /// </summary>
        private int queued;

        public Profile Profile { get; }
        public event EventHandler StatusChanged;
        public bool IsStopped => stopped;
        public bool TransferBusy => manager?.Busy ?? false;
        public bool CanShowFiles => Status == SessionStatus.Connected && endpoint != null;
        public SessionStatus Status { get; private set; }
        public string StatusText => Status == SessionStatus.Connected ? "已登录" : Status == SessionStatus.Failed ? "连接失败" : Status == SessionStatus.Closed ? "已断开" : "连接中…";

        public SessionPanel(Profile profile)
        {
            Profile = profile.Copy();
            Dock = DockStyle.Fill;
            BackColor = Ui.Surface;
            files = Compact("展开文件区", ToggleFiles, Glyph.ChevronUp); files.Width = 106; files.Enabled = false; files.Margin = new Padding(0, 7, 0, 7);
            // \x03 is the ASCII ETX character a terminal sends for Ctrl+C; it is written raw, with
            // no line ending.
            interrupt = Compact("Ctrl+C", () => Send("\x03", false), Glyph.Close); interrupt.Width = 84; interrupt.Enabled = false; interrupt.Margin = new Padding(0, 6, 0, 6);
            TableLayoutPanel bar = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Height = 38, Padding = new Padding(13, 0, 11, 0), Margin = Padding.Empty, BackColor = Ui.Surface };
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            bar.Controls.Add(status, 0, 0);
            bar.Controls.Add(Ui.Row(interrupt), 1, 0);
            TableLayoutPanel terminal = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = Ui.Terminal, Padding = new Padding(13, 11, 11, 11), Margin = Padding.Empty };
            terminal.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            terminal.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            terminal.Controls.Add(output, 0, 0);
            RoundedPanel prompt = new RoundedPanel { Dock = DockStyle.Fill, Fill = Ui.TerminalBar, Radius = 7, Padding = new Padding(9, 6, 9, 3), Margin = Padding.Empty };
            Label arrow = new Label { Text = "›", AutoSize = false, Dock = DockStyle.Left, Width = 16, BackColor = Ui.TerminalBar, TextAlign = System.Drawing.ContentAlignment.MiddleCenter, ForeColor = Ui.TerminalPrompt, Font = new Font("Consolas", 11, FontStyle.Bold), Margin = Padding.Empty };
            prompt.Controls.Add(input); prompt.Controls.Add(arrow);
            terminal.Controls.Add(prompt, 0, 1);
            TableLayoutPanel foot = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Height = 40, Padding = new Padding(11, 0, 13, 0), Margin = Padding.Empty, BackColor = Ui.Surface };
            foot.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            foot.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Label meta = new Label { Text = "SSH · " + Profile.Endpoint, AutoEllipsis = true, Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleRight, ForeColor = Ui.Soft, Font = Ui.SmallFont, Margin = Padding.Empty };
            foot.Controls.Add(Ui.Row(files), 0, 0); foot.Controls.Add(meta, 1, 0);
            TableLayoutPanel first = Ui.Column(); first.Padding = Padding.Empty; first.BackColor = Ui.Surface; Ui.Fill(first, terminal); Ui.Top(first, Chrome.Rule()); Ui.Top(first, foot);
            tools.Panel1MinSize = 150; tools.Panel2MinSize = 130; tools.Panel1.Controls.Add(first);
            TableLayoutPanel root = Ui.Column(); root.Padding = Padding.Empty; Ui.Top(root, bar); root.RowStyles[0] = new RowStyle(SizeType.Absolute, 38); Ui.Top(root, Chrome.Rule()); Ui.Fill(root, tools); Controls.Add(root);

            // Input and the file button stay disabled until SetStatus reports Connected.
            input.Enabled = files.Enabled = false;
            input.KeyDown += (_, e) =>
            {
                // Only Enter is handled, and only once a shell exists and no earlier send is
                // pending; SuppressKeyPress keeps the key from reaching the box.
                if (e.KeyCode != Keys.Return || writing || shell == null) return;
                e.SuppressKeyPress = true;
                string command = input.Text;
                // Text containing a CR or LF is not sent, and it stays in the box unchanged.
                if (command.IndexOfAny(new[] { '\r', '\n' }) >= 0) return;
                input.Clear(); Send(command, true);
            };
            // Tick fires on the UI thread, which is why Render can update controls directly.
            timer.Tick += (_, __) => Render();
            timer.Start();
        }

        private static ChromeButton Compact(string label, Action action, Glyph? icon)
        {
            ChromeButton value = Ui.Button(label, action, icon, false);
            value.AutoSize = false; value.MinimumSize = new Size(0, 26); value.Height = 26; value.Quiet = true; value.Font = Ui.SmallFont; value.Padding = new Padding(2, 0, 6, 0);
            return value;
        }

        private void ToggleFiles()
        {
            // With the file area open this only collapses it and keeps the FilePanel, so ShowFiles
            // can re-expand it without calling Open again.
            if (manager != null && !tools.Panel2Collapsed) { tools.Panel2Collapsed = true; UpdateFilesButton(); return; }
            ShowFiles();
        }

        public void ShowFiles()
        {
            // Requires a logged-in session with a live endpoint; after Stop it does nothing.
            if (!CanShowFiles || stopped) return;
            if (manager == null)
            {
                manager = new FilePanel(endpoint);
                tools.Panel2.Controls.Add(manager);
                tools.Panel2Collapsed = false;
                // The split is placed only when both panes fit their minimum sizes, that is above
                // 150 + 130 + 6 = 286 px.
                if (tools.Height > tools.Panel1MinSize + tools.Panel2MinSize + tools.SplitterWidth)
                {
                    int available = tools.Height - tools.SplitterWidth;
                    // Aims to give the file pane 320 px while the terminal keeps at least 150 px.
                    // Example: height 800 gives available 794, min(664, 474) = 474, so the
                    // terminal gets 474 px and the file pane 320 px. Height 500 gives available
                    // 494, min(364, 174) = 174, and the max keeps that above 150.
                    int upper = Math.Max(tools.Panel1MinSize, Math.Min(available - tools.Panel2MinSize, available - 320));
                    tools.SplitterDistance = upper;
                }
                manager.Open();
            }
            else tools.Panel2Collapsed = false;
            UpdateFilesButton();
        }

        private void UpdateFilesButton()
        {
            bool expanded = !tools.Panel2Collapsed;
            files.Text = expanded ? "收起文件区" : "展开文件区";
            files.Icon = expanded ? Glyph.ChevronDown : Glyph.ChevronUp;
            // Stays enabled while the area is expanded, so it can still be collapsed after the
            // session drops.
            files.Enabled = CanShowFiles || expanded;
        }

        private void SetStatus(SessionStatus next)
        {
            Status = next; status.Text = "●  " + StatusText; status.ForeColor = Chrome.StatusColor(next);
            // Typing and Ctrl+C work only in the Connected state.
            input.Enabled = interrupt.Enabled = next == SessionStatus.Connected; UpdateFilesButton();
            // Every call to SetStatus in this file comes through OnUi, so StatusChanged is raised
            // on the UI thread.
            StatusChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The write runs on a thread-pool task so network I/O does not block the UI. Send is only
        /// called from the UI thread here, so the code after await, including the reset of writing,
        /// resumes there. Errors are shown in the output unless the panel is stopping.
        /// </summary>
        private async void Send(string command, bool line)
        {
            // Snapshot of shell, since the reader task can clear it at any time.
            ShellStream target = shell;
            if (target == null || writing || stopped) return;
            writing = true;
            try { await Task.Run(() => { if (line) target.WriteLine(command); else target.Write(command); }); }
            catch (Exception error) { if (!stopped) Publish("\r\n无法发送：" + error.Message + "\r\n"); }
            finally { writing = false; }
        }

        private void Publish(string chunk)
        {
            // Called from both the reader task and the UI thread; empty chunks are ignored.
            if (chunk.Length == 0) return;
            lines.Enqueue(chunk);
            string dropped;
            // Caps the backlog at 160 chunks by dropping the oldest one. The 161st enqueue raises
            // queued to 161, one chunk is removed, and the count returns to 160.
            if (Interlocked.Increment(ref queued) > 160 && lines.TryDequeue(out dropped)) Interlocked.Decrement(ref queued);
        }

        private void Render()
        {
            bool changed = false;
            // At most 160 chunks move into log per tick, so a flood of output is spread over
            // several ticks.
            for (int rendered = 0; rendered < 160 && lines.TryDequeue(out string piece); rendered++) { Interlocked.Decrement(ref queued); log.Append(piece); changed = true; }
            string partial = currentLine;
            // Nothing is redrawn when no chunk arrived and the partial line has not changed.
            if (!changed && lastLine == partial) return;
            // Once log passes 160,000 characters its start is cut to keep the last 130,000; for
            // example, 170,000 characters lose the first 40,000.
            if (log.Length > 160000) log.Remove(0, log.Length - 130000);
            lastLine = partial;
            // While text is selected in the output and the input is not focused, the redraw is
            // skipped so the selection survives. Drained chunks already sit in log, and lastLine =
            // null makes a later tick redraw.
            bool selected = output.SelectionLength > 0 && !input.Focused;
            if (selected) { lastLine = null; return; }
            // Replaces the whole text and moves the caret to the end so the box shows the newest
            // output.
            output.Text = log + partial; output.SelectionStart = output.TextLength; output.ScrollToCaret();
        }

        private void OnUi(Action action)
        {
            // Work is dropped once the panel is stopped or disposed, or while no window handle
            // exists; BeginInvoke does not wait, so the reader task never blocks on the UI.
            if (stopped || IsDisposed || !IsHandleCreated) return;
            // The conditions are checked again when the callback runs, because Stop can happen
            // between posting and running; the catch covers the handle going away between the
            // check and BeginInvoke.
            try { BeginInvoke(new Action(() => { if (!stopped && !IsDisposed) action(); })); }
            catch (InvalidOperationException) { }
        }

        public void Connect(string secret, Func<string, string, bool> trust, Action<string> save)
        {
            // Called before the background task starts because OnUi discards callbacks while no
            // handle exists.
            CreateControl();
            Task.Run(() =>
            {
                try
                {
                    // Disposing the endpoint after the session clears its stored password.
                    using (SshEndpoint value = new SshEndpoint(Profile, secret, trust))
                    {
                        value.WithTerminal(stream =>
                        {
                            // If Stop ran during the connect, the callback returns at once and
                            // WithTerminal closes the stream.
                            if (stopped) return;
                            shell = stream;
                            OnUi(() =>
                            {
                                endpoint = value; SetStatus(SessionStatus.Connected);
                                // save receives the secret only after a successful login; a
                                // failure there is shown but does not end the session.
                                try { save(secret); } catch (Exception error) { Publish("无法保存密码：" + error.Message + "\r\n"); }
                                if (Visible && FindForm()?.ContainsFocus == true) input.Focus();
                            });
                            Transcript transcript = new Transcript();
                            char[] buffer = new char[2048];
                            // Decodes UTF-8 without a BOM; leaveOpen is true because WithTerminal
                            // disposes the stream itself.
                            using (StreamReader reader = new StreamReader(stream, new UTF8Encoding(false), false, 4096, true))
                            {
                                int count;
                                // Runs until Stop or until Read returns 0 at end of stream.
                                // Completed lines are queued, and the unfinished line is published
                                // through currentLine for Render.
                                while (!stopped && (count = reader.Read(buffer, 0, buffer.Length)) != 0) { Publish(transcript.Read(buffer, count)); currentLine = transcript.Current; }
                            }
                        });
                    }
                    // Reached when the shell ends normally; the endpoint is already disposed here,
                    // so it is cleared and the file button disabled.
                    OnUi(() => { endpoint = null; SetStatus(SessionStatus.Closed); });
                }
                catch (Exception error)
                {
                    // Any exception from connecting or reading marks the session Failed and shows
                    // its message; after Stop, OnUi drops this.
                    OnUi(() => { endpoint = null; SetStatus(SessionStatus.Failed); Publish(error.Message + "\r\n"); });
                }
                finally { shell = null; }
            });
        }

        public void Stop()
        {
            // Only the first call has any effect.
            if (stopped) return;
            stopped = true;
            ShellStream value = shell;
            // The shell is disposed on a thread-pool task so the UI thread does not wait on it.
            if (value != null) Task.Run(() => value.Dispose());
            timer.Stop(); timer.Dispose();
        }

        protected override void Dispose(bool disposing) { if (disposing) Stop(); base.Dispose(disposing); }
    }

    /// <summary>
    /// Holds a copy of the profile, the secret and the host-key callback. WithTerminal and WithSftp
    /// each open their own SSH connection through Use and close it when their callback returns.
    /// </summary>
    internal sealed class SshEndpoint : IDisposable
    {
        private readonly Profile profile;
        private readonly Func<string, string, bool> trust;
        private readonly object guard = new object();
        /// <summary>
        /// After Dispose, closed is set and the password dropped, so any later Use throws
        /// ObjectDisposedException.
        /// </summary>
        private bool closed;
        private string password;

        public SshEndpoint(Profile profile, string password, Func<string, string, bool> trust)
        {
            this.profile = profile.Copy(); this.trust = trust; this.password = password;
        }

        public void WithTerminal(Action<ShellStream> run)
        {
            Use(connection =>
            {
                using (SshClient client = new SshClient(connection))
                {
                    // A keep-alive is sent every 30 seconds.
                    client.HostKeyReceived += VerifyHost; client.KeepAliveInterval = TimeSpan.FromSeconds(30);
                    client.Connect();
                    // "dumb" is the terminal type given to the server, with 100 columns, 30 rows
                    // and an 8192-byte buffer. The stream lives only while run executes, so run
                    // must block for the whole session.
                    using (ShellStream stream = client.CreateShellStream("dumb", 100, 30, 0, 0, 8192)) run(stream);
                }
            });
        }

        public void WithSftp(Action<SftpClient> run)
        {
            Use(connection =>
            {
                using (SftpClient client = new SftpClient(connection))
                {
                    // Each SFTP request waits up to 30 seconds.
                    client.HostKeyReceived += VerifyHost; client.OperationTimeout = TimeSpan.FromSeconds(30); client.KeepAliveInterval = TimeSpan.FromSeconds(30);
                    client.Connect(); run(client);
                }
            });
        }

        private void Use(Action<ConnectionInfo> run)
        {
            // The password is read under the lock so a concurrent Dispose cannot interleave, and a
            // disposed endpoint refuses to connect.
            string currentPassword; lock (guard) { if (closed) throw new ObjectDisposedException("SSH 会话"); currentPassword = password; }
            // With key authentication the secret serves as the key passphrase, and an empty one
            // loads the key without a passphrase; the key object lives until run returns.
            using (PrivateKeyFile key = profile.UsesKey ? (string.IsNullOrEmpty(currentPassword) ? new PrivateKeyFile(profile.KeyPath) : new PrivateKeyFile(profile.KeyPath, currentPassword)) : null)
            {
                // Password authentication sends an empty string when no secret was given.
                AuthenticationMethod method = key == null ? (AuthenticationMethod)new PasswordAuthenticationMethod(profile.User, currentPassword ?? "") : new PrivateKeyAuthenticationMethod(profile.User, key);
                // Connection attempts time out after 12 seconds.
                ConnectionInfo info = new ConnectionInfo(profile.Host, profile.Port, profile.User, method) { Timeout = TimeSpan.FromSeconds(12) };
                run(info);
            }
        }

        private void VerifyHost(object sender, HostKeyEventArgs e)
        {
            // Rejected by default, so the key is trusted only when trust returns true; an
            // exception while hashing or in trust leaves it untrusted.
            e.CanTrust = false;
            using (SHA256 sha = SHA256.Create())
            {
                // OpenSSH-style fingerprint: SHA-256 of the raw host key, in Base64 without
                // padding. A 32-byte hash encodes to 44 characters ending in one '=', which is
                // trimmed to leave 43.
                string finger = "SHA256:" + Convert.ToBase64String(sha.ComputeHash(e.HostKey)).TrimEnd('=');
                e.CanTrust = trust(profile.Endpoint, finger);
            }
        }

        public void Dispose()
        {
            // Only the first call has any effect.
            lock (guard) { if (closed) return; closed = true; password = null; }
        }
    }

    /// <summary>
    /// Turns raw shell output into plain text. Escape sequences are dropped, and carriage returns
    /// and backspaces move a cursor within the current line, so redrawn prompts overwrite in place.
    /// </summary>
    internal sealed class Transcript
    {
        private readonly StringBuilder line = new StringBuilder();
        private readonly StringBuilder pending = new StringBuilder();
        /// <summary>
        /// Cursor position in line; it never exceeds line.Length, because it only grows by one
        /// after a write at or before the end.
        /// </summary>
        private int column;
        /// <summary>
        /// 0 is text, 1 follows ESC, 2 is inside a CSI sequence, 3 is inside a string sequence
        /// (OSC, DCS, SOS, PM, APC), and 4 means ESC was seen inside such a string.
        /// </summary>
        private int state;

        public string Read(char[] chars, int count)
        {
            // Only lines completed during this call are returned; the unfinished line persists
            // across calls and is exposed by Current.
            pending.Clear();
            for (int index = 0; index < count; index++)
            {
                char character = chars[index];
                // ESC [ starts CSI, and ESC followed by ], P, _, ^ or X starts a string; any other
                // character after ESC is consumed with it. CSI ends at a final character in
                // '@'..'~'; a string ends at BEL, the C1 ST character, or ESC followed by a
                // backslash.
                if (state == 1) state = character == '[' ? 2 : character == ']' || character == 'P' || character == '_' || character == '^' || character == 'X' ? 3 : 0;
                else if (state == 2) { if (character >= '@' && character <= '~') state = 0; }
                else if (state == 3) { if (character == '\a' || character == '\u009c') state = 0; else if (character == '\x1B') state = 4; }
                else if (state == 4) state = character == '\\' ? 0 : 3;
                else
                {
                    // The C1 characters 0x9B (CSI) and 0x90, 0x9D, 0x9E, 0x9F (string starts) act
                    // like their ESC forms. CR only moves the cursor home, so "abc", CR, "X"
                    // leaves "Xbc". Backspace moves back without erasing. LF emits the line with
                    // CRLF, the line ending a multiline TextBox uses. Other control characters
                    // except tab are dropped.
                    if (character == '\x1B') state = 1;
                    else if (character == '\u009b') state = 2;
                    else if (character == '\u0090' || character == '\u009d' || character == '\u009e' || character == '\u009f') state = 3;
                    else if (character == '\r') column = 0;
                    else if (character == '\n') { pending.Append(line).Append("\r\n"); line.Clear(); column = 0; }
                    else if (character == '\b') column = Math.Max(0, column - 1);
                    else if (!char.IsControl(character) || character == '\t')
                    {
                        // A line reaching 8192 columns is emitted and a new one started, which
                        // bounds the line buffer.
                        if (column >= 8192) { pending.Append(line).Append("\r\n"); line.Clear(); column = 0; }
                        // Overwrites at the cursor when it sits inside the line, otherwise
                        // appends.
                        if (column < line.Length) line[column] = character; else line.Append(character);
                        column++;
                    }
                }
            }
            return pending.ToString();
        }

        /// <summary>
        /// Unterminated text since the last LF, including characters left over after a CR
        /// overwrite.
        /// </summary>
        public string Current => line.ToString();
    }
}
