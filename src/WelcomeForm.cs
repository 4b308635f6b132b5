using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Web.Script.Serialization;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;

namespace FillOnce
{
    // First-run walkthrough: four steps. Step 2 makes the user paste a number and an animal into Notepad.
    // Reopen via Help → Show the walkthrough.
    class WelcomeForm : Form
    {
        MainForm main;
        static readonly string[] Titles = { "1  Sign in", "2  Try it", "3  Your phone", "4  Advanced" };
        Panel content;
        Label[] stepLabels;
        Button back, next;
        int step;
        bool[] done;
        bool numberDone, animalDone;   // step 2: set as the user pastes each one
        Label practiceStatus;
        System.Windows.Forms.Timer phoneTimer;
        int phonesAtStart = -1;
        PictureBox qrBox;
        Label codeLabel, phoneStatus;

        /// <summary>
        /// Steps are 0..3 in code and shown as 1..4. On opening, a PC that is already configured
        /// skips sign-in and starts at the practice step.
        /// </summary>
        public WelcomeForm(MainForm main)
        {
            this.main = main;
            Text = "Welcome to FillOnce";
            Icon = main.Icon;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(640, 520);
            MinimumSize = new Size(560, 460);
            Font = new Font("Segoe UI", 10f);
            BackColor = Color.White;

            var rail = new Panel { Dock = DockStyle.Left, Width = 150, BackColor = Color.FromArgb(3, 34, 81), Padding = new Padding(12) };
            rail.Controls.Add(new Label
            {
                Text = "FillOnce", ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 13f), AutoSize = true, Location = new Point(14, 16)
            });
            stepLabels = new Label[4];
            for (int i = 0; i < 4; i++)
            {
                var lab = new Label
                {
                    Text = Titles[i], ForeColor = Color.FromArgb(180, 190, 211), AutoSize = true,
                    Location = new Point(14, 64 + i * 34), Cursor = Cursors.Hand, Tag = i
                };
                lab.Click += delegate(object sender, EventArgs e) { Go((int)((Label)sender).Tag); };
                stepLabels[i] = lab;
                rail.Controls.Add(lab);
            }

            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 54, Padding = new Padding(12) };
            next = new Button { Text = "Next", Size = new Size(110, 32), Anchor = AnchorStyles.Right | AnchorStyles.Top, Location = new Point(bottom.Width - 122, 11) };
            back = new Button { Text = "Back", Size = new Size(90, 32), Anchor = AnchorStyles.Right | AnchorStyles.Top, Location = new Point(bottom.Width - 222, 11) };
            bottom.Resize += delegate { next.Location = new Point(bottom.Width - 122, 11); back.Location = new Point(bottom.Width - 222, 11); };
            next.Click += delegate
            {
                if (step == 3) Finish(); else Go(step + 1);
            };
            back.Click += delegate { Go(Math.Max(0, step - 1)); };
            done = new bool[4];
            bottom.Controls.Add(back);
            bottom.Controls.Add(next);

            content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(18) };
            Controls.Add(content);
            Controls.Add(bottom);
            Controls.Add(rail);

            // The form subscribes to the main window's event, so it must unsubscribe on close.
            // Otherwise the closed form would stay reachable from main and keep getting practice
            // events.
            main.PracticeFilled += OnPracticeFilled;
            FormClosed += delegate
            {
                main.PracticeFilled -= OnPracticeFilled;
                if (phoneTimer != null) phoneTimer.Dispose();
            };
            // Index 1 is the practice step. Titles[0] is sign-in.
            Go(main.Server.Configured ? 1 : 0);   // already signed in? start at the practice
        }

        // ---------------- shell ----------------

        void Go(int i)
        {
            // Going to any step rebuilds the content panel from scratch. Controls from the
            // previous step are cleared. Per-step state that must survive lives in fields such as
            // done, numberDone and animalDone.
            step = i;
            // The phone poll only runs while step 2 is on screen. Leaving it disposes the timer,
            // and BuildPhone starts a new one each time the step is shown.
            if (phoneTimer != null) phoneTimer.Dispose();
            content.Controls.Clear();
            for (int j = 0; j < 4; j++)
            {
                // The colour rule is white for the current step, green for finished steps and grey
                // for the rest. The ✓ prefix follows the same done[] flags.
                stepLabels[j].ForeColor = j == step ? Color.White : (done[j] ? Color.FromArgb(120, 200, 140) : Color.FromArgb(180, 190, 211));
                stepLabels[j].Font = new Font(Font, j == step ? FontStyle.Bold : FontStyle.Regular);
                stepLabels[j].Text = (done[j] ? "✓ " : "") + Titles[j];
            }
            back.Enabled = step > 0;
            // On the last step Next becomes Finish. On step 0, before any sign-in, it reads "Skip
            // for now" so the user can move on without a code.
            next.Text = step == 3 ? "Finish" : (step == 0 && !main.Server.Configured ? "Skip for now" : "Next");
            switch (step)
            {
                case 0: BuildSignIn(); break;
                case 1: BuildPractice(); break;
                case 2: BuildPhone(); break;
                case 3: BuildAdvanced(); break;
            }
        }

        Label Heading(string text, int y)
        {
            var h = new Label { Text = text, Font = new Font("Segoe UI Semibold", 15f), AutoSize = true, Location = new Point(18, y) };
            content.Controls.Add(h);
            return h;
        }

        Label Para(string text, int y, int height)
        {
            var p = new Label
            {
                Text = text, Location = new Point(18, y), Size = new Size(content.Width - 40, height),
                Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right
            };
            content.Controls.Add(p);
            return p;
        }

        Button Btn(string text, int x, int y, int w, System.Action click, bool primary)
        {
            var b = new Button { Text = text, Location = new Point(x, y), Size = new Size(w, 34) };
            if (primary)
            {
                b.BackColor = Color.FromArgb(224, 161, 27);
                b.FlatStyle = FlatStyle.Flat;
                b.FlatAppearance.BorderSize = 0;
                b.Font = new Font(Font, FontStyle.Bold);
            }
            b.Click += delegate { click(); };
            content.Controls.Add(b);
            return b;
        }

        void BuildSignIn()
        {
            Heading("Sign in to your dealership", 10);
            if (main.Server.Configured)
            {
                // main.Me may still be null, for example before the profile has loaded. In that
                // case the message leaves out the dealership name.
                string ds = main.Me != null ? J.Str(J.Dict(main.Me, "workspace"), "name") : "";
                Para("This PC is signed in" + (ds.Length > 0 ? " to " + ds : "") + ". You're all set here.", 54, 40);
                done[0] = true;
                return;
            }
            Para("FillOnce doesn't use passwords. Each dealership has a code; enter it here and this PC joins.", 54, 44);
            content.Controls.Add(new Label { Text = "Dealership code", Location = new Point(18, 108), AutoSize = true });
            var code = new TextBox { Location = new Point(18, 132), Size = new Size(200, 30), Font = new Font("Consolas", 14f), CharacterCasing = CharacterCasing.Upper };
            content.Controls.Add(code);
            var err = new Label { ForeColor = Color.Firebrick, Location = new Point(18, 176), Size = new Size(content.Width - 40, 40), Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right };
            content.Controls.Add(err);
            var mirror = new CheckBox { Text = "This is the pairing code of a desk already open in a browser on this PC", Location = new Point(18, 216), AutoSize = true };
            content.Controls.Add(mirror);

            // This is declared before assignment so the click handler can disable and re-enable
            // its own button.
            Button signIn = null;
            signIn = Btn("Sign in", 230, 130, 120, delegate
            {
                string pc = code.Text.Trim();
                // Input shorter than 6 characters is rejected locally. Anything longer is sent to
                // the server, which decides validity.
                if (pc.Length < 6) { err.Text = "Codes are 8 characters."; return; }
                signIn.Enabled = false;
                err.Text = "";
                // A fresh Api is built from the saved server URL, not main.Server. The PC has no
                // connection yet, and the user may have just changed the address with "Different
                // server…".
                var api = new Api { BaseUrl = Config.Get("server_url", "https://server.example") };
                var body = new Dictionary<string, object> { { "desk_name", Environment.MachineName } };
                // One code box serves two purposes. The checkbox decides whether the server reads
                // it as a dealership join code or as a pairing code from a browser desk.
                body[mirror.Checked ? "pair_code" : "join_code"] = pc;
                // The request runs off the UI thread. Results and errors come back through
                // BeginInvoke, because only the UI thread may touch the controls.
                ThreadPool.QueueUserWorkItem(delegate
                {
                    try
                    {
                        var r = api.Post("/api/desk/setup", body) as Dictionary<string, object>;
                        string token = J.Str(r, "token");
                        BeginInvoke(new Action(delegate
                        {
                            // This runs on the UI thread. The PC is connected and step 0 is marked
                            // done before moving to the practice step.
                            main.ApplyConnection(api.BaseUrl, token);
                            done[0] = true;
                            Go(1);
                        }));
                    }
                    catch (Exception ex)
                    {
                        // On any failure the server's or network's message is shown and the button
                        // is enabled again so the user can retry. A closed walkthrough shows nothing.
                        try { BeginInvoke(new Action(delegate { err.Text = ex.Message; signIn.Enabled = true; })); }
                        catch (InvalidOperationException) { }
                    }
                });
            }, true);
            Para("Don't have a dealership code yet? Create your account on the website (free), then come back and enter the code it gives you.", 262, 44);
            Btn("Create an account at server.example", 18, 310, 300, delegate
            {
                Process.Start(Config.Get("server_url", "https://server.example").TrimEnd('/') + "/start");
            }, false);
            var change = new LinkLabel { Text = "Different server…", Location = new Point(18, 360), AutoSize = true };
            change.Click += delegate
            {
                string r = Microsoft.VisualBasic.Interaction.InputBox("Server address:", "FillOnce", Config.Get("server_url", "https://server.example"), -1, -1);
                // A cancelled or empty input box leaves the saved address unchanged.
                if (!string.IsNullOrEmpty(r)) { Config.Set("server_url", r.Trim()); Config.Save(); }
            };
            content.Controls.Add(change);
        }

        void BuildPractice()
        {
            Heading("Try it: save two things, paste them anywhere", 10);
            Para("Type a number and an animal. FillOnce saves them as two lines. Then paste them into Notepad with two hotkeys; that's the whole idea, with real customer details later.", 54, 60);
            content.Controls.Add(new Label { Text = "A number", Location = new Point(18, 122), AutoSize = true });
            var num = new TextBox { Text = "42", Location = new Point(18, 146), Size = new Size(160, 30), Font = new Font("Segoe UI", 12f) };
            content.Controls.Add(num);
            content.Controls.Add(new Label { Text = "An animal", Location = new Point(200, 122), AutoSize = true });
            var animal = new TextBox { Text = "Giraffe", Location = new Point(200, 146), Size = new Size(200, 30), Font = new Font("Segoe UI", 12f) };
            content.Controls.Add(animal);
            practiceStatus = Para("", 240, 90);
            Btn("Save and open Notepad", 18, 190, 220, delegate
            {
                string n = num.Text.Trim(), a = animal.Text.Trim();
                if (n.Length == 0 || a.Length == 0) { practiceStatus.Text = "Type something in both boxes first."; return; }
                // Saving again restarts the practice, so both paste flags must be earned anew.
                numberDone = animalDone = false;
                main.StartPractice(n, a);
                // A failure to launch Notepad is ignored. The user can paste into any other
                // program.
                try { Process.Start("notepad.exe"); } catch {}
                practiceStatus.Text = "Notepad is open. Click inside it, then:\n\n   Ctrl+Alt+1  types your number\n   Ctrl+Alt+2  types the animal\n\n(Or click the lines in the FillOnce window.)";
            }, true);
            // This shows the finished message when the user comes back to a step they already
            // completed.
            if (numberDone && animalDone)
                practiceStatus.Text = "Both pasted. That's it: every line in FillOnce works like that, in any program.";
        }

        /// <summary>
        /// This is raised by main when a practice line is typed out. It records the key, and ticks
        /// the step once both are typed, even while another step is showing, so the result is kept.
        /// The status text is only updated when step 1's status label exists.
        /// </summary>
        void OnPracticeFilled(string key)
        {
            if (key == "p_number") numberDone = true;
            if (key == "p_animal") animalDone = true;
            if (numberDone && animalDone) { done[1] = true; stepLabels[1].Text = "✓ " + Titles[1]; }
            // practiceStatus is null until step 1 has been built once.
            if (step != 1 || practiceStatus == null) return;
            if (numberDone && animalDone)
            {
                practiceStatus.Text = "Both pasted. That's it: every line in FillOnce works like that, in any program.\nNext: let your phone do the typing.";
            }
            else
                practiceStatus.Text = numberDone ? "Number pasted ✓. Now Ctrl+Alt+2 for the animal." : "Animal pasted ✓. Now Ctrl+Alt+1 for the number.";
        }

        void BuildPhone()
        {
            Heading("Your phone: voice to type, photo to type", 10);
            if (!main.Server.Configured)
            {
                Para("Sign in first (step 1); then this page shows the code to pair your phone.", 54, 40);
                return;
            }
            Para("Pair your phone once. Then on the phone you can say a customer's details (\"first name Matt, last name Tester, zip 76092\") or photograph their license, VIN and insurance card, and it all shows up here, ready to paste.", 54, 70);
            qrBox = new PictureBox { Location = new Point(18, 130), Size = new Size(200, 200), SizeMode = PictureBoxSizeMode.Zoom, BorderStyle = BorderStyle.FixedSingle };
            content.Controls.Add(qrBox);
            codeLabel = new Label { Text = "", Font = new Font("Consolas", 22f, FontStyle.Bold), Location = new Point(236, 136), AutoSize = true };
            content.Controls.Add(codeLabel);
            var how = Para("", 180, 90);
            how.Location = new Point(236, 180);
            how.Size = new Size(content.Width - 260, 110);
            phoneStatus = Para("Waiting for a phone to pair…", 340, 50);
            LoadPair(how);

            // Every 3 s the form checks whether a new phone has appeared. Polling stops once one
            // is found or when the user leaves the step.
            phoneTimer = new System.Windows.Forms.Timer { Interval = 3000 };
            phoneTimer.Tick += delegate { CheckPhones(); };
            phoneTimer.Start();
            CheckPhones();
        }

        void LoadPair(Label how)
        {
            // The server's /api/me gives both the code and the URL the QR encodes. The PNG is
            // fetched from the same server with the URL escaped as a query value.
            var api = main.Server;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    var me = api.Get("/api/me") as Dictionary<string, object>;
                    string code = J.Str(me, "pair_code"), url = J.Str(me, "pair_url");
                    byte[] png = api.GetBytes("/api/qr.png?u=" + Uri.EscapeDataString(url));
                    var img = Image.FromStream(new MemoryStream(png));
                    BeginInvoke(new Action(delegate
                    {
                        // The user may have left the step before the download finished. In that
                        // case the image is dropped.
                        if (qrBox == null || qrBox.IsDisposed) return;
                        qrBox.Image = img;
                        codeLabel.Text = code;
                        // The code is shown separately in large type, so it is removed from the
                        // printed URL. Example: ".../pair?code=AB12CD34" with code "AB12CD34" is
                        // shown as ".../pair".
                        string shown = url.Replace("?code=" + code, "");
                        how.Text = "On the phone: scan this, or open\n" + shown + "\nand type the code. Enter your name; the phone stays paired.";
                    }));
                }
                catch (Exception ex)
                {
                    // Once the walkthrough is closed there is nothing left to show the answer in.
                    try { BeginInvoke(new Action(delegate { if (phoneStatus != null) phoneStatus.Text = "Couldn't load the pairing code: " + ex.Message; })); }
                    catch (InvalidOperationException) { }
                }
            });
        }

        void CheckPhones()
        {
            var api = main.Server;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    var devs = api.Get("/api/devices") as IList;
                    int phones = 0;
                    string last = "";
                    if (devs != null)
                        foreach (Dictionary<string, object> d in devs)
                            if (J.Str(d, "kind") == "phone") { phones++; last = J.Str(d, "name"); }
                    BeginInvoke(new Action(delegate
                    {
                        if (phoneStatus == null || phoneStatus.IsDisposed) return;
                        // The first count becomes the baseline. The step only counts as done when
                        // the count rises above it, unless done[2] was already set on an earlier
                        // visit.
                        if (phonesAtStart < 0) phonesAtStart = phones;   // first look; paired earlier doesn't count
                        // The done[2] branch keeps the step ticked when it is revisited. The
                        // baseline field is never reset, though.
                        if (phones > phonesAtStart || (phones > 0 && done[2]))
                        {
                            done[2] = true;
                            stepLabels[2].Text = "✓ " + Titles[2];
                            phoneStatus.Text = "✓ " + last + " is paired. On the phone: tap a deal type, or use Quick entry and talk.";
                            if (phoneTimer != null) phoneTimer.Stop();
                        }
                        else if (phones > 0)
                            phoneStatus.Text = phones + " phone(s) already paired. Pair another, or press Next.";
                    }));
                }
                catch { }
            });
        }

        void BuildAdvanced()
        {
            Heading("Advanced: scan forms, fill automatically", 10);
            Para("Build a deal type from the other system's own form: Edit → Scan this screen reads the field names off a screenshot, you keep scanning pages until it's complete, then name it and save.", 54, 60);
            Btn("Scan a form now", 18, 118, 180, delegate
            {
                // The walkthrough hides itself so it is not in the screenshot. The empty Invoke on
                // main waits until main's message loop has processed pending messages, and only
                // then starts the scan.
                Hide();
                try { main.Invoke(new Action(delegate { })); } catch {}
                ScanNow();
            }, false);
            Para("Auto-fill watches which box has the cursor and matches it to the customer's details. Suggest (default) highlights the line and Ctrl+Alt+Space types it. Automatic types as soon as the cursor lands in an empty matching box; click a line to change it. Inside Citrix / remote desktop it can't see the fields, so use the hotkeys there.", 170, 90);
            Button autoBtn = null;
            autoBtn = Btn("Set auto-fill to Automatic", 18, 264, 220, delegate
            {
                main.SetAutofillFromWalkthrough("auto");
                autoBtn.Text = "Auto-fill is Automatic ✓";
            }, false);
            Para("Ctrl+Alt+H hides and shows FillOnce. Help → Hotkeys lists everything. Help → Show the walkthrough brings this back.", 316, 60);
            // Opening this page is enough to count it as done. Nothing here is required.
            done[3] = true;
        }

        void ScanNow()
        {
            main.ScanFromWalkthrough();   // show this form again afterwards
            Show();
        }

        void Finish()
        {
            // The flag is saved only on Finish. Closing the window any other way leaves it unset.
            Config.Set("walkthrough_done", true);
            Config.Save();
            Close();
        }
    }
}
