/*
 * Two modal dialogs: ProfileEditor edits a copy of a Profile and publishes it through Value only
 * after a successful save, and CredentialDialog collects an SSH password or key passphrase,
 * exposed through Secret. The caller shows either form, checks for DialogResult.OK and only then
 * reads the result. In the editor, the protocol combo drives which fields apply: index 0 is SSH
 * and index 1 is RDP.
 */
using System;
using System.Windows.Forms;

namespace LinkShell.Windows {
    sealed class ProfileEditor : Form {
        public Profile Value { get; private set; }
        private readonly TextBox name = new TextBox(), host = new TextBox(), user = new TextBox(), group = new TextBox(), key = new TextBox();
        private readonly NumericUpDown port = new NumericUpDown { Minimum = 1, Maximum = 65535 };
        private readonly ComboBox protocol = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly CheckBox remember = new CheckBox { Text = "记住密码（仅当前 Windows 用户）", AutoSize = true };
        public ProfileEditor(Profile saved) {
            Text = saved == null ? "添加服务器" : "编辑连接"; AutoScaleDimensions = new System.Drawing.SizeF(96, 96);
            AutoScaleMode = AutoScaleMode.Dpi; ClientSize = new System.Drawing.Size(536, 487); FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterParent; MinimizeBox = MaximizeBox = false;
            Font = new System.Drawing.Font("Segoe UI", 9.5f); BackColor = Ui.Surface; ForeColor = Ui.Ink;
            // Editing works on a copy, so cancelling or a failed save leaves the caller's profile
            // untouched; a null argument starts from a fresh Profile.
            var p = saved?.Copy() ?? new Profile();
            name.Text = p.Name; host.Text = p.Host; user.Text = p.User; group.Text = p.Group; key.Text = p.KeyPath;
            // The items are added before SelectedIndex is set, because selecting an index in an
            // empty list throws.
            port.Value = p.Port; remember.Checked = p.RememberPassword; protocol.Items.AddRange(new object[] { "SSH", "RDP" }); protocol.SelectedIndex = p.IsSsh ? 0 : 1;
            // Changing the protocol resets the port to 22 or 3389, replacing any custom port. The
            // handler is attached after the initial selection so that loading a profile keeps its
            // saved port.
            protocol.SelectedIndexChanged += delegate { port.Value = protocol.SelectedIndex == 0 ? 22 : 3389; key.Enabled = remember.Enabled = user.Enabled = protocol.SelectedIndex == 0; };
            // The handler does not run for the initial selection, so the SSH-only fields get their
            // starting state here.
            key.Enabled = remember.Enabled = user.Enabled = p.IsSsh;
            var content = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(20, 14, 20, 12) };
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100)); content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // RowCount++ hands out the current row index and then grows the grid; the heading
            // spans both columns.
            var heading = Ui.Label(Text, true); heading.Font = new System.Drawing.Font("Segoe UI", 15, System.Drawing.FontStyle.Bold); content.Controls.Add(heading, 0, content.RowCount++); content.SetColumnSpan(heading, 2);
            content.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            // Each call appends an auto-sized row with the label in column 0 and the control
            // filling column 1, and the label also becomes the control's accessible name.
            Action<string, Control> add = delegate(string label, Control control) {
                int row = content.RowCount++; content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                content.Controls.Add(Ui.Label(label, false), 0, row); control.AccessibleName = label; control.Dock = DockStyle.Fill; control.Margin = new Padding(3, 4, 3, 5); content.Controls.Add(control, 1, row);
            };
            add("名称", name); add("协议", protocol); add("地址", host); add("端口", port); add("用户", user); add("分组", group); add("私钥", key);
            // The browse button itself stays enabled under RDP, so this guard stops it from
            // picking a key there.
            var browse = Ui.Button("选择私钥文件", delegate { if (protocol.SelectedIndex != 0) return; using (var dialog = new OpenFileDialog { CheckFileExists = true, Title = "选择本机 SSH 私钥" }) if (dialog.ShowDialog(this) == DialogResult.OK) key.Text = dialog.FileName; }, Glyph.Folder);
            add("", Ui.Row(browse)); add("", remember);
            var save = Ui.Button("保存", delegate {
                try {
                    p.Name = name.Text.Trim(); p.Host = host.Text.Trim(); p.Port = (int)port.Value; p.User = user.Text.Trim();
                    // A blank group falls back to a default name, and RDP profiles drop any key
                    // path.
                    p.Group = string.IsNullOrWhiteSpace(group.Text) ? "我的服务器" : group.Text.Trim(); p.Protocol = (string)protocol.SelectedItem; p.KeyPath = p.IsSsh ? key.Text.Trim() : "";
                    // A password can only be remembered for SSH logins that do not use a key.
                    p.RememberPassword = p.IsSsh && !p.UsesKey && remember.Checked; p.Validate();
                    // This runs after Validate and rejects missing files and public keys, for
                    // example "id_rsa.PUB", because the suffix check ignores case.
                    if (p.UsesKey && (!System.IO.File.Exists(p.KeyPath) || p.KeyPath.EndsWith(".pub", StringComparison.OrdinalIgnoreCase))) throw new ArgumentException("请选择存在的 SSH 私钥文件，而非 .pub 公钥。");
                    // Value is set only on success; any exception is shown and the dialog stays
                    // open for correction.
                    Value = p; DialogResult = DialogResult.OK;
                } catch (Exception ex) { Ui.Error(this, ex); }
            }, null, true);
            // Enter triggers save and Escape triggers cancel.
            var cancel = Ui.Button("取消", delegate { DialogResult = DialogResult.Cancel; }); AcceptButton = save; CancelButton = cancel;
            var buttons = Ui.Row(save, cancel); buttons.FlowDirection = FlowDirection.RightToLeft; add("", buttons); Controls.Add(content);
        }
    }
    /// <summary>
    /// Secret reads the box's current text, so the caller reads it after ShowDialog returns.
    /// </summary>
    sealed class CredentialDialog : Form { public string Secret { get { return password.Text; } } private readonly TextBox password = new TextBox { UseSystemPasswordChar = true, Dock = DockStyle.Fill };
        /// <summary>
        /// The title and hint switch on UsesKey: key logins ask for a passphrase that may stay
        /// empty, other logins ask for a password.
        /// </summary>
        public CredentialDialog(Profile profile) { Text = profile.UsesKey ? "SSH 私钥口令" : "SSH 登录密码"; AutoScaleDimensions = new System.Drawing.SizeF(96, 96); AutoScaleMode = AutoScaleMode.Dpi; StartPosition = FormStartPosition.CenterParent; ClientSize = new System.Drawing.Size(460, 175); FormBorderStyle = FormBorderStyle.FixedDialog; BackColor = Ui.Surface; ForeColor = Ui.Ink; Font = new System.Drawing.Font("Segoe UI", 9.5f); MinimizeBox = MaximizeBox = false; var layout = Ui.Column();
            layout.Padding = new Padding(15, 11, 15, 10);
            Ui.Top(layout, Ui.Label(profile.User + " @ " + profile.Endpoint, true));
            Ui.Top(layout, Ui.Label(profile.UsesKey ? "未加密的私钥请留空。" : "输入服务器登录密码", false));
            password.AccessibleName = Text; Ui.Top(layout, password);
            var ok = Ui.Button("连接", delegate { DialogResult = DialogResult.OK; }, Glyph.Terminal, true); var cancel = Ui.Button("取消", delegate { DialogResult = DialogResult.Cancel; });
            var buttons = Ui.Row(ok, cancel); buttons.FlowDirection = FlowDirection.RightToLeft; AcceptButton = ok; CancelButton = cancel;
            Ui.Fill(layout, new Panel()); Ui.Top(layout, buttons); Controls.Add(layout); } }
}
