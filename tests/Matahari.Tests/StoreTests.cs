/*
 * Tests the group store: storing and decoding bodies fetched from the server, purging and
 * compacting old messages, importing local messages, and search. Store gives each test a fresh
 * data folder and registers the group in Cfg.Groups, which is where the search reads its groups
 * from.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Matahari;
using Xunit;

namespace Matahari.Tests
{
    public class StoreTests
    {
        static GroupStore Store(string group = "local.test")
        {
            TestEnv.NewDataDir();
            var s = TestEnv.Server();
            var gi = new GroupInfo { ServerId = s.Id, Name = group };
            Cfg.Groups.Add(gi);
            return new GroupStore(s, gi);
        }

        /// <summary>
        /// Builds a minimal CRLF message with an RFC 1123 date, the form that AddLocal imports.
        /// </summary>
        static byte[] Eml(string id, string subject, string body, DateTime date) => Encoding.UTF8.GetBytes(
            "From: A <a@b.c>\r\nNewsgroups: local.test\r\nSubject: " + subject + "\r\nMessage-ID: " + id +
            "\r\nDate: " + date.ToString("r") + "\r\n\r\n" + body + "\r\n");

        [Fact]
        public void ABodyFromTheServerIsStoredAndShownDecoded()
        {
            // The live test group is used because this message is posted to the server.
            var st = Store(TestEnv.Group);
            string id = "<" + Guid.NewGuid().ToString("N") + "@test.invalid>";
            string msg = "From: =?ISO-8859-1?Q?Andr=E9?= <andre@test.invalid>\r\nNewsgroups: " + TestEnv.Group + "\r\nSubject: Caf=C3=A9\r\n" +
                         "Message-ID: " + id + "\r\nMIME-Version: 1.0\r\nContent-Type: text/plain; charset=iso-8859-1\r\n" +
                         "Content-Transfer-Encoding: quoted-printable\r\n\r\nCaff=E8 e t=E8\r\n";
            using (var c = TestEnv.Connect(st.Server))
            {
                Assert.True(c.Post(NntpConnection.Latin1.GetBytes(msg)));
                var raw = c.Article(id);
                // The article record is added by hand before its body is written, so the store has
                // an entry that the body is attached to.
                var a = new Article { MsgId = id, Refs = "" };
                st.Add(new[] { a });
                st.WriteBody(a, raw);
            }
            var shown = Mime.Parse(st.ReadBody(st.ByMsgId[id]));
            Assert.Equal("Caffè e tè", shown.Text.Trim());
            Assert.Equal("André", Mime.FromName(Mime.DecodeHeader(shown.Header("From"))));
        }

        [Fact]
        public void PurgeKeepsKeptMessagesAndCompactingShrinksTheBodies()
        {
            var st = Store();
            // Every old message is 30 days old, past this 10-day limit.
            st.Info.PurgeReadDays = 10;
            var old = DateTime.UtcNow.AddDays(-30);
            for (int i = 0; i < 10; i++) Assert.True(st.AddLocal(Eml("<p" + i + "@x>", "Old " + i, new string('x', 5000), old)));
            // Keep is cleared on p1 to p9 only, so p0 keeps it and must survive the purge.
            for (int i = 1; i < 10; i++) st.ByMsgId["<p" + i + "@x>"].Set(AF.Keep, false);   // an import is kept
            Assert.True(st.AddLocal(Eml("<new@x>", "New", "fresh", DateTime.UtcNow)));
            st.ByMsgId["<new@x>"].Set(AF.Keep, false);
            st.Save();
            long before = new FileInfo(st.BodyPath).Length;

            // p1 to p9 are removed. p0 is kept by its flag and the new message by its age.
            Assert.Equal(9, st.Purge());
            // Ordering by length gives a fixed order: "<p0@x>" has six characters and "<new@x>"
            // has seven.
            Assert.Equal(new[] { "<p0@x>", "<new@x>" }, st.Articles.Select(a => a.MsgId).OrderBy(x => x.Length));
            // About 50,000 bytes of bodies drop to roughly one 5,000-byte body, so the file must
            // shrink below a quarter of its old size.
            Assert.True(new FileInfo(st.BodyPath).Length < before / 4);
            Assert.Contains("fresh", st.ReadBody(st.ByMsgId["<new@x>"]));
            Assert.Contains("xxxx", st.ReadBody(st.ByMsgId["<p0@x>"]));
            Assert.True(st.Verify(false).Clean);
        }

        [Fact]
        public void AnImportedMessageIsFoundBySearchAndAnIdAlreadyThereIsRefused()
        {
            var st = Store();
            Assert.True(st.AddLocal(Eml("<e1@x>", "Holiday plans", "We go to the mountains", DateTime.UtcNow)));
            // A second import with the same Message-ID is refused.
            Assert.False(st.AddLocal(Eml("<e1@x>", "Again", "same id", DateTime.UtcNow)));
            st.Save();
            var found = new List<SearchForm.Hit>();
            // An upper-case query finds the lower-case body text, so the search ignores case.
            SearchForm.Search(Cfg.Groups, new SearchForm.Params { Query = "MOUNTAINS", Body = true }, found, () => false, n => { });
            Assert.Equal("<e1@x>", found.Single().MsgId);
            found.Clear();
            // Searching the subject only does not find a word that appears only in the body.
            SearchForm.Search(Cfg.Groups, new SearchForm.Params { Query = "mountains", Subject = true }, found, () => false, n => { });
            Assert.Empty(found);
        }
    }
}
