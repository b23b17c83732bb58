/*
 * UI tests of the Workbench server list that need no network. They cover starting from saved
 * profiles, adding, editing, deleting and starring servers, searching and filtering, the empty
 * state and launching the remote desktop client. Each test seeds profiles through Start or a
 * ProfileStore on the harness data folder. It then drives the window with clicks, mouse events and
 * dialog answers. Finally it checks the visible list through Names and List and the stored state
 * through Saved.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static LinkShell.Windows.Tests.Harness;

namespace LinkShell.Windows.Tests
{
    public class WorkbenchTests
    {
        /// <summary>
        /// The host comes from the name's length, so alpha gets 10.0.0.5. All share the user ops
        /// and default to the group 我的服务器.
        /// </summary>
        static Profile Ssh(string name, string group = "我的服务器") => new Profile { Name = name, Host = "10.0.0." + name.Length, User = "ops", Group = group };

        [Fact]
        public void StartListsSavedProfilesFromTheStoreFolder() => Run(() =>
        {
            using (var bench = Start(Ssh("alpha"), Ssh("beta", "生产")))
            {
                Assert.Equal(new[] { "alpha", "beta" }, Names(bench));
                Assert.NotNull(Find<Label>(bench, "连接详情"));
                // The count label reflects the two seeded profiles.
                Assert.NotNull(Find<Label>(bench, "服务器  ·  2"));
                // Each distinct group becomes a ListView group, in this order.
                Assert.Equal(new[] { "我的服务器", "生产" }, List(bench).Groups.Cast<ListViewGroup>().Select(g => g.Header));
            }
        });

        [Fact]
        public void AddServerSavesAValidProfileAndRefusesAnInvalidOne() => Run(() =>
        {
            using (var bench = Start())
            {
                Assert.NotNull(Find<Label>(bench, "远程工作台"));
                var seen = new List<string>();
                // The first editor leaves the name empty, so 保存 raises one message box. The next
                // ProfileEditor answer cancels, and nothing is stored.
                using (Answer(Dialog<ProfileEditor>(editor => { Fill(editor, "名称", ""); Fill(editor, "地址", "example.org"); Fill(editor, "用户", "ops"); Press(editor, "保存"); }),
                              Box("LinkShell", "OK", seen),
                              Dialog<ProfileEditor>(editor => Press(editor, "取消"))))
                    Click(bench, "添加服务器");
                Assert.Single(seen);
                Assert.Empty(Saved().Profiles);
                using (Answer(Dialog<ProfileEditor>(editor => { Fill(editor, "名称", "web"); Fill(editor, "地址", "example.org"); Fill(editor, "用户", "ops"); Fill(editor, "分组", "生产"); Press(editor, "保存"); })))
                    Click(bench, "添加服务器");
                var stored = Saved().Profiles.Single();
                // Port was never filled in, so the stored 22 is the default.
                Assert.Equal(("web", "example.org", 22, "ops", "生产"), (stored.Name, stored.Host, stored.Port, stored.User, stored.Group));
                Assert.Equal(new[] { "web" }, Names(bench));
                Assert.Equal("生产", List(bench).Items[0].Group.Header);
            }
        });
    
        [Fact]
        public void EditReplacesInPlaceAndForgetsAPasswordThatNoLongerApplies() => Run(() =>
        {
            var kept = Ssh("kept");
            var web = Ssh("web");
            web.RememberPassword = true;
            // The password is stored before the window starts, so the edit has one to forget.
            var store = new ProfileStore(Data);
            store.SavePassword(web, "secret");
            using (var bench = Start(kept, web))
            {
                Select(bench, "web");
                // Only the user is changed; every other field keeps the value loaded from the
                // profile.
                using (Answer(Dialog<ProfileEditor>(editor => { Fill(editor, "用户", "root"); Press(editor, "保存"); })))
                    Click(bench, "编辑所选服务器");
                var saved = Saved();
                // The edited profile keeps its Id and its place after kept.
                Assert.Equal(new[] { kept.Id, web.Id }, saved.Profiles.Select(p => p.Id));
                Assert.Equal("root", saved.Profiles[1].User);
                // The stored password no longer matches the changed user, and its file is deleted
                // rather than just ignored.
                Assert.Null(saved.ReadPassword(saved.Profiles[1]));
                Assert.False(File.Exists(Path.Combine(Data, web.Id.ToString("N") + ".dpapi")));
            }
        });

        [Fact]
        public void DeleteAsksFirstAndRemovesTheProfileAndItsPassword() => Run(() =>
        {
            var doomed = Ssh("doomed");
            doomed.RememberPassword = true;
            new ProfileStore(Data).SavePassword(doomed, "secret");
            using (var bench = Start(Ssh("kept"), doomed))
            {
                var list = List(bench);
                var item = list.Items.Cast<ListViewItem>().Single(i => i.Text == "doomed");
                // Right-clicks 40 pixels into the doomed row, halfway down, to raise the server
                // context menu.
                Mouse(list, MouseButtons.Right, new Point(item.Bounds.Left + 40, item.Bounds.Top + item.Bounds.Height / 2));
                // The menu is read by reflection from the private serverMenu field.
                var menu = (ContextMenuStrip)typeof(Workbench).GetField("serverMenu", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(bench);
                var delete = menu.Items.Cast<ToolStripItem>().Single(i => i.Text == "删除配置");
                // Cancelling the confirmation keeps both profiles. OK removes the profile, its row
                // and its password file.
                using (Answer(Box("删除配置", "Cancel"))) delete.PerformClick();
                Assert.Equal(2, Saved().Profiles.Count);
                using (Answer(Box("删除配置", "OK"))) delete.PerformClick();
                Assert.Equal(new[] { "kept" }, Saved().Profiles.Select(p => p.Name));
                Assert.Equal(new[] { "kept" }, Names(bench));
                Assert.False(File.Exists(Path.Combine(Data, doomed.Id.ToString("N") + ".dpapi")));
            }
        });

        [Fact]
        public void StarTogglesFavoriteAndFavoritesSortFirst() => Run(() =>
        {
            using (var bench = Start(Ssh("alpha"), Ssh("beta")))
            {
                var list = List(bench);
                var beta = list.Items.Cast<ListViewItem>().Single(i => i.Text == "beta").Bounds;
                // Clicks 21 pixels in from the row's right edge. This toggles Favorite, saves it
                // and moves beta to the top.
                Mouse(list, MouseButtons.Left, new Point(beta.Right - 21, beta.Top + beta.Height / 2));
                Assert.True(Saved().Profiles.Single(p => p.Name == "beta").Favorite);
                Assert.Equal(new[] { "beta", "alpha" }, Names(bench));
                // After the resort beta is row 0, so its bounds are read again before clicking the
                // star off.
                beta = list.Items[0].Bounds;
                Mouse(list, MouseButtons.Left, new Point(beta.Right - 21, beta.Top + beta.Height / 2));
                Assert.False(Saved().Profiles.Single(p => p.Name == "beta").Favorite);
                Assert.Equal(new[] { "alpha", "beta" }, Names(bench));
            }
        });

        [Fact]
        public void SearchAndSegmentsNarrowTheListAndClearFiltersRestoresIt() => Run(() =>
        {
            var keyed = new Profile { Name = "keyed", Host = "db.example.org", User = "deploy", KeyPath = "/tmp/id_ed25519", Group = "数据库" };
            // An RDP profile with no user or group is still listed.
            var desktop = new Profile { Name = "desktop", Host = "2001:db8::20", Port = 3389, Protocol = "RDP", User = null, Group = null };
            using (var bench = Start(Ssh("web"), keyed, desktop))
            {
                Assert.Equal(3, Names(bench).Length);
                // Neither keyed's name nor its host contains 数据, so the match comes from the group
                // 数据库.
                Find<TextBox>(bench, "搜索服务器").Text = "数据";
                Assert.Equal(new[] { "keyed" }, Names(bench));
                Find<TextBox>(bench, "搜索服务器").Text = "";
                // The SSH segment keeps the two SSH profiles, RDP keeps only desktop, and the key
                // segment keeps only the profile with a KeyPath.
                Click(bench, "按SSH筛选");
                Assert.Equal(new[] { "keyed", "web" }, Names(bench).OrderBy(n => n));
                Click(bench, "按RDP筛选");
                Assert.Equal(new[] { "desktop" }, Names(bench));
                Click(bench, "按密钥筛选");
                Assert.Equal(new[] { "keyed" }, Names(bench));
                // The search combines with the key segment, so an unmatched term empties the list
                // and shows the no-match label.
                Find<TextBox>(bench, "搜索服务器").Text = "nothing-like-this";
                Assert.Empty(Names(bench));
                Assert.NotNull(Find<Label>(bench, "没有匹配的服务器"));
                // Clearing the filters restores all three and empties the search box.
                Click(bench, "清除筛选");
                Assert.Equal(3, Names(bench).Length);
                Assert.Equal("", Find<TextBox>(bench, "搜索服务器").Text);
            }
        });

        [Fact]
        public void EmptyStoreShowsTheFirstRunState() => Run(() =>
        {
            using (var bench = Start())
            {
                Assert.NotNull(Find<Label>(bench, "还没有服务器"));
                // The list is hidden while the first-run label is shown.
                Assert.False(List(bench).Visible);
            }
        });

        [Fact]
        public void OpeningAnRdpProfileStartsTheRemoteDesktopClientWithABracketedHost() => Run(() =>
        {
            string folder = Temporary(), record = Path.Combine(folder, "args");
            // A shell script named mstsc.exe is placed first on PATH, so launching the client
            // writes its arguments to the record file.
            File.WriteAllText(Path.Combine(folder, "mstsc.exe"), "#!/bin/sh\necho \"$@\" > " + record + "\n");
            System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(folder, "mstsc.exe")).WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", folder + ":" + path);
            try
            {
                using (var bench = Start(new Profile { Name = "desktop", Host = "2001:db8::20", Port = 3389, Protocol = "RDP" }))
                {
                    Select(bench, "desktop");
                    Click(bench, "打开远程桌面");
                    // Waits until the script has written something.
                    Until(() => File.Exists(record) && File.ReadAllText(record).Length > 0, "mstsc.exe to start");
                    // The IPv6 host is bracketed before the port, so the port cannot be read as
                    // part of the address.
                    Assert.Equal("/v:[2001:db8::20]:3389", File.ReadAllText(record).Trim());
                }
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
        });
    }
}
