/*
 * Checks a JSON version file on the server, at most once per 20 hours per app name, and installs a
 * newer build by downloading it, verifying its SHA-256 and handing the file swap to a temp batch
 * script. Check returns an UpdateInfo only for a strictly newer, parseable version whose download
 * URL has the expected prefix. Prompt asks the user, calls Apply, and tells the caller to close so
 * the running exe can be replaced.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace RalteVel
{
    /// <summary>
    /// Sha256 is lowercase hex, or empty when the server gave none, and Apply refuses an empty
    /// value.
    /// </summary>
    public class UpdateInfo
    {
        public Version Version;
        public string Url;
        public string Sha256;
    }

    public static class Updater
    {
        public const string VersionUrl = "https://support-shop.example/app/version.json";

        /// <summary>
        /// A marker file per app name in local app data. Its last-write time, not its contents,
        /// decides whether Check contacts the server.
        /// </summary>
        private static string StateFile(string app)
        {
            string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorneRia");
            Directory.CreateDirectory(d);
            return Path.Combine(d, "update-" + app + ".txt");
        }

        /// <summary>서버의 최신 버전을 확인한다(최대 하루에 한 번). 새 버전이 있으면 정보를, 없으면 null.</summary>
        public static UpdateInfo Check(string app, Version current, bool force)
        {
            try
            {
                string mark = StateFile(app);
                if (!force && File.Exists(mark) &&
                    DateTime.Now - File.GetLastWriteTime(mark) < TimeSpan.FromHours(20)) return null;
                // The marker is written before the download, so a failed request also waits out
                // the 20 hours.
                File.WriteAllText(mark, DateTime.Now.ToString("s"));
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                string json;
                using (var wc = new WebClient { Encoding = Encoding.UTF8 })
                {
                    wc.Headers[HttpRequestHeader.UserAgent] = "DrasarioUpdater";
                    // The Ticks query string makes each request URL unique, so caches don't return
                    // a stale file.
                    json = wc.DownloadString(VersionUrl + "?t=" + DateTime.Now.Ticks);
                }
                // Uses a regex instead of a JSON parser. It finds the object keyed by the app name
                // and captures its body up to the first closing brace, so the entry must be a flat
                // object of string fields.
                Match m = Regex.Match(json, "\"" + app + "\"\\s*:\\s*\\{(?<b>[^}]*)\\}");
                if (!m.Success) return null;
                string body = m.Groups["b"].Value;
                Func<string, string> field = delegate(string k)
                {
                    // Only string-valued fields match, and a missing key gives an empty string.
                    Match mm = Regex.Match(body, "\"" + k + "\"\\s*:\\s*\"(?<v>[^\"]*)\"");
                    return mm.Success ? mm.Groups["v"].Value : "";
                };
                Version latest;
                // Version compares numerically, so server 1.0.10 beats current 1.0.2. An equal,
                // lower or unparsable version gives null.
                if (!Version.TryParse(field("version"), out latest) || latest <= current) return null;
                string url = field("url");
                // A download URL outside the fixed https prefix gives null, so no update is
                // offered.
                if (!url.StartsWith("https://support-shop.example/", StringComparison.OrdinalIgnoreCase)) return null;
                return new UpdateInfo { Version = latest, Url = url, Sha256 = field("sha256").ToLowerInvariant() };
            }
            catch { return null; }
        }

        public static bool Apply(UpdateInfo info, out string error)
        {
            error = null;
            try
            {
                string me = Application.ExecutablePath;
                // The random 8-character hex suffix keeps separate downloads from colliding on the
                // same file name.
                string tmp = Path.Combine(Path.GetTempPath(),
                    "drasario_update_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".exe");
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                using (var wc = new WebClient())
                {
                    wc.Headers[HttpRequestHeader.UserAgent] = "DrasarioUpdater";
                    wc.DownloadFile(info.Url, tmp);
                }
                string hash;
                using (var sha = SHA256.Create())
                using (var fs = File.OpenRead(tmp))
                    hash = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
                // A missing or mismatched hash deletes the download and reports failure, and
                // nothing is replaced.
                if (info.Sha256.Length == 0 || hash != info.Sha256)
                {
                    try { File.Delete(tmp); } catch { }
                    error = "내려받은 파일의 확인값이 맞지 않아 업데이트를 취소했습니다.";
                    return false;
                }
                // The running exe is locked, so the script retries the move up to 30 times about a
                // second apart (ping -n 2). On success it restarts the new exe and deletes itself;
                // if every attempt fails it exits with code 1 and the old exe stays.
                string cmd = Path.Combine(Path.GetTempPath(), "drasario_update.cmd");
                File.WriteAllText(cmd,
                    "@echo off\r\n" +
                    "for /l %%i in (1,1,30) do (\r\n" +
                    "  move /y \"" + tmp + "\" \"" + me + "\" >nul 2>&1 && goto ok\r\n" +
                    "  ping -n 2 127.0.0.1 >nul\r\n" +
                    ")\r\nexit /b 1\r\n:ok\r\n" +
                    "start \"\" \"" + me + "\"\r\ndel \"%~f0\"\r\n", Encoding.Default);
                Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + cmd + "\"")
                {
                    CreateNoWindow = true, UseShellExecute = false
                });
                // True only means the script started; the caller must exit for the move to
                // succeed.
                return true;
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        /// <summary>새 버전이 있으면 묻는다. 업데이트 창을 띄웠으면 true(호출한 쪽은 닫는다).</summary>
        public static bool Prompt(IWin32Window owner, string appName, UpdateInfo info)
        {
            if (info == null) return false;
            if (MessageBox.Show(owner, appName + " 새 버전(" + info.Version + ")이 있습니다.\n" +
                "지금 업데이트할까요? (프로그램이 잠깐 닫혔다가 다시 열립니다)",
                appName, MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes) return false;
            string err;
            if (Apply(info, out err)) return true;
            MessageBox.Show(owner, "업데이트하지 못했습니다.\n" + err, appName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
    }
}
