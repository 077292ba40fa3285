/*
 * Scans the Chrome, Edge and Whale user-data folders and their policy registry keys, and turns
 * notification permissions, extensions, startup and search settings, and policy values into Item
 * records graded 0 (normal), 1 (check) or 2 (suspect). Scan gathers them inside RunBusy and then
 * swaps them into `items` and `profiles`. Fill draws the graded lists in a grouped ListView. Each
 * repair action (notification delete or block, backup restore, policy removal) first requires the
 * browser to be closed or asks for elevation, then confirms with the user and does its work inside
 * RunBusy. Each one then rescans. Notification edits rely on the offset-tracking J/JParser pair,
 * so that only the chosen entries' text in Preferences is rewritten.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

namespace NorneRia
{
    /// <summary>
    /// 크롬·엣지·웨일의 '화면 구석 광고 창' 문제를 다룬다.
    ///
    /// 원인은 거의 항상 셋 중 하나다.
    ///  1) 방문한 사이트의 알림 허용 (content_settings.exceptions.notifications) — 가장 흔하다
    ///  2) 멋대로 설치된 확장 프로그램 — 특히 '로컬 폴더에서 설치'된 것
    ///  3) 보이지 않는 강제 정책 (레지스트리)
    ///
    /// 고치기 전에 항상 원본을 .drasario-backup-* 로 복사한다.
    /// 쓰기 전에 결과를 다시 파싱해 항목 수가 맞지 않으면 저장하지 않는다.
    /// 텍스트는 다른 곳을 손대지 않았음을 증명하기 쉽도록 바이트 인코딩(ISO-8859-1) 으로 읽고 쓴다.
    /// </summary>
    public class BrowserView : ToolView
    {
        /// <summary>
        /// Static table shared by every scan: the data folder sits under LocalApplicationData,
        /// PolicyKey is read under both HKLM and HKCU, Scheme builds the internal page address in
        /// OpenPage, and ExeGuess paths are expanded by FindExe. Exe is the only field written at
        /// run time, and it is refreshed on each Scan.
        /// </summary>
        static readonly Browser[] Browsers = new[]
        {
            new Browser { Name = "크롬", Proc = "chrome", DataDir = @"Google\Chrome\User Data",
                PolicyKey = @"SOFTWARE\Policies\Google\Chrome", Scheme = "chrome",
                ExeGuess = new[] { @"%ProgramFiles%\Google\Chrome\Application\chrome.exe",
                                    @"%ProgramFiles(x86)%\Google\Chrome\Application\chrome.exe",
                                    @"%LOCALAPPDATA%\Google\Chrome\Application\chrome.exe" } },
            new Browser { Name = "엣지", Proc = "msedge", DataDir = @"Microsoft\Edge\User Data",
                PolicyKey = @"SOFTWARE\Policies\Microsoft\Edge", Scheme = "edge",
                ExeGuess = new[] { @"%ProgramFiles(x86)%\Microsoft\Edge\Application\msedge.exe",
                                    @"%ProgramFiles%\Microsoft\Edge\Application\msedge.exe" } },
            new Browser { Name = "웨일", Proc = "whale", DataDir = @"Naver\Naver Whale\User Data",
                PolicyKey = @"SOFTWARE\Policies\Naver\Whale", Scheme = "whale",
                ExeGuess = new[] { @"%ProgramFiles%\Naver\Naver Whale\Application\whale.exe",
                                    @"%ProgramFiles(x86)%\Naver\Naver Whale\Application\whale.exe",
                                    @"%LOCALAPPDATA%\Naver\Naver Whale\Application\whale.exe" } }
        };

        // 잘 알려진 사이트 — 알림을 허용해도 문제로 보지 않는다
        static readonly string[] GoodHosts =
        {
            "google.com","google.co.kr","youtube.com","gmail.com","naver.com","daum.net","kakao.com","kakaocorp.com",
            "nate.com","zum.com","bing.com","msn.com","microsoft.com","office.com","live.com","outlook.com",
            "sharepoint.com","facebook.com","instagram.com","twitter.com","x.com","whatsapp.com","telegram.org",
            "slack.com","discord.com","notion.so","github.com","zoom.us","coupang.com","11st.co.kr","gmarket.co.kr",
            "auction.co.kr","tistory.com","band.us","duckduckgo.com","vendor-support.example"
        };
        // 광고 알림 발송 사이트에 자주 보이는 모양
        static readonly Regex BadNotifHost = new Regex(@"\.(xyz|top|click|icu|club|online|site|fun|buzz|cfd|sbs|rest|monster|cyou|quest|live|space|website|bid|loan|win|stream)$|push|notif|alert|news\d|click|track|promo|bonus|prize|captcha|robot|adult|sex|porn|casino|slot", RegexOptions.IgnoreCase);

        // 설정을 바꾼 프로그램이 남기는 시작 페이지·검색엔진
        static readonly Regex BadPageHost = new Regex(@"hao123|trovi|mysearch|searchmine|delta-homes|search-|-search|searchbaron|safefinder|feed\.|yhs|istartsurf|sweet-page|qvo6|2345\.com|tab\.", RegexOptions.IgnoreCase);

        // 확장 프로그램 이름에 자주 쓰이는 단어
        static readonly string[] BadExtWords =
        {
            "coupon","쿠폰","cashback","캐시백","search","new tab","newtab","새 탭","새탭","pdf convert","converter",
            "변환기","downloader","다운로더","toolbar","툴바","free vpn","proxy","weather","날씨","shopping assistant",
            "쇼핑 도우미","price","최저가","wallpaper","streaming","game center","quick access","speed dial"
        };

        // 이 ID는 브라우저·시스템이 스스로 쓰는 것 — 절대 광고로 보지 않는다
        static readonly string[] BuiltInExt =
        {
            "nmmhkkegccagdldgiimedpiccmgmieda",
            "ghbmnnjooekpmoecnnnilnnbdlolhkhi",
            "jmjflgjpcpepeafmmgdpfkogkghcpiha",
            "ahfgeienlihckogmohjhadlkjgocpleb",
            "pkedcjkdefgpdelpbcmbmeomcjbeemfm",
            "nkeimhogjdpnpccoofpliimaahmaaome",
            "mhjfbmdgcfjbbpaeojofohoefgiehjai"
        };

        /// <summary>
        /// Anchored with ^…$, so only a whole policy name counts. The \w* suffixes catch families
        /// such as DefaultSearchProviderSearchURL or ProxyMode. ReadPolicy matches it against a
        /// value name or a subkey name, not against the data.
        /// </summary>
        static readonly Regex HijackPolicy = new Regex(@"^(ExtensionInstallForcelist|ExtensionInstallSources|ExtensionSettings|HomepageLocation|HomepageIsNewTabPage|NewTabPageLocation|RestoreOnStartup|RestoreOnStartupURLs|DefaultSearchProvider\w*|ManagedSearchEngines|Proxy\w*|DefaultNotificationsSetting|NotificationsAllowedForUrls|PopupsAllowedForUrls|DefaultPopupsSetting)$", RegexOptions.IgnoreCase);

        /// <summary>
        /// The columns are item name, browser · profile, verdict and detail. Fill stores the Item
        /// in each row's Tag, which the selection handler and the repair actions cast back.
        /// </summary>
        readonly ListView list = MakeList("항목", 300, "브라우저 · 프로필", 170, "판정", 290, "상세", 420);
        readonly Label summary = new Label { AutoSize = true, Font = Brand.F(10.5f, FontStyle.Bold), Margin = new Padding(0, 4, 0, 6) };
        readonly CheckBox chkOnly = new CheckBox { Text = "확인이 필요한 항목만 보기", AutoSize = true, Margin = new Padding(14, 5, 0, 0) };
        /// <summary>
        /// Holds Profile objects from the last scan. OpenPage and RestoreBackup act on the selected
        /// one.
        /// </summary>
        readonly ComboBox cboTarget = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 230, Margin = new Padding(6, 2, 0, 0) };

        /// <summary>
        /// Both lists are replaced as a whole when a scan completes and are never changed in place.
        /// Fill, the selection handler and SelectBadNotifs read whatever the latest scan produced.
        /// </summary>
        List<Item> items = new List<Item>();
        List<Profile> profiles = new List<Profile>();

        public BrowserView()
        {
            // Multi-select lets the repair buttons act on several rows at once with Ctrl or Shift.
            list.MultiSelect = true;
            list.ShowGroups = true;
            list.ShowItemToolTips = true;

            // The results card takes 68% of the free height, the action card a fixed 176 px, and
            // the log 32%.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 68));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 176));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 32));

            // The top row holds the summary, the filter checkbox and the target combo. The list
            // fills the rest.
            var tabl = new TableLayoutPanel { ColumnCount = 1, RowCount = 2 };
            tabl.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tabl.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            row.Controls.Add(summary);
            row.Controls.Add(chkOnly);
            row.Controls.Add(new Label { Text = "화면 열기 대상:", AutoSize = true, ForeColor = Brand.Muted, Margin = new Padding(18, 6, 0, 0) });
            row.Controls.Add(cboTarget);
            tabl.Controls.Add(row, 0, 0);
            tabl.Controls.Add(list, 0, 1);

            var actions = new FlowLayoutPanel { AutoSize = true, Width = 900, WrapContents = true };
            actions.Controls.Add(Btn("다시 검사", false, Scan));
            // Selects rows only. Nothing changes until one of the edit buttons below is pressed.
            actions.Controls.Add(Btn("의심 알림 모두 선택", false, () => SelectBadNotifs()));
            actions.Controls.Add(Btn("선택 알림 삭제", true, () => EditNotifs(false)));
            actions.Controls.Add(Btn("선택 알림 차단", false, () => EditNotifs(true)));
            actions.Controls.Add(Btn("알림 백업 되돌리기", false, RestoreBackup));
            actions.Controls.Add(Btn("확장 프로그램 화면", false, () => OpenPage("extensions")));
            actions.Controls.Add(Btn("알림 설정 화면", false, () => OpenPage("settings/content/notifications")));
            actions.Controls.Add(Btn("설정 초기화 화면", false, () => OpenPage("settings/reset")));
            // Runs elevated, because HKLM policy values cannot be removed with normal rights.
            actions.Controls.Add(Btn("선택 정책 삭제 (관리자)", false, RemovePolicies));

            var side = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false };
            side.Controls.Add(actions);
            side.Controls.Add(Hint("화면 구석에 뜨는 광고 창은 대부분 '알림 허용 사이트' 때문입니다. 모르는 사이트를 골라 [선택 알림 삭제]를 누르세요 (브라우저를 모두 닫은 상태에서만 가능, 백업 자동 저장). '차단'은 그 사이트가 다시 묻지 못하게 합니다. 확장 프로그램과 시작 페이지는 안전을 위해 직접 지우지 않고 브라우저 화면을 열어 드립니다. '의심'은 참고용이며 확정이 아닙니다. 여러 개는 Ctrl·Shift로 선택합니다.", 900));

            root.Controls.Add(Card("검사 결과", tabl), 0, 0);
            root.Controls.Add(Card("정리", side), 0, 1);
            root.Controls.Add(Card("작업 기록", LogBox), 0, 2);
            Controls.Add(root);

            // Toggling the filter only redraws from `items` and does not rescan.
            chkOnly.CheckedChanged += (s, e) => Fill();
            // Keeps the combo target in step with the first selected row, so the page buttons and
            // the restore button act on that row's browser and profile.
            list.SelectedIndexChanged += (s, e) =>
            {
                if (list.SelectedItems.Count == 0) return;
                var it = (Item)list.SelectedItems[0].Tag;
                // Notification, extension and start-page items carry their profile, so it is
                // selected directly.
                if (it.P != null) cboTarget.SelectedItem = it.P;
                else
                {
                    // Policy items have no profile, so the first profile of the same browser is
                    // used. It is applied only when the combo is not already on some profile of
                    // that browser, so the user's choice among that browser's profiles is kept.
                    var pr = profiles.FirstOrDefault(x => x.B == it.B);
                    if (pr != null && !(cboTarget.SelectedItem is Profile && ((Profile)cboTarget.SelectedItem).B == it.B)) cboTarget.SelectedItem = pr;
                }
            };
            // The first scan runs when the view loads, and it is read-only.
            Load += (s, e) =>
            {
                Log("브라우저 정리: 크롬·엣지·웨일을 검사합니다. (검사는 아무것도 바꾸지 않습니다)");
                Scan();
            };
        }

        // ---------- 검사 ----------

        void Scan()
        {
            // Results go into local lists, so the shown list and the combo keep the previous data
            // until the completion delegate swaps these in.
            var found = new List<Item>();
            var profs = new List<Profile>();
            RunBusy("브라우저 검사 중", delegate
            {
                string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                foreach (var b in Browsers)
                {
                    b.Exe = FindExe(b);
                    string data = Path.Combine(local, b.DataDir);
                    if (Directory.Exists(data))
                    {
                        // Sorted so profiles appear in a stable order on each scan.
                        foreach (string dir in Directory.GetDirectories(data).OrderBy(d => d))
                        {
                            string name = Path.GetFileName(dir);
                            // Only "Default" and "Profile N" folders that have a Preferences file
                            // count. Other folders in User Data, such as "Guest Profile" or
                            // "System Profile", are skipped.
                            if (name != "Default" && !name.StartsWith("Profile ", StringComparison.OrdinalIgnoreCase)) continue;
                            if (!File.Exists(Path.Combine(dir, "Preferences"))) continue;
                            var p = new Profile { B = b, Dir = name, Path = dir, Display = name };
                            profs.Add(p);
                            // An unreadable profile is logged and skipped, and the remaining
                            // profiles and the policy read still run.
                            try { ScanProfile(p, found); }
                            catch (Exception ex) { Log("⚠ " + p + " 프로필을 읽지 못했습니다: " + ex.Message); }
                        }
                    }
                    try
                    {
                        // Both hives are read. Their items differ in RegRoot, which decides the
                        // owner text in Fill and the target hive in RemovePolicies.
                        ReadPolicy(Registry.LocalMachine, "HKLM", b, b.PolicyKey, 0, found);
                        ReadPolicy(Registry.CurrentUser, "HKCU", b, b.PolicyKey, 0, found);
                    }
                    catch (Exception ex) { Log("⚠ " + b.Name + " 정책을 읽지 못했습니다: " + ex.Message); }
                }
            }, delegate
            {
                items = found; profiles = profs;
                var prev = cboTarget.SelectedItem;
                cboTarget.Items.Clear();
                foreach (var p in profs) cboTarget.Items.Add(p);
                // Profile objects are new on every scan, so the old selection is matched by its
                // ToString text. If the display name changed, or the profile is gone, the first
                // profile is chosen.
                var mine = prev == null ? null : profs.FirstOrDefault(p => p.ToString() == prev.ToString());
                if (mine != null) cboTarget.SelectedItem = mine;
                else if (profs.Count > 0) cboTarget.SelectedIndex = 0;
                Fill(log: true);
            });
        }

        /// <summary>
        /// Returns null only for a missing file. Parse errors from JParser propagate to the caller.
        /// </summary>
        static J LoadJson(string file)
        {
            if (!File.Exists(file)) return null;
            return JParser.Parse(File.ReadAllText(file, Encoding.UTF8));
        }

        void ScanProfile(Profile p, List<Item> outp)
        {
            // Preferences errors propagate to Scan's catch. Secure Preferences is optional, and
            // any failure there leaves `sec` null.
            var pref = LoadJson(Path.Combine(p.Path, "Preferences"));
            J sec = null;
            try { sec = LoadJson(Path.Combine(p.Path, "Secure Preferences")); } catch { /* Preferences 만으로 검사 */ }
            if (pref == null) return;

            // A profile named "업무" in folder "Profile 2" displays as "업무 (Profile 2)". For Default
            // it is just the name, and without a name the folder name stays.
            string pname = Sv(pref.Path("profile", "name"));
            if (pname.Length > 0) p.Display = pname + (p.Dir == "Default" ? "" : " (" + p.Dir + ")");

            // ① 알림 허용 사이트
            var notif = pref.Path("profile", "content_settings", "exceptions", "notifications");
            if (notif != null && notif.M != null)
            {
                foreach (var kv in notif.M)
                {
                    // Only entries whose setting is 1 are listed. Blocked (2) entries are skipped,
                    // and so are entries with no number, because they default to 0.
                    if (Nv(kv.Value.Get("setting"), 0) != 1) continue; // 1 = 허용
                    string host = HostOf(kv.Key);
                    var it = new Item { Kind = "N", B = p.B, P = p, Key = kv.Key, Name = host.Length > 0 ? host : kv.Key, Detail = kv.Key.Split(',')[0] };
                    // The known-host test runs first. "push.naver.com" ends in ".naver.com" and so
                    // is graded 0, even though "push" matches BadNotifHost.
                    if (IsGood(host)) { it.Level = 0; it.Verdict = "잘 알려진 사이트"; }
                    else if (BadNotifHost.IsMatch(host)) { it.Level = 2; it.Verdict = "광고 알림 의심 — 삭제 권장"; }
                    else { it.Level = 1; it.Verdict = "확인 필요 — 모르는 사이트면 삭제"; }
                    outp.Add(it);
                }
            }

            // ② 확장 프로그램 (Secure Preferences 의 설정을 먼저 본다)
            J settings = sec != null ? sec.Path("extensions", "settings") : null;
            // The extension settings in Secure Preferences win, and Preferences is used only when
            // that file or branch is missing.
            if (settings == null) settings = pref.Path("extensions", "settings");
            var seen = new HashSet<string>();
            string extDir = Path.Combine(p.Path, "Extensions");
            if (Directory.Exists(extDir))
            {
                foreach (string idDir in Directory.GetDirectories(extDir))
                {
                    string id = Path.GetFileName(idDir);
                    // Only 32-character folder names are treated as extension IDs.
                    if (id.Length != 32) continue;
                    // Among the version folders that hold a manifest.json, the one written most
                    // recently is used.
                    string ver = Directory.GetDirectories(idDir).Where(d => File.Exists(Path.Combine(d, "manifest.json"))).OrderByDescending(Directory.GetLastWriteTimeUtc).FirstOrDefault();
                    if (ver == null) continue;
                    // IDs found on disk are remembered, so the loop over settings below does not
                    // list them a second time.
                    seen.Add(id);
                    // A failure for one extension still produces a level-1 row with the error
                    // text, and the other extensions continue.
                    try { outp.Add(MakeExt(p, id, ver, settings != null ? settings.Get(id) : null)); }
                    catch (Exception ex) { outp.Add(new Item { Kind = "E", B = p.B, P = p, Name = id, Level = 1, Verdict = "확인 필요 — 정보를 읽지 못함", Detail = ex.Message }); }
                }
            }
            // 프로필 폴더 밖(로컬 폴더)에서 설치된 항목
            if (settings != null && settings.M != null)
            {
                foreach (var kv in settings.M)
                {
                    // This pass adds only location-4 entries that were not found in the profile's
                    // Extensions folder.
                    if (seen.Contains(kv.Key) || Nv(kv.Value.Get("location"), 0) != 4) continue; // 4=로컬 폴더
                    string path = Sv(kv.Value.Get("path"));
                    // The entry must name an absolute folder that still has a manifest.json.
                    // Otherwise it is skipped.
                    if (path.Length == 0 || !Path.IsPathRooted(path) || !File.Exists(Path.Combine(path, "manifest.json"))) continue;
                    try { outp.Add(MakeExt(p, kv.Key, path, kv.Value)); } catch { /* 무시 */ }
                }
            }

            // ③ 시작 페이지 · 홈 · 기본 검색엔진
            Func<string[], J> getp = ks =>
            {
                // Like the extension settings, a Secure Preferences value takes priority over the
                // one in Preferences.
                var v = sec != null ? sec.Path(ks) : null;
                return v != null ? v : pref.Path(ks);
            };
            // A missing value defaults to 5. Only 4 with a non-empty startup_urls list produces
            // page items. Otherwise one normal row is shown: 1 reads as "continue previous tabs",
            // and any other value reads as "new tab".
            double restore = Nv(getp(new[] { "session", "restore_on_startup" }), 5);
            var starts = getp(new[] { "session", "startup_urls" });
            if (restore == 4 && starts != null && starts.A != null && starts.A.Count > 0)
                foreach (var u in starts.A) outp.Add(PageItem(p, "시작 페이지", Sv(u)));
            else
                outp.Add(new Item { Kind = "S", B = p.B, P = p, Name = "시작 화면: " + (restore == 1 ? "이전 탭 이어서 열기" : "새 탭"), Verdict = "정상", Detail = "" });
            string home = Sv(getp(new[] { "homepage" }));
            // The home button is listed only when homepage_is_newtabpage is explicitly false. A
            // missing flag defaults to 1, which hides it.
            if (home.Length > 0 && Nv(getp(new[] { "homepage_is_newtabpage" }), 1) == 0) outp.Add(PageItem(p, "홈 버튼", home));
            var dse = getp(new[] { "default_search_provider_data", "template_url_data" });
            // Only an object-valued template counts as a custom search engine. Anything else is
            // reported as the browser default.
            if (dse != null && dse.T == 'o')
            {
                string surl = Sv(dse.Get("url"));
                var it = PageItem(p, "기본 검색엔진", surl);
                it.Name = "기본 검색엔진: " + Sv(dse.Get("short_name"));
                // HostOf returns "" for a "{…}" template URL, so PageItem would grade it 1. This
                // overrides it to 0.
                if (surl.StartsWith("{google:baseURL}")) { it.Level = 0; it.Verdict = "정상으로 보임"; }
                outp.Add(it);
            }
            else outp.Add(new Item { Kind = "S", B = p.B, P = p, Name = "기본 검색엔진: 브라우저 기본값", Verdict = "정상", Detail = "" });
        }

        /// <summary>
        /// Builds one start, home or search row. The row name shows the host when one can be
        /// parsed, and the full URL otherwise.
        /// </summary>
        static Item PageItem(Profile p, string what, string url)
        {
            string host = HostOf(url);
            var it = new Item { Kind = "S", B = p.B, P = p, Name = what + ": " + (host.Length > 0 ? host : url), Detail = url };
            // The known-host check uses the host, but BadPageHost is matched against the whole
            // URL, so words in the path or query count too.
            if (IsGood(host)) { it.Level = 0; it.Verdict = "정상으로 보임"; }
            else if (BadPageHost.IsMatch(url)) { it.Level = 2; it.Verdict = "가로채기 의심 — 설정 초기화 권장"; }
            else { it.Level = 1; it.Verdict = "확인 필요 — 직접 바꾼 게 아니면 되돌리기"; }
            return it;
        }

        /// <summary>
        /// Errors in reading or parsing the manifest propagate, and both callers catch them. A null
        /// `st` means the ID has no settings entry.
        /// </summary>
        static Item MakeExt(Profile p, string id, string dir, J st)
        {
            string manText = File.ReadAllText(Path.Combine(dir, "manifest.json"), Encoding.UTF8);
            J man = JParser.Parse(manText);
            string name = Sv(man.Get("name"));
            // A localized name such as "__MSG_appName__" is resolved through LocaleName with key
            // "appName". If no locale file has it, the raw placeholder stays as the name.
            var m = Regex.Match(name, @"^__MSG_(.+)__$");
            if (m.Success) name = LocaleName(dir, m.Groups[1].Value, Sv(man.Get("default_locale"))) ?? name;

            // Without a settings entry the location defaults to 1, so none of the location
            // branches below apply.
            double loc = Nv(st != null ? st.Get("location") : null, 1);
            bool disabled = false;
            if (st != null)
            {
                var dr = st.Get("disable_reasons");
                // Disabled when state is 0, when disable_reasons is a non-empty array, or when
                // disable_reasons is a positive number.
                disabled = Nv(st.Get("state"), 1) == 0 || (dr != null && (dr.T == 'a' ? dr.A.Count > 0 : Nv(dr, 0) > 0));
            }
            // This is a plain text search over the whole manifest, not a parse of the permission
            // lists.
            bool allUrls = manText.Contains("<all_urls>") || manText.Contains("://*/*");

            var it = new Item { Kind = "E", B = p.B, P = p, Name = name + (disabled ? "  (꺼짐)" : "") };
            it.Detail = "ID " + id + " · 버전 " + Sv(man.Get("version")) + (allUrls ? " · 모든 사이트 내용 접근" : "") + (loc == 4 ? " · " + dir : "");
            // The checks are ordered. The built-in ID list and locations 5 and 10 come first, so
            // name words can't flag those. Locations 7, 9 (policy), 4, 8 (unpacked folder, command
            // line) and 2, 3, 6 then decide before the name is looked at.
            if (Array.Exists(BuiltInExt, x => x == id) || loc == 5 || loc == 10) { it.Level = 0; it.Verdict = "브라우저 기본 항목"; }
            else if (loc == 7 || loc == 9) { it.Level = 2; it.Verdict = "의심 — 정책으로 강제 설치됨 (직접 제거 불가)"; }
            else if (loc == 4 || loc == 8) { it.Level = 2; it.Verdict = "의심 — 스토어가 아닌 폴더에서 설치됨"; }
            else if (loc == 3 || loc == 6 || loc == 2) { it.Level = 1; it.Verdict = "확인 필요 — 다른 프로그램이 설치함"; }
            else if (Array.Exists(BadExtWords, w => name.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0)) { it.Level = 2; it.Verdict = "의심 — 광고·검색 변경에 흔한 이름"; }
            else if (st == null) { it.Level = 0; it.Verdict = "설치 파일만 남음 (목록에 없음)"; }
            else { it.Level = 0; it.Verdict = disabled ? "꺼져 있음" : "특이 사항 없음"; }
            // 이미 꺼져 있으면 위험도를 낮춘다
            if (disabled && it.Level == 2) it.Level = 1;
            // Kind "E" rows always carry the profile, so Fill shows the profile name as the owner.
            return it;
        }

        /// <summary>
        /// Tries "ko", then the manifest's default locale, then the English variants. Empty or null
        /// entries are skipped, and a missing, unreadable or malformed file just moves on to the
        /// next locale.
        /// </summary>
        static string LocaleName(string dir, string key, string defLocale)
        {
            foreach (var loc in new[] { "ko", defLocale, "en", "en_US", "en_GB" })
            {
                if (string.IsNullOrEmpty(loc)) continue;
                string f = Path.Combine(dir, "_locales", loc, "messages.json");
                try
                {
                    if (!File.Exists(f)) continue;
                    var j = JParser.Parse(File.ReadAllText(f, Encoding.UTF8));
                    if (j.M == null) continue;
                    // Message keys are compared case-insensitively. The first non-empty "message"
                    // wins, and if none is found the result is null.
                    foreach (var kv in j.M)
                        if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase))
                        {
                            string msg = Sv(kv.Value.Get("message"));
                            if (msg.Length > 0) return msg;
                        }
                }
                catch { /* 다음 언어 */ }
            }
            return null;
        }

        /// <summary>
        /// Lists every named value under the policy key and its subkeys, down to three levels below
        /// PolicyKey (depth 0 to 3). A missing key adds nothing.
        /// </summary>
        static void ReadPolicy(RegistryKey root, string rootName, Browser b, string path, int depth, List<Item> outp)
        {
            using (RegistryKey k = root.OpenSubKey(path))
            {
                if (k == null) return;
                // rel is the path below PolicyKey. It is "" at the top and, for example,
                // "ExtensionInstallForcelist" or "Recommended\\ExtensionSettings" below it.
                string rel = path.Length > b.PolicyKey.Length ? path.Substring(b.PolicyKey.Length + 1) : "";
                foreach (string vn in k.GetValueNames())
                {
                    // The unnamed default value is skipped.
                    if (vn.Length == 0) continue;
                    // Kept unexpanded, so %VAR% text shows exactly as stored. A missing value
                    // reads as "".
                    object v = k.GetValue(vn, "", RegistryValueOptions.DoNotExpandEnvironmentNames);
                    // Multi-string data is joined with commas, and binary data is not shown.
                    string show = v is string[] ? String.Join(", ", (string[])v) : v is byte[] ? "(이진 데이터)" : Convert.ToString(v);
                    // Inside a subkey, the key name decides the grade.
                    // ExtensionInstallForcelist\\1 is graded by "ExtensionInstallForcelist", and
                    // Recommended\\ExtensionSettings by "ExtensionSettings".
                    string head = rel.Length == 0 ? vn : rel.Split('\\').Last(s => s.Length > 0);
                    // Recommended 바로 아래 값은 값 이름으로 판정한다
                    if (String.Equals(rel.Split('\\')[0], "Recommended", StringComparison.OrdinalIgnoreCase) && rel.IndexOf('\\') < 0) head = vn;
                    // A match gives level 2. Every other policy value still gets level 1, never 0.
                    bool bad = HijackPolicy.IsMatch(head);
                    outp.Add(new Item
                    {
                        Kind = "P", B = b, RegRoot = rootName, RegPath = path, RegValue = vn,
                        Name = (rel.Length == 0 ? "" : rel + "\\") + vn,
                        Detail = show + "   [" + rootName + "\\" + path + "]",
                        Level = bad ? 2 : 1, Verdict = bad ? "의심 — 브라우저를 강제로 바꾸는 정책" : "확인 필요 — 회사 PC가 아니면 없어야 함"
                    });
                }
                // Recursion builds child paths from `path`, so rel and RegPath always stay
                // relative to the same root hive.
                if (depth < 3) foreach (string sub in k.GetSubKeyNames()) ReadPolicy(root, rootName, b, path + "\\" + sub, depth + 1, outp);
            }
        }

        /// <summary>
        /// Checks the App Paths default value in HKCU, then in HKLM, and only then the fixed
        /// guesses. Null means OpenPage can only show the address for the user to type.
        /// </summary>
        static string FindExe(Browser b)
        {
            string exeName = b.Proc + ".exe";
            foreach (var root in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                try
                {
                    using (RegistryKey k = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + exeName))
                    {
                        string v = k == null ? null : k.GetValue(null) as string;
                        if (!String.IsNullOrEmpty(v))
                        {
                            // App Paths values may be stored in quotes, which would make
                            // File.Exists fail.
                            v = v.Trim('"');
                            if (File.Exists(v)) return v;
                        }
                    }
                }
                catch { /* 다음 경로 */ }
            }
            foreach (string g in b.ExeGuess)
            {
                string x = Environment.ExpandEnvironmentVariables(g);
                if (File.Exists(x)) return x;
            }
            return null;
        }

        static string HostOf(string url)
        {
            try
            {
                string s = (url ?? "").Split(',')[0].Replace("[*.]", "").Trim();
                if (s.Length == 0 || s.StartsWith("{")) return "";
                if (s.IndexOf("://", StringComparison.Ordinal) < 0) s = "http://" + s;
                return new Uri(s).Host.ToLowerInvariant();
            }
            catch { return ""; }
        }

        static bool IsGood(string host)
        {
            // Matches a listed domain exactly or as a dot-separated suffix. "mail.google.com"
            // matches "google.com", but "notgoogle.com" does not. The comparison is ordinal and
            // relies on HostOf's lowercasing, so an empty host is never good.
            return host.Length > 0 && Array.Exists(GoodHosts, g => host == g || host.EndsWith("." + g, StringComparison.Ordinal));
        }

        void Fill(bool log = false)
        {
            // The group order is fixed, and gname is indexed in parallel with groups.
            string[] groups = { "N", "E", "S", "P" };
            string[] gname = { "알림 허용 사이트 (광고 창의 가장 흔한 원인)", "확장 프로그램", "시작 페이지 · 홈 · 검색엔진", "강제 정책 (레지스트리)" };
            list.BeginUpdate();
            list.Items.Clear();
            list.Groups.Clear();
            for (int g = 0; g < groups.Length; g++)
            {
                var grp = new ListViewGroup(gname[g]);
                list.Groups.Add(grp);
                // Inside each group, suspect rows come first, then by browser name and item name.
                foreach (var it in items.Where(i => i.Kind == groups[g]).OrderByDescending(i => i.Level).ThenBy(i => i.B.Name).ThenBy(i => i.Name))
                {
                    // The filter hides only level-0 rows, so level 1 and level 2 stay visible.
                    if (chkOnly.Checked && it.Level == 0) continue;
                    // Items without a profile are policy rows. HKLM values apply to all users, and
                    // HKCU values to the current user.
                    string owner = it.B.Name + (it.P != null ? " · " + it.P.Display : " · " + (it.RegRoot == "HKLM" ? "모든 사용자" : "현재 사용자"));
                    var li = new ListViewItem(new[] { it.Name, owner, it.Verdict, it.Detail }, grp) { Tag = it, ToolTipText = it.Detail };
                    li.ForeColor = it.Level == 2 ? Brand.Error : (it.Level == 1 ? Brand.Warn : Brand.Muted);
                    list.Items.Add(li);
                }
            }
            list.EndUpdate();

            // The counts cover every item, including rows hidden by the filter.
            int nCount = items.Count(i => i.Kind == "N");
            int nBad = items.Count(i => i.Kind == "N" && i.Level > 0);
            int eCount = items.Count(i => i.Kind == "E");
            // Extensions count only level 2, while notifications and start or search rows count
            // every level above 0.
            int eBad = items.Count(i => i.Kind == "E" && i.Level == 2);
            int sBad = items.Count(i => i.Kind == "S" && i.Level > 0);
            int pCount = items.Count(i => i.Kind == "P");
            if (profiles.Count == 0)
            {
                summary.Text = "크롬·엣지·웨일 사용 기록을 찾지 못했습니다.";
                summary.ForeColor = Brand.Muted;
            }
            else
            {
                summary.Text = "알림 허용 " + nCount + "곳 (확인 필요 " + nBad + ") · 확장 " + eCount + "개 (의심 " + eBad + ") · 시작·검색 확인 " + sBad + " · 강제 정책 " + pCount;
                bool hot = items.Any(i => i.Level == 2);
                // The summary is red if any item is level 2, amber if a notification or start row
                // needs checking or any policy exists, and green otherwise.
                summary.ForeColor = hot ? Brand.Error : ((nBad + sBad + pCount) > 0 ? Brand.Warn : Color.FromArgb(0x16, 0x80, 0x3D));
            }
            // Advice lines are logged only after a scan, not when the filter is toggled.
            if (!log) return;
            Log(summary.Text);
            if (nBad > 0) Log("→ 모르는 알림 사이트는 [의심 알림 모두 선택] 후 [선택 알림 삭제]로 정리하세요.");
            if (eBad > 0) Log("→ 의심 확장 프로그램은 [확장 프로그램 화면]을 열어 직접 '삭제'를 누르세요. (직접 설치해 쓰는 것이면 그대로 두세요)");
            if (sBad > 0) Log("→ 시작 페이지·검색엔진이 바뀌었다면 [설정 초기화 화면]에서 '설정을 기본값으로 복원'을 누르세요. (즐겨찾기·비밀번호는 유지됩니다)");
            if (pCount > 0) Log("⚠ 강제 정책이 있습니다. 회사·학교에서 관리하는 PC가 아니라면 광고 프로그램이 넣은 것일 수 있습니다.");
        }

        void SelectBadNotifs()
        {
            int n = 0;
            foreach (ListViewItem li in list.Items)
            {
                var it = (Item)li.Tag;
                // Every visible row is set, so earlier selections outside the level-1 and level-2
                // notification rows are cleared. Rows hidden by the filter are level 0 and would
                // not qualify anyway.
                li.Selected = it.Kind == "N" && it.Level > 0;
                if (li.Selected) n++;
            }
            list.Focus();
            Log(n > 0 ? n + "곳을 선택했습니다. 쓰시는 사이트가 섞여 있지 않은지 확인한 뒤 [선택 알림 삭제]를 누르세요." : "확인이 필요한 알림 사이트가 없습니다.");
        }

        // ---------- 브라우저 화면 열기 ----------

        void OpenPage(string page)
        {
            // Uses the combo's profile, which the list-selection handler keeps in step.
            var p = cboTarget.SelectedItem as Profile;
            if (p == null) { Info("열 브라우저가 없습니다. 먼저 [다시 검사]를 눌러 주세요."); return; }
            if (p.B.Exe == null)
            {
                Info(p.B.Name + " 실행 파일을 찾지 못했습니다. 브라우저를 직접 열고 주소창에 아래 주소를 입력하세요.\n\n" + p.B.Scheme + "://" + page);
                return;
            }
            Sys.OpenShell(p.B.Exe, "--profile-directory=\"" + p.Dir + "\" " + p.B.Scheme + "://" + page);
            Log("→ " + p + ": " + p.B.Scheme + "://" + page + " 화면을 열었습니다. (안 열리면 주소창에 직접 입력하세요)");
        }

        // ---------- 실행 중 검사 ----------

        static bool IsRunning(Browser b)
        {
            // Process objects are disposed right after counting. Any failure in the query reads as
            // not running.
            try { var pr = Process.GetProcessesByName(b.Proc); foreach (var x in pr) x.Dispose(); return pr.Length > 0; }
            catch { return false; }
        }

        /// <summary>
        /// Distinct makes a browser with several selected items appear once in the message. Returns
        /// true only when none of them is running.
        /// </summary>
        bool EnsureClosed(IEnumerable<Browser> bs)
        {
            var running = bs.Distinct().Where(IsRunning).ToList();
            if (running.Count == 0) return true;
            Info(string.Join(", ", running.Select(b => b.Name).ToArray()) + " 브라우저가 실행 중입니다.\n\n"
                + "실행 중에 고치면 브라우저가 종료될 때 원래대로 덮어써 버립니다. 창을 모두 닫고 다시 눌러 주세요.\n\n"
                + "창을 닫았는데도 이 안내가 나오면 백그라운드에 남아 있는 것입니다.\n"
                + "→ 작업 표시줄 오른쪽 아래(^) 아이콘에서 종료하거나, 작업 관리자(Ctrl+Shift+Esc)에서 "
                + string.Join("/", running.Select(b => b.Proc + ".exe").ToArray()) + " 를 '작업 끝내기' 하세요.");
            return false;
        }

        // ---------- Preferences 고치기 ----------

        static readonly string[] NotifPath = { "profile", "content_settings", "exceptions", "notifications" };
        /// <summary>
        /// Each byte maps to exactly one char, so string offsets equal file byte offsets, and
        /// writing the string back reproduces every untouched byte.
        /// </summary>
        static readonly Encoding RawBytes = Encoding.GetEncoding(28591); // ISO-8859-1: 바이트 → 문자 1:1, 손실 없음

        /// <summary>
        /// Shared by EditPrefs, which writes the backups, and RestoreBackup, which finds them and
        /// cuts their timestamp out of the name.
        /// </summary>
        const string BackupTag = ".drasario-backup-";

        void EditNotifs(bool block)
        {
            // Only notification rows in the selection are used, and extension, start or policy
            // rows are ignored.
            var sel = list.SelectedItems.Cast<ListViewItem>().Select(li => (Item)li.Tag).Where(i => i.Kind == "N").ToList();
            if (sel.Count == 0) { Info("'알림 허용 사이트' 목록에서 정리할 사이트를 고르세요."); return; }
            if (!EnsureClosed(sel.Select(i => i.B))) return;

            // The preview shows at most 12 sites, and with 15 selected it ends with "… 외 3곳".
            string preview = String.Join("\n", sel.Take(12).Select(i => "  · " + i.Name + "  (" + i.B.Name + ")").ToArray()) + (sel.Count > 12 ? "\n  … 외 " + (sel.Count - 12) + "곳" : "");
            if (!Confirm("아래 " + sel.Count + "곳의 알림 권한을 " + (block ? "'차단'으로 바꿀까요?" : "삭제할까요?") + "\n\n" + preview + "\n\n고치기 전에 설정 파일을 백업하며, [알림 백업 되돌리기]로 복구할 수 있습니다.", false)) return;

            RunBusy(block ? "알림 차단 중" : "알림 권한 삭제 중", delegate
            {
                // Grouping by profile edits each Preferences file once, even when many of its
                // sites were selected.
                foreach (var grp in sel.GroupBy(i => i.P))
                {
                    try
                    {
                        // Checked again here because the browser may have been reopened while the
                        // confirm dialog was up.
                        if (IsRunning(grp.Key.B)) { Log("✗ " + grp.Key + ": 브라우저가 다시 실행되어 건너뜁니다."); continue; }
                        string backup;
                        int n = EditPrefs(grp.Key, grp.Select(i => i.Key).ToList(), block, out backup);
                        Log(n == 0 ? "⚠ " + grp.Key + ": 바꿀 항목을 찾지 못했습니다. (이미 정리됨)" :
                            "✓ " + grp.Key + ": 알림 " + n + "곳 " + (block ? "차단" : "삭제") + " 완료. 백업: " + backup);
                    }
                    catch (Exception ex) { Log("✗ " + grp.Key + ": 고치지 못했습니다 (원본은 그대로입니다): " + ex.Message); }
                }
            }, Scan);
        }

        /// <summary>
        /// 원문을 보존하면서 해당 항목만 고친다. 삭제는 키 전체를 지우고, 차단은 그 안의 setting 값만 2 로 바꾼다.
        /// 저장 직전에 결과를 다시 파싱해 항목 수를 확인하고, 실패하면 쓰지 않는다.
        /// </summary>
        static int EditPrefs(Profile p, List<string> keys, bool block, out string backup)
        {
            backup = null;
            string file = Path.Combine(p.Path, "Preferences");
            // The text is kept in raw byte form, so J offsets can be spliced straight back into
            // the file.
            string text = RawBytes.GetString(File.ReadAllBytes(file));
            var root = JParser.Parse(text).Path(NotifPath);
            if (root == null || root.T != 'o') throw new Exception("알림 설정을 찾지 못했습니다.");
            // The parser reads this file as ISO-8859-1, so a UTF-8 site key shows up as one char
            // per byte. The requested keys, which came from the UTF-8 scan, are converted the same
            // way so that they compare equal.
            var targets = new HashSet<string>(keys.Select(k => RawBytes.GetString(Encoding.UTF8.GetBytes(k))));

            var sb = new StringBuilder();
            int changed = 0, kept = 0;
            // Rebuilds the object body from the original text: each kept entry is copied verbatim
            // from its key's opening quote to the end of its value. Deleted entries are skipped,
            // and the commas are re-inserted, so only the whitespace between entries changes.
            for (int i = 0; i < root.M.Count; i++)
            {
                var kv = root.M[i];
                int keyStart = root.KS[i];
                string seg = text.Substring(keyStart, kv.Value.E - keyStart);
                if (targets.Contains(kv.Key))
                {
                    // In delete mode the entry is counted and left out of the rebuilt body.
                    if (!block) { changed++; continue; }
                    var setting = kv.Value.Get("setting");
                    if (setting != null && setting.T == 'n')
                    {
                        // Splices "2" over the number's [S,E) range, so `"setting": 1` becomes
                        // `"setting": 2` and the rest of the entry stays unchanged. Entries
                        // without a numeric setting are kept as they are and not counted.
                        seg = text.Substring(keyStart, setting.S - keyStart) + "2" + text.Substring(setting.E, kv.Value.E - setting.E);
                        changed++;
                    }
                }
                if (kept++ > 0) sb.Append(',');
                sb.Append(seg);
            }
            // When nothing matched, the file stays untouched and no backup is made.
            if (changed == 0) return 0;
            // root.S is the position of the object's "{", and root.E is just past its "}". Text
            // outside the notifications object is copied unchanged.
            string newText = text.Substring(0, root.S) + "{" + sb + "}" + text.Substring(root.E);

            // 저장 전 검증: 전체가 다시 파싱되고 남은 항목 수가 맞아야 한다
            var check = JParser.Parse(newText).Path(NotifPath);
            // The whole new text must parse, and the object must hold exactly `kept` entries.
            // Otherwise the exception leaves the original file as it was.
            if (check == null || check.T != 'o' || check.M.Count != kept) throw new Exception("고친 내용 검증에 실패해 저장하지 않았습니다.");

            // The backup name carries a second-resolution timestamp. If that name exists, "-2",
            // "-3" and so on are appended until it is free.
            backup = file + BackupTag + DateTime.Now.ToString("yyyyMMdd-HHmmss");
            int seq = 2;
            while (File.Exists(backup)) backup = file + BackupTag + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + (seq++);
            // The copy refuses to overwrite and happens before the write, so a failed copy leaves
            // the file unchanged.
            File.Copy(file, backup, false);
            // Written back through the same byte mapping, so every character becomes its original
            // byte.
            File.WriteAllBytes(file, RawBytes.GetBytes(newText));
            return changed;
        }

        void RestoreBackup()
        {
            var p = cboTarget.SelectedItem as Profile;
            if (p == null) { Info("위쪽 '화면 열기 대상'에서 되돌릴 브라우저·프로필을 고르세요."); return; }
            string file = Path.Combine(p.Path, "Preferences");
            string latest = null;
            // Backup names are sorted in descending order, so the newest timestamp comes first. A
            // listing failure counts as having no backup.
            try { latest = Directory.GetFiles(p.Path, "Preferences" + BackupTag + "*").OrderByDescending(f => f).FirstOrDefault(); } catch { }
            if (latest == null) { Info(p + "\n\n이 프로그램이 만든 백업이 없습니다."); return; }
            if (!EnsureClosed(new[] { p.B })) return;
            // The part after "Preferences" plus the tag is the timestamp, with any "-N" suffix.
            string when = Path.GetFileName(latest).Substring("Preferences".Length + BackupTag.Length);
            if (!Confirm(p + "\n\n설정 파일을 백업 시점(" + when + ")으로 되돌릴까요?\n그 뒤에 브라우저에서 바꾼 설정은 사라집니다. 지금 상태도 따로 보관해 둡니다.", true)) return;
            RunBusy("백업으로 되돌리는 중", delegate
            {
                // Checked again because the browser may have started since the confirmation.
                if (IsRunning(p.B)) { Log("✗ 브라우저가 실행 중이라 되돌리지 않았습니다."); return; }
                // The current file is copied first, so the restore itself can be undone by hand.
                string keep = file + ".drasario-before-restore-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
                File.Copy(file, keep, true);
                File.Copy(latest, file, true);
                Log("✓ " + p + ": " + when + " 백업으로 되돌렸습니다. (되돌리기 전 상태: " + keep + ")");
            }, Scan);
        }

        /// <summary>
        /// This builds a PowerShell single-quoted literal, where a quote is written twice. PowerShell
        /// also takes the curly single quotes as quotes, so each kind is doubled: a'b becomes 'a''b',
        /// a’b becomes 'a’’b'. Null becomes ''.
        /// </summary>
        static string Lit(string s) { return Sys.PsLiteral(s); }

        void RemovePolicies()
        {
            // Only selected policy rows are used.
            var sel = list.SelectedItems.Cast<ListViewItem>().Select(li => (Item)li.Tag).Where(i => i.Kind == "P").ToList();
            if (sel.Count == 0) { Info("'강제 정책' 목록에서 지울 항목을 고르세요.\n(목록에 없으면 강제 정책이 없는 것입니다)"); return; }
            string preview = String.Join("\n", sel.Take(12).Select(i => "  · " + i.B.Name + ": " + i.Name).ToArray()) + (sel.Count > 12 ? "\n  … 외 " + (sel.Count - 12) + "개" : "");
            if (!Confirm("아래 정책 " + sel.Count + "개를 레지스트리에서 지울까요?\n\n" + preview + "\n\n"
                + "⚠ 회사·학교에서 관리하는 PC라면 지우지 마세요. (보안 설정이 풀릴 수 있습니다)\n"
                + "지우기 전에 .reg 파일로 백업하며, 그 파일을 더블클릭하면 되돌릴 수 있습니다. 관리자 권한 확인 창이 뜹니다.", true)) return;

            // The SID lets the elevated script address this user's hive as HKU\\<SID> instead of
            // the elevating account's own HKCU.
            string userSid;
            try { userSid = WindowsIdentity.GetCurrent().User.Value; }
            catch { userSid = Sys.PowerShell("[Security.Principal.WindowsIdentity]::GetCurrent().User.Value", 30000).Output.Trim(); }
            // Checked against the SID shape before it is written into the script.
            if (!Regex.IsMatch(userSid, @"^S-[\d-]+$")) { Info("현재 사용자 정보를 확인하지 못했습니다."); return; }
            string backupDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorneRia", "backup");
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");

            // The generated script prints one tagged line per event, namely B (backup saved), X
            // (backup failed) and R (removal result), and it ends with DONE. The parser below
            // reads these lines back.
            var sb = new StringBuilder();
            sb.AppendLine("New-Item -ItemType Directory -Force -Path " + Lit(backupDir) + " | Out-Null");
            sb.AppendLine("$ok = $true");
            // One reg.exe export runs per hive and browser, and it covers every selected value
            // under that browser's policy key.
            foreach (var grp in sel.GroupBy(i => i.RegRoot + "|" + i.B.PolicyKey))
            {
                var first = grp.First();
                string full = (first.RegRoot == "HKLM" ? "HKLM" : "HKU\\" + userSid) + "\\" + first.B.PolicyKey;
                string regfile = Path.Combine(backupDir, "policy-" + first.B.Proc + "-" + first.RegRoot + "-" + stamp + ".reg");
                sb.AppendLine("& reg.exe export " + Lit(full) + " " + Lit(regfile) + " /y | Out-Null");
                // A missing export file sets $ok to false, which blocks every removal in the
                // script, not only the removals for that key.
                sb.AppendLine("if (Test-Path -LiteralPath " + Lit(regfile) + ") { 'B|' + " + Lit(regfile) + " } else { $ok = $false; 'X|' + " + Lit(full) + " }");
            }
            sb.AppendLine("if ($ok) {");
            for (int i = 0; i < sel.Count; i++)
            {
                string ps = "Registry::" + (sel[i].RegRoot == "HKLM" ? "HKEY_LOCAL_MACHINE" : "HKEY_USERS\\" + userSid) + "\\" + sel[i].RegPath;
                // The index i in the R line refers back to `sel`. "R|0|i|message" carries the
                // error text.
                sb.AppendLine("  try { Remove-ItemProperty -LiteralPath " + Lit(ps) + " -Name " + Lit(sel[i].RegValue) + " -ErrorAction Stop; 'R|1|" + i + "' } catch { 'R|0|" + i + "|' + $_.Exception.Message }");
            }
            sb.AppendLine("}");
            sb.AppendLine("'DONE'");

            RunBusy("정책 삭제 중 (관리자 권한 확인 창이 뜹니다)", delegate
            {
                // Runs elevated with a 60-second limit. Output without DONE is treated as a
                // cancelled or failed run.
                var r = Sys.PowerShellElevated(sb.ToString(), 60000);
                string outp = r.Output ?? "";
                if (!outp.Contains("DONE")) { Log("✗ 정책을 지우지 못했습니다. (관리자 권한이 취소되었거나 실행 실패)\n" + outp); return; }
                int ok = 0;
                foreach (var line in outp.Split('\n'))
                {
                    // Each line is split on "|" after trimming the CR. Lines with an unknown tag
                    // are ignored.
                    var f = line.TrimEnd('\r').Split('|');
                    if (f[0] == "B" && f.Length >= 2) Log("백업 저장: " + f[1]);
                    else if (f[0] == "X") Log("✗ 백업에 실패해 아무것도 지우지 않았습니다: " + (f.Length > 1 ? f[1] : ""));
                    else if (f[0] == "R" && f.Length >= 3)
                    {
                        // Indexes that do not parse, or that fall outside `sel`, are skipped.
                        int idx; if (!Int32.TryParse(f[2], out idx) || idx < 0 || idx >= sel.Count) continue;
                        if (f[1] == "1") { ok++; Log("✓ 삭제: " + sel[idx].B.Name + " " + sel[idx].Name); }
                        else Log("✗ 실패: " + sel[idx].B.Name + " " + sel[idx].Name + (f.Length > 3 ? " — " + f[3] : ""));
                    }
                }
                // The restart advice is logged only when at least one value was removed.
                if (ok > 0) Log("브라우저를 완전히 닫았다가 다시 열면 적용됩니다. 정책이 다시 생기면 그것을 넣는 프로그램이 남아 있는 것이니 [시작 프로그램 정리]와 백신 검사를 함께 하세요.");
            }, Scan);
        }

        // ---------- JSON ----------
        class J
        {
            /// <summary>
            /// The type codes are o=object, a=array, s=string, n=number, b=bool and z=null.
            /// </summary>
            public char T;           // o a s n b z
            public int S;
            /// <summary>
            /// S is the offset of the value's first character, and E is just past its last.
            /// EditPrefs splices text by these offsets.
            /// </summary>
            public int E;            // [S,E)
            public string Str;
            public double Num;
            /// <summary>
            /// Members stay in file order, and duplicate keys are kept.
            /// </summary>
            public List<KeyValuePair<string, J>> M;
            /// <summary>
            /// Parallel to M. Each offset is the key's opening quote, where EditPrefs starts
            /// copying an entry.
            /// </summary>
            public List<int> KS;         // 각 키 문자열의 시작 오프셋
            public List<J> A;
            /// <summary>
            /// Linear search that returns the first member with that key, or null on non-objects.
            /// </summary>
            public J Get(string k) { if (M != null) foreach (var kv in M) if (kv.Key == k) return kv.Value; return null; }
            /// <summary>
            /// A null at any step makes the whole lookup null, so callers only check the result.
            /// </summary>
            public J Path(params string[] ks) { J j = this; foreach (var k in ks) { if (j == null) return null; j = j.Get(k); } return j; }
        }

        class JParser
        {
            string s; int p;
            public static J Parse(string text)
            {
                // Parse reads one value and ignores anything after it.
                var r = new JParser { s = text };
                // 맨 앞의 BOM 은 건너뛴다
                if (text.Length > 0 && text[0] == '\ufeff') r.p = 1;
                return r.Val();
            }
            /// <summary>
            /// Any character up to and including space counts as whitespace.
            /// </summary>
            void Ws() { while (p < s.Length && s[p] <= ' ') p++; }
            void Expect(char c) { Ws(); if (p >= s.Length || s[p] != c) throw new FormatException("JSON 형식 오류 (위치 " + p + ")"); p++; }

            string Str()
            {
                Expect('"');
                StringBuilder sb = null;
                int start = p;
                while (true)
                {
                    char c = s[p];
                    // Without escapes, the string is a direct substring. Once an escape appears,
                    // the text is built up in the StringBuilder.
                    if (c == '"') { string r = sb == null ? s.Substring(start, p - start) : sb.Append(s, start, p - start).ToString(); p++; return r; }
                    if (c == '\\')
                    {
                        if (sb == null) sb = new StringBuilder();
                        sb.Append(s, start, p - start);
                        char e = s[p + 1]; p += 2;
                        if (e == 'u') { sb.Append((char)Int32.Parse(s.Substring(p, 4), NumberStyles.HexNumber)); p += 4; }
                        else sb.Append(e == 'n' ? '\n' : e == 't' ? '\t' : e == 'r' ? '\r' : e == 'b' ? '\b' : e == 'f' ? '\f' : e);
                        start = p;
                    }
                    else p++;
                }
            }

            J Val()
            {
                Ws();
                var j = new J { S = p };
                char c = s[p];
                if (c == '{')
                {
                    j.T = 'o'; j.M = new List<KeyValuePair<string, J>>(); j.KS = new List<int>(); p++;
                    Ws();
                    // An empty object has no members, and M and KS are empty lists, not null.
                    if (s[p] == '}') { p++; }
                    else while (true)
                    {
                        Ws();
                        // Recorded after the whitespace, so it points at the key's opening quote.
                        int ks = p;
                        string k = Str(); Expect(':');
                        j.M.Add(new KeyValuePair<string, J>(k, Val())); j.KS.Add(ks);
                        Ws();
                        if (s[p] == ',') { p++; continue; }
                        Expect('}'); break;
                    }
                }
                else if (c == '[')
                {
                    j.T = 'a'; j.A = new List<J>(); p++;
                    Ws();
                    if (s[p] == ']') { p++; }
                    else while (true)
                    {
                        j.A.Add(Val());
                        Ws();
                        if (s[p] == ',') { p++; continue; }
                        Expect(']'); break;
                    }
                }
                else if (c == '"') { j.T = 's'; j.Str = Str(); }
                else
                {
                    int st = p;
                    while (p < s.Length && ",}] \t\r\n".IndexOf(s[p]) < 0) p++;
                    string tok = s.Substring(st, p - st);
                    if (tok == "true" || tok == "false") { j.T = 'b'; j.Num = tok == "true" ? 1 : 0; }
                    else if (tok == "null") j.T = 'z';
                    else if (Double.TryParse(tok, NumberStyles.Float, CultureInfo.InvariantCulture, out j.Num)) j.T = 'n';
                    else throw new FormatException("JSON 형식 오류 (위치 " + st + ")");
                }
                // E is set after nested values finish, so a container's E is just past its closing
                // bracket.
                j.E = p;
                return j;
            }
        }

        /// <summary>
        /// Any non-string value, including a missing one, reads as "".
        /// </summary>
        static string Sv(J j) { return j != null && j.T == 's' ? j.Str : ""; }
        /// <summary>
        /// Booleans read as 1 or 0 and anything else as the default, so Nv(x, 1) treats a missing
        /// flag as true.
        /// </summary>
        static double Nv(J j, double def) { return j != null && (j.T == 'n' || j.T == 'b') ? j.Num : def; }

        class Browser
        {
            /// <summary>
            /// Proc is the process name without ".exe", which is used by IsRunning, FindExe and the
            /// backup file names.
            /// </summary>
            public string Name, Proc, DataDir, PolicyKey, Scheme;
            public string Exe;
            public string[] ExeGuess;
        }

        class Profile
        {
            public Browser B;
            public string Dir, Path, Display;
            /// <summary>
            /// The log lines and the combo box show this text, and Scan matches it to reselect a
            /// profile after rescanning.
            /// </summary>
            public override string ToString() { return B.Name + " — " + Display; }
        }

        class Item
        {
            /// <summary>
            /// N = notification, E = extension, S = start page, home or search, and P = policy.
            /// Fill groups rows by this value.
            /// </summary>
            public string Kind;
            public Browser B;
            public Profile P;
            public string Name, Detail, Verdict;
            /// <summary>
            /// 0 is normal, 1 needs checking and 2 is suspect. It decides the sort order, the
            /// colour, the filter and the counts.
            /// </summary>
            public int Level;
            // 알림 항목
            public string Key;
            // 정책 항목
            public string RegRoot, RegPath, RegValue;
        }
    }
}
