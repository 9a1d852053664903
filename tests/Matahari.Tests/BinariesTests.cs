using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Matahari;
using Xunit;

namespace Matahari.Tests
{
    public class BinariesTests
    {
        [Fact]
        public void APostedBinaryGoesThroughNzbAndTheDownloadQueueIntoTheSameFile()
        {
            TestEnv.NewDataDir();
            var s = TestEnv.Server();
            // With this setting the 40000 bytes go out as four parts, as asserted below.
            Cfg.PostPartLines = 100;
            Cfg.DownloadDir = Path.Combine(Cfg.DataDir, "dl");
            // A fresh name finds this set among anything else already on the server.
            string name = "set-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".dat";
            string file = Path.Combine(Cfg.DataDir, name);
            var bytes = new byte[40000];
            // A fixed seed makes the bytes the same on every run.
            new Random(3).NextBytes(bytes);
            File.WriteAllBytes(file, bytes);
            Cfg.DefaultIdentity.Email = "poster@test.invalid";
            var it = new OutboxItem { ServerId = s.Id, Groups = "alt.binaries.test.matahari", Subject = "Set", Attach = { OutboxItem.AttachSpec(file) } };
            Outbox.Save(it);
            var posted = new ManualResetEventSlim();
            Posting.Send(it, s, false, (o, e) => posted.Set());
            Assert.True(posted.Wait(30000));

            var gi = new GroupInfo { ServerId = s.Id, Name = "alt.binaries.test.matahari" };
            var st = new GroupStore(s, gi);
            var fetched = new List<Article>();
            using (var c = TestEnv.Connect(s))
            {
                var (n, low, high) = c.Group(gi.Name);
                // Headers come in through overview, the same way a group download gets them.
                c.Over(low, high, f => fetched.Add(GroupStore.FromOverview(f)));
            }
            st.Add(fetched);
            var set = BinarySet.Build(st.Articles).Values.Single(b => b.FileName == name);
            Assert.Equal(4, set.Total);

            string nzb = Path.Combine(Cfg.DataDir, "x.nzb");
            // The set goes out to an NZB and back in, so the download starts from the parsed file.
            using (var fs = File.Create(nzb)) Nzb.Write(fs, new[] { Nzb.FromSet(set, gi.Name) });
            var nf = Nzb.Parse(nzb).Single();
            Assert.Equal(name, nf.FileName);
            var job = Downloads.Add(nf.FileName, s, string.Join(",", nf.Groups), nf.Segments.Select(x => (x.Number, x.MsgId, x.Bytes)));
            // The test polls for up to 60 seconds for the job to end either way.
            var sw = Stopwatch.StartNew();
            while (job.State != DlState.Completed && job.State != DlState.Failed && sw.Elapsed.TotalSeconds < 60) Thread.Sleep(200);
            Assert.Equal(DlState.Completed, job.State);
            Assert.Equal(bytes, File.ReadAllBytes(job.OutPath));
            // The output must land under the download folder.
            Assert.StartsWith(Path.GetFullPath(Cfg.DownloadDir), job.OutPath);

            // A piece the server refuses (501 for a bad Message-ID) leaves a damaged file, not a failed job.
            var part = nf.Segments[0];
            // The first piece is real. The second carries a Message-ID the server refuses.
            var gone = Downloads.Add("gone.dat", s, gi.Name, new[] { (part.Number, part.MsgId, part.Bytes), (2, "refused", 10L) });
            sw.Restart();
            while ((gone.Active || gone.State == DlState.Assembling) && sw.Elapsed.TotalSeconds < 60) Thread.Sleep(200);
            Assert.Equal(DlState.Corrupt, gone.State);

            // A download removed while a piece is on its way keeps no job file to come back from.
            var big = Downloads.Add("big.dat", s, gi.Name, Enumerable.Range(1, 400).Select(i => (i, nf.Segments[i % 4].MsgId, nf.Segments[i % 4].Bytes)));
            sw.Restart();
            while (big.Segments.Count(x => x.State == 1) < 5 && sw.Elapsed.TotalSeconds < 30) Thread.Sleep(10);
            Downloads.Remove(big);
            // One second gives the pieces in flight time to finish and any job write time to
            // happen.
            Thread.Sleep(1000);
            Assert.False(File.Exists(Path.Combine(Downloads.Root, big.Id + ".job")));
        }

        [Fact]
        public void AUuLineWhoseLastGroupLostItsPaddingStillDecodes()
        {
            var ms = new MemoryStream();
            var d = new UUDecoder(ms, true);
            // The first character of a line gives its byte count minus 32: '#' gives 3 bytes,
            // "abc", and '!' gives 1 byte, "a", from two characters in place of four.
            foreach (var l in new[] { "begin 644 a.txt", "#86)C", "!80", "end" }) d.Feed(NntpConnection.Latin1.GetBytes(l));
            Assert.Equal("abca", NntpConnection.Latin1.GetString(ms.ToArray()));
        }

        [Fact]
        public void Par2FindsADamagedFileAndTheToolRepairsIt()
        {
            TestEnv.NewDataDir();
            string dir = Path.Combine(Cfg.DataDir, "par");
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, "data.bin");
            var bytes = new byte[100000];
            new Random(5).NextBytes(bytes);
            File.WriteAllBytes(file, bytes);
            // The par2 command must be on the path. -r20 asks for 20% recovery data and -n1 for
            // one recovery file.
            var p = Process.Start(new ProcessStartInfo("par2", "create -q -r20 -n1 data.par2 data.bin") { WorkingDirectory = dir, UseShellExecute = false });
            p.WaitForExit();
            // Another set whose name begins with the same stem is not read along with it.
            File.WriteAllBytes(Path.Combine(dir, "data2.bin"), new byte[5000]);
            Process.Start(new ProcessStartInfo("par2", "create -q -r20 -n1 data2.par2 data2.bin") { WorkingDirectory = dir, UseShellExecute = false }).WaitForExit();
            Assert.Equal("data.bin", Par2.Verify(Path.Combine(dir, "data.par2")).Files.Single().Name);
            Assert.True(Par2.Verify(Path.Combine(dir, "data.par2")).AllOk);

            // Flipping one byte damages a single block, which 20% recovery data can rebuild.
            bytes[5000] ^= 0xff;
            File.WriteAllBytes(file, bytes);
            var r = Par2.Verify(Path.Combine(dir, "data.par2"));
            Assert.False(r.AllOk);
            Assert.True(r.Repairable);
            Par2.Repair(Path.Combine(dir, "data.par2"), "/usr/bin/par2");
            Assert.True(Par2.Verify(Path.Combine(dir, "data.par2")).AllOk);
        }
    }
}
