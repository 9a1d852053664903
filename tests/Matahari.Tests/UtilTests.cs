/*
 * Tests helper routines: keeping received file names inside a folder, atomic file writes, font
 * specs, risky file types and size formatting.
 */
using System;
using System.IO;
using Matahari;
using Xunit;

namespace Matahari.Tests
{
    public class UtilTests
    {
        [Fact]
        public void AReceivedNameCannotLeaveItsFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "matahari-safe");
            Directory.CreateDirectory(dir);
            // Relative, absolute, parent and empty names must all resolve to a path directly
            // inside the folder.
            foreach (var evil in new[] { "..\\..\\evil.exe", "../../evil.exe", "C:\\Windows\\evil.exe", "/etc/evil.exe", "..", "" })
            {
                string p = Util.SafePathIn(dir, evil);
                Assert.Equal(Path.GetFullPath(dir), Path.GetDirectoryName(p));
            }
            Assert.Equal("evil.exe", Util.SanitizeReceivedName("..\\..\\evil.exe"));
            Assert.Equal("attachment.bin", Util.SanitizeReceivedName("..", "attachment.bin"));
            // A reserved device name gets a leading underscore.
            Assert.Equal("_CON.txt", Util.SanitizeReceivedName("CON.txt"));
            File.WriteAllText(Path.Combine(dir, "same.txt"), "x");
            // With the third argument true, an existing name gets a number, giving "same (2).txt".
            Assert.Equal(Path.Combine(Path.GetFullPath(dir), "same (2).txt"), Util.SafePathIn(dir, "same.txt", true));
        }

        [Fact]
        public void AtomicWriteKeepsTheOldFileWhenTheWriteFails()
        {
            string dir = Path.Combine(Path.GetTempPath(), "matahari-atomic-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string f = Path.Combine(dir, "a.ini");
            Util.AtomicWrite(f, new byte[] { 1, 2, 3 });
            // A directory with the temporary file's name blocks the write, so the write fails
            // before the target is replaced.
            Directory.CreateDirectory(f + ".tmp");      // the temporary file can't be made
            Assert.ThrowsAny<Exception>(() => Util.AtomicWrite(f, new byte[] { 9 }));
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(f));
        }

        [Fact]
        public void FontSpecsAndRiskyTypes()
        {
            var f = Util.ParseFont("Courier New,11,Bold", null);
            Assert.Equal(11f, f.SizeInPoints);
            Assert.True(f.Bold);
            Assert.Equal(f.SizeInPoints, Util.ParseFont(Util.FontSpec(f), null).SizeInPoints);
            Assert.Null(Util.ParseFont("", null));
            Assert.True(Util.IsRiskyFile("photo.jpg.exe"));
            // Letter case and trailing dots or spaces do not hide a risky extension.
            Assert.True(Util.IsRiskyFile("run.BAT. "));
            Assert.False(Util.IsRiskyFile("photo.jpg"));
            // 1536 / 1024 = 1.5. The comma is replaced so the check also passes where the decimal
            // separator is a comma.
            Assert.Equal("1.5 KB", Util.FormatSize(1536).Replace(',', '.'));
        }
    }
}
