using System;
using System.Linq;
using System.Windows.Forms;

namespace NorneRia {
    public class CleanupModule : IToolModule {
        public string Title { get { return "빠른 정리·복구"; } }
        public string Description { get { return "임시 파일을 지워 C 드라이브 공간을 늘리고, 손상된 시스템 파일과 멈춘 윈도우 업데이트를 복구합니다."; } }
        public Control CreateView() { return new CleanupView(); }
    }

    public class CleanupView : ToolView {
        public CleanupView() {
            var main = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
            main.RowStyles.Add(new RowStyle(SizeType.Absolute, 250f));
            main.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            var box = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
            box.Controls.Add(Btn("임시 파일 정리", true, CleanTemp));
            box.Controls.Add(Hint("사용자 임시 폴더와 윈도우 임시 폴더(Windows\\Temp)를 비웁니다. 사용 중인 파일은 건너뜁니다.", 900));
            box.Controls.Add(Btn("시스템 파일 검사", false, CheckSystem));
            box.Controls.Add(Hint("손상된 윈도우 파일을 찾아 고칩니다 (sfc /scannow, 이어서 DISM 구성 요소 복구). 20~40분 걸릴 수 있습니다.", 900));
            box.Controls.Add(Btn("윈도우 업데이트 오류 복구", false, FixUpdate));
            box.Controls.Add(Hint("업데이트 서비스를 멈추고 다운로드 저장소(SoftwareDistribution·catroot2)를 새로 만든 뒤 다시 시작합니다. 옛 폴더는 지우지 않고 이름만 바꿔 둡니다.", 900));
            box.Controls.Add(Hint("세 작업 모두 관리자 권한 확인 창이 뜹니다.", 900));
            main.Controls.Add(Card("정리·복구", box), 0, 0);
            main.Controls.Add(Card("작업 기록", LogBox), 0, 1);
            Controls.Add(main);

            Load += delegate { Log("빠른 정리·복구: 필요한 작업 버튼을 누르세요. 누르기 전에는 아무것도 바꾸지 않습니다."); };
        }

        /// <summary>
        /// Frees the user's and Windows' temp folders. MSG| per folder, FREED|bytes, DONE.
        /// </summary>
        public const string PsTemp = @"
function Size($p) { $s = 0; Get-ChildItem -LiteralPath $p -Recurse -Force -File -EA SilentlyContinue | ForEach-Object { $s += $_.Length }; return $s }
function F($b) { if ($b -ge 1MB) { '{0:0.0} MB' -f ($b / 1MB) } else { '{0:0} KB' -f ($b / 1KB) } }
$total = 0
foreach ($d in @($env:TEMP, ($env:SystemRoot + '\Temp')) | Select-Object -Unique) {
  if (-not $d -or -not (Test-Path -LiteralPath $d)) { continue }
  $before = Size $d
  Get-ChildItem -LiteralPath $d -Force -EA SilentlyContinue | Remove-Item -Recurse -Force -EA SilentlyContinue
  $left = Size $d
  $total += $before - $left
  'MSG|' + $d + ': ' + (F ($before - $left)) + ' 정리' + $(if ($left -gt 0) { ' (사용 중이라 남은 파일 ' + (F $left) + ')' } else { '' })
}
'FREED|' + $total
'DONE'
";

        /// <summary>
        /// sfc writes UTF-16, so the console encoding is switched for it. Messages are matched in
        /// English and Korean; 'unable to fix' is checked before 'repaired', whose text it shares.
        /// </summary>
        public const string PsSystem = @"
try {
  $enc = [Console]::OutputEncoding
  [Console]::OutputEncoding = [Text.Encoding]::Unicode
  $s = (& sfc.exe /scannow | Out-String) -replace ""`0"", ''
  $sc = $LASTEXITCODE
  [Console]::OutputEncoding = $enc
  if ($s -match 'did not find any integrity violations|무결성 위반을 찾지 못했습니다') { 'MSG|시스템 파일: 손상된 파일이 없습니다.' }
  elseif ($s -match 'unable to fix|복구할 수 없습니다') { 'MSG|시스템 파일: 손상된 파일 중 일부를 고치지 못했습니다. DISM 복구 뒤 [시스템 파일 검사]를 한 번 더 실행하세요.' }
  elseif ($s -match 'successfully repaired|복구했습니다') { 'MSG|시스템 파일: 손상된 파일을 찾아 고쳤습니다.' }
  else { 'MSG|시스템 파일 검사를 마치지 못했습니다 (코드 ' + $sc + '). 다시 시작한 뒤 한 번 더 실행하세요.' }
  $d = & dism.exe /Online /Cleanup-Image /RestoreHealth | Out-String
  if ($LASTEXITCODE -eq 0) { 'MSG|구성 요소 저장소(DISM): 복구를 마쳤습니다.' }
  else { 'FAIL|DISM 복구 실패 (코드 ' + $LASTEXITCODE + '). 인터넷 연결을 확인한 뒤 다시 시도하세요.' }
} catch { 'FAIL|' + $_.Exception.Message }
'DONE'
";

        /// <summary>
        /// The services are started again even when a rename fails, and FAIL is printed if any of
        /// them is not running at the end.
        /// </summary>
        public const string PsUpdate = @"
$sv = 'wuauserv','bits','cryptsvc'
try {
  Stop-Service -Name $sv -Force -EA Stop
  $stamp = Get-Date -Format 'yyyyMMdd-HHmmss'
  foreach ($d in ($env:SystemRoot + '\SoftwareDistribution'), ($env:SystemRoot + '\System32\catroot2')) {
    if (-not (Test-Path -LiteralPath $d)) { continue }
    $n = (Split-Path $d -Leaf) + '.old-' + $stamp
    Rename-Item -LiteralPath $d -NewName $n -EA Stop
    'MSG|' + $d + ' → ' + $n
  }
} catch { 'FAIL|' + $_.Exception.Message }
Start-Service -Name $sv -EA SilentlyContinue
$bad = @(Get-Service -Name $sv -EA SilentlyContinue | Where-Object { [string]$_.Status -ne 'Running' } | ForEach-Object { $_.Name })
if ($bad.Count -gt 0) { 'FAIL|다시 시작되지 않은 서비스: ' + ($bad -join ', ') } else { 'MSG|업데이트 서비스(wuauserv·bits·cryptsvc)를 다시 시작했습니다.' }
'DONE'
";

        /// <summary>"123456789" → "117.7 MB", "52000" → "51 KB". Returns null when the FREED line is missing.</summary>
        public static string Freed(string output) {
            var line = output.Replace("\r", string.Empty).Split('\n').FirstOrDefault(l => l.StartsWith("FREED|"));
            long b;
            if (line == null || !long.TryParse(line.Substring(6).Trim(), out b)) return null;
            if (b >= 1L << 30) return (b / (double)(1L << 30)).ToString("0.0") + " GB";
            return b >= 1L << 20 ? (b / (double)(1L << 20)).ToString("0.0") + " MB" : (b / 1024.0).ToString("0") + " KB";
        }

        void Run(string title, string script, int timeoutMs, Func<string, string> okMsg) {
            string o = string.Empty;
            RunBusy(title + " (관리자 권한 확인 창이 뜹니다)", delegate { o = Sys.PowerShellElevated(script, timeoutMs).Output; }, delegate {
                var lines = o.Replace("\r", string.Empty).Split('\n');
                foreach (var m in lines.Where(l => l.StartsWith("MSG|"))) Log("  " + m.Substring(4));
                string fail = lines.Where(l => l.StartsWith("FAIL|")).Select(l => l.Substring(5)).FirstOrDefault();
                if (o.Contains("DONE") && fail == null) Log("✓ " + okMsg(o));
                else Log("✗ " + title + " 실패: " + (fail ?? (o.Length > 0 ? o : "관리자 권한이 취소되었거나 응답이 없습니다.")));
            });
        }

        void CleanTemp() {
            if (!Confirm("임시 파일을 정리합니다.\n\n· 사용자 임시 폴더와 Windows\\Temp 안의 파일을 지웁니다.\n· 설치 중인 프로그램이 있으면 끝난 뒤에 하세요.\n\n계속할까요?")) return;
            Run("임시 파일 정리", PsTemp, 600000, delegate(string o) { return "임시 파일 정리 완료: " + (Freed(o) ?? "0 KB") + " 확보"; });
        }

        void CheckSystem() {
            if (!Confirm("시스템 파일 검사(sfc /scannow)와 DISM 구성 요소 복구를 차례로 실행합니다.\n\n· 20~40분 걸릴 수 있으며, 그동안 다른 버튼은 눌리지 않습니다. PC는 계속 써도 됩니다.\n· DISM은 인터넷에서 복구 파일을 받습니다.\n\n계속할까요?")) return;
            Run("시스템 파일 검사 (20~40분)", PsSystem, 3600000, delegate { return "시스템 파일 검사를 마쳤습니다. 고친 파일이 있으면 PC를 다시 시작하세요."; });
        }

        void FixUpdate() {
            if (!Confirm("윈도우 업데이트 오류를 복구합니다.\n\n· 업데이트 서비스(wuauserv·bits·cryptsvc)를 멈춥니다.\n· SoftwareDistribution·catroot2 폴더를 이름만 바꿔 두고 새로 만들게 합니다.\n· 서비스를 다시 시작합니다.\n\n업데이트 기록 화면의 목록이 비어 보일 수 있지만 설치된 업데이트는 그대로입니다. 계속할까요?", true)) return;
            Run("윈도우 업데이트 오류 복구", PsUpdate, 300000, delegate { return "윈도우 업데이트 오류 복구를 마쳤습니다. [윈도우 업데이트 관리]에서 [업데이트 확인]을 눌러 보세요."; });
        }
    }
}
