using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace FillOnce.Tests
{
    // The server replacement of stubs/server, started for these tests on a free port.
    public class ServerFixture : IDisposable
    {
        public readonly string Url;
        readonly Process server;

        public ServerFixture()
        {
            int port = FreePort();
            Url = "http://127.0.0.1:" + port;
            // The path is relative to the test binary directory, four levels up, so the stub
            // server must be built before the tests run.
            string exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/server/bin/Debug/net48/FillOnceServer.exe"));
            server = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + port) { UseShellExecute = false, RedirectStandardOutput = true });
            // This blocks until the server writes its first line, so no test sends a request
            // before the server has printed it.
            server.StandardOutput.ReadLine();
            // The rest of the output is drained so that the server never stalls on a full pipe.
            new System.Threading.Thread(() => server.StandardOutput.ReadToEnd()) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Binding to port 0 makes the system choose the port. The listener is stopped before the
        /// port is returned, so the caller can bind it, though another process could take it first.
        /// </summary>
        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        // A server that answers each request, with one scanned field, only once go is set.
        public static string Held(ManualResetEvent go)
        {
            // Each request gets its own thread, so any number of them can wait at once. Once go is
            // set it stays set, and later requests are answered at once.
            string url = "http://127.0.0.1:" + FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add(url + "/");
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var ctx = listener.GetContext();
                    new Thread(() =>
                    {
                        go.WaitOne();
                        byte[] body = Encoding.UTF8.GetBytes("{\"fields\":[{\"label\":\"Late\",\"type\":\"text\"}]}");
                        ctx.Response.OutputStream.Write(body, 0, body.Length);
                        ctx.Response.Close();
                    }) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            return url;
        }

        // A dealership made on the /start page, as a person does: its join code.
        public string NewDealership(string name)
        {
            string html = new WebClient().UploadString(Url + "/start", "dealer_name=" + Uri.EscapeDataString(name));
            // Gives an empty string when the page has no eight-character code in a monospace
            // element.
            return Regex.Match(html, "monospace\">([A-Z0-9]{8})<").Groups[1].Value;
        }

        internal Api Desk(string joinCode)
        {
            var api = new Api { BaseUrl = Url };
            // The setup call goes out without a token; the token it returns then signs every later
            // request.
            api.Token = J.Str(api.Post("/api/desk/setup", new Dictionary<string, object> { { "desk_name", "Desk" }, { "join_code", joinCode } }) as Dictionary<string, object>, "token");
            return api;
        }

        public string PairPage(string form)
        {
            var wc = new WebClient();
            wc.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
            return wc.UploadString(Url + "/pair", form);
        }

        public void Dispose() { server.Kill(); }
    }

    public class ServerTests : IClassFixture<ServerFixture>
    {
        readonly ServerFixture fx;

        public ServerTests(ServerFixture fx) { this.fx = fx; }

        static Dictionary<string, object> Me(string url, string token)
        {
            return new Api { BaseUrl = url, Token = token }.Get("/api/me") as Dictionary<string, object>;
        }

        MainForm StartConnected(Api desk) { return Ui.Start("server_url", fx.Url, "device_token", desk.Token); }

        [Fact]
        public void ConnectDialogConnectsInEachModeAndShowsARefusal()
        {
            string join = fx.NewDealership("Join Motors");
            // Shows a connect dialog, lets fill choose the mode and text, clicks Connect and pumps
            // until the dialog is accepted or shows red error text.
            Func<Action<ConnectDialog, TextBox[]>, ConnectDialog> connect = fill =>
            {
                var d = new ConnectDialog(fx.Url);
                d.Show();
                fill(d, d.Controls.OfType<TextBox>().ToArray());   // server, pairing code, dealer name, dealer code, desk name
                d.Controls.OfType<Button>().First(b => b.Text == "Connect").PerformClick();
                Ui.Pump(() => d.DialogResult == DialogResult.OK || Ui.Child<Label>(d, l => l.ForeColor == Color.Firebrick).Text.Length > 0);
                return d;
            };
            // The assignment's value is the predicate result, so the radio button whose text
            // starts with the given words is checked and matched.
            Func<string, RadioButton, bool> choose = (text, r) => r.Checked = r.Text.StartsWith(text);

            // No dealership has this code, so the refusal must name it in the error label.
            var refused = connect((d, t) => { Ui.Child<RadioButton>(d, r => choose("Join", r)); t[3].Text = "ZZZZZZZZ"; });
            Assert.NotEqual(DialogResult.OK, refused.DialogResult);
            Assert.Contains("ZZZZZZZZ", Ui.Child<Label>(refused, l => l.ForeColor == Color.Firebrick).Text);

            var joined = connect((d, t) => { Ui.Child<RadioButton>(d, r => choose("Join", r)); t[3].Text = join; });
            Assert.Equal("Join Motors", J.Str(J.Dict(Me(joined.ServerUrl, joined.Token), "workspace"), "name"));

            var created = connect((d, t) => { Ui.Child<RadioButton>(d, r => choose("New", r)); t[2].Text = "New Motors"; });
            var me = Me(created.ServerUrl, created.Token);
            Assert.Equal("New Motors", J.Str(J.Dict(me, "workspace"), "name"));

            // Only the pairing code is filled, so this desk joins the dealership whose pair code
            // it was given.
            var mirror = connect((d, t) => t[1].Text = J.Str(me, "pair_code"));
            Assert.Equal(J.Str(me, "pair_code"), J.Str(Me(mirror.ServerUrl, mirror.Token), "pair_code"));
        }

        // Each dialog is closed while its request still runs; the late answer used to end the program.
        [Fact]
        public void ClosingADialogWhileItsRequestRunsLeavesTheProgramUp()
        {
            // go stays unset until the end, so every request to the held server hangs until then.
            var go = new ManualResetEvent(false);
            string held = ServerFixture.Held(go);
            var slow = new Api { BaseUrl = held, Token = "tok" };
            var f = Ui.Start("server_url", held, "device_token", "");
            Action<Form, string> clickAndClose = (d, button) =>
            {
                Ui.Child<Button>(d, b => b.Text == button).PerformClick();
                // Pumping for 300 ms lets the request start before the window closes under it.
                Ui.Pump(() => false, 300);
                d.Close();
            };
            f.ShowWalkthrough();
            var welcome = Application.OpenForms.OfType<WelcomeForm>().Single();
            Ui.Child<TextBox>(welcome, t => true).Text = "ABCDEFGH";
            clickAndClose(welcome, "Sign in");

            var connect = new ConnectDialog(held);
            connect.Show();
            connect.Controls.OfType<TextBox>().ToArray()[1].Text = "ABCDEFGH";
            clickAndClose(connect, "Connect");

            var quick = new QuickEntryDialog(slow);
            quick.Show();
            Ui.Child<TextBox>(quick, t => t.Multiline).Text = "first name Jane";
            clickAndClose(quick, "Create customer");

            var scan = new ScanFormDialog(slow, f);
            scan.Show();
            clickAndClose(scan, "Scan the screen now");

            // This server answers at once, so the scan list fills; BaseUrl then moves to the held
            // server, so only the save request hangs.
            var answered = new Api { BaseUrl = ServerFixture.Held(new ManualResetEvent(true)) };
            var save = new ScanFormDialog(answered, f);
            save.Show();
            Ui.Child<Button>(save, b => b.Text == "Scan the screen now").PerformClick();
            Assert.True(Ui.Pump(() => Ui.Child<CheckedListBox>(save, l => true).Items.Count > 0));
            answered.BaseUrl = held;
            Ui.Child<TextBox>(save, t => true).Text = "Late form";
            clickAndClose(save, "Save as deal type");

            var pair = new PairDialog(slow, new Dictionary<string, object> { { "pair_code", "ABCDEFGH" }, { "pair_url", held + "/pair?code=ABCDEFGH" } });
            pair.Show();
            Ui.Pump(() => false, 300);
            pair.Close();

            f.ApplyConnection(held, "tok");
            f.ShowWalkthrough();
            welcome = Application.OpenForms.OfType<WelcomeForm>().Single();
            clickAndClose(welcome, "Next");

            // The held answers arrive only now, after every dialog is gone. The test passes if
            // pumping for two seconds does not end the process.
            go.Set();
            Ui.Pump(() => false, 2000);
            f.Close();
        }

        [Fact]
        public void WalkthroughSignsInWithADealershipCode()
        {
            string join = fx.NewDealership("Walk Motors");
            var f = Ui.Start("server_url", fx.Url, "device_token", "");
            f.ShowWalkthrough();
            var welcome = Application.OpenForms.OfType<WelcomeForm>().Single();
            Ui.Child<TextBox>(welcome, t => true).Text = join;
            Ui.Child<Button>(welcome, b => b.Text == "Sign in").PerformClick();
            Assert.True(Ui.Pump(() => Ui.Child<Label>(welcome, l => l.Text.StartsWith("Try it")) != null));
            Assert.True(f.Server.Configured);
            Assert.Equal(f.Server.Token, Config.Get("device_token", ""));
            Assert.True(Ui.Pump(() => Ui.Texts(f)[0] == "Walk Motors · Waiting for a customer"));
            welcome.Close();
            f.Close();
        }

        [Fact]
        public void PairAPhoneShowsTheCodeAndTheQrImageEachTime()
        {
            Api desk = fx.Desk(fx.NewDealership("Pair Motors"));
            string code = J.Str(desk.Get("/api/me") as Dictionary<string, object>, "pair_code");
            var f = StartConnected(desk);
            Assert.True(Ui.Pump(() => Ui.Texts(f)[1].Contains("Pair a phone: " + code)));
            // A quick answer used to arrive before the dialog's window existed, so open it several times.
            for (int i = 0; i < 5; i++)
            {
                Image qr = null;
                Label shown = null;
                var wait = Stopwatch.StartNew();
                // A false return from the callback means it is called again on a later pass.
                Ui.WhenShown<PairDialog>(d =>
                {
                    qr = Ui.Child<PictureBox>(d, p => true).Image;
                    shown = Ui.Child<Label>(d, l => l.Text == code);
                    // The picture can arrive after the window is shown, so the callback keeps
                    // waiting for it. After eight seconds it closes anyway, so the asserts fail
                    // instead of the test hanging.
                    if (qr == null && wait.ElapsedMilliseconds < 8000) return false;
                    d.Close();
                    return true;
                });
                Ui.Menu(f, "&File", "&Pair a phone (QR code)…").PerformClick();
                Assert.NotNull(qr);
                Assert.NotNull(shown);
            }
            f.Close();
        }

        [Fact]
        public void ConnectingToAnotherDealershipShowsItsNameAndCodeAtOnce()
        {
            var f = StartConnected(fx.Desk(fx.NewDealership("First Motors")));
            Assert.True(Ui.Pump(() => Ui.Texts(f)[0].StartsWith("First Motors")));
            Api other = fx.Desk(fx.NewDealership("Second Motors"));
            string code = J.Str(other.Get("/api/me") as Dictionary<string, object>, "pair_code");
            Ui.WhenShown<ConnectDialog>(d =>
            {
                // Non-modal dialogs are skipped; only the dialog the menu opens modally is filled
                // in.
                if (!d.Modal) return false;
                d.Controls.OfType<TextBox>().ToArray()[1].Text = code;
                d.Controls.OfType<Button>().First(b => b.Text == "Connect").PerformClick();
                return true;
            });
            Ui.Menu(f, "&File", "&Connect to server…").PerformClick();
            Assert.True(Ui.Pump(() => Ui.Texts(f)[0].StartsWith("Second Motors") && Ui.Texts(f)[1].Contains("Pair a phone: " + code)));
            f.Close();
        }

        [Fact]
        public void MainFormFollowsTheDesksCustomerUntilItIsDeleted()
        {
            Api desk = fx.Desk(fx.NewDealership("Follow Motors"));
            string code = J.Str(desk.Get("/api/me") as Dictionary<string, object>, "pair_code");
            var f = StartConnected(desk);
            Assert.True(Ui.Pump(() => Ui.Texts(f)[0] == "Follow Motors · Waiting for a customer"));
            Assert.Contains("Pair a phone: " + code, Ui.Texts(f)[1]);

            string id = J.Str(desk.Post("/api/sessions/quick", new Dictionary<string, object> { { "text", "first name Jane" } }) as Dictionary<string, object>, "id");
            Assert.True(Ui.Pump(() => Ui.Texts(f).Contains("1 First name Jane")));

            // Naming the phone on the pair page gives a page that holds the phone's id, which the
            // save below needs.
            string phone = Regex.Match(fx.PairPage("code=" + code + "&name=Sam"), "phone=([a-z0-9]+)").Groups[1].Value;
            fx.PairPage("code=" + code + "&phone=" + phone + "&customer=" + id + "&f_first_name=Janet&act=save");
            Assert.True(Ui.Pump(() => Ui.Texts(f).Contains("1 First name Janet")));
            Assert.EndsWith("being filled in…", Ui.Texts(f)[0]);
            Assert.Equal("Janet", Ui.PageOf(f).NextField.Value);

            desk.Delete("/api/sessions/" + id);
            Assert.True(Ui.Pump(() => Ui.Texts(f)[0] == "Follow Motors · Waiting for a customer"));
            Assert.Null(Ui.PageOf(f).NextField);

            desk.Post("/api/sessions/quick", new Dictionary<string, object> { { "text", "first name Ann" } });
            Assert.True(Ui.Pump(() => Ui.Texts(f).Contains("1 First name Ann")));
            // The delete asks for confirmation; message boxes are found by their form type name
            // and answered Yes.
            Ui.WhenShown<Form>(box =>
            {
                Button yes = box.GetType().Name == "MessageBoxForm" ? Ui.Child<Button>(box, b => b.Text.Replace("&", "") == "Yes") : null;
                if (yes != null) yes.PerformClick();
                return yes != null;
            });
            Ui.Menu(f, "&Edit", "&Delete this customer now").PerformClick();
            Assert.True(Ui.Pump(() => Ui.Texts(f)[0] == "Follow Motors · Waiting for a customer"));
            // With since=-1 and an empty id, "none" says the server has no current customer left.
            Assert.True(J.Bool(desk.Get("/api/sessions/current?since=-1&id=") as Dictionary<string, object>, "none"));
            f.Close();
        }

        [Fact]
        public void ADeskTheServerNoLongerKnowsIsDisconnected()
        {
            // The server does not know this token, so the desk must drop it.
            var f = StartConnected(new Api { Token = "unknown" });
            Assert.True(Ui.Pump(() => Ui.Status(f).Contains("disconnected")));
            // The default "?" tells a stored empty token apart from a missing key.
            Assert.Equal("", Config.Get("device_token", "?"));
            f.Close();
        }

        [Fact]
        public void NewCustomerStartsTheChosenDealType()
        {
            var f = StartConnected(fx.Desk(fx.NewDealership("New Motors")));
            ToolStripMenuItem newCustomer = Ui.Menu(f, "&File", "&New customer");
            // Deal types load after start, so the submenu is filled later.
            Assert.True(Ui.Pump(() => newCustomer.DropDownItems.Cast<ToolStripItem>().Any(i => i.Text == "Cash deal")));
            newCustomer.DropDownItems.Cast<ToolStripItem>().First(i => i.Text == "Cash deal").PerformClick();
            Assert.True(Ui.Pump(() => Ui.Texts(f)[0] == "Cash deal · waiting for the phone"));
            f.Close();
        }

        [Fact]
        public void QuickEntryOfTheHintsExampleBecomesACustomer()
        {
            var f = StartConnected(fx.Desk(fx.NewDealership("Quick Motors")));
            Ui.WhenShown<QuickEntryDialog>(d =>
            {
                Ui.Child<TextBox>(d, t => t.Multiline).Text = "first name Jane, last name Sample, address 123 Any Street, city My City, " +
                                                              "state Texas, zip 12345, exterior color blue, interior color tan";
                Ui.Child<Button>(d, b => b.Text == "Create customer").PerformClick();
                return true;
            });
            Ui.Menu(f, "&Edit", "&Quick entry (type or dictate a customer)…").PerformClick();
            string[] lines = Ui.Texts(f);
            foreach (string l in new[] { "1 First name Jane", "2 Last name Sample", "3 Street address 123 Any Street", "4 City My City",
                                         "5 State Texas", "6 Zip code 12345", "7 Exterior color blue", "8 Interior color tan" })
                Assert.Contains(l, lines);
            f.Close();
        }

        [Fact]
        public void ScannedFormBecomesADealTypeWithoutTheUntickedField()
        {
            Api desk = fx.Desk(fx.NewDealership("Scan Motors"));
            var f = StartConnected(desk);
            Ui.Pump(() => Ui.Texts(f)[0].StartsWith("Scan Motors"));
            // Shown after the main window, so that it lies on top of it.
            var form = new Form { StartPosition = FormStartPosition.Manual, Location = new Point(0, 0), Size = new Size(360, 300), BackColor = Color.White, TopMost = true };
            int y = 10;
            foreach (string name in new[] { "First Name:", "Cell Phone:", "Favorite Color:" })
            {
                form.Controls.Add(new Label { Text = name, Font = new Font(FontFamily.GenericSansSerif, 22f), Location = new Point(10, y), AutoSize = true });
                y += 80;
            }
            form.Show();

            string[] listed = null;
            Ui.WhenShown<ScanFormDialog>(d =>
            {
                var list = Ui.Child<CheckedListBox>(d, l => true);
                var scan = Ui.Child<Button>(d, b => b.Text.StartsWith("Scan"));
                // Until the list fills, Scan is clicked only while enabled and idle, and false
                // keeps this callback running.
                if (list.Items.Count == 0) { if (scan.Enabled && scan.Text == "Scan the screen now") scan.PerformClick(); return false; }
                listed = list.Items.Cast<string>().ToArray();
                // Every field is ticked except Favorite Color.
                for (int i = 0; i < list.Items.Count; i++) list.SetItemChecked(i, !listed[i].StartsWith("Favorite Color"));
                Ui.Child<TextBox>(d, t => true).Text = "Lot form";
                // Message boxes left open are closed first, so none sits in front of the save.
                Ui.CloseMessageBoxes();
                Ui.Child<Button>(d, b => b.Text == "Save as deal type").PerformClick();
                return true;
            });
            Ui.Menu(f, "&Edit", "&Scan this screen into a deal type…").PerformClick();
            form.Close();

            // An arrow means the label matched an existing field; an unknown label becomes a new
            // text field.
            Assert.Contains("First Name   → First name", listed);
            Assert.Contains("Cell Phone   → Cell phone", listed);
            Assert.Contains("Favorite Color   (new text field)", listed);
            var forms = ((IEnumerable)desk.Get("/api/forms")).Cast<Dictionary<string, object>>();
            Assert.Contains("Lot form", forms.Select(x => J.Str(x, "name")));
            // A session is started from the newest form to check which keys the saved deal type
            // kept.
            var session = Customer.FromJson(desk.Post("/api/sessions", new Dictionary<string, object> { { "form_id", J.Int(forms.Last(), "id") } }) as Dictionary<string, object>);
            var labels = session.Sections.SelectMany(s => s.Fields).Select(x => x.Key).ToList();
            Assert.Contains("first_name", labels);
            // The unticked field must not have been saved, so its key is absent.
            Assert.DoesNotContain("c_favorite_color", labels);
            Assert.True(Ui.Pump(() => Ui.Menu(f, "&File", "&New customer").DropDownItems.Cast<ToolStripItem>().Any(i => i.Text == "Lot form")));
            f.Close();
        }
    }
}
