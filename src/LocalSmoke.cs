/*
 * Runs a self-check of profile storage, validation, session tabs, terminal text parsing and
 * file-name rules, and returns a process exit code. It returns 0 when every check passes, 1 when a
 * check or any step throws, and 2 when a traversal file name is accepted. All stored data goes
 * into a fresh temp directory that is deleted in finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace LinkShell.Windows {
    static class LocalSmoke {
        /// <summary>
        /// Turns a failed condition into an exception whose message names the check.
        /// </summary>
        private static void Check(bool condition, string label) {
            if (!condition) throw new InvalidOperationException(label);
        }

        public static int Run() {
            string directory = Path.Combine(Path.GetTempPath(), "LinkShellSmoke-" + Guid.NewGuid().ToString("N"));
            try {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                using (var workbench = new Workbench()) Check(workbench.Controls.Count == 1, "workspace root");
                var store = new ProfileStore(directory);
                var profile = new Profile { Name = "Local fixture", Host = "2001:db8::10", User = "fixture", RememberPassword = true };
                profile.Validate();
                CheckSessions(profile);
                Check(profile.Endpoint == "[2001:db8::10]:22", "IPv6 endpoint");
                store.Profiles.Add(profile);
                store.SaveProfiles();
                // The password must not appear in servers.json, must read back through a new
                // store, and must stop matching once User changes.
                store.SavePassword(profile, "fixture-only-value");
                Check(!File.ReadAllText(Path.Combine(directory, "servers.json")).Contains("fixture-only-value"), "plaintext password");
                var reopened = new ProfileStore(directory);
                var stored = reopened.Profiles.Single();
                Check(reopened.ReadPassword(stored) == "fixture-only-value", "password round-trip");
                stored.User = "another";
                Check(reopened.ReadPassword(stored) == null, "endpoint-bound password");
                var transcript = new Transcript();
                // An escape sequence split across two reads. The test expects nothing from the
                // first read, and the text from both sides without the sequence from the second.
                var first = "初次\u001b]title".ToCharArray();
                var second = "\u001b\\完成\r\n".ToCharArray();
                Check(transcript.Read(first, first.Length) == "" && transcript.Read(second, second.Length) == "初次完成\r\n", "ANSI split across reads");
                Check(SshText.CombineRemote("/", "good.txt") == "/good.txt", "root path");
                // Reaching return 2 means LocalFileName accepted a name with a parent-directory
                // prefix.
                try { SshText.LocalFileName(@"..\outside.txt"); return 2; } catch (ArgumentException) { }
                return 0;
            } catch (Exception exception) {
                Console.Error.WriteLine(exception);
                return 1;
            } finally {
                if (Directory.Exists(directory)) Directory.Delete(directory, true);
            }
        }

        /// <summary>
        /// Adds three tabs to a SessionDeck and checks which panel is active and visible after
        /// switching and closing. The home control should show once the last tab closes.
        /// </summary>
        private static void CheckSessions(Profile profile) {
            using (var deck = new SessionDeck((SessionPanel _) => { }, (Control _) => { }))
            using (var first = new SessionPanel(profile))
            using (var second = new SessionPanel(new Profile { Name = "Second fixture" }))
            using (var third = new SessionPanel(new Profile { Name = "Third fixture" })) {
                var home = new Label { Text = "Test home" };
                deck.SetHome(home);
                deck.Add(first); deck.Add(second); deck.Add(third);
                Check(deck.Active == third && third.Visible && !first.Visible && !home.Visible, "new tab activates its own terminal");
                deck.Next(true);
                Check(deck.Active == second && second.Visible && !third.Visible, "switching tabs swaps terminal panels");
                deck.Remove(first);
                Check(deck.Active == second && deck.Sessions.Count() == 2, "closing background tab preserves active session");
                deck.Remove(second);
                Check(deck.Active == third && third.Visible, "closing active tab chooses its neighbor");
                deck.Remove(third);
                Check(deck.Active == null && home.Visible, "last tab closes to home");
            }
        }
    }
}
