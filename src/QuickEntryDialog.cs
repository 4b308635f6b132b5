using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace FillOnce
{
    /// <summary>
    /// Type — or dictate — a customer's details on one line and have the deal built from them.
    /// Dictation is Windows' own voice typing (Win+H), so the words land in this box like any
    /// other typing; nothing here needs to know speech is involved.
    /// </summary>
    internal class QuickEntryDialog : Form
    {
        /// <summary>
        /// Set only when the server call succeeds. It stays null after Cancel, and also when the
        /// reply is not a JSON object.
        /// </summary>
        public Dictionary<string, object> Result;

        private readonly Api api;
        /// <summary>
        /// With AcceptsReturn, Enter adds a new line instead of submitting. The form has no
        /// AcceptButton, so only the button sends.
        /// </summary>
        private readonly TextBox box = new TextBox
        {
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            AcceptsReturn = true
        };
        private readonly Label err = new Label { ForeColor = Color.Firebrick, AutoSize = true };
        private readonly Button ok = new Button { Text = "Create customer" };

        public QuickEntryDialog(Api api)
        {
            this.api = api;
            Text = "Quick entry";
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(520, 300);
            Font = new Font("Segoe UI", 9f);

            var hint = new Label
            {
                Text = "Type or dictate the details, separated by commas. "
                     + "Known items become their usual fields, anything else becomes its own "
                     + "field.\n"
                     + "Example: first name Jane, last name Sample, address 123 Any Street, "
                     + "city My City, state Texas, zip 12345, exterior color blue, interior "
                     + "color tan\n"
                     + "Tip: press Win+H to dictate with Windows voice typing.",
                Location = new Point(12, 10),
                Size = new Size(496, 70),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            box.Location = new Point(12, 84);
            box.Size = new Size(496, 150);
            box.Font = new Font("Segoe UI", 11f);
            box.Anchor = AnchorStyles.Top | AnchorStyles.Bottom
                       | AnchorStyles.Left | AnchorStyles.Right;

            err.Location = new Point(12, 244);
            err.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;

            ok.Size = new Size(130, 28);
            ok.Location = new Point(276, 262);
            ok.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            ok.Click += delegate { Go(); };

            var cancel = new Button
            {
                Text = "Cancel",
                DialogResult = DialogResult.Cancel,
                Size = new Size(90, 28),
                Location = new Point(418, 262),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right
            };

            Controls.Add(hint);
            Controls.Add(box);
            Controls.Add(err);
            Controls.Add(ok);
            Controls.Add(cancel);
            CancelButton = cancel;
        }

        private void Go()
        {
            string text = box.Text.Trim();
            // Blank or whitespace-only input is ignored without a message. The button stays
            // enabled.
            if (text.Length == 0)
            {
                return;
            }
            err.Text = "";
            // Disabled until the call finishes so one line can't create two customers. It is
            // enabled again only on failure.
            ok.Enabled = false;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    // The whole trimmed line goes up as one string. Splitting it into fields
                    // happens on the server, not here.
                    var d = api.Post("/api/sessions/quick",
                                     new Dictionary<string, object> { { "text", text } })
                              as Dictionary<string, object>;
                    BeginInvoke((Action)(delegate
                    {
                        Result = d;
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
