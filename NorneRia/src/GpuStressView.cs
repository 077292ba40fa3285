/*
 * A settings page that runs one GpuStressForm at a time and turns its GpuStressResult into a
 * verdict line, a result list and log entries. Start maps the three combo choices through Steps,
 * Minutes and fixed window sizes, opens the form without blocking, and waits for its FormClosed;
 * ShowResult runs from that handler, or directly when the form cannot be created. The form field
 * is the only link to a running test: non-null means a test window is open, and it is cleared
 * before the result is shown. The Stop button and the view's disposal both end a running test
 * through GpuStressForm.Stop.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace NorneRia
{
    public class GpuStressView : ToolView
    {
        /// <summary>
        /// Indexed by cbLoad's selected index, so the order must match its items; the value becomes
        /// the shader's STEPS, the samples per pixel.
        /// </summary>
        static readonly int[] Steps = { 96, 224, 512 };      // 보통 / 높음 / 최대
        /// <summary>
        /// Indexed by cbTime's selected index; Start multiplies by 60 to get the form's seconds.
        /// </summary>
        static readonly int[] Minutes = { 1, 5, 10, 15, 0 }; // 0 = 무제한
        static readonly Color Ok = Color.FromArgb(0x16, 0x80, 0x3D);
        /// <summary>
        /// Item order matters: Start maps index 0 and 1 to window sizes and any other index to full
        /// screen.
        /// </summary>
        readonly ComboBox cbRes = Combo(170, "창 1280 x 720", "창 1920 x 1080", "전체 화면");
        readonly ComboBox cbLoad = Combo(100, "보통", "높음", "최대");
        readonly ComboBox cbTime = Combo(100, "1분", "5분", "10분", "15분", "무제한");
        readonly CheckBox chkErr = new CheckBox { Text = "오류(화면 깨짐) 검사", Checked = true, AutoSize = true,
                                                  Margin = new Padding(14, 6, 0, 0) };
        readonly Label verdict = new Label { AutoSize = true, Font = Brand.F(13, FontStyle.Bold), Margin = new Padding(0, 0, 0, 8),
                                             Text = "아직 테스트하지 않았습니다.", ForeColor = Brand.Muted };
        readonly ListView list = MakeList("항목", 170, "결과", 560);
        Button btnStart, btnStop;
        /// <summary>
        /// Non-null exactly while a test window is open; Start uses it to refuse a second test.
        /// </summary>
        GpuStressForm form;

        public GpuStressView()
        {
            // Defaults: the 1280 × 720 window, the middle load (224 steps) and 5 minutes.
            cbRes.SelectedIndex = 0;
            cbLoad.SelectedIndex = 1;
            cbTime.SelectedIndex = 1;

            // A fixed 178-pixel settings row, then a 58/42 split of the remaining height between
            // results and the log.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 178));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 58));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 42));

            var row1 = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Width = 900, Margin = new Padding(0, 0, 0, 4) };
            var lblRes = Cap("해상도"); lblRes.Margin = new Padding(0, 7, 0, 0);
            row1.Controls.AddRange(new Control[] { lblRes, cbRes, Cap("부하 강도"), cbLoad, Cap("시간"), cbTime, chkErr });

            var row2 = new FlowLayoutPanel { AutoSize = true, Width = 900, WrapContents = true };
            btnStart = Btn("테스트 시작", true, Start);
            btnStop = Btn("테스트 중지", false, delegate { if (form != null) form.Stop(); });
            btnStop.Enabled = false;
            row2.Controls.Add(btnStart);
            row2.Controls.Add(btnStop);

            var setCol = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false };
            setCol.Controls.Add(row1);
            setCol.Controls.Add(row2);
            setCol.Controls.Add(Hint("테스트 중에는 별도 창에서 화면이 바쁘게 움직이고 PC가 느려지며 팬 소리가 커집니다. Esc 키나 창 닫기로 언제든 멈출 수 있습니다. NVIDIA 그래픽카드는 온도가 90°C 이상이면 자동으로 멈춥니다. 노트북은 전원 어댑터를 연결하고 테스트하세요.", 900));

            var rightCol = new TableLayoutPanel { ColumnCount = 1, RowCount = 2 };
            rightCol.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            rightCol.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            rightCol.Controls.Add(verdict, 0, 0);
            rightCol.Controls.Add(list, 0, 1);

            root.Controls.Add(Card("테스트 설정", setCol), 0, 0);
            root.Controls.Add(Card("결과", rightCol), 0, 1);
            root.Controls.Add(Card("작업 기록", LogBox), 0, 2);
            Controls.Add(root);

            Load += delegate { Log("그래픽카드 부하 테스트: 설정을 고르고 [테스트 시작]을 누르세요. 보통 5~10분이면 불량 여부를 알 수 있습니다."); };
            // Ends a running test so its window does not outlive the view.
            Disposed += delegate { if (form != null) form.Stop(); };
        }

        static ComboBox Combo(int width, params string[] items)
        {
            // DropDownList allows only listed items, so SelectedIndex always points into the
            // matching array.
            var c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = width, Font = Brand.F(9.5f), Margin = new Padding(4, 3, 0, 0) };
            c.Items.AddRange(items);
            return c;
        }

        static Label Cap(string t) { return new Label { Text = t, AutoSize = true, Margin = new Padding(14, 7, 0, 0), ForeColor = Brand.Text }; }

        void Start()
        {
            // A second start while a test runs only brings its window to the front.
            if (form != null) { form.Activate(); return; }
            int mins = Minutes[cbTime.SelectedIndex];
            if (mins == 0 && !Confirm("시간 제한 없이 테스트합니다. Esc 키나 [테스트 중지]를 누를 때까지 계속 돌아갑니다. 시작할까요?", false)) return;

            var screen = Screen.FromControl(this);
            // The third choice gives Size.Empty, which the form treats as full screen on this
            // view's screen.
            Size size = cbRes.SelectedIndex == 0 ? new Size(1280, 720)
                      : cbRes.SelectedIndex == 1 ? new Size(1920, 1080) : Size.Empty;

            verdict.Text = "테스트 중…";
            verdict.ForeColor = Brand.Accent;
            list.Items.Clear();
            Log("테스트 시작: " + cbRes.Text + " / 강도 " + cbLoad.Text + " / " + cbTime.Text + " / 오류 검사 " + (chkErr.Checked ? "켬" : "끔"));
            btnStart.Enabled = false;
            btnStop.Enabled = true;

            try
            {
                // For the middle load and 5 minutes this passes steps 224 and seconds 300.
                form = new GpuStressForm(size, screen, Steps[cbLoad.SelectedIndex], mins * 60, chkErr.Checked);
                form.FormClosed += delegate
                {
                    // The result is taken and form cleared before ShowResult, so Start works again
                    // at once; a disposed view skips the UI update.
                    GpuStressResult r = form.Result;
                    form = null;
                    if (!IsDisposed) ShowResult(r);
                };
                // Shown without blocking, so the view and its Stop button keep working during the
                // test.
                form.Show();
            }
            catch (Exception ex)
            {
                // A failure in the constructor or in Show is reported like a GL start failure.
                form = null;
                ShowResult(new GpuStressResult { Reason = "glfail", Message = "테스트 창을 열지 못했습니다.", Detail = ex.Message });
            }
        }

        static string Mmss(double sec) { int s = (int)sec; return (s / 60).ToString("00") + ":" + (s % 60).ToString("00"); }

        /// <summary>
        /// Adds one key/value row, coloured only when a colour is given.
        /// </summary>
        void Row(string k, string v, Color? col = null)
        {
            var it = new ListViewItem(new[] { k, v });
            if (col.HasValue) it.ForeColor = col.Value;
            list.Items.Add(it);
        }

        void ShowResult(GpuStressResult r)
        {
            btnStart.Enabled = true;
            btnStop.Enabled = false;
            list.Items.Clear();

            // A start failure gets its own verdict, rows and warning box, and returns before the
            // run figures, which it never filled.
            if (r.Reason == "glfail")
            {
                verdict.Text = "✗ 테스트를 시작하지 못했습니다";
                verdict.ForeColor = Brand.Error;
                Row("원인", r.Message, Brand.Error);
                Row("해결 방법", "왼쪽 메뉴의 [드라이버·장치 점검]에서 그래픽 드라이버를 확인·설치한 뒤 다시 시도하세요.");
                if (r.Renderer != string.Empty) Row("그래픽카드", r.Renderer + "  (OpenGL " + r.GlVersion + ")");
                Log("✗ " + r.Message);
                if (r.Detail != string.Empty) Log("상세: " + r.Detail);
                MessageBox.Show("그래픽 드라이버가 없거나 OpenGL을 지원하지 않습니다.\n\n" + r.Message
                    + "\n\n→ 왼쪽 메뉴의 [드라이버·장치 점검] 화면에서 그래픽 드라이버를 확인해 주세요.",
                    "샘플PC 유틸리티", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Check errors and driver errors count together as artifacts.
            bool bad = r.Errors > 0 || r.GlErrors > 0;
            // Verdict priority: heat, then a driver-stop error, then artifacts, then too short,
            // then no check, then a pass.
            if (r.Reason == "heat")
            {
                verdict.Text = "⚠ 과열로 중단 — 최고 " + r.MaxTemp + "°C";
                verdict.ForeColor = Brand.Warn;
            }
            else if (r.Reason == "error")
            {
                verdict.Text = "✗ 테스트 중 오류로 중단";
                verdict.ForeColor = Brand.Error;
            }
            else if (bad)
            {
                verdict.Text = "✗ 아티팩트 발견 — 화면 깨짐 " + (r.Errors + r.GlErrors) + "회";
                verdict.ForeColor = Brand.Error;
            }
            else if (r.Seconds < 30)
            {
                // Under 30 seconds no pass is given, even with no errors.
                verdict.Text = "⚠ 판정 보류 — 테스트 시간이 너무 짧습니다 (" + (int)r.Seconds + "초)";
                verdict.ForeColor = Brand.Warn;
            }
            else if (!r.CheckOn)
            {
                verdict.Text = "✓ 완료 — 멈춤 없이 동작 (오류 검사는 하지 않음)";
                verdict.ForeColor = Ok;
            }
            else
            {
                verdict.Text = "✓ 합격 — 화면 깨짐 없음" + (r.Reason == "user" ? " (중간에 멈춤)" : string.Empty);
                verdict.ForeColor = Ok;
            }

            // Any reason other than done, heat or error is reported as a user stop.
            Row("종료 이유", r.Reason == "done" ? "설정한 시간을 모두 채웠습니다."
                : r.Reason == "heat" ? "온도가 90°C 이상이라 자동으로 멈췄습니다."
                : r.Reason == "error" ? r.Message : "사용자가 멈췄습니다.", r.Reason == "heat" ? Brand.Warn : (r.Reason == "error" ? Brand.Error : Brand.Text));
            Row("테스트 시간", Mmss(r.Seconds));
            Row("평균 FPS", r.AvgFps.ToString("0.0"));
            Row("최저 FPS", r.MinFps > 0 ? r.MinFps.ToString("0.0") : "-");
            Row("오류(아티팩트) 수", !r.CheckOn ? "검사 안 함" + (r.CheckNote != string.Empty ? " — " + r.CheckNote : string.Empty)
                : r.Errors + "회  (검사 " + r.Checks + "번)", r.Errors > 0 ? Brand.Error : Brand.Text);
            if (r.GlErrors > 0) Row("드라이버 오류", r.GlErrors + "회", Brand.Error);
            // -1 means no reading; 87 °C and above shows in the error colour, 80 to 86 in the
            // warning colour.
            Row("최고 온도", r.MaxTemp >= 0 ? r.MaxTemp + "°C" : "측정 불가 (NVIDIA 그래픽카드만 표시됩니다)", r.MaxTemp >= 87 ? Brand.Error : r.MaxTemp >= 80 ? Brand.Warn : Brand.Text);
            Row("그래픽카드", r.Renderer + "  (OpenGL " + r.GlVersion + ")");
            Row("렌더링 해상도", r.W + " x " + r.H);
            // Only one advice row: heat first, then artifacts, then a peak of 85 °C or more.
            if (r.Reason == "heat")
                Row("안내", "쿨러 먼지 청소, 서멀 재도포, 케이스 통풍을 점검하세요.", Brand.Warn);
            else if (bad)
                Row("안내", "그래픽카드 불량·과열·전원 부족·오버클럭이 원인일 수 있습니다. 드라이버를 새로 설치한 뒤에도 같으면 점검이 필요합니다.", Brand.Error);
            else if (r.MaxTemp >= 85)
                Row("안내", "온도가 높은 편입니다. 쿨러 먼지와 통풍을 점검하세요.", Brand.Warn);

            Log(verdict.Text);
            Log("시간 " + Mmss(r.Seconds) + " / 평균 " + r.AvgFps.ToString("0.0") + " FPS / 최저 " + r.MinFps.ToString("0.0")
                + " FPS / 오류 " + r.Errors + " / 최고 온도 " + (r.MaxTemp >= 0 ? r.MaxTemp + "°C" : "측정 불가")
                + " / " + r.Renderer);
            if (r.CheckNote != string.Empty) Log("⚠ " + r.CheckNote);
            // The form's timestamped events are logged in the order they were added.
            foreach (string ev in r.Events) Log(ev);
            if (r.Detail != string.Empty) Log("상세: " + r.Detail);
        }
    }
}
