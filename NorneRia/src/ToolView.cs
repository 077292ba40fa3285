using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;

namespace NorneRia {
    /// <summary>각 도구 화면의 공통 기반. 카드·목록·로그·버튼 구성 + 비동기 실행 유틸.</summary>
    public class ToolView : UserControl {
        protected readonly TextBox LogBox = new TextBox {
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            BorderStyle = BorderStyle.None, BackColor = Color.White, Font = Brand.F(9F)
        };
        /// <summary>
        /// Buttons made by Btn are listed here so RunBusy can disable and re-enable them.
        /// </summary>
        protected readonly List<Control> Actions = new List<Control>();
        bool busy;

        public ToolView() {
            BackColor = Brand.BgAlt;
            Font = Brand.F(9.5F);
        }

        /// <summary>하얀 배경 카드. 제목과 테두리는 Theme.PaintCard로 그림.</summary>
        public static Control Card(string title, Control body) {
            // The top padding of 38 keeps the body clear of the strip where the card title is
            // painted.
            Theme.CardPanel outer = new Theme.CardPanel {
                Dock = DockStyle.Fill, BackColor = Color.White,
                Padding = new Padding(16, 38, 16, 12), Margin = new Padding(0, 0, 10, 10)
            };
            outer.Paint += (s, e) => Theme.PaintCard(outer, title, e);
            body.Dock = DockStyle.Fill;
            outer.Controls.Add(body);
            return outer;
        }

        /// <summary>읽기전용 결과 목록(열 이름, 너비 쌍으로 지정).</summary>
        public static ListView MakeList(params object[] cols) {
            ListView lv = new ListView {
                View = View.Details, FullRowSelect = true, MultiSelect = false,
                HideSelection = false, BorderStyle = BorderStyle.FixedSingle,
                Font = Brand.F(9.5F), Dock = DockStyle.Fill
            };
            // Arguments are taken as (string name, int width) pairs. A trailing unpaired item is
            // ignored, and wrong types throw InvalidCastException.
            for (int i = 0; i + 1 < cols.Length; i += 2) lv.Columns.Add((string)cols[i], (int)cols[i + 1]);
            return lv;
        }

        /// <summary>보조 설명(회색) 라벨.</summary>
        public static Label Hint(string text, int maxWidth = 0) {
            // A maxWidth of 0 leaves the width unbounded. A positive value wraps the text at that
            // width.
            return new Label { Text = text, AutoSize = true, ForeColor = Brand.Muted, Font = Brand.F(8.5F, FontStyle.Regular), MaximumSize = new Size(maxWidth, 0), Margin = new Padding(0, 2, 0, 6) };
        }

        // ---------- 공통 유틸 ----------
        protected Button Btn(string text, bool primary, Action onClick) {
            Button b = Brand.MakeButton(text, primary);
            b.Click += (s, e) => onClick();
            Actions.Add(b);
            return b;
        }

        /// <summary>로그에 한 줄 기록(시작에 [시간] 표시). 어느 스레드에서 호출되어도 안전.</summary>
        protected void Log(string msg) {
            if (IsDisposed) return;
            if (InvokeRequired) {
                // The call re-enters Log on the UI thread. The exception is swallowed when the
                // handle is missing or the control is being torn down.
                try { BeginInvoke(new Action<string>(Log), msg); } catch { }
                return;
            }
            // Existing CRLF is first reduced to LF so it cannot become CR CR LF. Then every LF
            // becomes CRLF, which the TextBox needs to break lines. Example: "a\nb" → "a\r\nb".
            string entry = "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + (msg ?? string.Empty).Replace("\r\n", "\n").Replace("\n", "\r\n") + "\r\n";
            LogBox.AppendText(entry);
            // 로그 파일에도 기록
            Sys.WriteLogFile(GetType().Name.Replace("View", string.Empty) + " " + entry);
        }

        /// <summary>UI스레드에서 실행 보장.</summary>
        protected void UI(Action a) {
            if (InvokeRequired) { try { BeginInvoke(a); } catch { } } else a();
        }

        /// <summary>작업 도중 버튼 잠금 + 커서 + busy 플래그로 동시 실행 방지.</summary>
        protected void RunBusy(string title, Action work, Action after = null) {
            // busy is cleared only inside the UI callback after the work ends, so a second click
            // meanwhile is refused.
            if (busy) { Log("이전 작업이 끝날 때까지 기다려 주세요."); return; }
            busy = true;
            foreach (Control c in Actions) c.Enabled = false;
            Cursor = Cursors.WaitCursor;
            if (title != null) Log(title + "…");
            // A background thread does not keep the process alive when the app exits.
            new Thread(delegate() {
                try {
                    work();
                } catch (Exception ex) {
                    // Exceptions are logged and not rethrown. The restore step below runs either
                    // way, and so does after.
                    Log("✗ 오류: " + ex.Message);
                }
                UI(delegate() {
                    busy = false;
                    foreach (Control c in Actions) c.Enabled = true;
                    Cursor = Cursors.Default;
                    if (after != null) after();
                });
            }) { IsBackground = true }.Start();
        }

        protected bool Confirm(string msg, bool warn = false) {
            return MessageBox.Show(msg, "하늘정보 유틸리티", MessageBoxButtons.YesNo, warn ? MessageBoxIcon.Warning : MessageBoxIcon.Question) == DialogResult.Yes;
        }

        protected void Info(string msg) { MessageBox.Show(msg, "하늘정보 유틸리티", MessageBoxButtons.OK, MessageBoxIcon.Information); }

        /// <summary>한 줄 입력창(간단한 경우 다이얼로그).</summary>
        public static string InputBox(IWin32Window owner, string title, string prompt, string value) {
            Form f = new Form {
                Text = title, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false, MaximizeBox = false, ClientSize = new Size(420, 140), Font = Brand.F(9.5F), BackColor = Color.White
            };
            // Disposing the form also disposes its child controls. tb.Text is read before that
            // happens.
            using (f) {
                Label lb = new Label { Text = prompt, AutoSize = true, Location = new Point(16, 14), MaximumSize = new Size(390, 0) };
                TextBox tb = new TextBox { Text = value, Location = new Point(24, 60), Width = 372, Font = Brand.F(10F) };
                Button ok = Brand.MakeButton("확인", true); ok.DialogResult = DialogResult.OK; ok.Location = new Point(250, 96);
                Button ca = Brand.MakeButton("취소", false); ca.DialogResult = DialogResult.Cancel; ca.Location = new Point(334, 96);
                f.Controls.AddRange(new Control[] { lb, tb, ok, ca });
                Theme.FrameInput(tb);
                f.AcceptButton = ok; f.CancelButton = ca;
                // Cancel returns null, so an empty string means OK with blank input.
                return f.ShowDialog(owner) == DialogResult.OK ? tb.Text.Trim() : null;
            }
        }
    }
}
