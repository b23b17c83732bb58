/*
 * Unit checks of the rules the interactive jobs depend on, each run directly against one type:
 * Profile.Validate, SshText's remote and local name checks, Transcript's escape stripping,
 * ProfileStore's file layout and password binding, SessionDeck's tab selection, ChromeButton
 * sizing and ProfileEditor's refusal of key files. The last three build controls, so they run
 * inside Harness.Run. The others call their types straight away.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static LinkShell.Windows.Tests.Harness;

namespace LinkShell.Windows.Tests
{
    /// <summary>The rules the jobs rest on: validation, file names, terminal text, the store and the deck.</summary>
    public class RulesTests
    {
        /// <summary>
        /// Each row either validates, when complaint is null, or must throw an ArgumentException
        /// whose message contains the complaint text. Every failing row breaks exactly one field,
        /// so the text shows which field Validate names first. A bare IPv6 address is accepted but
        /// a bracketed one is refused. An RDP profile with an empty user passes, while an SSH
        /// profile with an empty user does not.
        /// </summary>
        [Theory]
        [InlineData("2001:db8::10", 22, "v6", "ops", "SSH", null)]
        [InlineData("desk.example.org", 3389, "desk", "", "RDP", null)]
        [InlineData("[2001:db8::10]", 22, "v6", "ops", "SSH", "IPv6")]
        [InlineData("bad host", 22, "x", "ops", "SSH", "主机")]
        [InlineData("example.org", 0, "x", "ops", "SSH", "端口")]
        [InlineData("example.org", 22, " ", "ops", "SSH", "名称")]
        [InlineData("example.org", 22, "x", "", "SSH", "用户名")]
        [InlineData("example.org", 22, "x", "ops", "VNC", "SSH 和 RDP")]
        public void ValidateNamesTheFirstBadField(string host, int port, string name, string user, string protocol, string complaint)
        {
            var profile = new Profile { Host = host, Port = port, Name = name, User = user, Protocol = protocol };
            // A null complaint means Validate must return without throwing; any exception fails
            // the row.
            if (complaint == null) profile.Validate();
            else Assert.Contains(complaint, Assert.Throws<ArgumentException>(() => profile.Validate()).Message);
        }

        [Fact]
        public void RemoteAndLocalNamesStayInsideTheirFolder()
        {
            // A trailing slash on the folder is not doubled, and the root folder yields a single
            // leading slash.
            Assert.Equal("/a/b", SshText.CombineRemote("/a/", "b"));
            Assert.Equal("/good.txt", SshText.CombineRemote("/", "good.txt"));
            // Empty and dot names are refused, as is any name holding either separator, so a
            // remote name cannot leave the folder or reach below it.
            foreach (string bad in new[] { "", ".", "..", "a/b", "a\\b" })
                Assert.Throws<ArgumentException>(() => SshText.CombineRemote("/home", bad));
            // COM10 passes unchanged, unlike COM1, which is refused below.
            Assert.Equal("COM10.txt", SshText.LocalFileName("COM10.txt"));
            // Reserved device names are refused with or without an extension and in either case.
            // Names ending in a dot or a space, names with a colon, relative paths and a blank
            // name are refused too.
            foreach (string bad in new[] { "nul.txt", "COM1", "lpt9.log", "trail.", "trail ", "a:b", @"..\outside.txt", " " })
                Assert.Throws<ArgumentException>(() => SshText.LocalFileName(bad));
        }

        /// <summary>
        /// Feeds the whole string as one read and returns the text Transcript releases for it.
        /// </summary>
        static string Feed(Transcript transcript, string text) => transcript.Read(text.ToCharArray(), text.Length);

        [Fact]
        public void TranscriptDropsEscapesAcrossReadsAndRedrawsInPlace()
        {
            var transcript = new Transcript();
            // An escape sequence cut off at the end of a read is held back, so nothing is released
            // until the next read completes it.
            Assert.Equal("", Feed(transcript, "\u001b[3"));
            // The held prefix and the 1m that follows form one colour sequence and are both
            // dropped, leaving only the visible text and the line end.
            Assert.Equal("red\r\n", Feed(transcript, "1mred\u001b[0m\r\n"));
            // An OSC title sequence ending in BEL is dropped whole, and a bare LF comes out as
            // CRLF.
            Assert.Equal("title\r\n", Feed(transcript, "\u001b]0;window\atitle\n"));
            // A carriage return not followed by LF rewinds the line, so 100% overwrites 50% and
            // only the final state is released.
            Assert.Equal("100%\r\n", Feed(transcript, "50%\r100%\r\n"));
            // Text without a line end is held rather than released, and the backspace removes b
            // from the pending line.
            Assert.Equal("", Feed(transcript, "ab\bc"));
            Assert.Equal("ac", transcript.Current);
            Assert.Equal("ac\r\n", Feed(transcript, "\u009b2K\n"));
        }

        [Fact]
        public void StoreSavesAtomicallyAndBindsPasswordsToTheConnection()
        {
            string folder = Temporary();
            var store = new ProfileStore(folder);
            var profile = new Profile { Name = "web", Host = "example.org", User = "ops", RememberPassword = true };
            store.Profiles.Add(profile);
            // Saving, renaming, saving again and reopening the folder checks that the second save
            // replaces the first.
            store.SaveProfiles();
            profile.Name = "renamed";
            store.SaveProfiles();
            Assert.Equal("renamed", new ProfileStore(folder).Profiles.Single().Name);
            store.SavePassword(profile, "secret");
            // Only the profile list and one password file named after the profile Id are present,
            // so saving leaves no other files behind.
            Assert.Equal(new[] { "servers.json", profile.Id.ToString("N") + ".dpapi" }.OrderBy(n => n), Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n));
            profile.Port = 2222;
            // Changing the port makes the saved password unreadable, so it is bound to the
            // connection details and not just the Id. Restoring the port brings it back.
            Assert.Null(store.ReadPassword(profile));
            profile.Port = 22;
            Assert.Equal("secret", store.ReadPassword(profile));
            profile.RememberPassword = false;
            // With RememberPassword off, ReadPassword returns null.
            Assert.Null(store.ReadPassword(profile));
            // A profile with a key path gets no password file, so SavePassword stores nothing for
            // it.
            var keyed = new Profile { Name = "keyed", Host = "example.org", User = "ops", KeyPath = "/tmp/key", RememberPassword = true };
            store.SavePassword(keyed, "passphrase");
            Assert.False(File.Exists(Path.Combine(folder, keyed.Id.ToString("N") + ".dpapi")));
        }

        [Fact]
        public void DeckSelectsTheTabThatTakesTheClosedOnesPlace() => Run(() =>
        {
            // The two callbacks do nothing here; the test only checks which tab is Active.
            using (var deck = new SessionDeck(_ => { }, _ => { }))
            {
                var tabs = new[] { "one", "two", "three" }.Select(n => new SessionPanel(new Profile { Name = n })).ToArray();
                foreach (var tab in tabs) deck.Add(tab);
                // Next(false) lands on the first tab and Next(true) from there goes to the last,
                // so both directions wrap around.
                deck.Next(false);
                Assert.Same(tabs[0], deck.Active);
                deck.Next(true);
                Assert.Same(tabs[2], deck.Active);
                deck.Select(tabs[0]);
                // Closing the active first tab selects the tab that moves into its place, not the
                // last one.
                deck.Remove(tabs[0]);
                Assert.Same(tabs[1], deck.Active);
                // Selecting a tab that has been removed is ignored and leaves Active unchanged.
                deck.Select(tabs[0]);
                Assert.Same(tabs[1], deck.Active);
                // The test disposes the panels itself.
                foreach (var tab in tabs) tab.Dispose();
            }
        });

        [Fact]
        public void LabelledButtonAsksForRoomForItsTextBetweenThePaintedInsets() => Run(() =>
        {
            using (var button = new ChromeButton { Text = "添加服务器", AutoSize = true })
            {
                // Measures the text with single-line, no-prefix flags. The preferred width, less 6
                // and 5 pixels of inset, must still hold that measured width.
                int text = TextRenderer.MeasureText(button.Text, button.Font, System.Drawing.Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine).Width;
                Assert.True(button.PreferredSize.Width - 6 - 5 >= text, "preferred width " + button.PreferredSize.Width + " for text " + text);
            }
        });

        [Fact]
        public void EditorRefusesAMissingOrPublicKeyFile() => Run(() =>
        {
            // A .pub file holding a public key, and a path beside it that does not exist, must
            // each be refused when 保存 is pressed.
            string pub = Path.Combine(Temporary(), "id_ed25519.pub");
            File.WriteAllText(pub, "ssh-ed25519 AAAA");
            foreach (string key in new[] { pub, pub.Replace(".pub", "-missing") })
                using (var editor = new ProfileEditor(null))
                {
                    editor.Show();
                    Fill(editor, "名称", "keyed"); Fill(editor, "地址", "example.org"); Fill(editor, "用户", "ops"); Fill(editor, "私钥", key);
                    var seen = new System.Collections.Generic.List<string>();
                    // Exactly one LinkShell message box must appear, Value must stay null and the
                    // editor must not close with OK.
                    using (Answer(Box("LinkShell", "OK", seen))) Press(editor, "保存");
                    Assert.Single(seen);
                    Assert.Null(editor.Value);
                    Assert.NotEqual(DialogResult.OK, editor.DialogResult);
                }
        });
    }
}
