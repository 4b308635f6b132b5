using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace FillOnce
{
    /// <summary>
    /// Format Scanning for non-browser systems. The user puts the other system's form on their
    /// own screen, we capture it while they watch, and the server names the fields and
    /// maps each one to the field library. They scan again to page through, untick anything
    /// wrong, and save — making it a deal type that autofills from then on.
    ///
    /// The whole thing is plain HTTP: no change to how fills themselves travel.
    /// </summary>
    internal class ScanFormDialog : Form
    {
        /// <summary>
        /// True only after the server has confirmed a save. Closing any other way leaves it false.
        /// </summary>
        public bool Saved;

        private readonly Api api;
        private readonly Form owner;
        /// <summary>
        /// Counts scans that reached the server. It numbers the status text and the log line.
        /// </summary>
        private int screens;

        private readonly CheckedListBox list = new CheckedListBox
        {
            CheckOnClick = true,
            IntegralHeight = false
        };
        /// <summary>
        /// Kept in step with the list's items: entry i here is item i there. Both are only ever
        /// appended together, and Save reads tick state by that shared index.
        /// </summary>
        private readonly List<Dictionary<string, object>> fields =
            new List<Dictionary<string, object>>();
        private readonly TextBox name = new TextBox();
        private readonly Label status = new Label { AutoSize = true };
        private readonly Button scan = new Button { Text = "Scan the screen now" };
        private readonly Button save = new Button { Text = "Save as deal type" };

        public ScanFormDialog(Api api, Form owner)
        {
            this.api = api;
            this.owner = owner;
            Text = "Scan a form into a deal type";
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(560, 460);
            Font = new Font("Segoe UI", 9f);

            var hint = new Label
            {
                Text = "Bring the other system's form onto the screen, then click Scan. "
                     + "FillOnce reads the field names and matches them to its own fields. "
                     + "Scroll or page the form and scan again until every field is listed, "
                     + "then name it and save.",
                Location = new Point(12, 10),
                Size = new Size(536, 48),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            scan.Location = new Point(12, 62);
            scan.Size = new Size(170, 28);
            scan.Click += delegate { Scan(); };
            status.Location = new Point(192, 68);

            list.Location = new Point(12, 98);
            list.Size = new Size(536, 290);
            list.Anchor = AnchorStyles.Top | AnchorStyles.Bottom
                        | AnchorStyles.Left | AnchorStyles.Right;

            var nameLabel = new Label
            {
                Text = "Deal type name",
                Location = new Point(12, 402),
                AutoSize = true,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left
            };
            name.Location = new Point(120, 398);
            name.Size = new Size(280, 24);
            name.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            save.Location = new Point(410, 396);
            save.Size = new Size(138, 28);
            save.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            save.Enabled = false;
            save.Click += delegate { Save(); };

            var close = new Button
            {
                Text = "Close",
                DialogResult = DialogResult.Cancel,
                Location = new Point(458, 428),
                Size = new Size(90, 26),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right
            };

            Controls.Add(hint);
            Controls.Add(scan);
            Controls.Add(status);
            Controls.Add(list);
            Controls.Add(nameLabel);
            Controls.Add(name);
            Controls.Add(save);
            Controls.Add(close);
            CancelButton = close;
        }

        private void Scan()
        {
            scan.Enabled = false;
            status.Text = "Capturing…";
            byte[] png;
            // We hide ourselves for the capture so the dialog isn't the thing being read.
            Opacity = 0;
            owner.Opacity = 0;
            Application.DoEvents();
            System.Threading.Thread.Sleep(350);
            try
            {
                // VirtualScreen spans every monitor. Its Left or Top is negative when a monitor
                // sits left of or above the primary one, and the copy shifts it to 0,0 in the
                // bitmap. Two 1920×1080 screens side by side give a 3840×1080 image.
                var bounds = SystemInformation.VirtualScreen;
                using (var shot = new Bitmap(bounds.Width, bounds.Height))
                {
                    using (var g = Graphics.FromImage(shot))
                    {
                        g.CopyFromScreen(bounds.Left, bounds.Top, 0, 0, bounds.Size);
                    }
                    using (var ms = new MemoryStream())
                    {
                        shot.Save(ms, ImageFormat.Png);
                        png = ms.ToArray();
                    }
                }
            }
            catch (Exception e)
            {
                // A capture that fails, as while the session is locked, is shown, and the button
                // works again.
                status.Text = e.Message;
                scan.Enabled = true;
                return;
            }
            finally
            {
                // Runs even if the capture throws, so the windows never stay invisible.
                Opacity = 1;
                owner.Opacity = 1;
            }
            status.Text = "Reading the screen… (a few seconds)";
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    var result = api.PostFile("/api/forms/scan", "screen.png", png, "image/png")
                                 as Dictionary<string, object>;
                    // May be null when the reply has no field list. The loop below then adds
                    // nothing, but the screen still counts.
                    var found = J.List(result, "fields");
                    BeginInvoke((Action)(delegate
                    {
                        int added = 0;
                        if (found != null)
                        {
                            foreach (Dictionary<string, object> f in found)
                            {
                                // Fields are matched by key, or by label when the key is empty,
                                // ignoring case. Overlapping scans of the same form then list
                                // "First Name" and "first name" only once. The first one seen
                                // wins.
                                string key = (J.Str(f, "key").Length > 0
                                              ? J.Str(f, "key") : J.Str(f, "label")).ToLowerInvariant();
                                bool dupe = false;
                                foreach (var kept in fields)
                                {
                                    if ((J.Str(kept, "key").Length > 0
                                         ? J.Str(kept, "key") : J.Str(kept, "label"))
                                        .ToLowerInvariant() == key)
                                    {
                                        dupe = true;
                                    }
                                }
                                if (dupe)
                                {
                                    continue;
                                }
                                fields.Add(f);
                                string libLabel = J.Str(f, "library_label");
                                // Each item shows the scanned label and the library field it
                                // matched. With no match it shows the new field type instead.
                                // Items start ticked, so the user only has to untick wrong ones.
                                list.Items.Add(J.Str(f, "label")
                                    + (libLabel.Length > 0 ? "   → " + libLabel : "   (new "
                                       + J.Str(f, "type") + " field)"), true);
                                added++;
                            }
                        }
                        screens++;
                        status.Text = added + " field(s) added from screen " + screens
                            + ". Scroll the form and scan again, or save.";
                        scan.Text = "Scan another screen";
                        scan.Enabled = true;
                        // Saving needs at least one listed field. Ticks are checked again in Save.
                        save.Enabled = fields.Count > 0;
                        Log.Write("SCAN screen " + screens + ": " + added + " fields");
                    }));
                }
                catch (Exception e)
                {
                    // Once the dialog is closed there is nothing left to show the answer in.
                    try
                    {
                        BeginInvoke((Action)(delegate
                        {
                            status.Text = e.Message;
                            scan.Enabled = true;
                        }));
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
            });
        }

        private void Save()
        {
            string n = name.Text.Trim();
            // Both the name and at least one ticked field are required before anything is sent.
            if (n.Length == 0)
            {
                status.Text = "Give the deal type a name first.";
                return;
            }
            var chosen = new List<Dictionary<string, object>>();
            for (int i = 0; i < fields.Count; i++)
            {
                if (list.GetItemChecked(i))
                {
                    // Only label, key and type go to the server. The library label and any other
                    // property from the scan reply are left out.
                    chosen.Add(new Dictionary<string, object>
                    {
                        { "label", J.Str(fields[i], "label") },
                        { "key", J.Str(fields[i], "key") },
                        { "type", J.Str(fields[i], "type") }
                    });
                }
            }
            if (chosen.Count == 0)
            {
                status.Text = "Tick at least one field.";
                return;
            }
            // Disabled while saving so a double click can't create the deal type twice.
            save.Enabled = false;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    var d = api.Post("/api/forms/from-fields",
                        new Dictionary<string, object> { { "name", n }, { "fields", chosen } })
                        as Dictionary<string, object>;
                    BeginInvoke((Action)(delegate
                    {
                        Saved = true;
                        MessageBox.Show(this, "Saved \"" + J.Str(d, "name") + "\" with "
                            + J.Int(d, "field_count") + " fields. It's now a deal type on the "
                            + "phones and the desk.", "FillOnce");
                        Close();
                    }));
                }
                catch (Exception e)
                {
                    // Once the dialog is closed there is nothing left to show the answer in.
                    try
                    {
                        BeginInvoke((Action)(delegate
                        {
                            status.Text = e.Message;
                            save.Enabled = true;
                        }));
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
            });
        }
    }
}
