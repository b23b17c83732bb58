/*
 * End-to-end tests that drive the Workbench window against a live OpenSSH server. They log in,
 * answer credential, host-key and message dialogs, and check tab status, terminal output, saved
 * passwords and pinned fingerprints. Most tests first pin the server's known fingerprint in the
 * data folder, so the login raises no first-trust prompt. The host-key test leaves the fingerprint
 * unpinned to see that prompt. Helpers find the new tab by comparing the SessionPanels before and
 * after a login. They wait with Until because logins and transfers complete asynchronously.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static LinkShell.Windows.Tests.Harness;

namespace LinkShell.Windows.Tests
{
    /// <summary>Jobs that log in to the OpenSSH server that tests/run.sh starts on 127.0.0.1.</summary>
    public class SessionTests
    {
        /// <summary>
        /// Builds a profile for the test server from the harness host, port and user; each login's
        /// password or passphrase comes from a dialog answer.
        /// </summary>
        static Profile Server(string name = "loopback") => new Profile { Name = name, Host = SshHost, Port = SshPort, User = SshUser };
        /// <summary>
        /// Key under which ProfileStore.Pins keeps the fingerprint: host and port joined by a
        /// colon.
        /// </summary>
        static string Endpoint => SshHost + ":" + SshPort;

        /// <summary>
        /// Writes the pin through a fresh ProfileStore on the harness data folder before the bench
        /// starts, so the login finds it.
        /// </summary>
        static void Pin(string fingerprint)
        {
            var store = new ProfileStore(Data);
            store.Pins[Endpoint] = fingerprint;
            store.SavePins();
        }

        static SessionPanel[] Tabs(Control bench) => All(bench).OfType<SessionPanel>().ToArray();

        /// <summary>Double-clicks the server, or presses the given button, and waits for the login to end.</summary>
        static SessionPanel Open(Workbench bench, string name, params Func<Form, Action>[] answers) => Open(bench, name, null, answers);
        /// <summary>
        /// Takes a snapshot of the tabs, selects the server, then opens it with the answers active
        /// for the whole login. It waits until a tab missing from the snapshot has left Connecting,
        /// so a failed login also ends the wait. Single then fails if the login opened no tab or
        /// more than one.
        /// </summary>
        static SessionPanel Open(Workbench bench, string name, string button, params Func<Form, Action>[] answers)
        {
            var before = Tabs(bench);
            Select(bench, name);
            using (Answer(answers))
            {
                if (button == null) Activate(List(bench)); else Click(bench, button);
                Until(() => Tabs(bench).Except(before).Any(t => t.Status != SessionStatus.Connecting), "the login to end");
            }
            return Tabs(bench).Except(before).Single();
        }

        static string Output(SessionPanel tab) => Find<TextBox>(tab, "SSH 会话输出").Text;

        static void Type(SessionPanel tab, string command)
        {
            var input = Find<TextBox>(tab, "SSH 命令");
            input.Text = command;
            // Return sends the typed line to the session.
            Key(input, Keys.Return);
        }

        [Fact]
        public void TerminalLogsInRunsCommandsAndReportsARefusedLogin() => Run(() =>
        {
            // The pinned fingerprint keeps the host-key prompt away, so only the credential dialog
            // has to be answered.
            Pin(SshFingerprint);
            using (var bench = Start(Server()))
            {
                var tab = Open(bench, "loopback", "连接服务器", Credential(SshPassword));
                Assert.Equal(SessionStatus.Connected, tab.Status);
                Assert.NotNull(All(tab).OfType<Label>().SingleOrDefault(l => l.Text == "●  已登录"));
                // The remote shell expands the arithmetic, so finding 42 proves the command ran
                // and was not just echoed.
                Type(tab, "echo linkshell-$((6*7))");
                Until(() => Output(tab).Contains("linkshell-42"), "the command's output");
                // The sleep keeps the shell busy so the interrupt has something to cut short.
                // Because the echoed line reads slept-$((2+3)), only an executed echo could
                // produce slept-5.
                Type(tab, "sleep 30; echo slept-$((2+3))");
                Until(() => Output(tab).Contains("sleep 30"), "the command to be echoed");
                Click(tab, "Ctrl+C");
                Until(() => Output(tab).Contains("^C"), "the interrupt to be echoed");
                Type(tab, "echo after-$((1+1))");
                // This wait passes 10 to Until because the shell must first recover from the
                // interrupt.
                Until(() => Output(tab).Contains("after-2"), "the shell to take commands again", 10);
                Assert.DoesNotContain("slept-5", Output(tab));
                // A second login with a wrong password opens a tab of its own. That tab ends
                // Failed and shows the server's denial.
                var refused = Open(bench, "loopback", Credential("wrong-password"));
                Assert.Equal(SessionStatus.Failed, refused.Status);
                Until(() => Output(refused).Contains("denied"), "the error in the tab");
                Assert.Equal("连接失败", refused.StatusText);
            }
        });

        [Fact]
        public void RememberedPasswordIsSavedAfterLoginAndForgottenWhenTheUserChanges() => Run(() =>
        {
            Pin(SshFingerprint);
            var profile = Server();
            profile.RememberPassword = true;
            using (var bench = Start(profile))
            {
                // A refused login must not save the password.
                Open(bench, "loopback", Credential("wrong-password"));
                Assert.Null(Saved().ReadPassword(profile));
                Open(bench, "loopback", Credential(SshPassword));
                // The password is saved after a successful login, so the test waits for it instead
                // of checking at once.
                Until(() => Saved().ReadPassword(profile) == SshPassword, "the password to be saved");
                var prompted = new List<string>();
                // The responder would cancel any credential dialog. An empty prompted list and a
                // Connected tab therefore show that the saved password was used.
                var second = Open(bench, "loopback", Dialog<CredentialDialog>(form => { prompted.Add(form.Text); Press(form, "取消"); }));
                Assert.Empty(prompted);
                Assert.Equal(SessionStatus.Connected, second.Status);
                // Changing the user on a reloaded copy makes the stored password unreadable, so it
                // is bound to the user as well.
                var changed = Saved().Profiles.Single();
                changed.User = "someone-else";
                Assert.Null(Saved().ReadPassword(changed));
            }
        });

        [Fact]
        public void KeyLoginAsksForThePassphraseAndConnects() => Run(() =>
        {
            Pin(SshFingerprint);
            var profile = Server("keyed");
            // SshKey is a private key path, so the login must ask for its passphrase through a
            // CredentialDialog.
            profile.KeyPath = SshKey;
            using (var bench = Start(profile))
            {
                var titles = new List<string>();
                // Records each dialog title and answers with an empty string. Exactly one prompt,
                // with the expected title, must appear.
                var tab = Open(bench, "keyed", Dialog<CredentialDialog>(form => { titles.Add(form.Text); Credential("")(form)(); }));
                Assert.Equal(new[] { "SSH 私钥口令" }, titles);
                Assert.Equal(SessionStatus.Connected, tab.Status);
            }
        });

        [Fact]
        public void HostKeyIsPinnedOnFirstTrustAndAChangedKeyIsRefused() => Run(() =>
        {
            // No pin is written here, so the first login meets an unknown host key.
            using (var bench = Start(Server()))
            {
                var seen = new List<string>();
                // Declining the first-connection fingerprint prompt fails the login and stores no
                // pin.
                var declined = Open(bench, "loopback", Credential(SshPassword), Box("首次连接 · 核对 SSH 指纹", "No", seen));
                Assert.Equal(SessionStatus.Failed, declined.Status);
                Assert.Empty(Saved().Pins);
                // Accepting the prompt connects and stores the server's fingerprint under
                // host:port.
                var trusted = Open(bench, "loopback", Credential(SshPassword), Box("首次连接 · 核对 SSH 指纹", "Yes", seen));
                Assert.Equal(SessionStatus.Connected, trusted.Status);
                Assert.Equal(SshFingerprint, Saved().Pins[Endpoint]);
                // The third login finds the pin and raises no prompt, so seen still holds just the
                // two earlier answers.
                var silent = Open(bench, "loopback", Credential(SshPassword));
                Assert.Equal(SessionStatus.Connected, silent.Status);
                Assert.Equal(2, seen.Count);
            }
            // Pins a SHA256 fingerprint of 43 characters that differs from the server's.
            Pin("SHA256:" + new string('A', 43));
            // No profiles are passed here; the loopback profile saved in the data folder by the
            // first Start is still listed.
            using (var bench = Start())
            {
                var seen = new List<string>();
                // A mismatched key raises one notice box and fails the login.
                var refused = Open(bench, "loopback", Credential(SshPassword), Box("SSH 指纹不匹配", "OK", seen));
                Assert.Single(seen);
                Assert.Equal(SessionStatus.Failed, refused.Status);
            }
        });

        [Fact]
        public void TabsSwitchAndCloseAndHomeReturnsAfterTheLast() => Run(() =>
        {
            Pin(SshFingerprint);
            using (var bench = Start(Server("first"), Server("second")))
            {
                var first = Open(bench, "first", Credential(SshPassword));
                var second = Open(bench, "second", Credential(SshPassword));
                var deck = All(bench).OfType<SessionDeck>().Single();
                // Sessions keeps the opening order, and the newest tab is active.
                Assert.Equal(new[] { "first", "second" }, deck.Sessions.Select(t => t.Profile.Name));
                Assert.Same(second, deck.Active);
                // Command returns true when the workbench handles the key. Ctrl+Tab wraps to the
                // first tab, and only the active tab is visible.
                Assert.True(Command(bench, Keys.Control | Keys.Tab));
                Assert.Same(first, deck.Active);
                Assert.True(first.Visible && !second.Visible);
                // Ctrl+Shift+Tab goes back to second. Ctrl+W then closes it, stopping and
                // disposing it and leaving first active.
                Command(bench, Keys.Control | Keys.Shift | Keys.Tab);
                Assert.Same(second, deck.Active);
                Command(bench, Keys.Control | Keys.W);
                Assert.Same(first, deck.Active);
                Assert.True(second.IsStopped && second.IsDisposed);
                // Closing the last tab with its close button leaves no active tab and brings back
                // the server list with its 连接 buttons.
                Click(bench, "关闭 first");
                Assert.Null(deck.Active);
                Assert.Empty(Tabs(bench));
                Assert.NotNull(Find<ChromeButton>(bench, "连接 second"));
            }
        });

        [Fact]
        public void FilePanelUploadsAndDownloadsWithoutOverwriting() => Run(() =>
        {
            Pin(SshFingerprint);
            // A random eight-hex-digit suffix keeps the files of separate runs apart.
            string local = Temporary(), name = "linkshell-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            File.WriteAllText(Path.Combine(local, name + ".up"), "uploaded");
            // The server runs on this machine, so the remote file is written straight into SshHome
            // through the local file system.
            string remoteFile = Path.Combine(SshHome, name + ".down");
            File.WriteAllText(remoteFile, "downloaded");
            // The finally removes both remote files even if an assertion fails.
            try
            {
                using (var bench = Start(Server()))
                {
                    var tab = Open(bench, "loopback", Credential(SshPassword));
                    var panel = ShowFiles(bench, "文件管理", tab, local);
                    var localList = Find<ListView>(panel, "本地文件");
                    var remoteList = Find<ListView>(panel, "远程文件");
                    // The remote side starts in the login user's home folder.
                    Assert.Equal(SshHome, Find<TextBox>(panel, "远程目录").Text);
                    Pick(localList, name + ".up");
                    Click(panel, "上传到远程");
                    // The upload counts as done only once Busy has cleared and the new name is
                    // listed remotely.
                    Until(() => !panel.Busy && remoteList.Items.Cast<ListViewItem>().Any(i => i.Text == name + ".up"), "the upload");
                    Assert.Equal("uploaded", File.ReadAllText(Path.Combine(SshHome, name + ".up")));
                    // The local copy is changed and uploaded again. One message box must appear
                    // and the remote content must stay as it was, so an existing file is not
                    // overwritten.
                    File.WriteAllText(Path.Combine(local, name + ".up"), "changed");
                    var seen = new List<string>();
                    using (Answer(Box("LinkShell", "OK", seen)))
                    {
                        Pick(localList, name + ".up");
                        Click(panel, "上传到远程");
                        Until(() => !panel.Busy && seen.Count == 1, "the refusal to overwrite");
                    }
                    Assert.Equal("uploaded", File.ReadAllText(Path.Combine(SshHome, name + ".up")));
                    Pick(remoteList, name + ".down");
                    Click(panel, "下载到本地");
                    // Downloads follow the same rule: the first download arrives, and a second one
                    // after the remote change is refused.
                    Until(() => !panel.Busy && localList.Items.Cast<ListViewItem>().Any(i => i.Text == name + ".down"), "the download");
                    Assert.Equal("downloaded", File.ReadAllText(Path.Combine(local, name + ".down")));
                    File.WriteAllText(remoteFile, "changed");
                    using (Answer(Box("LinkShell", "OK", seen)))
                    {
                        Pick(remoteList, name + ".down");
                        Click(panel, "下载到本地");
                        Until(() => !panel.Busy && seen.Count == 2, "the refusal to overwrite");
                    }
                    Assert.Equal("downloaded", File.ReadAllText(Path.Combine(local, name + ".down")));
                    // The local folder holds exactly the two files, so the refused download left
                    // no extra copy.
                    Assert.Equal(new[] { name + ".down", name + ".up" }, Directory.GetFiles(local).Select(Path.GetFileName).OrderBy(n => n));
                }
            }
            finally { File.Delete(remoteFile); File.Delete(Path.Combine(SshHome, name + ".up")); }
        });

        /// <summary>Shows the tab's file panel with the given button, then types the local folder.</summary>
        static FilePanel ShowFiles(Control root, string button, SessionPanel tab, string local)
        {
            // Waits for the remote list to fill before typing the local folder, so the panel's
            // first listing has finished.
            Click(root, button);
            var panel = All(tab).OfType<FilePanel>().Single();
            Until(() => !panel.Busy && Find<ListView>(panel, "远程文件").Items.Count > 0, "the remote listing");
            var path = Find<TextBox>(panel, "本地目录");
            path.Text = local;
            Key(path, Keys.Return);
            return panel;
        }

        static void Pick(ListView list, string name)
        {
            // Waits for the name to appear, since listings refresh after transfers, then selects
            // that item.
            Until(() => list.Items.Cast<ListViewItem>().Any(i => i.Text == name), name + " to be listed");
            list.Items.Cast<ListViewItem>().Single(i => i.Text == name).Selected = true;
        }

        [Fact]
        public void RunningTransferHoldsBackClosingThenClosingTheWindowStopsEveryTab() => Run(() =>
        {
            Pin(SshFingerprint);
            string local = Temporary(), name = "linkshell-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".bin";
            // A 33,554,432-byte file of zeros (32 << 20) keeps the upload running long enough to
            // try closing during it.
            File.WriteAllBytes(Path.Combine(local, name), new byte[32 << 20]);
            // The bench is not in a using block because the test closes it itself and checks when
            // the tab stops.
            var bench = Start(Server());
            try
            {
                var tab = Open(bench, "loopback", "连接 loopback", Credential(SshPassword));
                var panel = ShowFiles(tab, "展开文件区", tab, local);
                Pick(Find<ListView>(panel, "本地文件"), name);
                var seen = new List<string>();
                // Two message boxes are expected, one for Ctrl+W and one for closing the window,
                // both refused while the upload runs.
                using (Answer(Box("LinkShell", "OK", seen), Box("LinkShell", "OK", seen)))
                {
                    Click(panel, "上传到远程");
                    // TransferBusy is already true right after the click, before any wait.
                    Assert.True(tab.TransferBusy);
                    Command(bench, Keys.Control | Keys.W);
                    bench.Close();
                    Until(() => seen.Count == 2, "both refusals");
                }
                // Neither refusal closed the window or stopped the tab.
                Assert.False(bench.IsDisposed || tab.IsStopped);
                Until(() => !tab.TransferBusy, "the upload");
                bool stoppedBeforeDisposal = false;
                // FormClosed is raised before the form is disposed, so the flag records whether
                // the tab was already stopped while still alive.
                bench.FormClosed += delegate { stoppedBeforeDisposal = tab.IsStopped && !tab.IsDisposed; };
                // With the upload finished, this Close goes through and must stop every tab first.
                bench.Close();
                Assert.True(stoppedBeforeDisposal);
            }
            finally { File.Delete(Path.Combine(SshHome, name)); }
        });
    }
}
