using System.Collections.Generic;
using System.IO;
using System.Linq;
using Matahari;
using Xunit;

namespace Matahari.Tests
{
    public class HeadersTests
    {
        /// <summary>
        /// The group is added to Cfg.Groups before the store is built and loaded.
        /// </summary>
        static GroupStore Store(ServerConfig s, string group)
        {
            var gi = new GroupInfo { ServerId = s.Id, Name = group };
            Cfg.Groups.Add(gi);
            var st = new GroupStore(s, gi);
            st.Load();
            return st;
        }

        [Fact]
        public void HeadersFromTheServerThreadAndSurviveSaveAndLoad()
        {
            TestEnv.NewDataDir();
            var s = TestEnv.Server();
            string root = TestEnv.PostRaw(TestEnv.Group, "Thread head", "first");
            string reply = TestEnv.PostRaw(TestEnv.Group, "Re: Thread head", "second", root);

            var st = Store(s, TestEnv.Group);
            var fetched = new List<Article>();
            using (var c = TestEnv.Connect(s))
            {
                var (count, low, high) = c.Group(TestEnv.Group);
                // FromOverview gives null for lines it cannot use, and those are dropped.
                c.Over(low, high, f => { var a = GroupStore.FromOverview(f); if (a != null) fetched.Add(a); });
            }
            // At least two, since the shared test group may already hold posts from other runs.
            Assert.True(st.Add(fetched) >= 2);
            var head = st.ByMsgId[root];
            var child = st.ByMsgId[reply];
            Assert.Same(head, child.Parent);
            Assert.Same(head, child.Root);
            Assert.Equal(1, child.Depth);
            // Subtree yields the head first, then its reply.
            Assert.Equal(new[] { head, child }, head.Subtree().Take(2));

            child.Set(AF.Read | AF.Keep, true);
            head.Set(AF.Expanded, true);
            st.Save();

            var again = new GroupStore(s, st.Info);
            again.Load();
            // Clean means the saved index reloaded without any rejected line.
            Assert.True(again.LastLoad.Clean);
            Assert.True(again.ByMsgId[reply].Is(AF.Keep) && again.ByMsgId[reply].Is(AF.Read));
            Assert.True(again.ByMsgId[root].Is(AF.Expanded));
            Assert.Same(again.ByMsgId[root], again.ByMsgId[reply].Parent);
        }

        [Fact]
        public void ADamagedIndexLineIsSkippedAndTheRestLoads()
        {
            TestEnv.NewDataDir();
            var s = TestEnv.Server();
            var st = Store(s, "local.test");
            st.Add(new[] { GroupStore.FromOverview(new[] { "1", "One", "a@b.c", "", "<1@x>", "", "10", "1" }),
                           GroupStore.FromOverview(new[] { "2", "Two", "a@b.c", "", "<2@x>", "", "10", "1" }) });
            st.Save();
            // Appends a line that is no index record, after the valid ones.
            File.AppendAllText(st.IndexPath, "garbage line\n");
            var again = new GroupStore(s, st.Info);
            again.Load();
            Assert.Equal(2, again.Articles.Count);
            Assert.Equal(1, again.LastLoad.BadLines);
            // A damaged load keeps the bad line counted and leaves a copy of the file, while still
            // loading the two good records.
            Assert.NotNull(again.LastLoad.SavedCopy);
        }
    }
}
