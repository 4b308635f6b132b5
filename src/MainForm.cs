using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Automation;
using Timer = System.Threading.Timer;

namespace FillOnce
{
    /// <summary>
    /// The window never takes focus, so whatever field the user last clicked in another program
    /// keeps the caret and receives the typed text.
    /// </summary>
    class MainForm : Form
    {
        const int WM_HOTKEY = 0x0312;
        const int WM_MOUSEACTIVATE = 0x0021;
        const int MA_NOACTIVATE = 3;
        const uint MOD_ALT = 0x0001, MOD_CONTROL = 0x0002, MOD_NOREPEAT = 0x4000;
        const int HK_NEXT = 100, HK_FILL = 101, HK_HIDE = 102;

        public event Action<string> PracticeFilled;
        public Api Server { get { return api; } }
        public Dictionary<string, object> Me { get { return me; } }

        readonly Api api = new Api();
        readonly Page page = new Page();
        readonly MenuStrip menu = new MenuStrip();
        readonly StatusStrip statusBar = new StatusStrip();
        readonly ToolStripStatusLabel status = new ToolStripStatusLabel();
        readonly ToolStripStatusLabel modeLabel = new ToolStripStatusLabel();
        ToolStripMenuItem newCustomerMenu, autoOff, autoSuggest, autoAuto;
        ToolStripMenuItem typeUnicode, typeKeys, typePaste, topMostItem, maskItem;
        ToolStripMenuItem installItem, autoStartItem, uninstallItem;
        WelcomeForm welcome;
        NotifyIcon tray;
        FocusWatcher watcher;
        Timer poller;

        Customer customer;
        Dictionary<string, object> me;
        List<Dictionary<string, object>> forms = new List<Dictionary<string, object>>();
        string autofill, typing;
        int delayMs;
        int lastVersion = -1;
        string lastCustomerId = "";
        readonly HashSet<string> autoFilled = new HashSet<string>();
        FocusInfo lastFocus;
        bool hidden;
        int pollTick;

        public MainForm()
        {
            // Config must be loaded before anything below reads it, the server connection
            // included.
            Config.Load();
            api.BaseUrl = Config.Get("server_url", "");
            api.Token = Config.Get("device_token", "");
            autofill = Config.Get("autofill", "suggest");
            typing = Config.Get("typing", "Unicode");
            delayMs = Config.GetInt("delay", 0);

            Text = "FillOnce";
            Icon = AppIcon();
            StartPosition = FormStartPosition.Manual;
            Size = new Size(Config.GetInt("w", 560), Config.GetInt("h", 640));
            MinimumSize = new Size(380, 240);
            TopMost = Config.GetBool("topmost", true);
            Font = new Font("Segoe UI", 9f);
            page.MaskSsn = Config.GetBool("mask_ssn", true);

            BuildMenu();
            statusBar.SizingGrip = true;
            status.Spring = true;
            status.TextAlign = ContentAlignment.MiddleLeft;
            statusBar.Items.Add(status);
            statusBar.Items.Add(modeLabel);

            page.Dock = DockStyle.Fill;
            page.FieldPressed += OnFieldPressed;
            page.ActionPressed += OnAction;
            // The fill page is added before the status bar and menu so that the docked bars claim
            // their edges first and the page gets only what is left.
            Controls.Add(page);
            Controls.Add(statusBar);
            Controls.Add(menu);
            MainMenuStrip = menu;

            PlaceOnScreen();
            SetupTray();
            Load += delegate { OnFirstShow(); };
            ResizeEnd += delegate { SavePlacement(); };
            // Only the normal state is saved, so a minimised or maximised window does not
            // overwrite the remembered bounds.
            Move += delegate { if (WindowState == FormWindowState.Normal) SavePlacement(); };
        }

        static Icon AppIcon()
        {
            try { return Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application; }
            catch { return SystemIcons.Application; }
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams
        {
            get { CreateParams p = base.CreateParams; p.ExStyle |= 0x08000000; return p; }
        }

        protected override void WndProc(ref Message m)
        {
            // Clicking the window would otherwise activate it and pull focus away from the target
            // field before the value is typed.
            if (m.Msg == WM_MOUSEACTIVATE) { m.Result = (IntPtr)MA_NOACTIVATE; return; }
            // The hotkey id is passed on as is: 1–9 are the top-row digits, 11–19 the numpad
            // digits, and the HK_ ids are the named keys.
            if (m.Msg == WM_HOTKEY) { OnHotkey(m.WParam.ToInt32()); return; }
            base.WndProc(ref m);
        }

        // ----- menus -----------------------------------------------------------------

        void BuildMenu()
        {
            menu.RenderMode = ToolStripRenderMode.System;

            ToolStripMenuItem file = new ToolStripMenuItem("&File");
            newCustomerMenu = new ToolStripMenuItem("&New customer");
            file.DropDownItems.Add(newCustomerMenu);
            // Refresh polls on the UI thread, so the click waits for the network round trip.
            file.DropDownItems.Add("&Refresh", null, (s, e) => Poll());
            file.DropDownItems.Add(new ToolStripSeparator());
            file.DropDownItems.Add("&Pair a phone (QR code)…", null, delegate {
                if (me != null) { using (PairDialog pd = new PairDialog(api, me)) { pd.ShowDialog(this); } }
                else Connect();
            });
            file.DropDownItems.Add("&Connect to server…", null, (s, e) => Connect());
            file.DropDownItems.Add("Open &offline test values", null, (s, e) => OpenOffline());
            file.DropDownItems.Add(new ToolStripSeparator());
            file.DropDownItems.Add("&Hide\tCtrl+Alt+H", null, (s, e) => ToggleHidden());
            file.DropDownItems.Add(new ToolStripSeparator());
            installItem = new ToolStripMenuItem("&Install on this PC…", null, (s, e) => OfferInstall(true));
            autoStartItem = new ToolStripMenuItem("Start &with Windows", null, (s, e) => ToggleAutoStart());
            uninstallItem = new ToolStripMenuItem("&Uninstall from this PC…", null, (s, e) => DoUninstall());
            file.DropDownItems.Add(installItem);
            file.DropDownItems.Add(autoStartItem);
            file.DropDownItems.Add(uninstallItem);
            file.DropDownItems.Add(new ToolStripSeparator());
            file.DropDownItems.Add("E&xit", null, (s, e) => Close());
            file.DropDownOpening += (s, e) => RefreshInstallMenu();
            menu.Items.Add(file);

            ToolStripMenuItem edit = new ToolStripMenuItem("&Edit");
            edit.DropDownItems.Add("&Quick entry (type or dictate a customer)…", null, (s, e) => QuickEntry());
            edit.DropDownItems.Add("&Scan this screen into a deal type…", null, (s, e) => ScanScreen());
            edit.DropDownItems.Add(new ToolStripSeparator());
            edit.DropDownItems.Add("&Copy everything as text", null, (s, e) => CopyAll());
            edit.DropDownItems.Add("&Start next-field over", null, (s, e) => ResetNext());
            edit.DropDownItems.Add(new ToolStripSeparator());
            edit.DropDownItems.Add("&Delete this customer now", null, (s, e) => DeleteCustomer());
            menu.Items.Add(edit);

            ToolStripMenuItem view = new ToolStripMenuItem("&View");
            ToolStripMenuItem auto = new ToolStripMenuItem("&Auto-fill");
            autoOff = AddRadio(auto, "Off", (s, e) => SetAutofill("off"));
            autoSuggest = AddRadio(auto, "Suggest, I press Ctrl+Alt+Space (default)", (s, e) => SetAutofill("suggest"));
            autoAuto = AddRadio(auto, "Fill automatically, click a line to change", (s, e) => SetAutofill("auto"));
            view.DropDownItems.Add(auto);

            ToolStripMenuItem typ = new ToolStripMenuItem("&Typing method");
            typeUnicode = AddRadio(typ, "Unicode (default)", (s, e) => SetTyping("Unicode", 0));
            typeKeys = AddRadio(typ, "Keys, slow (Citrix / old screens)", (s, e) => SetTyping("Keys", 30));
            typePaste = AddRadio(typ, "Paste (clipboard + Ctrl+V)", (s, e) => SetTyping("Paste", 0));
            view.DropDownItems.Add(typ);

            view.DropDownItems.Add(new ToolStripSeparator());
            topMostItem = new ToolStripMenuItem("Always on &top", null, delegate {
                TopMost = !TopMost; topMostItem.Checked = TopMost;
                Config.Set("topmost", TopMost); Config.Save();
            }) { Checked = TopMost };
            view.DropDownItems.Add(topMostItem);
            maskItem = new ToolStripMenuItem("&Mask Social Security numbers", null, delegate {
                page.MaskSsn = !page.MaskSsn; maskItem.Checked = page.MaskSsn;
                Config.Set("mask_ssn", page.MaskSsn); Config.Save();
                page.Invalidate();
            }) { Checked = page.MaskSsn };
            view.DropDownItems.Add(maskItem);
            menu.Items.Add(view);

            ToolStripMenuItem help = new ToolStripMenuItem("&Help");
            help.DropDownItems.Add("&Show the walkthrough", null, (s, e) => ShowWalkthrough());
            help.DropDownItems.Add("&Hotkeys", null, (s, e) => ShowHelp());
            help.DropDownItems.Add("Open &log folder", null, (s, e) => Process.Start("explorer.exe", "\"" + Config.Dir + "\""));
            help.DropDownItems.Add("&About FillOnce", null, delegate { MessageBox.Show("FillOnce for Windows 0.3.0\n\nType it once. Fill it everywhere.", "FillOnce"); });
            menu.Items.Add(help);

            UpdateModeChecks();
        }

        /// <summary>
        /// Adds a plain item and hands it back; UpdateModeChecks sets the radio-style check marks
        /// itself.
        /// </summary>
        ToolStripMenuItem AddRadio(ToolStripMenuItem parent, string text, EventHandler onClick)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(text, null, onClick);
            parent.DropDownItems.Add(item);
            return item;
        }

        void UpdateModeChecks()
        {
            autoOff.Checked = autofill == "off";
            autoSuggest.Checked = autofill == "suggest";
            autoAuto.Checked = autofill == "auto";
            typeUnicode.Checked = typing == "Unicode";
            typeKeys.Checked = typing == "Keys";
            typePaste.Checked = typing == "Paste";
            // Any autofill value other than "off" or "auto" is labelled "suggest".
            modeLabel.Text = "Auto-fill: " + (autofill == "off" ? "off" : autofill == "auto" ? "automatic" : "suggest") +
                             "   |   " + typing;
        }

        void SetAutofill(string mode)
        {
            autofill = mode;
            Config.Set("autofill", mode); Config.Save();
            page.Suggested = null; page.Invalidate();
            UpdateModeChecks();
            Log.Write("SETTING autofill=" + mode);
        }

        void SetTyping(string mode, int delay)
        {
            typing = mode; delayMs = delay;
            Config.Set("typing", mode); Config.Set("delay", delay); Config.Save();
            UpdateModeChecks();
            Log.Write("SETTING typing=" + mode + " delay=" + delay);
        }

        void RebuildNewCustomerMenu()
        {
            newCustomerMenu.DropDownItems.Clear();
            // Without a server there are no deal types to list, so the submenu offers only the
            // connect step.
            if (!api.Configured) { newCustomerMenu.DropDownItems.Add("Connect to a server first…", null, (s, e) => Connect()); return; }
            if (forms.Count == 0)
            {
                newCustomerMenu.DropDownItems.Add(new ToolStripMenuItem("No deal types yet (create them on the desk page)") { Enabled = false });
            }
            foreach (var f in forms)
            {
                // Each item's handler keeps its own form, so a click starts the deal type it
                // shows.
                Dictionary<string, object> form = f;
                newCustomerMenu.DropDownItems.Add(J.Str(form, "name"), null, (s, e) => StartCustomer(J.Int(form, "id")));
            }
        }

        // ----- placement / tray ------------------------------------------------------

        void PlaceOnScreen()
        {
            // int.MinValue means no position was ever saved.
            int x = Config.GetInt("x", int.MinValue), y = Config.GetInt("y", int.MinValue);
            if (x != int.MinValue)
            {
                // The saved top-left corner is used only if an 80×40 box there touches some
                // screen's working area, so a window saved on a monitor that is now gone comes
                // back to a visible spot.
                Rectangle wanted = new Rectangle(x, y, 80, 40);
                foreach (Screen s in Screen.AllScreens)
                {
                    if (s.WorkingArea.IntersectsWith(wanted)) { Location = new Point(x, y); return; }
                }
            }
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            // Fallback: the right edge of the primary screen, 24 px in from the right and 40 px
            // down from the top.
            Location = new Point(area.Right - Width - 24, area.Top + 40);
        }

        void SavePlacement()
        {
            // Maximised or minimised bounds are not the placement to restore, so they are never
            // saved.
            if (WindowState != FormWindowState.Normal) return;
            Config.Set("x", Left); Config.Set("y", Top); Config.Set("w", Width); Config.Set("h", Height);
            Config.Save();
        }

        void SetupTray()
        {
            ContextMenuStrip cm = new ContextMenuStrip();
            cm.Items.Add("Show / hide  (Ctrl+Alt+H)", null, (s, e) => ToggleHidden());
            cm.Items.Add("Exit", null, (s, e) => Close());
            tray = new NotifyIcon { Icon = AppIcon(), Text = "FillOnce", ContextMenuStrip = cm, Visible = true };
            tray.DoubleClick += (s, e) => ToggleHidden();
        }

        void OnFirstShow()
        {
            // Hotkeys need the window handle, which exists by Load but not in the constructor.
            RegisterHotkeys();
            if (!Installer.IsInstalledCopy && !Config.GetBool("install_declined", false) &&
                !File.Exists(Installer.ExePath))
            {
                // First real run of the downloaded file: offer to install.
                BeginInvoke(new Action(() => { OfferInstall(false); if (!IsDisposed && Visible && !Config.GetBool("walkthrough_done", false)) ShowWalkthrough(); }));
            }
            else if (!Config.GetBool("walkthrough_done", false))
            {
                BeginInvoke(new Action(ShowWalkthrough));
            }
            watcher = new FocusWatcher(OnFocus);
            Log.Write("===== FillOnce 0.3.0 started | server=" + (api.Configured ? api.BaseUrl : "not connected") +
                      " | autofill=" + autofill + " typing=" + typing);
            Render();
            // Polling starts at once and repeats every 2 s. A connected desk never loads the
            // offline probe file.
            if (api.Configured) { poller = new Timer(delegate { Poll(); }, null, 0, 2000); return; }
            string offline = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                          "FillOnceProbe", "fields.txt");
            // The probe file is read only when no server URL is set at all.
            if (string.IsNullOrEmpty(api.BaseUrl) && File.Exists(offline)) LoadOffline(offline);
        }

        void RegisterHotkeys()
        {
            for (int i = 1; i <= 9; i++)
            {
                Native.RegisterHotKey(Handle, i, MOD_CONTROL | MOD_ALT | MOD_NOREPEAT, (uint)(0x30 + i));
                Native.RegisterHotKey(Handle, 10 + i, MOD_CONTROL | MOD_ALT | MOD_NOREPEAT, (uint)(0x60 + i));
            }
            // Ctrl+Alt+0 types the next field and tabs on; numpad 0 and Space both post HK_FILL.
            Native.RegisterHotKey(Handle, HK_NEXT, MOD_CONTROL | MOD_ALT | MOD_NOREPEAT, 0x30);
            Native.RegisterHotKey(Handle, HK_FILL, MOD_CONTROL | MOD_ALT | MOD_NOREPEAT, 0x60);
            Native.RegisterHotKey(Handle, HK_FILL, MOD_CONTROL | MOD_ALT | MOD_NOREPEAT, 0x20); // Ctrl+Alt+Space
            // Only the hide key reports a failed registration, since the tray icon is the way back
            // if it is taken.
            if (!Native.RegisterHotKey(Handle, HK_HIDE, MOD_CONTROL | MOD_ALT | MOD_NOREPEAT, 0x48))
                Log.Write("Ctrl+Alt+H is taken by another program; use the tray icon to hide/show.");
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            for (int i = 1; i <= 9; i++) { Native.UnregisterHotKey(Handle, i); Native.UnregisterHotKey(Handle, 10 + i); }
            foreach (int id in new[] { HK_NEXT, HK_FILL, HK_FILL, HK_HIDE }) Native.UnregisterHotKey(Handle, id);
            if (poller != null) poller.Dispose();
            if (watcher != null) watcher.Dispose();
            // The icon is hidden before it is disposed so it does not linger in the notification
            // area.
            if (tray != null) { tray.Visible = false; tray.Dispose(); }
            Log.Write("===== FillOnce closed");
            base.OnFormClosing(e);
        }

        // ----- walkthrough -------------------------------------------------------

        public void ShowWalkthrough()
        {
            // Only one walkthrough window exists; asking again brings the open one to the front.
            if (welcome != null && !welcome.IsDisposed) { welcome.Show(); welcome.Activate(); return; }
            welcome = new WelcomeForm(this);
            welcome.FormClosed += delegate { welcome = null; };
            welcome.Show(this);
        }

        public void ApplyConnection(string serverUrl, string token)
        {
            api.BaseUrl = serverUrl; api.Token = token;
            Config.Set("server_url", serverUrl); Config.Set("device_token", token);
            Config.Save();
            Log.Write("Connected to " + serverUrl + " (walkthrough)");
            // The version and id are cleared so the first poll against the new server fetches full
            // state instead of an "unchanged" answer.
            me = null; lastVersion = -1; lastCustomerId = "";
            // An offline or practice customer stays on screen across the connection change; a
            // customer from the old server goes.
            if (customer != null && !customer.Offline) customer = null;
            if (poller != null) poller.Dispose();
            // Any earlier poll timer is disposed first so two timers never poll at once.
            poller = new Timer(delegate { Poll(); }, null, 0, 2000);
            Render();
        }

        public void StartPractice(string number, string animal)
        {
            // Practice keys start with "p_", which Fill checks to raise PracticeFilled.
            Customer c = new Customer { Offline = true, DealType = "Practice", Status = "offline" };
            Section s = new Section { Title = "Practice (only on this PC)" };
            s.Fields.Add(new Field { Key = "p_number", Label = "A number", Type = "text", Value = number, Source = "" });
            s.Fields.Add(new Field { Key = "p_animal", Label = "An animal", Type = "text", Value = animal, Source = "" });
            c.Sections.Add(s);
            customer = c;
            autoFilled.Clear(); page.NextField = null; page.Suggested = null;
            Render();
            // The practice values must be on screen for the walkthrough step, so a hidden window
            // is shown.
            if (hidden) ToggleHidden();
            SetStatus("Practice values ready. Click in Notepad and press Ctrl+Alt+1.");
        }

        // ----- install / auto-start ----------------------------------------------

        void RefreshInstallMenu()
        {
            // Read each time the File menu opens, so the items match the current install and
            // auto-start state.
            bool installed = Installer.IsInstalledCopy;
            installItem.Text = installed ? "Installed in your Programs folder" : "&Install on this PC…";
            installItem.Enabled = !installed;
            autoStartItem.Enabled = installed;
            autoStartItem.Checked = installed && Installer.StartsWithWindows;
            uninstallItem.Enabled = installed;
        }

        void OfferInstall(bool fromMenu)
        {
            DialogResult r = MessageBox.Show(this,
                "Install FillOnce on this PC?\n\n" +
                "This copies FillOnce into your own Programs folder (no administrator needed), adds it to the Start " +
                "menu and the desktop, and starts it with Windows so it's always one Ctrl+Alt+H away.\n\n" +
                "Yes = install and start with Windows\nNo = install, but don't start with Windows" +
                (fromMenu ? "" : "\nCancel = not now"),
                "Install FillOnce", fromMenu ? MessageBoxButtons.YesNo : MessageBoxButtons.YesNoCancel,
                MessageBoxIcon.Question);
            // Cancel is offered only on first run; it is remembered so the offer is not made again
            // at startup.
            if (r == DialogResult.Cancel) { Config.Set("install_declined", true); Config.Save(); return; }
            try
            {
                // No still installs, just without starting with Windows.
                string installedPath = Installer.Install(true, r == DialogResult.Yes);
                // When this process is not the installed copy, the installed copy is started and
                // this one closes, so only one instance keeps the hotkeys.
                if (!Installer.IsInstalledCopy)
                {
                    MessageBox.Show(this, "Installed. FillOnce will now reopen from its new home; you can delete the copy " +
                        "you ran from.", "FillOnce");
                    Process.Start(installedPath);
                    Close();
                }
                else SetStatus("Installed.");
            }
            catch (Exception e) { MessageBox.Show(this, "Couldn't install: " + e.Message, "FillOnce"); }
        }

        void ToggleAutoStart()
        {
            try { Installer.StartsWithWindows = !Installer.StartsWithWindows; }
            catch (Exception e) { SetStatus("Couldn't change that: " + e.Message); }
        }

        void DoUninstall()
        {
            if (MessageBox.Show(this, "Remove FillOnce from this PC? Your settings file stays in case you reinstall.",
                "FillOnce", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            try { Installer.Uninstall(); Close(); }
            catch (Exception e) { MessageBox.Show(this, "Couldn't uninstall: " + e.Message, "FillOnce"); }
        }

        void ToggleHidden()
        {
            hidden = !hidden;
            if (hidden) { Hide(); return; }
            Show();
            // Showing again re-applies the always-on-top choice, so the window comes back in the
            // right z-order.
            Native.SetWindowPos(Handle, TopMost ? (IntPtr)(-1) : (IntPtr)(-2), 0, 0, 0, 0, 0x53);
        }

        void Connect()
        {
            using (ConnectDialog d = new ConnectDialog(api.BaseUrl))
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                api.BaseUrl = d.ServerUrl; api.Token = d.Token;
                Config.Set("server_url", api.BaseUrl); Config.Set("device_token", api.Token);
                Config.Save();
                Log.Write("Connected to " + api.BaseUrl);
                // Unlike ApplyConnection, this drops any customer, offline ones included.
                me = null; customer = null; lastVersion = -1; lastCustomerId = "";
                if (poller != null) poller.Dispose();
                poller = new Timer(delegate { Poll(); }, null, 0, 2000);
            }
        }

        void Poll()
        {
            // Reached from the timer thread as well as the UI thread; all UI changes below go
            // through BeginInvoke.
            if (!api.Configured) return;
            try
            {
                // Profile and deal types are fetched when missing and then on every 30th poll,
                // about once a minute at the 2 s period.
                if (me == null || pollTick % 30 == 0)
                {
                    me = api.Get("/api/me") as Dictionary<string, object>;
                    IList f = api.Get("/api/forms") as IList;
                    List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
                    if (f != null) foreach (Dictionary<string, object> x in f) list.Add(x);
                    // The list is built fully before it replaces the old one, so readers never see
                    // it half filled.
                    forms = list;
                    BeginInvoke(new Action(() => { RebuildNewCustomerMenu(); Render(); }));
                }
                pollTick++;

                // since and id let the server answer "unchanged" when the same customer is still
                // at the same version.
                object resp = api.Get("/api/sessions/current?since=" + lastVersion + "&id=" + Uri.EscapeDataString(lastCustomerId));
                Dictionary<string, object> info = resp as Dictionary<string, object>;
                if (info == null) return;
                if (J.Bool(info, "none"))
                {
                    // Only a server customer is cleared when the server has none; offline and
                    // practice values stay.
                    if (customer != null && !customer.Offline) { customer = null; lastVersion = -1; BeginInvoke(new Action(Render)); }
                    return;
                }
                if (J.Bool(info, "unchanged")) return;

                Customer seen = Customer.FromJson(info);
                lastVersion = seen.Version;
                // A different id counts as a new customer. The same id with a newer version keeps
                // the next-field position and the auto-fill record.
                bool newOne = seen.Id != lastCustomerId;
                lastCustomerId = seen.Id;
                BeginInvoke(new Action(() =>
                {
                    customer = seen;
                    if (newOne)
                    {
                        autoFilled.Clear(); page.NextField = null; page.Suggested = null;
                        Log.Write("CUSTOMER " + seen.Id + " (" + seen.DealType + ") on screen");
                    }
                    Render();
                }));
            }
            catch (ApiException ex)
            {
                // A poll that fails once the window is closed has nothing left to show it in.
                if (ex.Status == 401)
                {
                    Log.Write("Server says this desk is disconnected.");
                    // The stored token is cleared so a restart does not keep polling with the
                    // rejected one.
                    api.Token = ""; Config.Set("device_token", ""); Config.Save();
                    try { BeginInvoke(new Action(() => { customer = null; Render(); SetStatus("This desk was disconnected. File → Connect to server."); })); }
                    catch (InvalidOperationException) { }
                }
                else try { BeginInvoke(new Action(() => SetStatus(ex.Message))); } catch (InvalidOperationException) { }
            }
            catch (Exception e) { Log.Write("poll: " + e.Message); }
        }

        void StartCustomer(int formId)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    Dictionary<string, object> r = api.Post("/api/sessions",
                        new Dictionary<string, object> { { "form_id", formId } }) as Dictionary<string, object>;
                    Customer c = Customer.FromJson(r);
                    // Recording the new id and version here means the next poll sees this customer
                    // as unchanged instead of new.
                    lastVersion = c.Version; lastCustomerId = c.Id;
                    BeginInvoke(new Action(() =>
                    {
                        customer = c; autoFilled.Clear(); page.NextField = null; page.Suggested = null;
                        Render();
                        SetStatus("Started. Open the customer on a paired phone (it's on the phone's home screen), or show the QR from the desk page.");
                    }));
                }
                catch (Exception e) { BeginInvoke(new Action(() => SetStatus("Couldn't start: " + e.Message))); }
            });
        }

        void DeleteCustomer()
        {
            // Offline customers exist only on this PC, so there is nothing to delete on the
            // server.
            if (customer == null || customer.Offline) return;
            if (MessageBox.Show("Delete this customer's information now?", "FillOnce", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            // The id is taken now; the customer shown may change before the worker runs.
            string id = customer.Id;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try { api.Delete("/api/sessions/" + id); }
                catch (Exception e) { Log.Write("delete: " + e.Message); BeginInvoke(new Action(() => SetStatus("Couldn't delete: " + e.Message))); return; }
                // The customer is cleared only after the server confirms the delete.
                BeginInvoke(new Action(() => { customer = null; lastVersion = -1; Render(); }));
            });
        }

        void QuickEntry()
        {
            // Connect may be cancelled, so the connection is checked again before going on.
            if (!api.Configured) { Connect(); if (!api.Configured) return; }
            using (QuickEntryDialog d = new QuickEntryDialog(api))
            {
                if (d.ShowDialog(this) != DialogResult.OK || d.Result == null) return;
                Customer c = Customer.FromJson(d.Result);
                lastVersion = c.Version; lastCustomerId = c.Id;
                customer = c; autoFilled.Clear(); page.NextField = null; page.Suggested = null;
                Render();
                SetStatus("Created " + c.DealType + " with " + new List<Field>(c.Filled).Count + " details.");
            }
        }

        public void ScanFromWalkthrough() { ScanScreen(); }

        public void SetAutofillFromWalkthrough(string mode) { SetAutofill(mode); }

        void ScanScreen()
        {
            if (!api.Configured) { Connect(); if (!api.Configured) return; }
            using (ScanFormDialog d = new ScanFormDialog(api, this))
            {
                d.ShowDialog(this);
                if (d.Saved)
                {
                    // Clearing me makes this poll reload the deal types, so a newly saved one
                    // appears in New customer at once.
                    me = null; Poll();
                }
            }
        }

        // ----- offline test values ------------------------------------------------

        void OpenOffline()
        {
            using (OpenFileDialog d = new OpenFileDialog())
            {
                d.Filter = "Text files|*.txt|All files|*.*";
                d.Title = "Open a fields.txt (Label = value per line)";
                if (d.ShowDialog(this) == DialogResult.OK) LoadOffline(d.FileName);
            }
        }

        void LoadOffline(string path)
        {
            try
            {
                customer = Customer.FromFieldsFile(path);
                autoFilled.Clear(); page.NextField = null; page.Suggested = null;
                Render();
                SetStatus("Offline test values loaded from " + Path.GetFileName(path) + ".");
                Log.Write("OFFLINE values loaded (" + new List<Field>(customer.Filled).Count + " fields)");
            }
            catch (Exception e) { SetStatus("Couldn't read that file: " + e.Message); }
        }

        // ----- drawing ---------------------------------------------------------------

        void Render()
        {
            // The next and suggested lines stay on the same fields of the customer shown now, and go
            // with a customer that is gone.
            page.NextField = Current(page.NextField); page.Suggested = Current(page.Suggested);
            List<Line> lines = new List<Line>();
            // Offline values can be shown without a server, so the "not connected" page appears
            // only when there is neither.
            if (!api.Configured && customer == null)
            {
                lines.Add(new Line { Kind = "header", Text = "FillOnce is not connected to a server." });
                lines.Add(Actions("connect", "Connect to server…", "offline", "Open offline test values", "help", "Hotkeys"));
                lines.Add(new Line { Kind = "blank" });
                lines.Add(new Line { Kind = "text", Text = "Once connected, customers captured on a paired phone appear here." });
            }
            else if (customer == null)
            {
                string ws = me != null ? J.Str(J.Dict(me, "workspace"), "name") : "";
                lines.Add(new Line { Kind = "header", Text = (ws.Length > 0 ? ws + " · " : "") + "Waiting for a customer" });
                lines.Add(Actions("new", "New customer", "quick", "Quick entry", "scan", "Scan screen", "hide", "Hide",
                                  "pair", "Pair a phone: " + (me != null ? J.Str(me, "pair_code") : "…")));
                lines.Add(new Line { Kind = "blank" });
                lines.Add(new Line { Kind = "text", Text = "Start one from a paired phone, or File → New customer." });
            }
            else
            {
                // An unknown status reads as waiting for the phone; offline customers get no
                // badge.
                string badge = customer.Status == "sent" ? "Sent ✓" : customer.Status == "filling" ? "being filled in…" :
                               customer.Status == "opened" ? "opened on a phone" : customer.Status == "offline" ? "" : "waiting for the phone";
                lines.Add(new Line { Kind = "header", Text = customer.DealType + (badge.Length > 0 ? " · " + badge : "") });
                if (customer.Offline)
                {
                    lines.Add(Actions("connect", "Connect to server…", "hide", "Hide", "help", "Hotkeys"));
                }
                else
                {
                    lines.Add(Actions("new", "New customer", "quick", "Quick entry", "hide", "Hide",
                                      "delete", "Delete now", "pair", "Pair a phone: " + (me != null ? J.Str(me, "pair_code") : "…")));
                }
                lines.Add(new Line { Kind = "blank" });

                int count = 0;
                foreach (Section s in customer.Sections)
                {
                    // Empty fields are left out, and a section with nothing filled is not shown at
                    // all.
                    List<Field> filled = s.Fields.FindAll(delegate(Field f) { return !string.IsNullOrEmpty(f.Value); });
                    if (filled.Count == 0) continue;
                    lines.Add(new Line { Kind = "section", Text = s.Title });
                    foreach (Field f in filled)
                    {
                        count++;
                        // Numbers run across all sections; fields past the ninth get 0 because
                        // only Ctrl+Alt+1…9 exist.
                        lines.Add(new Line { Kind = "field", Field = f, Number = count <= 9 ? count : 0 });
                    }
                    lines.Add(new Line { Kind = "blank" });
                }
                if (count == 0)
                    lines.Add(new Line { Kind = "text", Text = "Nothing captured yet. Values appear here as the phone fills them in." });

                // A fresh or reset customer starts next-field at the first filled value.
                if (page.NextField == null) page.NextField = FirstFilled();
            }
            page.Lines = lines;
            page.Relayout();
        }

        static Line Actions(params string[] pairs)
        {
            Line l = new Line { Kind = "actions" };
            // Arguments come as action/text pairs; an odd trailing string is ignored.
            for (int i = 0; i + 1 < pairs.Length; i += 2) l.Spans.Add(new Span { Action = pairs[i], Text = pairs[i + 1] });
            return l;
        }

        void SetStatus(string text) { status.Text = text; }

        // ----- filling ---------------------------------------------------------------

        List<Field> FilledList()
        {
            // A new list each time, so callers may index it freely. With no customer it is empty,
            // never null.
            return customer != null ? new List<Field>(customer.Filled) : new List<Field>();
        }

        Field Current(Field f) { return f == null ? null : FilledList().Find(x => x.Key == f.Key); }

        Field FirstFilled()
        {
            List<Field> all = FilledList();
            return all.Count > 0 ? all[0] : null;
        }

        void OnAction(string action)
        {
            switch (action)
            {
                case "connect": Connect(); break;
                case "offline": OpenOffline(); break;
                case "help": ShowHelp(); break;
                case "hide": ToggleHidden(); break;
                case "new":
                    // With exactly one deal type there is nothing to choose, so it starts straight
                    // away. With none, the dropdown shows the placeholder.
                    if (forms.Count == 1) StartCustomer(J.Int(forms[0], "id"));
                    else newCustomerMenu.ShowDropDown();
                    break;
                case "delete": DeleteCustomer(); break;
                case "quick": QuickEntry(); break;
                case "scan": ScanScreen(); break;
                case "pair": if (me != null) { using (PairDialog pd = new PairDialog(api, me)) { pd.ShowDialog(this); } } break;
            }
        }

        void OnFieldPressed(Field f, MouseButtons button)
        {
            // Right-click copies instead of typing; buttons other than left and right do nothing.
            if (button == MouseButtons.Right) { CopyField(f); return; }
            // A click holds no modifier keys, so there is nothing to release before typing.
            if (button == MouseButtons.Left) Fill(f, "click", false, false);
        }

        void OnHotkey(int id)
        {
            if (id == HK_HIDE) { ToggleHidden(); return; }
            if (id == HK_FILL)
            {
                if (page.Suggested != null) Fill(page.Suggested, "hotkey Ctrl+Alt+Space", false, true);
                return;
            }

            List<Field> filled = FilledList();
            if (id == HK_NEXT || id == HK_FILL)
            {
                if (page.NextField == null) page.NextField = FirstFilled();
                if (page.NextField != null) Fill(page.NextField, "next-field", true, true);
                return;
            }

            // Ids 11–19 are the numpad keys: id 13 gives index 2, the third filled line. A line
            // number past the filled count does nothing.
            int index = id > 10 ? id - 11 : id - 1;
            if (index < filled.Count) Fill(filled[index], "hotkey Ctrl+Alt+" + (index + 1), false, true);
        }

        void Fill(Field f, string trigger, bool thenTab, bool fromHotkey)
        {
            string value = f.TypedValue;
            // An empty value is never typed and does not move next-field.
            if (string.IsNullOrEmpty(value)) return;

            List<Field> all = FilledList();
            int i = all.IndexOf(f);
            // Next-field moves to the field after this one and wraps: with 3 fields, filling the
            // third makes the first next. A field not in the list also resets to the first.
            page.NextField = (i >= 0 && i + 1 < all.Count) ? all[i + 1] : (all.Count > 0 ? all[0] : null);
            page.Suggested = null;
            page.Invalidate();
            // Manual fills are recorded against the focused box too, so auto mode will not type
            // the same field into it again.
            if (lastFocus != null) autoFilled.Add(lastFocus.RuntimeId + "|" + f.Key);

            // Mode and delay are captured now, so a setting changed while typing runs does not
            // affect it.
            string mode = typing; int delay = delayMs;
            SetStatus("Typing " + f.Label + "…");
            Typer.RunAsync(delegate
            {
                // After a hotkey the user may still be holding Ctrl+Alt, which would turn the
                // typed characters into shortcuts; they are released first and pressed again
                // afterwards.
                List<int> held = fromHotkey ? Typer.ReleaseModifiers(800) : new List<int>();
                Typer.Type(value, mode, delay);
                if (thenTab) Typer.Tab();
                Typer.RestoreModifiers(held);
                Log.Write("FILL " + f.Key + " via " + trigger + (thenTab ? " +Tab" : "") + " mode=" + mode);
                // The status and the practice event go back to the UI thread.
                BeginInvoke(new Action(() => { SetStatus("Typed " + f.Label + "."); if (f.Key.StartsWith("p_") && PracticeFilled != null) PracticeFilled(f.Key); }));
            });
        }

        void CopyField(Field f)
        {
            // The clipboard can be held by another program, so a failure only shows in the status
            // bar.
            try { Clipboard.SetText(f.TypedValue); SetStatus("Copied " + f.Label + ". Press Ctrl+V in the field."); }
            catch (Exception e) { SetStatus("Couldn't copy: " + e.Message); }
        }

        void CopyAll()
        {
            if (customer == null) return;
            StringBuilder sb = new StringBuilder();
            foreach (Section s in customer.Sections)
            {
                List<Field> filled = s.Fields.FindAll(delegate(Field f) { return !string.IsNullOrEmpty(f.Value); });
                if (filled.Count == 0) continue;
                sb.AppendLine("[" + s.Title + "]");
                foreach (Field f in filled) sb.AppendLine(f.Label + ": " + f.TypedValue);
                sb.AppendLine();
            }
            // Trim drops the blank line left after the last section.
            try { Clipboard.SetText(sb.ToString().Trim()); SetStatus("Copied everything."); }
            catch (Exception e) { SetStatus("Couldn't copy: " + e.Message); }
        }

        void ResetNext() { page.NextField = FirstFilled(); page.Invalidate(); }

        // ----- auto-fill ---------------------------------------------------------------

        void OnFocus(FocusInfo info)
        {
            // Focus events come from the watcher; the form may be closing, so a failed BeginInvoke
            // is ignored.
            if (autofill == "off" || IsDisposed) return;
            try { BeginInvoke(new Action(() => HandleFocus(info))); } catch { }
        }

        void HandleFocus(FocusInfo info)
        {
            // Kept even when nothing matches, because Fill uses it to record where a value went.
            lastFocus = info;
            // Password boxes and read-only elements never get a suggestion.
            if (customer == null || info.IsPassword || !info.Editable) { ClearSuggestion(); return; }
            Field match = Matcher.Match(info.Label, customer.Filled);
            if (match == null) { ClearSuggestion(); return; }

            if (autofill == "auto")
            {
                string spot = info.RuntimeId + "|" + match.Key;
                // Auto mode never types over text already in the box; it falls back to a
                // suggestion.
                if (info.HasValue && info.Value.Trim().Length > 0) { Suggest(match, "already has a value"); return; }
                // Each box/field pair is auto-filled at most once, so coming back to a box does
                // not type the value again.
                if (autoFilled.Contains(spot)) { Suggest(match, "already filled once"); return; }
                // Recorded before typing starts, so a second focus event during typing is not
                // filled twice.
                autoFilled.Add(spot);
                page.Suggested = match; page.Invalidate();
                Fill(match, "auto-fill (" + Matcher.Normalize(info.Label) + ")", false, false);
                return;
            }
            Suggest(match, null);
        }

        void Suggest(Field f, string why)
        {
            page.Suggested = f; page.Invalidate();
            SetStatus("This box looks like " + f.Label + ". Press Ctrl+Alt+Space to fill it" +
                      (why != null ? " (" + why + ")" : "") + ".");
        }

        void ClearSuggestion()
        {
            // Skips the repaint when nothing is highlighted.
            if (page.Suggested == null) return;
            page.Suggested = null; page.Invalidate();
        }

        // ----- help --------------------------------------------------------------------

        void ShowHelp()
        {
            MessageBox.Show(
                "Click into a field in any program, then:\n\n" +
                "  • click a line here to type it there\n" +
                "  • Ctrl+Alt+1 … 9 types lines 1–9\n" +
                "  • Ctrl+Alt+0 types the next line (▸) and presses Tab\n" +
                "  • Ctrl+Alt+Space types the suggested line (highlighted)\n" +
                "  • right-click a line to copy it, then Ctrl+V\n" +
                "  • Ctrl+Alt+H hides / shows this window\n\n" +
                "View → Auto-fill chooses whether FillOnce only suggests, or types as soon as the cursor lands in a " +
                "matching box.\nInside Citrix / Remote Desktop, auto-fill can't see the fields: use the hotkeys, and " +
                "View → Typing method → Keys if text comes out wrong.",
                "FillOnce hotkeys");
        }
    }
}
