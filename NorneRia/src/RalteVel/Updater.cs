/*
 * Checks a JSON manifest on the update site for a newer build of a named app and replaces the
 * running executable with it. Check fetches the manifest, extracts the app's entry with regular
 * expressions, and returns an UpdateInfo only for a newer version whose URL starts with the site
 * prefix. Prompt asks the user and then calls Apply, which downloads the file, compares its
 * SHA-256 with the manifest and launches a batch script that swaps the executable and restarts it.
 * After a true result the caller must exit, or the script's moves keep failing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace RalteVel
{
    public class UpdateInfo
    {
        public Version Version;
        public string Url;
        /// <summary>
        /// This is lower-case hex, or empty when the manifest has no sha256, and an empty value
        /// makes Apply refuse.
        /// </summary>
        public string Sha256;
    }

    public static class Updater
    {
        public const string VersionUrl = "https://shop.example/app/version.json";

        /// <summary>
        /// There is one marker file per app name, and its write time records the last check.
        /// </summary>
        static string StateFile(string app)
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorneRia");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "update-" + app + ".txt");
        }

        // 새 버전 확인. 실패하면 조용히 null(오프라인·홈페이지 점검·파일 손상 모두 정상 실행으로 넘어감)
        public static UpdateInfo Check(string app, Version current, bool force)
        {
            try
            {
                string marker = StateFile(app);
                // Unless force is set, a check within 20 hours of the marker's last write returns
                // null without network access. Example: marked at 09:00 and called at 15:00 is 6
                // h, which is under 20, so null. The marker is rewritten before downloading, so a
                // failed request still counts.
                if (!force && File.Exists(marker) && (DateTime.Now - File.GetLastWriteTime(marker)).TotalHours < 20) return null;
                File.WriteAllText(marker, DateTime.Now.ToString("s"));

                // The |= adds TLS 1.2 to the enabled protocols without removing the others.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                string json;
                using (var wc = new WebClient { Encoding = Encoding.UTF8 })
                {
                    wc.Headers[HttpRequestHeader.UserAgent] = "DrasarioUpdater";
                    // The ticks query value differs on each call, which keeps caches from serving
                    // an old manifest.
                    json = wc.DownloadString(VersionUrl + "?t=" + DateTime.Now.Ticks);
                }
                // The body stops at the first closing brace, so the app's entry must be a flat
                // object. Example: "utility":{"version":"2.4.0","url":"…"} gives a body of
                // "version":"2.4.0","url":"…".
                var m = Regex.Match(json, "\"" + app + "\"\\s*:\\s*\\{(?<b>[^}]*)\\}");
                if (!m.Success) return null;
                string body = m.Groups["b"].Value;
                Func<string, string> field = (k) =>
                {
                    // A missing key yields an empty string, which then fails the version parse or
                    // the prefix test.
                    var f = Regex.Match(body, "\"" + k + "\"\\s*:\\s*\"(?<v>[^\"]*)\"");
                    return f.Success ? f.Groups["v"].Value : string.Empty;
                };
                Version latest;
                // Example: a manifest version of 2.4.0 against a current 2.3.1 continues. An equal
                // or lower version returns null.
                if (!Version.TryParse(field("version"), out latest) || latest <= current) return null;
                string url = field("url");
                // The URL prefix comparison ignores case.
                if (!url.StartsWith("https://shop.example/", StringComparison.OrdinalIgnoreCase)) return null;
                return new UpdateInfo { Version = latest, Url = url, Sha256 = field("sha256").ToLowerInvariant() };
            }
            catch { return null; }
        }

        // 내려받아 준비해 두기 — 종료하면서 바꿔 켭니다. 실패하면 예외 없이 false
        // (새 버전 확인 · 자동 업데이트 — EXE만 덮어쓰고 설정·작업 기록은 그대로)
        public static bool Apply(UpdateInfo info, out string error)
        {
            error = null;
            try
            {
                string target = System.Windows.Forms.Application.ExecutablePath;
                // Eight hex digits from a new Guid keep temp names from colliding between runs.
                string tmp = Path.Combine(Path.GetTempPath(), "drasario_update_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".exe");
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                using (var wc = new WebClient())
                {
                    wc.Headers[HttpRequestHeader.UserAgent] = "DrasarioUpdater";
                    wc.DownloadFile(info.Url, tmp);
                }
                // 파일이 깨지지 않았는지 확인 — 전송 중 잘못 바뀌어도 그대로 실행하지 않습니다
                string got;
                using (var sha = System.Security.Cryptography.SHA256.Create())
                using (var fs = File.OpenRead(tmp))
                    got = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", string.Empty).ToLowerInvariant();
                // An empty or mismatched hash deletes the download and fails, so nothing
                // unverified reaches the swap script.
                if (info.Sha256.Length == 0 || got != info.Sha256)
                {
                    try { File.Delete(tmp); } catch { }
                    error = "내려받은 파일의 확인값이 맞지 않아 업데이트를 취소했습니다."; return false;
                }
                // The script tries the move up to 30 times, and ping -n 2 waits about a second
                // between tries, giving the process roughly 30 s to exit and release the
                // executable. On success it starts the new executable and deletes itself through
                // %~f0. After 30 failures it exits with code 1.
                string bat = Path.Combine(Path.GetTempPath(), "drasario_update.cmd");
                File.WriteAllText(bat,
                    "@echo off\r\n" +
                    "for /l %%i in (1,1,30) do (\r\n" +
                    "  move /y \"" + tmp + "\" \"" + target + "\" >nul 2>&1 && goto ok\r\n" +
                    "  ping -n 2 127.0.0.1 >nul\r\n" +
                    ")\r\n" +
                    "exit /b 1\r\n" +
                    ":ok\r\n" +
                    "start \"\" \"" + target + "\"\r\n" +
                    "del \"%~f0\"\r\n", Encoding.Default);
                // cmd runs hidden and is not waited on, so true returns at once while the script
                // waits for this process to exit.
                Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + bat + "\"") { CreateNoWindow = true, UseShellExecute = false });
                return true;
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        // 묻고 받기까지 한 번에 합니다. 받아 놓았으면 true (호출한 쪽은 프로그램을 닫아야 끝납니다).
        // 아직 닫지는 않습니다 — 닫기 전에 정리할 일을 호출한 쪽이 먼저 하게 합니다.
        public static bool Prompt(System.Windows.Forms.IWin32Window owner, string appName, UpdateInfo info)
        {
            // A null info returns false without asking the user.
            if (info == null) return false;
            if (System.Windows.Forms.MessageBox.Show(owner, appName + " 새 버전(" + info.Version + ")이 있습니다.\n지금 업데이트할까요? (프로그램이 잠깐 닫혔다가 다시 열립니다)", appName, System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Information) != System.Windows.Forms.DialogResult.Yes) return false;
            string why;
            // A true result means the script is already running. A failure shows Apply's error
            // text and returns false.
            if (Updater.Apply(info, out why)) return true;
            System.Windows.Forms.MessageBox.Show(owner, "업데이트하지 못했습니다.\n" + why, appName, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            return false;
        }
    }
}
