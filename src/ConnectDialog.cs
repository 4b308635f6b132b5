using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace FillOnce
{
    /// <summary>First-run screen: server address + dealership code.</summary>
    internal class ConnectDialog : Form
    {
        public string ServerUrl, Token;

        private readonly TextBox url = new TextBox();
        private readonly TextBox dealer = new TextBox();
        private readonly TextBox code = new TextBox();
        private readonly TextBox pairCode = new TextBox();
        private readonly TextBox deskName = new TextBox();
        private readonly RadioButton mirrorWs = new RadioButton
        { Text = "Mirror the desk already open in the browser on this PC (enter its pairing code)", Checked = true, AutoSize = true };
        private readonly RadioButton newWs = new RadioButton { Text = "New dealership", AutoSize = true };
        private readonly RadioButton joinWs = new RadioButton { Text = "Join dealership by code", AutoSize = true };
        private readonly Label err = new Label { ForeColor = Color.Firebrick, AutoSize = true };
        /// <summary>
        /// DialogResult stays None so a click does not close the dialog. It closes only from the
        /// success path in Go, once a token has come back.
        /// </summary>
        private readonly Button ok = new Button { Text = "Connect", DialogResult = DialogResult.None };

        public ConnectDialog(string currentUrl)
        {
            Text = "Connect to FillOnce";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(460, 400);
            Font = new Font("Segoe UI", 9f);
            url.Text = string.IsNullOrEmpty(currentUrl) ? "https://server.example" : currentUrl;
            deskName.Text = Environment.MachineName;

            int y = 12;
            y = Row("Server", url, y);

            mirrorWs.Location = new Point(12, y);
            Controls.Add(mirrorWs);
            y += 26;
            y = Row("Desk pairing code", pairCode, y);

            newWs.Location = new Point(12, y);
            joinWs.Location = new Point(190, y);
            Controls.Add(newWs);
            Controls.Add(joinWs);
            y += 28;
            y = Row("Dealership name", dealer, y);
            y = Row("Dealership code", code, y);
            y = Row("This desk's name", deskName, y);

            err.Location = new Point(12, y);
            err.MaximumSize = new Size(396, 0);
            Controls.Add(err);
            y += 40;
            ok.Location = new Point(260, y);
            ok.Size = new Size(90, 28);
            ok.Click += delegate { Go(); };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(358, y), Size = new Size(90, 28) };
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;

            // Only the box belonging to the chosen mode is editable. The other boxes keep their
            // text but are not sent.
            EventHandler refresh = delegate
            {
                pairCode.Enabled = mirrorWs.Checked;
                dealer.Enabled = newWs.Checked;
                code.Enabled = joinWs.Checked;
            };
            mirrorWs.CheckedChanged += refresh;
            newWs.CheckedChanged += refresh;
            joinWs.CheckedChanged += refresh;
            // Run once by hand so the starting state matches the default choice, mirroring, before
            // any radio button changes.
            refresh(null, null);
        }

        /// <summary>
        /// Lays out one label and box pair at height y and returns the y for the next row, 32
        /// pixels lower.
        /// </summary>
        private int Row(string label, TextBox box, int y)
        {
            Controls.Add(new Label { Text = label, Location = new Point(12, y + 4), AutoSize = true });
            box.Location = new Point(150, y);
            box.Width = 298;
            Controls.Add(box);
            return y + 32;
        }

        private void Go()
        {
            err.Text = "";
            // Stays disabled while the request is in flight so a second click can't send a second
            // setup. It is turned back on only when the request fails.
            ok.Enabled = false;
            var api = new Api { BaseUrl = url.Text.Trim() };
            var body = new Dictionary<string, object> { { "desk_name", deskName.Text.Trim() } };
            // Exactly one of pair_code, dealer_name or join_code is sent, depending on the mode.
            // Empty boxes go out as empty strings for the server to reject.
            if (mirrorWs.Checked)
                body["pair_code"] = pairCode.Text.Trim();
            else if (newWs.Checked)
                body["dealer_name"] = dealer.Text.Trim();
            else
                body["join_code"] = code.Text.Trim();
            // The request runs on a pool thread so the dialog keeps painting. Every control change
            // goes back through BeginInvoke onto the UI thread.
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    var data = api.Post("/api/desk/setup", body) as Dictionary<string, object>;
                    string token = J.Str(data, "token");
                    // A reply without a token counts as a failure, so the dialog never ends with
                    // OK and an empty Token.
                    if (token.Length == 0) throw new ApiException("The server didn't return a device token.", 0);
                    BeginInvoke((Action)(delegate
                    {
                        ServerUrl = api.BaseUrl;
                        Token = token;
                        DialogResult = DialogResult.OK;
                        Close();
                    }));
                }
                catch (Exception e)
                {
                    // Once the dialog is closed there is nothing left to show the answer in.
                    try { BeginInvoke((Action)(delegate { err.Text = e.Message; ok.Enabled = true; })); }
                    catch (InvalidOperationException) { }
                }
            });
        }
    }
}
