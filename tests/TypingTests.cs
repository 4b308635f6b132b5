using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace FillOnce.Tests
{
    // Typing into another window: Typer in each method, the Ctrl+Alt hotkeys, and auto-fill from
    // the focus feed. The target is a form of the test whose text box holds the X focus; it takes a
    // Tab as a character, so a Tab that arrives shows in its text.
    public class TypingTests
    {
        sealed class Target : IDisposable
        {
            public readonly Form Form = new Form { Text = "Typing target", StartPosition = FormStartPosition.Manual,
                                                   Location = new Point(40, 500), Size = new Size(360, 160) };
            public readonly TextBox First = new TextBox { Location = new Point(10, 10), Size = new Size(320, 90), Multiline = true, AcceptsTab = true };

            public Target()
            {
                Form.Controls.Add(First);
                Form.Show();
                Ui.Pump(() => Form.Visible && First.IsHandleCreated, 2000);
                Ui.Pump(() => false, 200);
                Xdotool("windowfocus --sync " + Form.Handle.ToInt64());
                Form.Activate();
                First.Focus();
                Assert.True(Ui.Pump(() => First.Focused, 3000), "the target box did not get the focus");
            }

            public void Dispose() { Form.Close(); Form.Dispose(); }
        }

        static void Xdotool(string args)
        {
            var p = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false });
            if (!Ui.Pump(() => p.HasExited, 10000)) p.Kill();
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
        }

        static void Hotkey(string key) { Xdotool("key ctrl+alt+" + key); }

        // Pumps until the box holds the text, then a little longer, so that text typed twice shows.
        static void AssertTyped(string expected, TextBox box)
        {
            Ui.Pump(() => box.Text.Length >= expected.Length);
            Ui.Pump(() => false, 400);
            Assert.Equal(expected, box.Text);
        }

        [Theory]
        [InlineData("Unicode", 0)]
        [InlineData("Keys", 30)]
        [InlineData("Paste", 0)]
        public void TyperPutsTheTextIntoTheFocusedBoxOfAnotherWindow(string mode, int delayMs)
        {
            using (var t = new Target())
            {
                Typer.RunAsync(() => Typer.Type("Hello, World 123!", mode, delayMs));
                AssertTyped("Hello, World 123!", t.First);
            }
        }

        [Fact]
        public void HotkeysTypeALineAndTheNextLineWithATab()
        {
            var f = Ui.Start("server_url", "", "device_token", "", "typing", "Unicode", "delay", 0);
            try
            {
                // The walkthrough has gone on to step 3; its practice step ticks itself all the same.
                f.ShowWalkthrough();
                var welcome = Application.OpenForms.OfType<WelcomeForm>().Single();
                Ui.Child<Button>(welcome, b => b.Text == "Skip for now").PerformClick();
                Ui.Child<Button>(welcome, b => b.Text == "Next").PerformClick();
                f.StartPractice("42", "Cat");
                using (var t = new Target())
                {
                    Hotkey("2");
                    AssertTyped("Cat", t.First);
                    // After the last line the next line is the first one again.
                    Hotkey("0");
                    AssertTyped("Cat42\t", t.First);
                }
                Assert.NotNull(Ui.Child<Label>(welcome, l => l.Text == "✓ 2  Try it"));
                welcome.Close();
            }
            finally { f.Close(); }
        }

        [Fact]
        public void AutoFillSuggestsThenTypesOncePerBoxButNotIntoPasswordOrFilledBoxes()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FillOnceProbe");
            string feed = Environment.GetEnvironmentVariable("UIA_FOCUS_FEED");
            Assert.False(string.IsNullOrEmpty(feed), "UIA_FOCUS_FEED is not set");
            bool feedExisted = File.Exists(feed);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "fields.txt"), "First Name = Jane\nCell Phone = 555-0100\n");
            var f = Ui.Start("server_url", "", "device_token", "", "autofill", "suggest", "typing", "Unicode", "delay", 0);
            Action<string> focus = line => File.AppendAllText(feed, line + "\n");
            try
            {
                Assert.True(Ui.Pump(() => Array.IndexOf(Ui.Texts(f), "2 Cell Phone 555-0100") >= 0));
                using (var t = new Target())
                {
                    focus("Edit\tCell Phone\t");
                    Assert.True(Ui.Pump(() => Ui.PageOf(f).Suggested != null));
                    Assert.Equal("cell_phone", Ui.PageOf(f).Suggested.Key);
                    Assert.StartsWith("This box looks like Cell Phone.", Ui.Status(f));
                    Ui.Pump(() => false, 300);
                    Assert.Equal("", t.First.Text);

                    Ui.Menu(f, "&View", "&Auto-fill", "Fill automatically, click a line to change").PerformClick();
                    focus("Edit\tCell Phone\t");
                    AssertTyped("555-0100", t.First);
                    // The same box again, a password box and a box with a value: none is typed into.
                    // A new box after them is, once, so anything they typed would show as well.
                    focus("Edit\tCell Phone\t");
                    focus("Edit\tCell Phone:\t\tpassword");
                    focus("Edit\tCell Phone *\t555-0199");
                    focus("Edit\tCell Phone (mobile)\t");
                    AssertTyped("555-0100555-0100", t.First);
                    // A box without a name of its own is named by the element that labels it.
                    focus("Edit\t\t\tlabel=Cell Phone");
                    AssertTyped("555-0100555-0100555-0100", t.First);
                }
            }
            finally
            {
                Ui.Menu(f, "&View", "&Auto-fill", "Suggest, I press Ctrl+Alt+Space (default)").PerformClick();
                f.Close();
                Directory.Delete(dir, true);
                if (!feedExisted) File.Delete(feed);
            }
        }
    }
}
