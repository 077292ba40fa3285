/*
 * Runs PcInfoView's check against the fake PC and asserts its rows, its summary, the clipboard
 * copy, the saved HTML report and the battery report. Open can patch one cim JSON file before
 * showing the view. Showing the view makes its Load start the check, Wait lets that check finish,
 * and finally restores the file. The verdict theory gives one patch per rule and expects a row
 * colour plus the summary line that the patch produces.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using NorneRia;
using Xunit;

namespace NorneRia.Tests
{
    /// <summary>PC 정보·점검: the check through the screen's own script on the fake PC, its report, copy and battery report, and the verdict rules.</summary>
    [Collection("FakePcChanges")]
    public class PcInfoTests
    {
        static readonly string Pc = Environment.GetEnvironmentVariable("FAKEPC");

        /// <summary>
        /// The declaring type is passed explicitly, because busy and LogBox are declared on
        /// ToolView and are not found through PcInfoView.
        /// </summary>
        static T Get<T>(Type t, object o, string name)
        {
            return (T)t.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        /// <summary>Waits until the screen's background job has finished and its results are shown.</summary>
        static void Wait(PcInfoView v)
        {
            // Polls for at least 0.3 s so that a job which has not yet set busy is not taken as
            // finished. It returns quietly after 90 s and leaves any failure to the asserts.
            DateTime start = DateTime.Now, end = start.AddSeconds(90);
            do { Application.DoEvents(); Thread.Sleep(20); }
            while ((Get<bool>(typeof(ToolView), v, "busy") || DateTime.Now < start.AddSeconds(0.3)) && DateTime.Now < end);
        }

        static void Call(PcInfoView v, string method)
        {
            typeof(PcInfoView).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(v, null);
        }

        /// <summary>Opens the screen (its Load runs the check) after replacing the first <paramref name="from"/>
        /// (null: all) of one fake PC class file, which is restored after.</summary>
        static Form Open(out PcInfoView v, string file = null, string from = null, string to = null)
        {
            // With from null, at is 0 and no tail is kept, so the whole file becomes to; otherwise
            // only the first match of from is replaced, for example "Wear": 4, becoming "Wear":
            // 72,.
            string path = file == null ? null : Path.Combine(Pc, "cim", file + ".json");
            string was = path == null ? null : File.ReadAllText(path);
            if (path != null)
            {
                int at = from == null ? 0 : was.IndexOf(from, StringComparison.Ordinal);
                // Fails with the missing text as its message when from is not in the file.
                Assert.True(at >= 0, from);
                File.WriteAllText(path, was.Substring(0, at) + to + was.Substring(from == null ? was.Length : at + from.Length));
            }
            // The file is restored only after Wait, when the check has already read the patched
            // copy. finally restores it even when showing the view throws.
            try
            {
                v = new PcInfoView { Dock = DockStyle.Fill };
                Form f = new Form { Width = 1000, Height = 700 };
                f.Controls.Add(v);
                f.Show();
                Wait(v);
                return f;
            }
            finally { if (path != null) File.WriteAllText(path, was); }
        }

        static ListViewItem Row(PcInfoView v, string key)
        {
            // Returns null for a missing row, which the verdict theory counts as -1.
            return Get<ListView>(typeof(PcInfoView), v, "list").Items.Cast<ListViewItem>().FirstOrDefault(i => i.Text == key);
        }

        [Fact]
        public void CheckFillsEverySectionFromTheFakePcAndSavesTheReports()
        {
            PcInfoView v;
            using (Open(out v))
            {
                var list = Get<ListView>(typeof(PcInfoView), v, "list");
                Assert.Equal(new[] { "기본 정보", "CPU · 메인보드", "메모리", "그래픽", "저장장치", "배터리", "네트워크", "보안" },
                    list.Groups.Cast<ListViewGroup>().Select(g => g.Header).ToArray());
                Assert.Equal("24H2 (빌드 26100.2605)", Row(v, "버전").SubItems[1].Text);
                Assert.Equal("UEFI, 보안 부팅 켜짐", Row(v, "부팅 방식").SubItems[1].Text);
                Assert.Equal("2개 사용 / 전체 2개", Row(v, "슬롯").SubItems[1].Text);
                Assert.Contains("NVMe  상태: 정상  온도 44°C  수명 소모 4%  사용 3120시간", Row(v, "디스크 0").SubItems[1].Text);
                Assert.Equal("476 GB 중 86 GB 남음 (18% 여유)", Row(v, "드라이브 C:").SubItems[1].Text);
                Assert.Null(Row(v, "드라이브 E:"));
                Assert.StartsWith("85%", Row(v, "배터리 수명").SubItems[1].Text);
                Assert.Equal("IP 192.168.0.23   게이트웨이 192.168.0.1   DNS 168.126.63.1, 168.126.63.2", Row(v, "Wi-Fi").SubItems[1].Text);
                Assert.Null(Row(v, "어댑터: 로컬 영역 연결"));
                // The fake PC reports two antivirus products, each shown as its own row.
                Assert.Equal(2, list.Items.Cast<ListViewItem>().Count(i => i.Text == "백신"));
                // The fake PC as shipped still needs activation.
                Assert.Equal("● 주의 1건", Get<Label>(typeof(PcInfoView), v, "summary").Text);

                // 내용 복사: the rows as text under their sections' headings.
                Call(v, "CopyText");
                Assert.Contains("[기본 정보]", Clipboard.GetText());
                Assert.Contains(Environment.NewLine + "버전: 24H2 (빌드 26100.2605)" + Environment.NewLine, Clipboard.GetText());

                // 점검 리포트 저장: the memo box is answered, the HTML goes to the Desktop and is opened.
                var t = new System.Windows.Forms.Timer { Interval = 200 };
                t.Tick += delegate
                {
                    foreach (Form d in Application.OpenForms.Cast<Form>().Where(d => d.Text == "점검 리포트").ToArray())
                    {
                        var boxes = new List<Control> { d };
                        for (int i = 0; i < boxes.Count; i++) boxes.AddRange(boxes[i].Controls.Cast<Control>());
                        boxes.OfType<TextBox>().First().Text = "홍길동 고객";
                        d.DialogResult = DialogResult.OK;
                    }
                };
                t.Start();
                Call(v, "SaveReport");
                t.Dispose();
                string log = Get<TextBox>(typeof(ToolView), v, "LogBox").Text;
                // The 10 skips the "✓ 리포트 저장: " prefix; the path ends where the two spaces and the
                // parenthesis begin.
                int at = log.IndexOf("✓ 리포트 저장: ") + 10;
                string report = log.Substring(at, log.IndexOf("  (", at) - at);
                Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Path.GetDirectoryName(report));
                // Mono's HtmlEncode writes Korean as character references.
                string html = System.Net.WebUtility.HtmlDecode(File.ReadAllText(report));
                Assert.Contains("<div class=memo>홍길동 고객</div>", html);
                Assert.Contains("<h2>배터리</h2>", html);

                Call(v, "BatteryReport");
                Wait(v);
                string battery = Path.Combine(Path.GetTempPath(), "battery-report.html");
                Assert.Contains("<td>ASUS Battery</td>", File.ReadAllText(battery));
                // Both the report and the battery report must have been opened through the shell
                // stub.
                string[] opened = File.ReadAllLines(Environment.GetEnvironmentVariable("SHELL_LOG"));
                Assert.Contains(report, opened);
                Assert.Contains(battery, opened);
            }
        }

        [Fact]
        public void WithoutAdminRightsTheGuardedRowsPointToAdminMode()
        {
            // Set before the view is created so that the check's scripts run without admin rights;
            // finally clears it whatever happens.
            Environment.SetEnvironmentVariable("FAKEPC_ADMIN", "0");
            try
            {
                PcInfoView v;
                using (Open(out v))
                {
                    Assert.Equal("확인 불가(관리자 모드에서 표시)", Row(v, "TPM").SubItems[1].Text);
                    Assert.EndsWith("상태: 정상  (온도·수명은 관리자 모드에서 표시)", Row(v, "디스크 0").SubItems[1].Text);
                    Assert.StartsWith("관리자 모드에서 표시", Row(v, "배터리 수명").SubItems[1].Text);
                }
            }
            finally { Environment.SetEnvironmentVariable("FAKEPC_ADMIN", null); }
        }

        /// <summary>One fake PC edit per verdict rule: the row's colour (0 plain, 1 orange, 2 red, -1 no row) and the summary.</summary>
        [Theory]
        [InlineData("MSFT_PhysicalDisk", "\"Healthy\"", "\"Unhealthy\"", "디스크 0", 2, "● 점검 필요 1건, 주의 1건")]
        [InlineData("MSFT_PhysicalDisk", "\"Healthy\"", "\"Warning\"", "디스크 0", 1, "● 주의 2건")]
        [InlineData("MSFT_StorageReliabilityCounter", "\"Wear\": 4,", "\"Wear\": 72,", "디스크 0", 1, "● 주의 2건")]
        [InlineData("MSFT_StorageReliabilityCounter", "\"Wear\": 4,", "\"Wear\": 90,", "디스크 0", 2, "● 점검 필요 1건, 주의 1건")]
        [InlineData("BatteryFullChargedCapacity", "76320", "58000", "배터리 수명", 1, "● 주의 2건")]
        [InlineData("BatteryFullChargedCapacity", "76320", "44000", "배터리 수명", 2, "● 점검 필요 1건, 주의 1건")]
        [InlineData("Win32_LogicalDisk", "92617089024", "61000000000", "드라이브 C:", 1, "● 주의 2건")]
        [InlineData("Win32_LogicalDisk", "92617089024", "20000000000", "드라이브 C:", 2, "● 점검 필요 1건, 주의 1건")]
        [InlineData("SoftwareLicensingProduct", "\"LicenseStatus\": 5", "\"LicenseStatus\": 1", "정품 인증", 0, "● 특이사항 없음")]
        [InlineData("SoftwareLicensingProduct", "\"LicenseStatus\": 5", "\"LicenseStatus\": 4", "정품 인증", 2, "● 점검 필요 1건")]
        [InlineData("SoftwareLicensingProduct", "\"LicenseStatus\": 5", "\"LicenseStatus\": 0", "정품 인증", 2, "● 점검 필요 1건")]
        [InlineData("AntiVirusProduct", null, "[]", "백신", -1, "● 주의 1건")]
        public void EditedFakePcTurnsTheMatchingRowAndSummary(string file, string from, string to, string key, int level, string summary)
        {
            PcInfoView v;
            using (Open(out v, file, from, to))
            {
                ListViewItem row = Row(v, key);
                // Maps the row's ForeColor to a level: Brand.Error is 2, Brand.Warn is 1, any
                // other colour is 0, and a missing row is -1.
                int got = row == null ? -1 : row.ForeColor == Brand.Error ? 2 : row.ForeColor == Brand.Warn ? 1 : 0;
                Assert.Equal(level, got);
                Label s = Get<Label>(typeof(PcInfoView), v, "summary");
                Assert.Equal(summary, s.Text);
                // The summary colour follows its worst entry: Error for 점검 필요, Warn for 주의,
                // AccentDark otherwise.
                Assert.Equal(summary.Contains("점검 필요") ? Brand.Error : summary.Contains("주의") ? Brand.Warn : Brand.AccentDark, s.ForeColor);
            }
        }
    }
}
