using System;
using System.IO;
using System.IO.Compression;
using Matahari;
using Xunit;

namespace Matahari.Tests
{
    public class BackupTests
    {
        [Fact]
        public void ABackupVerifiesAndARestoreIsAppliedAtTheNextStart()
        {
            string data = TestEnv.NewDataDir();
            // The server has a password, so the saved settings contain one.
            Cfg.Servers.Add(new ServerConfig { Id = "s1", Host = "127.0.0.1", Password = "secret", Login = true });
            Cfg.Save();
            Directory.CreateDirectory(Path.Combine(data, "news", "s1"));
            File.WriteAllText(Path.Combine(data, "news", "s1", "g.idx"), "index");
            // This file must be left out of the backup, as checked below.
            File.WriteAllText(Path.Combine(data, "crash.log"), "not backed up");
            string zip = Path.Combine(Path.GetTempPath(), Path.GetFileName(data) + ".zip");

            var made = Backup.Create(data, zip, false);
            Assert.Empty(Backup.Verify(zip).Problems);
            // Verify must count the same files that Create wrote.
            Assert.Equal(made.Files, Backup.Verify(zip).Files);
            using (var z = ZipFile.OpenRead(zip))
            {
                Assert.NotNull(z.GetEntry("news/s1/g.idx"));
                Assert.Null(z.GetEntry("crash.log"));
            }

            // The file changes after the backup, so the restore has to bring back "index".
            File.WriteAllText(Path.Combine(data, "news", "s1", "g.idx"), "changed later");
            Backup.ScheduleRestore(data, zip);
            // The restore is applied just as at program start.
            string msg = Backup.ApplyPendingRestore(data);
            Assert.DoesNotContain(Lang.T("restore_failed"), msg);
            Assert.Equal("index", File.ReadAllText(Path.Combine(data, "news", "s1", "g.idx")));
            // A scheduled restore is applied once. A second call finds nothing and gives null.
            Assert.Null(Backup.ApplyPendingRestore(data));
        }

        [Fact]
        public void ARestoreThatCannotSetAFileAsideLosesNoFile()
        {
            string data = TestEnv.NewDataDir();
            Cfg.Save();
            Directory.CreateDirectory(Path.Combine(data, "news", "s1"));
            File.WriteAllText(Path.Combine(data, "news", "s1", "g.idx"), "index");
            string zip = Path.Combine(Path.GetTempPath(), Path.GetFileName(data) + "-aside.zip");
            Backup.Create(data, zip, false);
            // Matahari.ini is the first file set aside; a file already standing in its place
            // in the aside folder stops the move.
            for (int i = 0; i < 10; i++)
            {
                // Ten seconds in a row are blocked, so the aside folder the restore names is taken
                // even if it runs a few seconds late.
                string aside = Path.Combine(data, Backup.SafetyPrefix + DateTime.Now.AddSeconds(i).ToString("yyyyMMdd-HHmmss"));
                Directory.CreateDirectory(aside);
                File.WriteAllText(Path.Combine(aside, "Matahari.ini"), "in the way");
            }
            Backup.ScheduleRestore(data, zip);
            Assert.StartsWith(Lang.T("restore_failed"), Backup.ApplyPendingRestore(data));
            // After the failed move both the settings and the news file are still in place.
            Assert.True(File.Exists(Path.Combine(data, "Matahari.ini")));
            Assert.Equal("index", File.ReadAllText(Path.Combine(data, "news", "s1", "g.idx")));
        }

        [Fact]
        public void ADamagedBackupIsRefused()
        {
            string data = TestEnv.NewDataDir();
            File.WriteAllText(Path.Combine(data, "rules.ini"), "[Rule0]\nName=x\n");
            string zip = Path.Combine(Path.GetTempPath(), Path.GetFileName(data) + "-bad.zip");
            Backup.Create(data, zip, true);
            using (var z = ZipFile.Open(zip, ZipArchiveMode.Update))
            {
                // The entry is replaced with other contents under the same name, so its check must
                // fail.
                z.GetEntry("rules.ini").Delete();
                using (var w = new StreamWriter(z.CreateEntry("rules.ini").Open())) w.Write("tampered");
            }
            Assert.NotEmpty(Backup.Verify(zip).Problems);
            Backup.ScheduleRestore(data, zip);
            Assert.StartsWith(Lang.T("restore_refused"), Backup.ApplyPendingRestore(data));
            // A refused restore leaves the current rules.ini untouched.
            Assert.Contains("Name=x", File.ReadAllText(Path.Combine(data, "rules.ini")));
        }
    }
}
