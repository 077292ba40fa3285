/*
 * Runs the backup job and its helpers straight against the fake PC, then drives BackupView through
 * CoreTests.Host. Parts gives each part's Kind, Name, Dest and Copies, where each copy is a source
 * path paired with a destination relative to the dated folder. Backup takes the drive, a number,
 * the parts and a log callback, and returns the folder it made or null. ListFiles collects the
 * files of a source and counts folders it could not read in denied. Each test works in its own
 * temp folder, so runs do not share output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using NorneRia;
using Xunit;

namespace NorneRia.Tests
{
    /// <summary>자료 백업: the whole job on the fake PC, and where each part goes and what is skipped.</summary>
    public class BackupTests
    {
        static string NewDir()
        {
            // Eight hex digits of a new Guid give a folder name that no earlier run used.
            string d = Path.Combine(Path.GetTempPath(), "backup-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        [Fact]
        public void BackupOfAllPartsPutsEachPartInOneDatedFolder()
        {
            string drive = NewDir();
            var parts = BackupView.Parts();
            var lines = new List<string>();
            // With 1 in this place, the job below stops for lack of space, so -1 lets it run.
            string dest = BackupView.Backup(drive, -1, parts, lines.Add);

            Assert.Equal(drive, Path.GetDirectoryName(dest));
            Assert.StartsWith("자료백업_", Path.GetFileName(dest));
            int denied = 0, copied = 0;
            // Every file that ListFiles finds for a copy must appear under dest at c[1] plus its
            // path inside the source.
            foreach (var c in parts.SelectMany(p => p.Copies))
                foreach (var f in BackupView.ListFiles(c[0], ref denied))
                {
                    // A source that is a single file maps to c[1] itself, with rel empty. A folder
                    // keeps its inner path, so …/Documents/a/b.txt with c[1] 사용자 폴더/문서 lands at
                    // dest/사용자 폴더/문서/a/b.txt.
                    string rel = File.Exists(c[0]) ? string.Empty : f.FullName.Substring(c[0].Length).TrimStart('/', '\\');
                    Assert.Equal(File.ReadAllBytes(f.FullName), File.ReadAllBytes(Path.Combine(dest, c[1], rel)));
                    copied++;
                }
            Assert.True(copied > 0);
            Assert.True(Directory.Exists(Path.Combine(dest, "공동인증서")));
            Assert.True(Directory.Exists(Path.Combine(dest, "브라우저 즐겨찾기")));
            var wifi = Directory.GetFiles(Path.Combine(dest, "와이파이"), "*.xml");
            Assert.NotEmpty(wifi);
            // At least one Wi-Fi profile is saved with its key in clear text (protected false), so
            // it can be imported on another PC.
            Assert.Contains(wifi, x => File.ReadAllText(x).Contains("<protected>false</protected>"));
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(dest, "드라이버"), "*.inf", SearchOption.AllDirectories));
            Assert.StartsWith("✓ 백업을 마쳤습니다", lines.Last());
        }

        [Fact]
        public void TargetsAreRemovableOrFixedDrivesOtherThanTheWindowsDrive()
        {
            // Drive letters compare without case, so a Fixed c:\ is still the Windows drive. A
            // network drive is never a target.
            Assert.True(BackupView.IsTarget(DriveType.Removable, @"E:\", @"C:\"));
            Assert.False(BackupView.IsTarget(DriveType.Fixed, @"c:\", @"C:\"));
            Assert.False(BackupView.IsTarget(DriveType.Network, @"Z:\", @"C:\"));
        }

        [Fact]
        public void FileListSkipsHiddenJunctionsButFollowsOtherLinks()
        {
            // Under Mono a symbolic link is a reparse point and a name starting with a dot is hidden.
            string root = NewDir(), other = NewDir();
            File.WriteAllText(Path.Combine(other, "x.txt"), "x");
            Directory.CreateDirectory(Path.Combine(root, "sub"));
            File.WriteAllText(Path.Combine(root, "sub", "a.txt"), "a");
            foreach (var link in new[] { ".My Music", "사진 바로가기" })
                Process.Start(new ProcessStartInfo("ln", "-s \"" + other + "\" \"" + Path.Combine(root, link) + "\"") { UseShellExecute = false }).WaitForExit();
            int denied = 0;
            // Names are made relative to root and sorted, so the comparison ignores the order of
            // the listing.
            var names = BackupView.ListFiles(root, ref denied).Select(f => f.FullName.Substring(root.Length + 1)).OrderBy(n => n).ToArray();
            Assert.Equal(new[] { Path.Combine("sub", "a.txt"), Path.Combine("사진 바로가기", "x.txt") }.OrderBy(n => n).ToArray(), names);
        }

        [Fact]
        public void PartsGoToTheirPlacesAndOnlyBrowserProfilesCount()
        {
            string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google", "Chrome", "User Data");
            string sys = Path.Combine(data, "System Profile");
            // A browser's System Profile that holds Bookmarks is added, and it must not be counted
            // as a profile. It is deleted in finally.
            Directory.CreateDirectory(sys);
            File.WriteAllText(Path.Combine(sys, "Bookmarks"), "{}");
            try
            {
                var parts = BackupView.Parts();
                // Ten parts in a fixed order: eight of kind F, then W, then D. The indices 6
                // (certificates) and 7 (bookmarks) below rely on it.
                Assert.Equal(new[] { "F", "F", "F", "F", "F", "F", "F", "F", "W", "D" }, parts.Select(p => p.Kind).ToArray());
                var docs = parts.Single(p => p.Name == "문서");
                Assert.Equal(Path.Combine("사용자 폴더", "문서"), docs.Dest);
                Assert.Contains(parts[6].Copies, c => c[1] == Path.Combine("공동인증서", "LocalLow", "NPKI"));
                var bm = parts[7].Copies.Select(c => c[1]).ToList();
                Assert.Contains(Path.Combine("브라우저 즐겨찾기", "크롬", "Default", "Bookmarks"), bm);
                Assert.DoesNotContain(bm, b => b.Contains("System Profile"));
            }
            finally { Directory.Delete(sys, true); }
        }

        [Fact]
        public void TooLittleSpaceStopsBeforeWriting()
        {
            string drive = NewDir();
            var lines = new List<string>();
            // With only the 문서 part and 1 in place of -1, the job returns null before creating
            // anything on the drive and logs the lack of space.
            Assert.Null(BackupView.Backup(drive, 1, BackupView.Parts().Where(p => p.Name == "문서").ToList(), lines.Add));
            Assert.Empty(Directory.GetFileSystemEntries(drive));
            Assert.Contains(lines, l => l.Contains("여유 공간이 모자랍니다"));
        }

        [Fact]
        public void ScreenOffersOnlyTheExternalDriveAndAsksForADriveAndAPart()
        {
            var v = new BackupView();
            using (CoreTests.Host(v, 1200, 800, 3000, 10))
            {
                var drives = CoreTests.Field<ComboBox>(v, "cboDrive");
                // Only the fake PC's E drive is offered. Each item exposes a public Root field,
                // whose trailing separator is trimmed before comparing.
                Assert.Equal(new[] { Path.Combine(Environment.GetEnvironmentVariable("FAKEPC"), "E") }, drives.Items.Cast<object>().Select(t => ((string)t.GetType().GetField("Root").GetValue(t)).TrimEnd('/')).ToArray());
                var parts = CoreTests.Field<CheckedListBox>(v, "lstParts");
                // With every part unchecked, pressing 백업 시작 gives just the one prompt to check an
                // item.
                for (int i = 0; i < parts.Items.Count; i++) parts.SetItemChecked(i, false);
                Action start = CoreTests.Field<List<Control>>(v, "Actions").OfType<Button>().First(b => b.Text == "백업 시작").PerformClick;
                Assert.Equal(new[] { "백업할 항목을 체크하세요." }, CleanupStartupBrowserTests.Do(v, start));
                // With no drive selected, the first box says there is no external drive to back up
                // to.
                drives.SelectedIndex = -1;
                Assert.StartsWith("백업할 외장 드라이브가 없습니다.", CleanupStartupBrowserTests.Do(v, start).Single());
            }
        }
    }
}
