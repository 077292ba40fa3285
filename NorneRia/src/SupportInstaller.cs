using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using Microsoft.Win32;

namespace NorneRia
{
    /// <summary>
    /// 고객 PC에 지원 앱(PelneLin)을 현재 사용자용으로 설치·제거한다 — 관리자 권한 없이.
    /// The exe comes from this program's resource NorneRia.lib.PelneLin.exe.gz. Folder, shortcut
    /// names and the Apps entry are the ones PelneLin's --uninstall removes.
    /// </summary>
    public static class SupportInstaller
    {
        // PelneLin's Info.Name: its --uninstall deletes "<Name>.lnk" on the Desktop and in the Start menu.
        const string Name = "다온수리센터 지원";
        const string Key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\PelneLin";

        /// <summary>PelneLin removes its own folder only when the folder name ends with PelneLin.</summary>
        static string Dir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "PelneLin"); }
        }

        public static string Exe { get { return Path.Combine(Dir, "PelneLin.exe"); } }

        public static bool Installed { get { return File.Exists(Exe); } }

        /// <summary>
        /// The shortcut paths, in the same two folders PelneLin's --uninstall cleans. A platform
        /// without a Start menu folder (empty path) gets only the Desktop one.
        /// </summary>
        static List<string> Links()
        {
            var l = new List<string>();
            foreach (string d in new[] { Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Environment.GetFolderPath(Environment.SpecialFolder.Programs) })
                if (!string.IsNullOrEmpty(d)) l.Add(Path.Combine(d, Name + ".lnk"));
            return l;
        }

        /// <summary>설치(다시 설치도 같음). 성공하면 null, 아니면 사용자에게 보일 이유.</summary>
        public static string Install()
        {
            using (Stream src = Assembly.GetExecutingAssembly().GetManifestResourceStream("NorneRia.lib.PelneLin.exe.gz"))
            {
                if (src == null) return "이 프로그램에 지원 앱 설치 파일이 들어 있지 않습니다.";
                Directory.CreateDirectory(Dir);
                try
                {
                    using (var gz = new GZipStream(src, CompressionMode.Decompress))
                    using (var dst = File.Create(Exe)) gz.CopyTo(dst);
                }
                // A running PelneLin keeps its exe locked.
                catch (IOException) { return "지원 앱 파일을 쓰지 못했습니다. 지원 앱이 열려 있으면 닫고 다시 설치하세요."; }
            }

            // 바로가기는 WScript.Shell로 만든다 (바탕화면 + 시작 메뉴).
            string ps = "$w=New-Object -ComObject WScript.Shell;";
            foreach (string lnk in Links())
            {
                Directory.CreateDirectory(Path.GetDirectoryName(lnk));
                ps += "$s=$w.CreateShortcut('" + lnk.Replace("'", "''") + "');$s.TargetPath='" + Exe.Replace("'", "''") + "';$s.WorkingDirectory='" + Dir.Replace("'", "''") + "';$s.Save();";
            }
            Sys.PowerShell(ps, 60000);
            foreach (string lnk in Links())
                if (!File.Exists(lnk)) return "바로가기를 만들지 못했습니다: " + Path.GetFileName(lnk);

            // '설정 → 앱'에 보이는 사용자별 제거 항목
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Key))
            {
                k.SetValue("DisplayName", Name);
                k.SetValue("DisplayIcon", Exe);
                k.SetValue("Publisher", "다온수리센터");
                k.SetValue("InstallLocation", Dir);
                k.SetValue("UninstallString", "\"" + Exe + "\" --uninstall");
                k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
            return null;
        }

        /// <summary>바로가기, 제거 항목, 설치 폴더를 지운다. 실패한 항목은 건너뛴다 (지원 앱이 열려 있으면 폴더가 남는다).</summary>
        public static void Uninstall()
        {
            foreach (string lnk in Links())
                try { File.Delete(lnk); } catch { }
            try { Registry.CurrentUser.DeleteSubKeyTree(Key, false); } catch { }
            try { Directory.Delete(Dir, true); } catch { }
        }
    }
}
