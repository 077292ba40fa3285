using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text;

namespace NorneRia
{
    /// <summary>외부 프로그램·PowerShell 실행, 탐색기 열기, 관리자 확인, 작업 기록 파일.</summary>
    public static class Sys
    {
        static readonly object logLock = new object();

        static string AppDir(string sub)
        {
            string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorneRia", sub);
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>프로그램을 숨겨서 실행하고 출력(표준 출력 + 오류)을 모아 돌려준다. 시간 초과면 끝내고 ExitCode -1.</summary>
        public static CmdResult Run(string exe, string args, int timeoutMs)
        {
            CmdResult r = new CmdResult();
            try {
                ProcessStartInfo si = new ProcessStartInfo(exe, MonoArgs(args ?? string.Empty)) {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
                };
                using (Process p = Process.Start(si)) {
                    StringBuilder err = new StringBuilder();
                    p.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) { if (e.Data != null) lock (err) err.AppendLine(e.Data); };
                    p.BeginErrorReadLine();
                    // 출력은 다른 스레드에서 읽어 두고, 시간이 넘으면 프로세스를 끝낸다.
                    var outTask = p.StandardOutput.ReadToEndAsync();
                    if (!p.WaitForExit(timeoutMs)) {
                        try { p.Kill(); } catch { }
                        r.Output = "시간 초과";
                        return r;
                    }
                    p.WaitForExit();
                    string o = outTask.Result;
                    lock (err) if (err.Length > 0) o += (o.Length > 0 ? "\n" : string.Empty) + err;
                    r.Output = o.Trim();
                    r.ExitCode = p.ExitCode;
                    r.Ok = p.ExitCode == 0;
                }
            } catch (Exception ex) {
                r.Output = ex.Message;
            }
            return r;
        }

        /// <summary>스크립트를 UTF-8(BOM) 임시 파일로 쓰고 powershell -File 로 실행한다.</summary>
        public static CmdResult PowerShell(string script, int timeoutMs)
        {
            string f = WriteScript(script);
            try { return Run("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + f + "\"", timeoutMs); }
            finally { try { File.Delete(f); } catch { } }
        }

        /// <summary>관리자 권한(UAC)으로 실행. 권한 창에서 거절하거나 시간이 넘으면 ExitCode -1.
        /// 승격된 창의 출력은 직접 읽을 수 없어 파일로 받아 돌려준다.</summary>
        public static CmdResult PowerShellElevated(string script, int timeoutMs)
        {
            if (IsAdmin()) return PowerShell(script, timeoutMs);
            CmdResult r = new CmdResult();
            string f = WriteScript(script);
            string o = Path.ChangeExtension(f, ".out.txt");
            try {
                ProcessStartInfo si = new ProcessStartInfo("powershell.exe",
                    "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"& '" + f + "' *>&1 | Out-File -Encoding utf8 '" + o + "'; exit $LASTEXITCODE\"") {
                    UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden
                };
                using (Process p = Process.Start(si)) {
                    if (!p.WaitForExit(timeoutMs)) { r.Output = "시간 초과"; return r; }
                    r.ExitCode = p.ExitCode;
                    r.Ok = p.ExitCode == 0;
                }
                if (File.Exists(o)) r.Output = File.ReadAllText(o, Encoding.UTF8).Trim();
            } catch (Exception ex) {
                // 권한 창에서 '아니요'를 누르면 여기로 온다.
                r.ExitCode = -1; r.Output = ex.Message;
            } finally {
                try { File.Delete(f); } catch { }
                try { File.Delete(o); } catch { }
            }
            return r;
        }

        static string WriteScript(string script)
        {
            string f = Path.Combine(AppDir("scripts"), "drasario_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".ps1");
            File.WriteAllText(f, script, new UTF8Encoding(true));
            return f;
        }

        /// <summary>주소·파일·폴더·설정 화면을 윈도우 기본 프로그램으로 연다.</summary>
        public static void OpenShell(string target, string args = null)
        {
            try {
                ProcessStartInfo si = new ProcessStartInfo(target) { UseShellExecute = true };
                if (!string.IsNullOrEmpty(args)) si.Arguments = MonoArgs(args);
                try { Process.Start(si); }
                catch (System.ComponentModel.Win32Exception) {
                    // Mono(리눅스)는 실행 파일이 아닌 대상(주소·문서·설정 화면)을 열지 못한다: xdg-open 에 직접 넘긴다.
                    if (Environment.OSVersion.Platform != PlatformID.Unix) throw;
                    Process.Start(new ProcessStartInfo("xdg-open", MonoArgs("\"" + target + "\"" + (string.IsNullOrEmpty(args) ? string.Empty : " " + args))) { UseShellExecute = false });
                }
            } catch (Exception ex) {
                WriteLogFile("Sys 열기 실패: " + target + " — " + ex.Message + "\r\n");
            }
        }

        /// <summary>Mono(리눅스)는 명령줄을 셸 규칙으로 나눠 역슬래시를 이스케이프로 읽는다(\\PC\공유 → \PC공유).
        /// 윈도우처럼 글자 그대로 넘어가도록 두 번 쓴다.</summary>
        static string MonoArgs(string args)
        {
            return Environment.OSVersion.Platform == PlatformID.Unix ? args.Replace("\\", "\\\\") : args;
        }

        public static bool IsAdmin()
        {
            try {
                using (WindowsIdentity id = WindowsIdentity.GetCurrent())
                    return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
            } catch { return false; }
        }

        /// <summary>
        /// PowerShell 작은따옴표 리터럴. PowerShell은 ‘ ’ ‚ ‛ 도 작은따옴표로 보므로 모두 두 번 쓴다:
        /// a'b → 'a''b', a’b → 'a’’b'. null → ''.
        /// </summary>
        public static string PsLiteral(string s)
        {
            return "'" + System.Text.RegularExpressions.Regex.Replace(s ?? string.Empty, "['\u2018\u2019\u201A\u201B]", "$0$0") + "'";
        }

        /// <summary>출력에 word 한 줄이 그대로 있는지. 오류 메시지가 옮겨 적은 스크립트 줄('ok' 포함)은 세지 않는다.</summary>
        public static bool HasLine(string output, string word)
        {
            return System.Text.RegularExpressions.Regex.IsMatch(output ?? string.Empty, "(?m)^" + System.Text.RegularExpressions.Regex.Escape(word) + "\r?$");
        }

        /// <summary>작업 기록 파일(날짜별)에 덧붙인다. 기록 실패는 무시한다.</summary>
        public static void WriteLogFile(string line)
        {
            try {
                lock (logLock)
                    File.AppendAllText(Path.Combine(AppDir("logs"), "작업기록_" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt"), line, new UTF8Encoding(true));
            } catch { }
        }

        /// <summary>SID를 이 PC 언어의 계정 이름으로 (Everyone → 'Everyone' 또는 '모든 사용자'). 실패하면 null.</summary>
        public static string SidToName(string sid)
        {
            try { return new SecurityIdentifier(sid).Translate(typeof(NTAccount)).Value; }
            catch { return null; }
        }
    }
}
