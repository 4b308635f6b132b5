using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;
using System.Drawing;
using System.Windows.Forms;

namespace FillOnce
{
    // Show the pairing code and a QR with it. A phone can scan it to open the page already paired.
    class PairDialog : Form
    {
        /// <summary>
        /// me must hold pair_code and pair_url, the same fields the walkthrough's phone step reads.
        /// </summary>
        public PairDialog(Api api, Dictionary<string, object> me)
        {
            string code = J.Str(me, "pair_code");
            string url = J.Str(me, "pair_url");
            Text = "Pair a phone";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(420, 500);
            Font = new Font("Segoe UI", 10f);

            var pic = new PictureBox { Location = new Point(60, 16), Size = new Size(300, 300), SizeMode = PictureBoxSizeMode.Zoom, BorderStyle = BorderStyle.FixedSingle };
            var big = new Label { Text = code, Font = new Font("Consolas", 26f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter, Location = new Point(12, 326), Size = new Size(396, 46) };
            // The code gets its own large label, so the "?code=…" part is stripped from the
            // visible URL.
            string shown = url.Replace("?code=" + code, "");
            var how = new Label
            {
                Text = "On the salesperson's phone: scan this, or open\n" + shown + "\nand type the code. Their name goes in; the phone stays paired to this desk.",
                Location = new Point(12, 378), Size = new Size(396, 70), TextAlign = ContentAlignment.TopCenter
            };
            var close = new Button { Text = "Close", DialogResult = DialogResult.OK, Location = new Point(160, 458), Size = new Size(100, 30) };
            Controls.Add(pic);
            Controls.Add(big);
            Controls.Add(how);
            Controls.Add(close);
            AcceptButton = close;

            // The QR is downloaded in the background once the window exists, so the dialog opens
            // right away and the answer has a window to go to. It stays usable even if the image
            // never arrives.
            Load += delegate { ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    byte[] png = api.GetBytes("/api/qr.png?u=" + Uri.EscapeDataString(url));
                    var img = Image.FromStream(new MemoryStream(png));
                    BeginInvoke(new Action(delegate { pic.Image = img; }));
                }
                catch (Exception ex)
                {
                    // A failed download replaces the instructions. The code label stays, so the
                    // phone can still be paired by typing the code. A closed dialog shows nothing.
                    try { BeginInvoke(new Action(delegate { how.Text = "Couldn't load the QR image (" + ex.Message + "). Type the code instead."; })); }
                    catch (InvalidOperationException) { }
                }
            }); };
        }
    }
}
