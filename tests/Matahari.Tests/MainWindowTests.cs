using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Matahari;
using Xunit;

namespace Matahari.Tests
{
    /// <summary>The main window as Program starts it, driven by its own --test steps.</summary>
    public class MainWindowTests
    {
        /// <summary>
        /// Saves and reloads the config so the test runs on what was read back from disk. It
        /// returns the reloaded server, not the one created here.
        /// </summary>
        static ServerConfig Configured(string lang = "en")
        {
            TestEnv.NewDataDir();
            var s = TestEnv.Server();
            s.Name = "local";
            Cfg.Language = lang; Cfg.CheckOnStartup = false;
            Cfg.DefaultIdentity.Email = "me@test.invalid";
            Cfg.Save();
            Cfg.Load();
            Lang.Set(Cfg.Language);
            return Cfg.Servers[0];
        }

        static MainForm Open(string script = null)
        {
            // The WinForms context is installed and handed to Tasks before the window exists, so
            // background results come back to this test thread.
            var ctx = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(ctx);
            Tasks.Init(ctx);
            var f = new MainForm();
            f.Show();
            // The script is a comma-separated list of steps that TestOpen runs.
            if (script != null) f.TestOpen(script);
            return f;
        }

        static void Pump(Func<bool> until, int seconds = 30)
        {
            var sw = Stopwatch.StartNew();
            // The test thread is the UI thread, so waiting must keep pumping messages; a plain
            // sleep would leave posted work unrun. The condition is checked once more to report a
            // timeout.
            while (!until() && sw.Elapsed.TotalSeconds < seconds) { Application.DoEvents(); Thread.Sleep(20); }
            Assert.True(until(), "timed out");
        }

        /// <summary>
        /// A fixed wait that still pumps messages.
        /// </summary>
        static void Pump(int ms) { var sw = Stopwatch.StartNew(); while (sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(20); } }

        /// <summary>Opens the main window on the group, gets its new headers and selects the thread of msgId.</summary>
        static MainForm OpenAt(ServerConfig s, GroupInfo gi, string msgId)
        {
            Cfg.Groups.Add(gi);
            var f = Open("group:" + gi.Name + ",getnew");
            // Waits for the headers and for Tasks to go idle, then pauses before the store is read
            // from disk.
            Pump(() => gi.Total > 0 && !Tasks.Busy);
            Pump(1500);
            var store = new GroupStore(s, gi);
            store.Load(true);
            // The row given to select: is msgId's position among thread roots ordered by date,
            // then article number. It is -1 if msgId is no root.
            f.TestOpen("select:" + store.Roots.OrderBy(a => a.Date).ThenBy(a => a.Num).ToList().FindIndex(a => a.MsgId == msgId));
            Pump(3000);
            return f;
        }

        [Fact]
        public void TheMainWindowOpensWithItsLanguageServersAndGroups()
        {
            var s = Configured("it");
            Cfg.Groups.Add(new GroupInfo { ServerId = s.Id, Name = TestEnv.Group });
            using (var f = Open())
            {
                // Items[1] is the second top menu; its text must come from the Italian table.
                Assert.Equal(Lang.TIn("it", "m_edit"), f.MainMenuStrip.Items[1].Text);
                var tree = AllControls(f).OfType<TreeView>().First();
                Assert.Equal("local", tree.Nodes[0].Text);
                Assert.Equal(TestEnv.Group, tree.Nodes[0].Nodes[0].Tag is GroupInfo g ? g.Name : null);
                Pump(1000);
                // After a second of pumping, focus must rest on the group tree.
                Assert.Same(tree, f.ActiveControl);
                f.Close();
            }
        }

        [Fact]
        public void NoTwoItemsOfAMenuShareAnAccessKeyInEitherLanguage()
        {
            foreach (var lang in new[] { "en", "it" })
            {
                Configured(lang);
                using (var f = Open())
                {
                    // The loop below appends submenus while it runs. The count is re-read each
                    // pass, so nested levels get checked too.
                    var menus = AllControls(f).Where(c => c.ContextMenuStrip != null).Select(c => c.ContextMenuStrip.Items).ToList();
                    menus.Add(f.MainMenuStrip.Items);
                    for (int i = 0; i < menus.Count; i++)
                    {
                        var items = menus[i].OfType<ToolStripMenuItem>().ToList();
                        menus.AddRange(items.Where(m => m.DropDownItems.Count > 0).Select(m => m.DropDownItems));
                        // The access key is the character after the first '&', lowercased so "A"
                        // and "a" count as the same key.
                        var keys = items.Select(m => m.Text ?? "").Where(t => t.Contains("&")).Select(t => char.ToLowerInvariant(t[t.IndexOf('&') + 1])).ToList();
                        Assert.True(keys.Count == keys.Distinct().Count(), lang + ": " + string.Join(" | ", items.Select(m => m.Text)));
                    }
                    f.Close();
                }
            }
        }

        [Fact]
        public void TheDirectoryListsTheGroupsAndSubscribingFetchesHeaders()
        {
            var s = Configured();
            TestEnv.PostRaw("it.test.matahari", "Ciao a tutti", "primo");
            using (var f = Open("dirrefresh"))
            {
                var dir = new GroupDirectory(s);
                // The directory may not exist yet; it is reloaded on each pass until it has
                // groups.
                Pump(() => { if (!dir.Exists) return false; dir.Load(); return dir.Groups.Count > 0; });
                Assert.Contains(dir.Groups, e => e.Name == "alt.binaries.test.matahari");
                // Closes the directory window that "dirrefresh" opened.
                foreach (var d in Application.OpenForms.OfType<DirectoryForm>().ToList()) d.Close();

                f.Subscribe(s, "it.test.matahari", 2, 0);
                var gi = Cfg.Groups.Single(g => g.Name == "it.test.matahari");
                Pump(() => gi.Total > 0 && !Tasks.Busy);
                f.Close();
            }
            // Reloading proves the subscription was written to the saved config.
            Cfg.Load();
            Assert.Contains(Cfg.Groups, g => g.Name == "it.test.matahari");
        }

        [Fact]
        public void KeysMarkTheFocusedMessageAndTheMarksAreSaved()
        {
            var s = Configured();
            // The GUID keeps the subject unique on a server shared across runs.
            string root = TestEnv.PostRaw("it.test.matahari", "Marks " + Guid.NewGuid().ToString("N"), "root text");
            var gi = new GroupInfo { ServerId = s.Id, Name = "it.test.matahari" };
            Cfg.AutoRetrieveBody = false;
            using (var f = OpenAt(s, gi, root))
            {
                f.TestOpen("key:K,key:M");
                Pump(2500);
                f.Close();
            }
            var again = new GroupStore(s, gi);
            again.Load();
            var a = again.ByMsgId[root];
            Assert.True(a.Is(AF.Keep));
            Assert.True(a.Is(AF.Marked));
            // Only one message is kept, so K acted on the focused message alone.
            Assert.Equal(1, again.Articles.Count(x => x.Is(AF.Keep)));
        }

        [Fact]
        public void IgnoringAMessageMovesOnToTheNextUnreadOne()
        {
            var s = Configured();
            string tag = Guid.NewGuid().ToString("N");
            var ids = new[] { "A", "B", "C" }.Select(x => TestEnv.PostRaw("it.test.matahari", x + " " + tag, "text " + x)).ToArray();
            var gi = new GroupInfo { ServerId = s.Id, Name = "it.test.matahari" };
            // Starts on B, the middle one. After I, C should be read (the next unread, shown) and
            // A untouched.
            using (var f = OpenAt(s, gi, ids[1]))
            {
                f.TestOpen("key:I");
                Pump(3000);
                f.Close();
            }
            var again = new GroupStore(s, gi);
            again.Load();
            Assert.True(again.ByMsgId[ids[1]].Is(AF.Ignore));
            Assert.True(again.ByMsgId[ids[2]].Is(AF.Read));
            Assert.False(again.ByMsgId[ids[0]].Is(AF.Read));
        }

        [Fact]
        public void NextUnreadBodyWithNoGroupOpenReachesTheLastGroup()
        {
            Configured();                    // its first server has no group, so none opens at the start
            var s = TestEnv.Server();
            var last = new GroupInfo { ServerId = s.Id, Name = TestEnv.Group };
            Cfg.Groups.Add(last);
            string id = TestEnv.PostRaw(TestEnv.Group, "Body " + Guid.NewGuid().ToString("N"), "kept");
            var st = new GroupStore(s, last);
            var a = new Article { MsgId = id, Refs = "", Subject = "Body", Date = DateTime.UtcNow };
            st.Add(new[] { a });
            // The body is written into the local store, so the group holds an unread message with
            // a body before the window opens.
            using (var c = TestEnv.Connect(s)) st.WriteBody(a, c.Article(id));
            st.Save();
            using (var f = Open("key:B"))
            {
                Pump(1000);
                // The B key should end with the last group selected in the tree.
                Assert.Same(last, AllControls(f).OfType<TreeView>().First().SelectedNode?.Tag);
                f.Close();
            }
        }

        /// <summary>
        /// Exposes the protected OnKeyDown so keys can be sent without a window.
        /// </summary>
        class Keyed : GridList { public void Key(Keys k) => OnKeyDown(new KeyEventArgs(k)); }

        [Fact]
        public void AShiftRangeAfterTheListShrankStaysInsideIt()
        {
            // Focus at row 8, then the list shrinks to 3 rows. Shift+Up must select rows 1 and 2,
            // not a range past the end.
            var g = new Keyed { RowCount = 10 };
            g.FocusedRow = 8;
            g.RowCount = 3;
            g.Key(Keys.Up | Keys.Shift);
            Assert.Equal(new[] { 1, 2 }, g.Selected);
        }

        [Fact]
        public void TheBodyIsShownAgainWhileSeveralOfItsLinesAreSelected()
        {
            var s = Configured();
            string id = TestEnv.PostRaw("it.test.matahari", "Long " + Guid.NewGuid().ToString("N"),
                string.Join("\r\n", Enumerable.Range(1, 80).Select(i => (i < 8 ? "> quoted " : "line ") + i)));
            using (var f = OpenAt(s, new GroupInfo { ServerId = s.Id, Name = "it.test.matahari" }, id))
            {
                var box = AllControls(f).OfType<RichTextBox>().Single();
                Assert.Contains("line 80", box.Text);
                box.Focus();
                // With all text selected, H must still redraw the body, now with headers.
                box.SelectAll();
                f.TestOpen("key:H");
                Pump(1500);
                Assert.Contains("Message-ID: " + id, box.Text);
                f.Close();
            }
        }

        [Fact]
        public void AFollowUpWrittenInTheComposeWindowGoesThroughTheOutboxToTheServer()
        {
            var s = Configured();
            string root = TestEnv.PostRaw("it.test.matahari", "Question " + Guid.NewGuid().ToString("N"), "what now?");
            var gi = new GroupInfo { ServerId = s.Id, Name = "it.test.matahari" };
            using (var f = OpenAt(s, gi, root))     // shows the message, retrieving its body
            {
                // "sendlater" queues the follow-up without sending it.
                f.TestOpen("followup,type:My own answer,sendlater");
                Pump(() => Outbox.QueuedCount == 1, 20);
                var queued = Outbox.All().Single();
                // References holds just the root's Message-ID here, as it has no references of its
                // own.
                Assert.Equal(root, queued.References);
                Assert.Contains("My own answer", queued.Body);
                f.TestOpen("sendoutbox");
                Pump(() => Outbox.All().Count == 0, 30);
                f.Close();
            }
            var replies = new System.Collections.Generic.List<Article>();
            using (var c = TestEnv.Connect(s))
            {
                var (n, low, high) = c.Group("it.test.matahari");
                c.Over(low, high, o => replies.Add(GroupStore.FromOverview(o)));
            }
            Assert.Contains(replies, a => a.Refs.Contains(root) && a.Subject.StartsWith("Re: Question"));
        }

        [Fact]
        public void TheLogWindowShowsTheServerConversation()
        {
            var s = Configured();
            TestEnv.PostRaw(TestEnv.Group, "For the log", "logged");
            var gi = new GroupInfo { ServerId = s.Id, Name = TestEnv.Group };
            Cfg.Groups.Add(gi);
            using (var f = Open("group:" + TestEnv.Group + ",getnew"))
            {
                Pump(() => gi.Total > 0 && !Tasks.Busy);
                f.TestOpen("log");
                Pump(() => Application.OpenForms.OfType<LogForm>().Any());
                var log = Application.OpenForms.OfType<LogForm>().Single();
                // Lines sent to the server appear in the log with a "> " prefix.
                Assert.Contains("> GROUP " + TestEnv.Group, AllControls(log).OfType<TextBox>().Single().Text);
                log.Close();
                f.Close();
            }
        }

        /// <summary>
        /// Depth-first walk of every nested control, parents before children.
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<Control> AllControls(Control c)
        {
            foreach (Control x in c.Controls)
            {
                yield return x;
                foreach (var y in AllControls(x)) yield return y;
            }
        }
    }
}
