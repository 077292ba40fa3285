using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace NorneRia
{
    // 자료 백업: 포맷·윈도우 재설치 전에 고객 자료를 외장 드라이브의 날짜 폴더 하나에 모은다.
    // 사용자 폴더와 공동인증서·브라우저 즐겨찾기는 파일 복사, 와이파이 암호(netsh)와
    // 드라이버(pnputil)는 관리자 권한으로 내보낸다. 원본은 읽기만 하고 바꾸지 않는다.
    public class BackupView : ToolView
    {
        /// <summary>
        /// One choosable part of the backup. Kind F copies files, W exports the Wi-Fi profiles, D
        /// exports the driver packages. Copies holds {source file or folder, place inside the
        /// backup folder} pairs and is filled by Parts at the time of the backup.
        /// </summary>
        public class Part
        {
            public string Name, Kind, Dest;
            public List<string[]> Copies = new List<string[]>();
            public override string ToString() { return Name; }
        }

        /// <summary>A drive offered as the target. Free is the space left, -1 when unknown.</summary>
        class Target
        {
            public string Root, Text;
            public long Free;
            public override string ToString() { return Text; }
        }

        /// <summary>
        /// Chrome, Edge and Whale keep their profiles under these folders of LocalApplicationData,
        /// the same places the browser cleanup screen scans.
        /// </summary>
        static readonly string[][] Browsers =
        {
            new[] { "크롬", @"Google\Chrome\User Data" },
            new[] { "엣지", @"Microsoft\Edge\User Data" },
            new[] { "웨일", @"Naver\Naver Whale\User Data" }
        };

        private readonly ComboBox cboDrive = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 520, Margin = new Padding(0, 3, 8, 0) };
        private readonly Label driveInfo = new Label { AutoSize = true, Font = Brand.F(10.5f, FontStyle.Bold), Margin = new Padding(0, 0, 0, 6) };
        private readonly CheckedListBox lstParts = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, BorderStyle = BorderStyle.None, Font = Brand.F(9.5f), IntegralHeight = false, MultiColumn = true, ColumnWidth = 280 };

        public BackupView()
        {
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 160f));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 55f));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 45f));

            var top = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false };
            top.Controls.Add(driveInfo);
            var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            row.Controls.Add(cboDrive);
            row.Controls.Add(Btn("새로 고침", false, RefreshDrives));
            top.Controls.Add(row);
            top.Controls.Add(Hint("USB 메모리나 외장 하드를 연결한 뒤 [새로 고침]을 누르세요. 윈도우가 설치된 드라이브는 포맷하면 함께 지워지므로 목록에 나오지 않습니다. 외장 하드는 '로컬 디스크'로 보일 수 있습니다.", 760));

            foreach (var p in Parts()) lstParts.Items.Add(p, true);
            var partsPanel = new Panel();
            var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 84, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(0, 8, 0, 0) };
            bar.Controls.Add(Btn("백업 시작", true, StartBackup));
            bar.Controls.Add(Hint("드라이브에 '자료백업_PC이름_날짜' 폴더를 만들어 체크한 항목을 모읍니다. 와이파이 암호와 드라이버는 관리자 권한 확인 창이 뜹니다. 와이파이 암호는 글자 그대로 저장되니 백업한 드라이브는 고객에게 꼭 돌려주세요.", 760));
            // The list is added before the bottom bar so the bar is docked first.
            partsPanel.Controls.Add(lstParts); partsPanel.Controls.Add(bar);

            root.Controls.Add(Card("백업할 드라이브", top), 0, 0);
            root.Controls.Add(Card("백업할 항목", partsPanel), 0, 1);
            root.Controls.Add(Card("작업 기록", LogBox), 0, 2);
            Controls.Add(root);

            Load += delegate
            {
                Log("자료 백업: 외장 드라이브를 고르고 백업할 항목을 체크한 뒤 [백업 시작]을 누르세요.");
                RefreshDrives();
            };
        }

        // ---------- 대상 드라이브 ----------

        /// <summary>
        /// The root of the drive that holds Windows, or null when it can't be told. SystemRoot is
        /// read first, e.g. C:\WINDOWS gives C:\.
        /// </summary>
        static string SystemDriveRoot()
        {
            string w = Environment.GetEnvironmentVariable("SystemRoot");
            if (string.IsNullOrEmpty(w)) w = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            return string.IsNullOrEmpty(w) ? null : Path.GetPathRoot(w);
        }

        /// <summary>
        /// A backup target is a removable drive, or a fixed one (external hard disks report as
        /// fixed) other than the drive Windows is on. Network, CD and RAM drives never are.
        /// </summary>
        public static bool IsTarget(DriveType type, string root, string systemRoot)
        {
            if (type == DriveType.Removable) return true;
            return type == DriveType.Fixed && !(systemRoot != null && string.Equals(root.TrimEnd('\\', '/'), systemRoot.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase));
        }

        private void RefreshDrives()
        {
            var found = new List<Target>();
            RunBusy("연결된 드라이브 확인 중", delegate
            {
                string sys = SystemDriveRoot();
                foreach (var d in DriveInfo.GetDrives())
                {
                    // A card reader without a card is not ready, and reading its size would throw.
                    try
                    {
                        if (!d.IsReady || !IsTarget(d.DriveType, d.Name, sys)) continue;
                        string label = d.VolumeLabel;
                        string kind = d.DriveType == DriveType.Removable ? "이동식 디스크" : "로컬 디스크";
                        found.Add(new Target
                        {
                            Root = d.RootDirectory.FullName, Free = d.AvailableFreeSpace,
                            Text = d.Name + "  " + kind + (string.IsNullOrEmpty(label) || label == d.Name ? string.Empty : " (" + label + ")") + " · 여유 " + SizeText(d.AvailableFreeSpace) + " / " + SizeText(d.TotalSize)
                        });
                    }
                    catch (Exception ex) { Log("⚠ " + d.Name + " 드라이브를 읽지 못했습니다: " + ex.Message); }
                }
            }, delegate
            {
                // The previous choice is kept by its root when the drive is still there.
                var prev = cboDrive.SelectedItem as Target;
                cboDrive.Items.Clear();
                foreach (var t in found) cboDrive.Items.Add(t);
                var same = prev == null ? null : found.FirstOrDefault(t => t.Root == prev.Root);
                if (same != null) cboDrive.SelectedItem = same;
                else if (found.Count > 0) cboDrive.SelectedIndex = 0;
                driveInfo.Text = found.Count > 0 ? "백업할 수 있는 드라이브 " + found.Count + "개" : "⚠ 연결된 외장 드라이브가 없습니다.";
                driveInfo.ForeColor = found.Count > 0 ? Brand.Text : Brand.Warn;
                Log(found.Count > 0 ? driveInfo.Text + ": " + string.Join(", ", found.Select(t => t.Root).ToArray()) : "연결된 외장 드라이브(USB 메모리·외장 하드)가 없습니다.");
            });
        }

        // ---------- 백업 항목 ----------

        /// <summary>
        /// A known folder that resolves to nothing or to the profile itself (Documents moved onto
        /// the profile by mistake) is taken as profile\name, so the whole profile is never copied
        /// as one user folder.
        /// </summary>
        static string Known(Environment.SpecialFolder f, string name)
        {
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string p = Environment.GetFolderPath(f);
            if (string.IsNullOrEmpty(p) || string.Equals(p.TrimEnd('\\', '/'), profile.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
                return Path.Combine(profile, name);
            return p;
        }

        /// <summary>
        /// The parts in list order, with their sources as they are on this PC now. Sources that
        /// don't exist are left out, so an empty Copies means the part has nothing to back up.
        /// </summary>
        public static List<Part> Parts()
        {
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var list = new List<Part>();
            Action<string, string> user = delegate(string name, string src)
            {
                var p = new Part { Name = name, Kind = "F", Dest = Path.Combine("사용자 폴더", name) };
                if (Directory.Exists(src)) p.Copies.Add(new[] { src, p.Dest });
                list.Add(p);
            };
            user("바탕 화면", Known(Environment.SpecialFolder.DesktopDirectory, "Desktop"));
            user("문서", Known(Environment.SpecialFolder.MyDocuments, "Documents"));
            user("사진", Known(Environment.SpecialFolder.MyPictures, "Pictures"));
            user("다운로드", Path.Combine(profile, "Downloads"));
            user("음악", Known(Environment.SpecialFolder.MyMusic, "Music"));
            user("동영상", Known(Environment.SpecialFolder.MyVideos, "Videos"));

            // 공동인증서는 보통 LocalLow\NPKI, 예전 프로그램은 Program Files\NPKI 에 둔다
            var npki = new Part { Name = "공동인증서 (NPKI)", Kind = "F", Dest = "공동인증서" };
            var npkiDirs = new List<string[]> { new[] { Path.Combine(profile, "AppData", "LocalLow", "NPKI"), "LocalLow" } };
            // ProgramW6432 is the 64-bit Program Files also for a 32-bit process; each folder once.
            var pfs = new[] { Environment.GetEnvironmentVariable("ProgramW6432") ?? Environment.GetEnvironmentVariable("ProgramFiles"), Environment.GetEnvironmentVariable("ProgramFiles(x86)") };
            foreach (var pf in pfs.Where(x => !string.IsNullOrEmpty(x)).Distinct(StringComparer.OrdinalIgnoreCase))
                npkiDirs.Add(new[] { Path.Combine(pf, "NPKI"), Path.GetFileName(pf.TrimEnd('\\', '/')) });
            foreach (var n in npkiDirs)
                if (Directory.Exists(n[0])) npki.Copies.Add(new[] { n[0], Path.Combine(npki.Dest, n[1], "NPKI") });
            list.Add(npki);

            // 즐겨찾기는 프로필마다 Bookmarks 파일 하나 (Default, Profile 1 …)
            var bm = new Part { Name = "브라우저 즐겨찾기 (크롬·엣지·웨일)", Kind = "F", Dest = "브라우저 즐겨찾기" };
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            foreach (var b in Browsers)
            {
                string data = Path.Combine(local, b[1]);
                if (!Directory.Exists(data)) continue;
                foreach (string dir in Directory.GetDirectories(data).OrderBy(d => d))
                {
                    string name = Path.GetFileName(dir);
                    if (name != "Default" && !name.StartsWith("Profile ", StringComparison.OrdinalIgnoreCase)) continue;
                    string file = Path.Combine(dir, "Bookmarks");
                    if (File.Exists(file)) bm.Copies.Add(new[] { file, Path.Combine(bm.Dest, b[0], name, "Bookmarks") });
                }
            }
            list.Add(bm);

            list.Add(new Part { Name = "와이파이 암호", Kind = "W", Dest = "와이파이" });
            list.Add(new Part { Name = "드라이버", Kind = "D", Dest = "드라이버" });
            return list;
        }

        /// <summary>
        /// 1610612736 gives "1.5 GB", 524288000 gives "500 MB", 2048 gives "2 KB"; a file of a
        /// few bytes counts as 1 KB, so only nothing at all shows as 0 KB.
        /// </summary>
        static string SizeText(long b)
        {
            if (b >= 1073741824L) return (b / 1073741824.0).ToString("0.0") + " GB";
            if (b >= 1048576L) return (b / 1048576.0).ToString("0") + " MB";
            return ((b + 1023) / 1024) + " KB";
        }

        // 폴더 아래 파일 목록(읽을 수 없는 폴더는 건너뛰며 개수를 센다). 계정 관리의 크기
        // 계산처럼 숨김·시스템 속성의 연결 지점(예전 호환용 폴더)은 따라가지 않는다
        public static List<FileInfo> ListFiles(string root, ref int denied)
        {
            var files = new List<FileInfo>();
            if (File.Exists(root)) { files.Add(new FileInfo(root)); return files; }
            var stack = new Stack<string>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                string dir = stack.Pop();
                try
                {
                    foreach (var fi in new DirectoryInfo(dir).EnumerateFileSystemInfos())
                    {
                        var fileInfo = fi as FileInfo;
                        if (fileInfo != null) { files.Add(fileInfo); continue; }
                        if ((fi.Attributes & FileAttributes.ReparsePoint) != 0 && (fi.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0) continue;
                        stack.Push(fi.FullName);
                    }
                }
                catch { denied++; }
            }
            return files;
        }

        /// <summary>
        /// The folder name for a backup started at the given time, e.g. 자료백업_PC1_2025-03-02_1430.
        /// When that folder already exists on the drive, _2, _3 … is added.
        /// </summary>
        public static string BackupFolder(string driveRoot, DateTime when)
        {
            string name = "자료백업_" + Environment.MachineName + "_" + when.ToString("yyyy-MM-dd_HHmm");
            string dest = Path.Combine(driveRoot, name);
            for (int i = 2; Directory.Exists(dest); i++) dest = Path.Combine(driveRoot, name + "_" + i);
            return dest;
        }

        private void StartBackup()
        {
            var t = cboDrive.SelectedItem as Target;
            if (t == null) { Info("백업할 외장 드라이브가 없습니다.\n\nUSB 메모리나 외장 하드를 연결하고 [새로 고침]을 누른 뒤 목록에서 고르세요."); return; }
            var names = lstParts.CheckedItems.Cast<Part>().Select(p => p.Name).ToList();
            if (names.Count == 0) { Info("백업할 항목을 체크하세요."); return; }
            RunBusy("자료 백업 (" + t.Root + ", " + names.Count + "개 항목)", delegate
            {
                // Sources are looked up again now, so folders made since the screen opened count.
                var sel = Parts().Where(p => names.Contains(p.Name)).ToList();
                Backup(t.Root, t.Free, sel, Log);
            }, RefreshDrives);
        }

        /// <summary>
        /// Runs the whole backup into a new dated folder on driveRoot and returns that folder, or
        /// null when nothing was written. Sizes are measured first; when free (-1: unknown) is
        /// smaller than the files to copy, the backup stops before writing.
        /// </summary>
        public static string Backup(string driveRoot, long free, List<Part> parts, Action<string> log)
        {
            var started = DateTime.Now;
            // 1) 크기 계산
            log("크기 계산 중…");
            long total = 0;
            var lists = new Dictionary<Part, List<FileInfo[]>>();
            foreach (var p in parts.Where(x => x.Kind == "F"))
            {
                int denied = 0, count = 0;
                long bytes = 0;
                var perCopy = new List<FileInfo[]>();
                foreach (var c in p.Copies)
                {
                    var files = ListFiles(c[0], ref denied);
                    perCopy.Add(files.ToArray());
                    count += files.Count;
                    bytes += files.Sum(f => f.Length);
                }
                lists[p] = perCopy;
                total += bytes;
                log("  " + p.Name + ": " + (p.Copies.Count == 0 ? "이 PC에 없음" : "파일 " + count + "개 · " + SizeText(bytes))
                    + (denied > 0 ? "  ※ 권한이 없어 못 읽는 폴더 " + denied + "개" : string.Empty));
            }
            if (lists.Count > 0) log("복사할 파일 합계 " + SizeText(total) + (free >= 0 ? " · 드라이브 여유 " + SizeText(free) : string.Empty));
            if (free >= 0 && total > free)
            {
                log("✗ 드라이브 여유 공간이 모자랍니다. 더 큰 드라이브를 쓰거나 항목(동영상·다운로드 등)을 줄이세요.");
                return null;
            }

            string dest = BackupFolder(driveRoot, started);
            Directory.CreateDirectory(dest);
            log("백업 폴더: " + dest);

            // 2) 파일 복사
            int idx = 0, failedAll = 0;
            foreach (var p in parts)
            {
                idx++;
                if (p.Kind != "F") continue;
                if (p.Copies.Count == 0) { log("  [" + idx + "/" + parts.Count + "] " + p.Name + ": 백업할 것이 없습니다."); continue; }
                log("  [" + idx + "/" + parts.Count + "] " + p.Name + " 복사 중…");
                int done = 0, failed = 0;
                long bytes = 0;
                for (int i = 0; i < p.Copies.Count; i++)
                {
                    string src = p.Copies[i][0].TrimEnd('\\', '/');
                    string to = Path.Combine(dest, p.Copies[i][1]);
                    foreach (var f in lists[p][i])
                    {
                        // A single file source goes to its own place; files of a folder keep their
                        // path below that folder.
                        string target = f.FullName.Length > src.Length && f.FullName.StartsWith(src, StringComparison.OrdinalIgnoreCase)
                            ? Path.Combine(to, f.FullName.Substring(src.Length).TrimStart('\\', '/')) : to;
                        try
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(target));
                            File.Copy(f.FullName, target, true);
                            done++; bytes += f.Length;
                            if (done % 2000 == 0) log("     … " + done + "개 복사");
                        }
                        catch { failed++; }
                    }
                }
                failedAll += failed;
                log((failed == 0 ? "  ✓ " : "  ⚠ ") + p.Name + ": " + done + "개 · " + SizeText(bytes)
                    + (failed > 0 ? " — 복사하지 못한 파일 " + failed + "개 (사용 중이거나 권한 없음)" : string.Empty));
            }

            // 3) 와이파이 암호·드라이버는 관리자 권한으로 한 번에 내보낸다
            var wifi = parts.FirstOrDefault(p => p.Kind == "W");
            var drv = parts.FirstOrDefault(p => p.Kind == "D");
            bool exportFailed = false;
            if (wifi != null || drv != null)
            {
                string w = wifi == null ? null : Path.Combine(dest, wifi.Dest);
                string d = drv == null ? null : Path.Combine(dest, drv.Dest);
                log("  와이파이·드라이버 내보내는 중" + (Sys.IsAdmin() ? "…" : " — 관리자 권한 확인 창이 뜨면 [예]를 누르세요"));
                var res = Sys.PowerShellElevated(ExportScript(w, d), 1800000);
                exportFailed = !res.Output.Contains("DONE");
                if (exportFailed)
                    log("✗ 와이파이·드라이버를 내보내지 못했습니다. (취소했거나 시간 초과) " + Short(res.Output));
                else
                {
                    if (w != null) LogWifi(w, res.Output, log);
                    if (d != null) LogDrivers(d, res.Output, log);
                }
            }

            log((failedAll > 0 || exportFailed ? "⚠" : "✓") + " 백업을 마쳤습니다: " + dest + " (" + (int)(DateTime.Now - started).TotalMinutes + "분)"
                + (failedAll > 0 ? " ⚠ 복사하지 못한 파일 " + failedAll + "개가 있습니다. 열려 있는 프로그램을 닫고 다시 해 보세요." : string.Empty));
            return dest;
        }

        /// <summary>
        /// The elevated script for the chosen exports; a null folder leaves that part out. The
        /// folders are single-quoted literals; the driver wildcard is quoted as well, so it reaches
        /// pnputil as a plain asterisk.
        /// </summary>
        static string ExportScript(string wifiDir, string drvDir)
        {
            string s = "$ErrorActionPreference = 'Continue'\n";
            if (wifiDir != null)
                s += "$w = '" + wifiDir.Replace("'", "''") + "'\nNew-Item -ItemType Directory -Force -Path $w | Out-Null\n"
                   + "netsh wlan export profile key=clear \"folder=$w\"\n'WLAN|' + $LASTEXITCODE\n";
            if (drvDir != null)
                s += "$d = '" + drvDir.Replace("'", "''") + "'\nNew-Item -ItemType Directory -Force -Path $d | Out-Null\n"
                   + "pnputil /export-driver '*' $d\n'DRV|' + $LASTEXITCODE\n";
            return s + "'DONE'";
        }

        static void LogWifi(string dir, string output, Action<string> log)
        {
            var xml = Directory.Exists(dir) ? Directory.GetFiles(dir, "*.xml") : new string[0];
            if (xml.Length == 0)
            {
                log("  와이파이: 저장된 와이파이 프로필이 없습니다. (무선 랜이 없는 PC이거나 연결한 적 없음) " + Short(Lines(output, null, "WLAN|")));
                return;
            }
            // With key=clear the password is in keyMaterial; open networks have no key at all.
            int withKey = xml.Count(f => File.ReadAllText(f).Contains("<keyMaterial>"));
            log("  ✓ 와이파이 프로필 " + xml.Length + "개 (암호 포함 " + withKey + "개) — 새 윈도우에서 netsh wlan add profile filename=\"파일\" 로 되돌립니다.");
        }

        static void LogDrivers(string dir, string output, Action<string> log)
        {
            int denied = 0;
            var files = Directory.Exists(dir) ? ListFiles(dir, ref denied) : new List<FileInfo>();
            int inf = files.Count(f => f.Extension.Equals(".inf", StringComparison.OrdinalIgnoreCase));
            if (inf == 0)
            {
                log("⚠ 드라이버: 내보낸 드라이버가 없습니다. " + Short(Lines(output, "WLAN|", "DRV|")));
                return;
            }
            log("  ✓ 드라이버 패키지 " + inf + "개 (.inf) · " + SizeText(files.Sum(f => f.Length)) + " — 재설치 후 [드라이버·장치 점검] → [폴더에서 드라이버 설치]에서 이 폴더를 고르세요.");
        }

        /// <summary>
        /// The output of one command: after the line starting with from (or from the start) up to
        /// the line starting with to. It goes to the log when that part exported nothing.
        /// </summary>
        static string Lines(string output, string from, string to)
        {
            int a = from == null ? -1 : output.IndexOf(from, StringComparison.Ordinal);
            a = a < 0 ? 0 : (output.IndexOf('\n', a) + 1);
            int b = output.IndexOf(to, a, StringComparison.Ordinal);
            return b >= a ? output.Substring(a, b - a) : output.Substring(a);
        }

        static string Short(string s) { s = (s ?? string.Empty).Trim(); return s.Length > 200 ? s.Substring(s.Length - 200) : s; }
    }
}
