/*
 * Tests that outbox items reach the local news server through Posting.Send and come back intact,
 * covering plain text, multi-part yEnc attachments, rejection, an unreachable server and a re-send
 * with verification. Each test makes a fresh data folder and server, saves an item with Item, then
 * sends it through SendAndWait. Item has to run first, because the outcome is checked against what
 * is left in the Outbox afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Matahari;
using Xunit;

namespace Matahari.Tests
{
    public class PostingTests
    {
        /// <summary>
        /// Posting.Send reports through a callback, so this blocks on an event that the callback
        /// sets and returns the outcome and error it captured. It fails the test if no answer comes
        /// within 30 seconds.
        /// </summary>
        static (PostOutcome, string) SendAndWait(OutboxItem it, ServerConfig s, bool verify = false)
        {
            var done = new ManualResetEventSlim();
            (PostOutcome, string) result = default;
            Posting.Send(it, s, verify, (o, e) => { result = (o, e); done.Set(); });
            Assert.True(done.Wait(30000), "posting did not finish");
            return result;
        }

        /// <summary>
        /// The default identity is set before the save, so the From header has a name and address.
        /// The item is saved so that the Outbox holds it before any send.
        /// </summary>
        static OutboxItem Item(ServerConfig s, string subject, string body)
        {
            Cfg.DefaultIdentity.FullName = "Test Poster";
            Cfg.DefaultIdentity.Email = "poster@test.invalid";
            var it = new OutboxItem { ServerId = s.Id, Groups = TestEnv.Group, Subject = subject, Body = body };
            Outbox.Save(it);
            return it;
        }

        [Fact]
        public void APostFromTheOutboxReachesTheServerAndLeavesTheOutbox()
        {
            TestEnv.NewDataDir();
            var s = TestEnv.Server();
            var it = Item(s, "Hello from the outbox", "Ciao, è un test.\r\n");
            // The name is changed after the item was saved, and the From assertion below expects
            // this new name, so the identity is read when the item is sent.
            Cfg.DefaultIdentity.FullName = "Rossi, Niccolò";
            Assert.Equal(1, Outbox.QueuedCount);
            var (outcome, err) = SendAndWait(it, s);
            Assert.Equal(PostOutcome.Posted, outcome);
            Assert.Empty(Outbox.All());
            using (var c = TestEnv.Connect(s))
            {
                c.Group(TestEnv.Group);
                var raw = NntpConnection.Latin1.GetString(c.Article(it.MsgId));
                var m = Mime.Parse(raw);
                Assert.Equal("Hello from the outbox", m.Header("Subject"));
                Assert.Contains("è un test", m.Text);
                Assert.Equal("Rossi, Niccolò <poster@test.invalid>", m.Header("From"));
                // The comma in the name stands inside the encoded word, not bare before the address.
                Assert.DoesNotContain(",", raw.Split('\n').First(l => l.StartsWith("From:")));
            }
        }

        [Fact]
        public void AnAttachmentGoesInYencPartsThatDecodeToTheFile()
        {
            TestEnv.NewDataDir();
            var s = TestEnv.Server();
            // With 30,000 bytes this gives 30000 / 12800 ≈ 2.34, so three parts, as PartsFor
            // confirms below.
            Cfg.PostPartLines = 100;                     // 12,800 bytes a part
            string file = Path.Combine(Cfg.DataDir, "data.bin");
            var bytes = new byte[30000];
            // A fixed seed makes the file content the same on every run.
            new Random(7).NextBytes(bytes);
            File.WriteAllBytes(file, bytes);
            var it = Item(s, "Binary test", "");
            it.Attach.Add(OutboxItem.AttachSpec(file));
            Assert.Equal(3, Posting.PartsFor(bytes.Length));

            var (outcome, err) = SendAndWait(it, s);
            Assert.Equal(PostOutcome.Posted, outcome);
            var pieces = Posting.Pieces(it, s);
            // Pieces names each part by file index and part number, and its MsgId lets each posted
            // part be fetched back.
            Assert.Equal(new[] { "f0p1", "f0p2", "f0p3" }, pieces.Select(p => p.Name));
            var got = new MemoryStream();
            using (var c = TestEnv.Connect(s))
                foreach (var p in pieces)
                {
                    string raw = NntpConnection.Latin1.GetString(c.Article(p.MsgId));
                    var info = SubjectInfo.Parse(Mime.Parse(raw).Header("Subject"));
                    Assert.True(info.IsBinary);
                    Assert.Equal("data.bin", info.FileName);
                    Assert.Equal(3, info.Total);
                    // Each part's decoded bytes are appended to the same stream in order, so the
                    // joined result must equal the original file.
                    Assert.NotNull(Attachments.Extract(raw, 0, got));
                }
            Assert.Equal(bytes, got.ToArray());
        }

        [Fact]
        public void ARejectedPostStaysInTheOutboxAsFailed()
        {
            TestEnv.NewDataDir();
            var s = TestEnv.Server();
            var it = Item(s, "Nowhere", "text");
            // The item is saved again after the group change, because sending works from the
            // stored item.
            it.Groups = "no.such.group.matahari";
            Outbox.Save(it);
            var (outcome, err) = SendAndWait(it, s);
            Assert.Equal(PostOutcome.Failed, outcome);
            var left = Outbox.All().Single();
            Assert.Equal(OutState.Failed, left.State);
            Assert.NotEqual("", left.Error);
        }

        [Fact]
        public void AnUnreachableServerKeepsThePostQueued()
        {
            TestEnv.NewDataDir();
            var s = TestEnv.Server();
            s.Port = 1;                                  // nothing listens there
            s.TimeoutSeconds = 10;
            var it = Item(s, "Later", "text");
            var (outcome, err) = SendAndWait(it, s);
            // A failed connection gives Kept rather than Failed, and the item stays Queued so it
            // can be sent later.
            Assert.Equal(PostOutcome.Kept, outcome);
            Assert.Equal(OutState.Queued, Outbox.All().Single().State);
        }

        [Fact]
        public void VerifyFindsAPieceTheServerHasAndDoesNotPostItAgain()
        {
            TestEnv.NewDataDir();
            var s = TestEnv.Server();
            var it = Item(s, "Uncertain one", "text");
            Assert.Equal(PostOutcome.Posted, SendAndWait(it, s).Item1);
            // the same item again, as if the first answer had been lost
            it.File = null; it.Done.Clear(); it.State = OutState.Uncertain;
            Outbox.Save(it);
            // With verify on and the state set to Uncertain, the piece already on the server
            // counts as Posted and the item leaves the Outbox.
            var (outcome, err) = SendAndWait(it, s, verify: true);
            Assert.Equal(PostOutcome.Posted, outcome);
            Assert.Empty(Outbox.All());
        }
    }
}
