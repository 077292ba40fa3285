using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;

namespace NorneRia
{
    public class RepairModule : IToolModule
    {
        public string Title { get { return "수리 접수"; } }
        public string Description { get { return "맡기신 PC의 고객 정보·제품·증상을 적어 수리를 접수하고, 접수·수리 중·완료·출고 상태를 기록합니다. 저장한 접수는 찾아서 다시 불러올 수 있고, 고객용 접수증을 인쇄할 수 있습니다."; } }
        public Control CreateView() { return new RepairView(); }
    }

    /// <summary>수리 접수 한 건.</summary>
    internal class Repair
    {
        public string No = "", Date = "", Name = "", Phone = "", Model = "", Symptom = "", State = "", Note = "";
    }

    public class RepairView : ToolView
    {
        static readonly string[] States = new string[] { "접수", "수리 중", "완료", "출고" };

        readonly TextBox txtNo = new TextBox { ReadOnly = true, BackColor = Color.White }, txtDate = new TextBox { ReadOnly = true, BackColor = Color.White },
            txtName = new TextBox(), txtPhone = new TextBox(), txtModel = new TextBox(),
            txtSymptom = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical }, txtNote = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical };
        readonly ComboBox cboState = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        readonly ListView savedList = ToolView.MakeList(new object[] { "번호", 104, "고객명", 76, "상태", 60, "접수일", 110 });
        readonly TextBox txtSearch = new TextBox();
        List<Repair> saved = new List<Repair>();
        /// <summary>loading suppresses the change handler while fields are filled by code.</summary>
        bool loading, dirty;
        string logoUri;

        public RepairView()
        {
            cboState.Items.AddRange(States);
            cboState.SelectedIndex = 0;

            var g = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3 };
            g.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 66));
            g.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34));
            g.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            g.RowStyles.Add(new RowStyle(SizeType.Absolute, 122));
            g.RowStyles.Add(new RowStyle(SizeType.Absolute, 112));

            var info = new TableLayoutPanel { ColumnCount = 4, RowCount = 5 };
            info.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 74));
            info.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            info.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 74));
            info.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            for (int i = 0; i < 3; i++) info.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            info.RowStyles.Add(new RowStyle(SizeType.Percent, 60));
            info.RowStyles.Add(new RowStyle(SizeType.Percent, 40));
            QuoteView.Pair(info, "접수 번호", txtNo, "상태", cboState);
            QuoteView.Pair(info, "고객명", txtName, "연락처", txtPhone);
            QuoteView.Pair(info, "제품·모델", txtModel, "접수일", txtDate);
            // 증상·메모는 넓게 (세 칸을 합침)
            foreach (var p in new[] { new KeyValuePair<string, TextBox>("증상", txtSymptom), new KeyValuePair<string, TextBox>("메모", txtNote) })
            {
                info.Controls.Add(QuoteView.Lbl(p.Key)); p.Value.Dock = DockStyle.Fill; p.Value.Margin = new Padding(3, 3, 3, 6);
                info.Controls.Add(p.Value); info.SetColumnSpan(p.Value, 3);
            }

            var right = new TableLayoutPanel { ColumnCount = 2, RowCount = 3 };
            right.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 44));
            right.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            right.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            right.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            right.Controls.Add(new Label { Text = "검색", AutoSize = true, Margin = new Padding(0, 6, 0, 0) }, 0, 0);
            txtSearch.Dock = DockStyle.Fill;
            right.Controls.Add(txtSearch, 1, 0);
            right.Controls.Add(savedList, 0, 1); right.SetColumnSpan(savedList, 2);
            var pick = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Margin = new Padding(0, 6, 0, 0) };
            pick.Controls.Add(Btn("불러오기", false, () => OpenSelected()));
            right.Controls.Add(pick, 0, 2); right.SetColumnSpan(pick, 2);

            var btns = new FlowLayoutPanel { AutoSize = true, Width = 900, WrapContents = true };
            btns.Controls.Add(Btn("새 접수", false, () => { if (OkToDiscard()) NewRepair(); }));
            btns.Controls.Add(Btn("저장", true, () => Save(null)));
            btns.Controls.Add(Btn("접수증 인쇄", true, () => Print()));
            var actions = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false };
            actions.Controls.Add(btns);
            actions.Controls.Add(Hint("상태를 바꾼 뒤 [저장]하면 같은 접수 번호에 덮어씁니다. 접수증에는 고객 서명란이 들어갑니다.", 900));

            g.Controls.Add(Card("접수 내용", info), 0, 0);
            g.Controls.Add(Card("저장된 접수", right), 1, 0);
            var act = Card("접수 작업", actions); g.Controls.Add(act, 0, 1); g.SetColumnSpan(act, 2);
            var logc = Card("작업 기록", LogBox); g.Controls.Add(logc, 0, 2); g.SetColumnSpan(logc, 2);
            Controls.Add(g);

            EventHandler changed = (s, e) => { if (!loading) dirty = true; };
            foreach (var t in new[] { txtName, txtPhone, txtModel, txtSymptom, txtNote }) t.TextChanged += changed;
            cboState.SelectedIndexChanged += changed;
            txtSearch.TextChanged += (s, e) => FillSaved();
            savedList.DoubleClick += (s, e) => OpenSelected();

            Load += (s, e) =>
            {
                try
                {
                    using (var ms = new MemoryStream())
                    {
                        Brand.LogoImage.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                        logoUri = "data:image/png;base64," + Convert.ToBase64String(ms.ToArray());
                    }
                }
                catch { logoUri = string.Empty; }
                NewRepair();
                Log("수리 접수: 고객 정보·제품·증상을 적고 [저장] → [접수증 인쇄]. 진행 상태가 바뀌면 상태를 고르고 다시 [저장]하세요.");
                LoadSaved();
            };
        }

        /// <summary>견적 폴더(…\견적)와 나란히 있는 접수 폴더.</summary>
        static string Folder { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "cytanex 수리기록", "접수"); } }

        // ---------- 화면 ----------
        Repair Snapshot()
        {
            return new Repair
            {
                No = txtNo.Text, Date = txtDate.Text, Name = txtName.Text.Trim(), Phone = txtPhone.Text.Trim(), Model = txtModel.Text.Trim(),
                Symptom = txtSymptom.Text.Trim(), State = Convert.ToString(cboState.SelectedItem ?? States[0]), Note = txtNote.Text.Trim()
            };
        }

        bool OkToDiscard()
        {
            if (!dirty) return true;
            var r = Snapshot();
            if (r.Name.Length == 0 && r.Phone.Length == 0 && r.Model.Length == 0 && r.Symptom.Length == 0) return true;
            return Confirm("저장하지 않은 내용이 있습니다. 버리고 계속할까요?", true);
        }

        void NewRepair()
        {
            loading = true;
            try
            {
                // 견적과 같은 방식의 번호 — 번호가 곧 저장 파일 이름
                txtNo.Text = DateTime.Now.ToString("yyMMdd-HHmmss");
                txtDate.Text = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
                foreach (var t in new[] { txtName, txtPhone, txtModel, txtSymptom, txtNote }) t.Text = string.Empty;
                cboState.SelectedIndex = 0;
            }
            finally { loading = false; }
            dirty = false;
            txtName.Focus();
        }

        void Show(Repair r)
        {
            loading = true;
            try
            {
                txtNo.Text = r.No; txtDate.Text = r.Date;
                txtName.Text = r.Name; txtPhone.Text = r.Phone; txtModel.Text = r.Model;
                // XML은 줄바꿈을 \n 으로 읽어 오므로 여러 줄 칸에 맞게 \r\n 으로
                txtSymptom.Text = r.Symptom.Replace("\r\n", "\n").Replace("\n", "\r\n"); txtNote.Text = r.Note.Replace("\r\n", "\n").Replace("\n", "\r\n");
                // 목록에 없는 상태는 '접수'로
                cboState.SelectedIndex = Math.Max(0, Array.IndexOf(States, r.State));
            }
            finally { loading = false; }
            dirty = false;
        }

        Repair Selected() { return savedList.SelectedItems.Count > 0 ? savedList.SelectedItems[0].Tag as Repair : null; }

        void OpenSelected()
        {
            var r = Selected();
            if (r == null) { Info("저장된 접수 목록에서 불러올 접수를 먼저 눌러 주세요."); return; }
            if (!OkToDiscard()) return;
            Show(r);
            Log("→ 접수 " + r.No + (r.Name.Length > 0 ? " (" + r.Name + ")" : string.Empty) + " 을(를) 불러왔습니다.  상태: " + r.State);
        }

        void FillSaved()
        {
            string kw = txtSearch.Text.Trim();
            savedList.BeginUpdate();
            savedList.Items.Clear();
            foreach (var r in saved)
            {
                if (kw.Length > 0 && (r.No + " " + r.Name + " " + r.Phone + " " + r.Model + " " + r.Symptom + " " + r.State + " " + r.Note).IndexOf(kw, StringComparison.OrdinalIgnoreCase) < 0) continue;
                savedList.Items.Add(new ListViewItem(new[] { r.No, r.Name, r.State, r.Date }) { Tag = r });
            }
            savedList.EndUpdate();
        }

        // ---------- XML 저장소 ----------
        /// <summary>견적과 같이 .tmp에 쓴 뒤 바꿔 넣어, 실패해도 이전 파일이 남습니다.</summary>
        static void WriteRepair(Repair r)
        {
            Directory.CreateDirectory(Folder);
            string path = Path.Combine(Folder, r.No + ".xml");
            string tmp = path + ".tmp";
            using (var w = XmlWriter.Create(tmp, new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(true) }))
            {
                w.WriteStartElement("repair");
                w.WriteAttributeString("no", r.No);
                w.WriteAttributeString("date", QuoteView.Clean(r.Date));
                w.WriteAttributeString("state", QuoteView.Clean(r.State));
                w.WriteElementString("name", QuoteView.Clean(r.Name));
                w.WriteElementString("phone", QuoteView.Clean(r.Phone));
                w.WriteElementString("model", QuoteView.Clean(r.Model));
                w.WriteElementString("symptom", QuoteView.Clean(r.Symptom));
                w.WriteElementString("note", QuoteView.Clean(r.Note));
                w.WriteEndElement();
            }
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }

        static Repair ReadRepair(string path)
        {
            var doc = new XmlDocument();
            using (var x = XmlReader.Create(path, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                doc.Load(x);
            var root = doc.DocumentElement;
            if (root == null || root.Name != "repair") return null;
            Func<string, string> text = n => { var e = root.SelectSingleNode(n); return e == null ? string.Empty : e.InnerText; };
            var r = new Repair
            {
                No = QuoteView.SafeNo(root.GetAttribute("no")), Date = root.GetAttribute("date"), State = root.GetAttribute("state"),
                Name = text("name"), Phone = text("phone"), Model = text("model"), Symptom = text("symptom"), Note = text("note")
            };
            if (r.No.Length == 0) r.No = QuoteView.SafeNo(Path.GetFileNameWithoutExtension(path));
            return r.No.Length > 0 ? r : null;
        }

        void LoadSaved()
        {
            var arr = new List<Repair>();
            int bad = 0;
            RunBusy(null,
                delegate
                {
                    if (!Directory.Exists(Folder)) return;
                    // 번호가 yyMMdd-HHmmss 로 시작하므로 이름 역순 = 최신 순
                    foreach (string f in Directory.GetFiles(Folder, "*.xml").OrderByDescending(Path.GetFileName, StringComparer.Ordinal).Take(1000))
                    {
                        try { var r = ReadRepair(f); if (r != null) arr.Add(r); else bad++; }
                        catch { bad++; }
                    }
                },
                delegate
                {
                    saved = arr;
                    FillSaved();
                    if (arr.Count > 0) Log("저장된 접수 " + arr.Count + "건을 읽었습니다. 목록에서 두 번 누르면 불러옵니다.");
                    if (bad > 0) Log("⚠ 읽지 못한 접수 파일이 " + bad + "개 있습니다. (파일이 손상되었을 수 있습니다)");
                });
        }

        Repair Ready()
        {
            var r = Snapshot();
            r.No = QuoteView.SafeNo(r.No);
            if (r.No.Length == 0) { r.No = DateTime.Now.ToString("yyMMdd-HHmmss"); txtNo.Text = r.No; }
            if (r.Name.Length == 0 && r.Phone.Length == 0) { Info("고객명이나 연락처를 적어 주세요."); return null; }
            return r;
        }

        /// <summary>견적서와 같이, 저장이 끝난 뒤 next가 돌려준 경로를 엽니다.</summary>
        void Save(Func<Repair, string> next)
        {
            var r = Ready();
            if (r == null) return;
            bool ok = false;
            string open = null;
            RunBusy(null,
                delegate
                {
                    try { WriteRepair(r); ok = true; }
                    catch (Exception ex) { Log("✗ 저장 실패: " + ex.Message); return; }
                    if (next != null) open = next(r);
                },
                delegate
                {
                    if (!ok) return;
                    dirty = false;
                    saved.RemoveAll(x => x.No == r.No);
                    saved.Insert(0, r);
                    saved = saved.OrderByDescending(x => x.No, StringComparer.Ordinal).ToList();
                    FillSaved();
                    Log("✓ 저장했습니다: " + r.No + (r.Name.Length > 0 ? " " + r.Name : string.Empty) + "  상태 " + r.State);
                    if (open != null) Sys.OpenShell(open, null);
                });
        }

        // ---------- 접수증 ----------
        void Print()
        {
            string logo = logoUri ?? string.Empty;
            Save(delegate(Repair r)
            {
                try
                {
                    string who = Regex.Replace(r.Name.Length > 0 ? r.Name : r.Phone, @"[\\/:*?""<>|\x00-\x1F.]", string.Empty).Trim();
                    if (who.Length > 30) who = who.Substring(0, 30);
                    string path = Path.Combine(Folder, "접수증_" + r.No + (who.Length > 0 ? "_" + who : string.Empty) + ".html");
                    File.WriteAllText(path, BuildHtml(r, logo), new UTF8Encoding(true));
                    Log("✓ 접수증을 열었습니다. 오른쪽 위 [인쇄 / PDF 저장]을 누르세요.  " + path);
                    return path;
                }
                catch (Exception ex) { Log("✗ 접수증 만들기 실패: " + ex.Message); return null; }
            });
        }

        static string BuildHtml(Repair r, string logo)
        {
            var h = new StringBuilder();
            h.Append("<!doctype html><html lang=ko><head><meta charset=utf-8><title>").Append(QuoteView.H("수리 접수증 " + r.No)).Append("</title><style>");
            h.Append("@page{size:A4;margin:14mm}body{font-family:'Pretendard','Malgun Gothic',sans-serif;color:#0f172a;margin:0;padding:24px;background:#f3f7fb}main{max-width:780px;margin:auto;background:#fff;border:1px solid #e2e8f0;border-radius:12px;padding:30px}");
            h.Append("header{display:flex;align-items:center;gap:14px;border-bottom:3px solid #129EA8;padding-bottom:14px}header img{width:54px;height:54px}h1{font-size:26px;margin:0;letter-spacing:6px}header p{margin:3px 0 0;color:#5b6b82;font-size:13px}.no{margin-left:auto;text-align:right;font-size:13px;color:#5b6b82}.no b{display:block;font-size:17px;color:#0f172a}");
            h.Append("table{width:100%;border-collapse:collapse;margin-top:18px;font-size:14px}th,td{border:1px solid #e2e8f0;padding:8px 10px;text-align:left;vertical-align:top}th{background:#f3f7fb;color:#334155;font-weight:600;width:100px}.state{color:#0b7f89;font-weight:700}");
            h.Append(".terms{font-size:12.5px;color:#5b6b82;line-height:1.8;margin-top:18px}.sign{display:flex;gap:20px;margin-top:44px;page-break-inside:avoid}.sign div{flex:1;border-top:1px solid #94a3b8;padding-top:6px;font-size:13px;color:#5b6b82}");
            h.Append("footer{margin-top:24px;color:#5b6b82;font-size:12.5px;border-top:1px solid #e2e8f0;padding-top:12px}.btn{position:fixed;right:20px;top:20px;background:#129EA8;color:#fff;border:0;border-radius:8px;padding:10px 18px;font-size:14px;cursor:pointer}@media print{body{background:#fff;padding:0}main{border:0;padding:0;max-width:none}.btn{display:none}}</style></head><body>");
            h.Append("<button class=btn onclick='window.print()'>인쇄 / PDF 저장</button><main><header>").Append(logo.Length > 0 ? "<img src='" + logo + "' alt=''>" : string.Empty);
            h.Append("<div><h1>수리 접수증</h1><p>cytanex · ").Append(QuoteView.H("010-0000-0000")).Append(" · ").Append(QuoteView.H("shop.example")).Append("</p></div>");
            h.Append("<div class=no>접수 번호<b>").Append(QuoteView.H(r.No)).Append("</b>접수일 ").Append(QuoteView.H(r.Date)).Append("</div></header>");

            h.Append("<table><tr><th>고객명</th><td>").Append(QuoteView.H(r.Name)).Append(r.Name.Length > 0 ? " 님" : string.Empty).Append("</td><th>연락처</th><td>").Append(QuoteView.H(r.Phone)).Append("</td></tr>");
            h.Append("<tr><th>제품·모델</th><td>").Append(QuoteView.H(r.Model)).Append("</td><th>상태</th><td class=state>").Append(QuoteView.H(r.State)).Append("</td></tr>");
            h.Append("<tr><th>증상</th><td colspan=3>").Append(QuoteView.H(r.Symptom)).Append("</td></tr>");
            if (r.Note.Length > 0) h.Append("<tr><th>메모</th><td colspan=3>").Append(QuoteView.H(r.Note)).Append("</td></tr>");
            h.Append("</table>");

            h.Append("<p class=terms>· 점검 후 수리 내용과 비용을 먼저 연락드리고, 동의하신 뒤에 수리를 진행합니다.<br>");
            h.Append("· 찾으러 오실 때 이 접수증(또는 접수 번호)을 알려 주세요.<br>");
            h.Append("· 중요한 자료는 미리 백업해 주세요. 수리 중 저장장치 상태에 따라 자료가 손상될 수 있습니다.</p>");

            h.Append("<div class=sign><div>고객 확인 (서명)</div><div>담당자 (cytanex)</div></div>");
            h.Append("<footer><b>cytanex</b> · 컴퓨터 수리·조립·업그레이드·네트워크 · ").Append(QuoteView.H("010-0000-0000")).Append(" · ").Append(QuoteView.H("shop.example")).Append("<br>").Append(QuoteView.H("예시시 예시구 예시로 1, 101호")).Append("</footer></main></body></html>");
            return h.ToString();
        }
    }
}
