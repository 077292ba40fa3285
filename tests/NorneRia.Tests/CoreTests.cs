extern alias PelneLin;
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using NorneRia;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorneRia.Tests
{
    /// <summary>Both programs start; the menu search and the --tool clamp of the main window.</summary>
    public class CoreTests
    {
        internal static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        /// <summary>Shows a screen in a form of its own and waits for the job its Load starts.</summary>
        internal static Form Host(ToolView v, int width, int height, int tries, int pauseMs)
        {
            var f = new Form { Width = width, Height = height };
            v.Dock = DockStyle.Fill;
            f.Controls.Add(v);
            f.Show();
            Wait(v, tries, pauseMs);
            return f;
        }

        /// <summary>Pumps messages until RunBusy's work and its UI callback have finished; gives up after tries × pauseMs.</summary>
        internal static void Wait(ToolView v, int tries, int pauseMs)
        {
            FieldInfo busy = typeof(ToolView).GetField("busy", BindingFlags.NonPublic | BindingFlags.Instance);
            for (int i = 0; i < tries; i++)
            {
                Application.DoEvents();
                if (!(bool)busy.GetValue(v)) return;
                System.Threading.Thread.Sleep(pauseMs);
            }
            throw new TimeoutException();
        }

        static MainForm Start(int tool)
        {
            Program.StartTool = tool;
            MainForm f = new MainForm();
            f.Show();
            Application.DoEvents();
            return f;
        }

        [Fact]
        public void MainWindowShowsAllToolsAndClampsTheStartTool()
        {
            Assert.Equal(26, Program.Modules.Count);
            Assert.Equal(7, Program.Groups.Count);
            using (MainForm f = Start(99))
            {
                Assert.Same(Program.Modules[25], Field<IToolModule>(f, "current"));
                Assert.Equal(26, Field<System.Collections.Generic.List<Button>>(f, "navButtons").Count);
            }
            using (MainForm f = Start(-1))
                Assert.Same(Program.Modules[0], Field<IToolModule>(f, "current"));
        }

        [Fact]
        public void MenuSearchFiltersHidesEmptyGroupsAndOpensFirstHitOnEnter()
        {
            using (MainForm f = Start(0))
            {
                var nav = Field<FlowLayoutPanel>(f, "nav");
                TextBox search = nav.Controls.OfType<TextBox>().Single();
                var buttons = Field<System.Collections.Generic.List<Button>>(f, "navButtons");
                search.Text = "프린터";
                Application.DoEvents();
                Assert.Equal(new[] { "프린터 공유" }, buttons.Where(b => b.Visible).Select(b => b.Text).ToArray());
                Label[] headers = nav.Controls.OfType<Label>().Where(l => l.Visible).ToArray();
                Assert.Equal(new[] { "네트워크·공유" }, headers.Select(l => l.Text).ToArray());
                typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(search, new object[] { new KeyEventArgs(Keys.Return) });
                Assert.Equal("프린터 공유", Field<IToolModule>(f, "current").Title);
                typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(search, new object[] { new KeyEventArgs(Keys.Escape) });
                Assert.Equal(string.Empty, search.Text);
                Assert.Equal(26, buttons.Count(b => b.Visible));
            }
        }

        [Fact]
        public void SupportAppStartsWithFourCards()
        {
            using (var f = new PelneLin::PelneLin.MainForm())
            {
                f.Show();
                Application.DoEvents();
                Assert.True(f.Visible);
                Assert.Equal(4, f.Controls.OfType<Control>().SelectMany(c => c.Controls.OfType<Control>()).Count(c => c.Cursor == Cursors.Hand));
            }
        }
    }
}
