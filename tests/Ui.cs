using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace FillOnce.Tests
{
    // Drives the program's own forms on the display: starts MainForm as the start does, pumps its
    // messages, and reads its menus and page.
    static class Ui
    {
        public static bool Pump(Func<bool> until, int ms = 8000)
        {
            var w = Stopwatch.StartNew();
            while (w.ElapsedMilliseconds < ms)
            {
                Application.DoEvents();
                if (until()) return true;
                Thread.Sleep(20);
            }
            return until();
        }

        // Starts MainForm as the only one: hotkeys and the focus feed go to every MainForm still
        // open, such as one left behind by a failed test.
        public static MainForm Start(params object[] settings)
        {
            foreach (var left in Application.OpenForms.OfType<MainForm>().ToList()) left.Close();
            Config.Load();
            Config.Set("install_declined", true);
            Config.Set("walkthrough_done", true);
            for (int i = 0; i + 1 < settings.Length; i += 2) Config.Set((string)settings[i], settings[i + 1]);
            Config.Save();
            var f = new MainForm();
            f.Show();
            Pump(() => PageOf(f).Lines.Count > 0);
            return f;
        }

        // Runs step on each open form of type T at every tick until it returns true: for
        // dialogs that the program shows modally.
        public static void WhenShown<T>(Func<T, bool> step) where T : Form
        {
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += delegate
            {
                foreach (T form in Application.OpenForms.OfType<T>().Where(f => f.Visible).ToList())
                    if (step(form)) { timer.Dispose(); return; }
            };
            timer.Start();
        }

        // Closes the message box that the program shows, wherever it is.
        public static void CloseMessageBoxes()
        {
            WhenShown<Form>(f => { if (f.GetType().Name != "MessageBoxForm") return false; f.Close(); return true; });
        }

        public static T Child<T>(Control parent, Func<T, bool> which) where T : Control
        {
            foreach (Control c in parent.Controls)
            {
                if (c is T && which((T)c)) return (T)c;
                T inner = Child(c, which);
                if (inner != null) return inner;
            }
            return null;
        }

        public static string Status(Form f) { return f.Controls.OfType<StatusStrip>().First().Items[0].Text; }

        public static Page PageOf(Form f) { return f.Controls.OfType<Page>().First(); }

        public static string[] Texts(Form f)
        {
            return PageOf(f).Lines.Select(l => l.Kind == "field" ? l.Number + " " + l.Field.Label + " " + l.Field.Display(true)
                                              : l.Kind == "actions" ? string.Join(" | ", l.Spans.Select(s => s.Text)) : l.Text)
                             .ToArray();
        }

        public static ToolStripMenuItem Menu(Form f, params string[] path)
        {
            ToolStripItemCollection items = f.MainMenuStrip.Items;
            ToolStripMenuItem item = null;
            foreach (string p in path)
            {
                item = items.OfType<ToolStripMenuItem>().First(i => i.Text == p);
                items = item.DropDownItems;
            }
            return item;
        }
    }
}
