using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace NorneRia {
    public class StartupModule : IToolModule {
        public string Title { get { return "시작 프로그램 정리"; } }
        public string Description { get { return "윈도우와 함께 켜지는 프로그램을 보여주고, 필요 없는 것은 '사용 안 함'으로 끕니다. 지우지 않으므로 언제든 다시 켤 수 있습니다."; } }
        public Control CreateView() { return new StartupView(); }
    }

    /// <summary>
    /// 작업 관리자의 '시작 앱'과 같은 방식: 항목은 그대로 두고 Explorer\StartupApproved 값만 바꾼다.
    /// </summary>
    public class StartupView : ToolView {
        const string RunKey = @"\SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        const string ApprovedKey = @"\SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";

        /// <summary>
        /// Place is HKCU or HKLM for a Run value, USER or ALL for a file in the user's or the
        /// common Startup folder. Approved is the StartupApproved value as hex, empty when missing.
        /// </summary>
        public class Entry {
            public string Place, Name, Command, Approved;
            public bool On { get { return IsOn(Approved); } }
            /// <summary>HKLM and the common folder belong to all users, so changing them needs elevation.</summary>
            public bool AllUsers { get { return Place == "HKLM" || Place == "ALL"; } }
            public string Hive { get { return AllUsers ? "HKLM" : "HKCU"; } }
            public string ApprovedSub { get { return Place == "HKCU" || Place == "HKLM" ? "Run" : "StartupFolder"; } }
        }

        readonly ListView list = MakeList("프로그램", 220, "상태", 80, "위치", 200, "실행 명령 · 파일", 560);

        public StartupView() {
            var main = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
            main.RowStyles.Add(new RowStyle(SizeType.Percent, 66f));
            main.RowStyles.Add(new RowStyle(SizeType.Percent, 34f));

            var top = new Panel();
            var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 88, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(0, 8, 0, 0) };
            var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            buttons.Controls.Add(Btn("사용 안 함", true, delegate { SetSelected(false); }));
            buttons.Controls.Add(Btn("사용", false, delegate { SetSelected(true); }));
            buttons.Controls.Add(Btn("새로 고침", false, RefreshList));
            bottom.Controls.Add(buttons);
            bottom.Controls.Add(Hint("'사용 안 함'은 작업 관리자의 시작 앱과 같은 방식으로 끄기만 하고 항목을 지우지 않습니다. [사용]으로 언제든 되돌릴 수 있으며 다음 로그인부터 적용됩니다. 모든 사용자 항목은 관리자 권한 확인 창이 뜹니다.", 900));
            top.Controls.Add(list);
            top.Controls.Add(bottom);
            main.Controls.Add(Card("윈도우 시작 시 실행되는 프로그램", top), 0, 0);
            main.Controls.Add(Card("작업 기록", LogBox), 0, 1);
            Controls.Add(main);

            Load += delegate { Log("시작 프로그램 정리: 모르는 프로그램이라도 끄기 전에 이름을 검색해 확인하세요. 백신·드라이버 도구는 켜 두는 것이 좋습니다."); RefreshList(); };
        }

        /// <summary>
        /// One S|place|name|command|approved-hex line per entry, then DONE. C() keeps a value from
        /// breaking a line or a field.
        /// </summary>
        const string PsList = @"
function C($s) { return ([string]$s) -replace '[\|\r\n]', ' ' }
function A($h, $sub, $n) {
  $v = (Get-ItemProperty -LiteralPath ($h + ':" + ApprovedKey + @"' + $sub) -Name $n -EA SilentlyContinue).$n
  if ($v -is [byte[]]) { return ($v | ForEach-Object { $_.ToString('X2') }) -join '' }
  return ''
}
foreach ($h in 'HKCU','HKLM') {
  $p = Get-ItemProperty -LiteralPath ($h + ':" + RunKey + @"') -EA SilentlyContinue
  if ($p) { foreach ($v in $p.PSObject.Properties) {
    if ($v.Name -in 'PSPath','PSParentPath','PSChildName','PSDrive','PSProvider','(default)') { continue }
    'S|' + $h + '|' + (C $v.Name) + '|' + (C $v.Value) + '|' + (A $h 'Run' $v.Name)
  } }
}
foreach ($f in @(@('USER', 'HKCU', ($env:APPDATA + '\Microsoft\Windows\Start Menu\Programs\Startup')), @('ALL', 'HKLM', ($env:ProgramData + '\Microsoft\Windows\Start Menu\Programs\StartUp')))) {
  Get-ChildItem -LiteralPath $f[2] -File -Force -EA SilentlyContinue | Where-Object { $_.Name -ne 'desktop.ini' } | ForEach-Object {
    'S|' + $f[0] + '|' + (C $_.Name) + '|' + (C $_.FullName) + '|' + (A $f[1] 'StartupFolder' $_.Name)
  }
}
'DONE'
";

        /// <summary>
        /// Windows keeps the state in the first byte of the value: even (02, 06) is on, odd (03, 07)
        /// is off. A missing or unreadable value means on, because entries start enabled.
        /// </summary>
        public static bool IsOn(string hex) {
            int b;
            if (string.IsNullOrEmpty(hex) || hex.Length < 2 || !int.TryParse(hex.Substring(0, 2), System.Globalization.NumberStyles.HexNumber, null, out b)) return true;
            return (b & 1) == 0;
        }

        /// <summary>
        /// The 12-byte value Windows writes: 02 and zeros for on, 03 and the FILETIME of the change
        /// for off (Task Manager shows it as the time it was disabled).
        /// </summary>
        public static byte[] ApprovedValue(bool on, DateTime when) {
            var v = new byte[12];
            v[0] = (byte)(on ? 2 : 3);
            if (!on) Array.Copy(BitConverter.GetBytes(when.ToFileTimeUtc()), 0, v, 4, 8);
            return v;
        }

        /// <summary>Runs the list script. Returns null when it did not finish.</summary>
        public static List<Entry> Read(out string output) {
            output = Sys.PowerShell(PsList, 90000).Output;
            if (!output.Contains("DONE")) return null;
            var r = new List<Entry>();
            foreach (string line in output.Split('\n')) {
                string[] f = line.TrimEnd('\r').Split('|');
                if (f.Length < 5 || f[0] != "S") continue;
                r.Add(new Entry { Place = f[1], Name = f[2], Command = f[3], Approved = f[4].Trim() });
            }
            return r;
        }

        static string Q(string s) { return Sys.PsLiteral(s); }

        /// <summary>
        /// Writes the entry's StartupApproved value, elevated for all-users entries. Output has
        /// OK| or ERR|message, then DONE.
        /// </summary>
        public static CmdResult SetState(Entry e, bool on) {
            string k = e.Hive + ":" + ApprovedKey + e.ApprovedSub;
            string bytes = string.Join(",", ApprovedValue(on, DateTime.Now).Select(b => "0x" + b.ToString("X2")).ToArray());
            string ps = "try {\n" +
                "  if (-not (Test-Path " + Q(k) + ")) { New-Item " + Q(k) + " -Force | Out-Null }\n" +
                "  New-ItemProperty -LiteralPath " + Q(k) + " -Name " + Q(e.Name) + " -PropertyType Binary -Value ([byte[]](" + bytes + ")) -Force -EA Stop | Out-Null\n" +
                "  'OK|'\n" +
                "} catch { 'ERR|' + $_.Exception.Message }\n'DONE'";
            return e.AllUsers ? Sys.PowerShellElevated(ps, 120000) : Sys.PowerShell(ps, 60000);
        }

        static string PlaceName(string p) {
            return p == "HKCU" ? "레지스트리 (현재 사용자)" : p == "HKLM" ? "레지스트리 (모든 사용자)"
                : p == "USER" ? "시작프로그램 폴더 (현재 사용자)" : "시작프로그램 폴더 (모든 사용자)";
        }

        void RefreshList() {
            List<Entry> found = null;
            string output = string.Empty;
            RunBusy(null, delegate { found = Read(out output); }, delegate {
                list.Items.Clear();
                if (found == null) { Log("✗ 시작 프로그램 목록을 읽지 못했습니다: " + output); return; }
                foreach (var e in found.OrderBy(x => x.AllUsers).ThenBy(x => x.Name)) {
                    var it = new ListViewItem(new[] { e.Name, e.On ? "사용" : "사용 안 함", PlaceName(e.Place), e.Command }) { Tag = e };
                    if (!e.On) it.ForeColor = Brand.Muted;
                    list.Items.Add(it);
                }
                if (found.Count == 0) list.Items.Add(new ListViewItem(new[] { "(시작 프로그램 없음)", "", "", "" }) { ForeColor = Brand.Muted });
                Log("시작 프로그램 " + found.Count + "개 (사용 " + found.Count(x => x.On) + ", 사용 안 함 " + found.Count(x => !x.On) + ")");
            });
        }

        void SetSelected(bool on) {
            if (list.SelectedItems.Count == 0 || !(list.SelectedItems[0].Tag is Entry)) { Info("목록에서 프로그램을 먼저 선택하세요."); return; }
            var e = (Entry)list.SelectedItems[0].Tag;
            if (e.On == on) { Info("'" + e.Name + "'은(는) 이미 " + (on ? "사용" : "사용 안 함") + " 상태입니다."); return; }
            RunBusy("'" + e.Name + "' " + (on ? "사용" : "사용 안 함") + "으로 바꾸는 중" + (e.AllUsers ? " (관리자 권한 확인 창이 뜹니다)" : ""), delegate {
                string o = SetState(e, on).Output;
                if (o.Contains("OK|") && o.Contains("DONE")) Log("✓ '" + e.Name + "': " + (on ? "다음 로그인부터 함께 켜집니다." : "다음 로그인부터 켜지지 않습니다."));
                else Log("✗ 바꾸지 못했습니다: " + o.Replace("DONE", string.Empty).Trim());
            }, RefreshList);
        }
    }
}
