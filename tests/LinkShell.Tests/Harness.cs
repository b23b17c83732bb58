using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LinkShell.Windows.Tests
{
    /// <summary>
    /// Runs each test body on the one UI thread with a fresh local application data folder, pumps
    /// the WinForms loop while waiting, and answers the dialogs a job opens as a person would.
    /// </summary>
    static class Harness
    {
        public static string Data => Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME"), "LinkShell");
        public static string SshHost => Environment.GetEnvironmentVariable("LINKSHELL_SSH_HOST");
        public static int SshPort => int.Parse(Environment.GetEnvironmentVariable("LINKSHELL_SSH_PORT") ?? "0");
        public static string SshUser => Environment.GetEnvironmentVariable("LINKSHELL_SSH_USER");
        public static string SshPassword => Environment.GetEnvironmentVariable("LINKSHELL_SSH_PASSWORD");
        public static string SshKey => Environment.GetEnvironmentVariable("LINKSHELL_SSH_KEY");
        public static string SshHome => Environment.GetEnvironmentVariable("LINKSHELL_SSH_HOME");
        public static string SshFingerprint => Environment.GetEnvironmentVariable("LINKSHELL_SSH_FINGERPRINT");

        static readonly System.Collections.Concurrent.BlockingCollection<Action> work = new System.Collections.Concurrent.BlockingCollection<Action>();
        static Thread ui;

        /// <summary>
        /// All bodies run on one STA thread, as in the program: Mono's WinForms synchronization
        /// context posts every await continuation to the first thread that made a control.
        /// </summary>
        public static void Run(Action body)
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Temporary());
            lock (work)
                if (ui == null)
                {
                    ui = new Thread(() => { foreach (Action next in work.GetConsumingEnumerable()) next(); }) { IsBackground = true };
                    ui.SetApartmentState(ApartmentState.STA);
                    ui.Start();
                }
            Exception failure = null;
            using (var done = new ManualResetEventSlim())
            {
                work.Add(() =>
                {
                    try { body(); }
                    catch (Exception error) { failure = error; }
                    finally { foreach (Form form in Application.OpenForms.Cast<Form>().ToArray()) form.Dispose(); done.Set(); }
                });
                done.Wait();
            }
            if (failure != null) throw new Exception(failure.Message, failure);
        }

        public static string Temporary()
        {
            string path = Path.Combine(Path.GetTempPath(), "linkshell-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>Keeps the message loop running until the condition holds.</summary>
        public static void Until(Func<bool> condition, string what, int seconds = 20)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end) throw new TimeoutException("timed out waiting for " + what);
                Application.DoEvents();
                Thread.Sleep(15);
            }
        }

        public static Workbench Start(params Profile[] saved)
        {
            if (saved.Length > 0)
            {
                var store = new ProfileStore(Data);
                store.Profiles.AddRange(saved);
                store.SaveProfiles();
            }
            var bench = new Workbench();
            bench.Show();
            Until(() => All(bench).OfType<Label>().Any(l => l.Text.StartsWith("服务器  ·  ")), "the store to load");
            return bench;
        }

        public static ServerList List(Control root) => All(root).OfType<ServerList>().Single();
        public static string[] Names(Control root) => List(root).Items.Cast<ListViewItem>().Select(item => item.Text).ToArray();
        public static ProfileStore Saved() => new ProfileStore(Data);

        public static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child)));

        static bool Shows(Control control, string label) => (control.Text == label || control.AccessibleName == label) && control.Visible;

        /// <summary>The first visible control of that type whose text or accessible name is given.</summary>
        public static T Find<T>(Control root, string label) where T : Control => All(root).OfType<T>().FirstOrDefault(c => Shows(c, label));

        public static void Click(Control root, string label)
        {
            var button = All(root).OfType<Button>().FirstOrDefault(c => Shows(c, label) && c.Enabled);
            Assert.True(button != null, "no enabled button " + label);
            button.PerformClick();
        }

        /// <summary>Raises a protected input handler, as a key press or mouse press on it would.</summary>
        static object Raise(object target, Type owner, string handler, params object[] arguments)
            => owner.GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, arguments);
        public static void Key(Control control, Keys key) => Raise(control, typeof(Control), "OnKeyDown", new KeyEventArgs(key));
        public static bool Command(Form form, Keys keys) => (bool)Raise(form, typeof(Workbench), "ProcessCmdKey", new Message(), keys);
        public static void Activate(ListView list) => Raise(list, typeof(ListView), "OnItemActivate", EventArgs.Empty);
        public static void Mouse(Control control, MouseButtons button, Point at) => Raise(control, control.GetType(), "OnMouseDown", new MouseEventArgs(button, 1, at.X, at.Y, 0));

        public static void Select(Control root, string name)
        {
            var item = List(root).Items.Cast<ListViewItem>().First(i => i.Text == name);
            item.Selected = item.Focused = true;
        }

        /// <summary>
        /// Answers the dialogs that open from now on, in order: each step looks at the newest open
        /// form and returns what to do with it, or null while it is not the one it waits for.
        /// </summary>
        public static System.Windows.Forms.Timer Answer(params Func<Form, Action>[] steps)
        {
            int next = 0;
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += delegate
            {
                if (next >= steps.Length) { timer.Stop(); return; }
                Form top = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible);
                Action act = top == null ? null : steps[next](top);
                if (act == null) return;
                next++;
                // Posted, so a dialog that this opens runs its loop outside the tick; Mono does
                // not tick a timer again while its handler still runs.
                top.BeginInvoke(act);
            };
            timer.Start();
            return timer;
        }

        /// <summary>A message box with that caption, answered with the named button.</summary>
        public static Func<Form, Action> Box(string caption, string button, List<string> seen = null)
            => form => form.Text != caption || form is Workbench ? null : (Action)(() => { seen?.Add(caption); Press(form, button); });

        public static void Press(Form form, string button)
        {
            var target = All(form).OfType<Button>().FirstOrDefault(b => b.Text.Replace("&", "") == button);
            Assert.True(target != null, "no button " + button + " in " + form.Text + ": " + string.Join(",", All(form).OfType<Button>().Select(b => b.Text)));
            target.PerformClick();
        }

        /// <summary>A dialog of that type, answered by the given action.</summary>
        public static Func<Form, Action> Dialog<T>(Action<Form> answer) where T : Form
            => form => form is T ? () => answer(form) : (Action)null;

        /// <summary>The password or passphrase prompt, answered with the given secret.</summary>
        public static Func<Form, Action> Credential(string secret)
            => Dialog<CredentialDialog>(form => { All(form).OfType<TextBox>().Single().Text = secret; Press(form, "连接"); });

        public static void Fill(Form form, string field, string value)
        {
            Control control = All(form).First(c => c.AccessibleName == field);
            if (control is ComboBox box) box.SelectedItem = value;
            else if (control is NumericUpDown number) number.Value = decimal.Parse(value);
            else control.Text = value;
        }
    }
}
