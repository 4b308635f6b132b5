using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace FillOnce.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartShowsNotConnectedAndBringsBackPlaceAndViewOptions()
        {
            // The empty server_url and device_token leave the program with no server, which is
            // what the first line reports.
            var f = Ui.Start("server_url", "", "device_token", "");
            Assert.Equal("FillOnce is not connected to a server.", Ui.Texts(f)[0]);
            Assert.Contains("Connect to server…", Ui.Texts(f)[1]);
            f.Size = new Size(500, 600);
            f.Location = new Point(100, 120);
            Ui.Menu(f, "&View", "Always on &top").PerformClick();
            Ui.Menu(f, "&View", "&Mask Social Security numbers").PerformClick();
            Ui.Menu(f, "&View", "&Auto-fill", "Off").PerformClick();
            Ui.Menu(f, "&View", "&Typing method", "Paste (clipboard + Ctrl+V)").PerformClick();
            f.Close();

            // No settings are passed here, so place, size and view options can come only from what
            // closing f saved.
            var g = Ui.Start();
            Assert.Equal(new Point(100, 120), g.Location);
            Assert.Equal(new Size(500, 600), g.Size);
            Assert.False(g.TopMost);
            Assert.False(Ui.PageOf(g).MaskSsn);
            Assert.True(Ui.Menu(g, "&View", "&Auto-fill", "Off").Checked);
            Assert.True(Ui.Menu(g, "&View", "&Typing method", "Paste (clipboard + Ctrl+V)").Checked);
            g.Close();
            // Starting without a server writes that state to the log.
            Assert.Contains("started | server=not connected", File.ReadAllText(Path.Combine(Config.Dir, "log.txt")));
        }

        [Fact]
        public void SelfTestPrintsItsReport()
        {
            // Standard output is read to the end before waiting, so a full pipe cannot stall the
            // child while we wait on it.
            var p = Process.Start(new ProcessStartInfo("mono", "FillOnce.exe --selftest") { UseShellExecute = false, RedirectStandardOutput = true });
            string report = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            // The count is fixed: a self-test added or removed changes this text.
            Assert.Contains("36/36 passed", report);
        }

        [Fact]
        public void OfflineValuesFileIsShownAtStartWhenNoServerIsSet()
        {
            // The values file in FillOnceProbe is the offline source; it is deleted in finally so
            // no later start reads it.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FillOnceProbe");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "fields.txt"), "First Name = Jane\nSocial Security # = 123-45-6789\n");
            try
            {
                var f = Ui.Start("server_url", "", "device_token", "");
                // The file is read after the form shows, so the lines are waited for.
                Assert.True(Ui.Pump(() => Ui.Texts(f).Contains("1 First Name Jane")));
                // Texts shows the masked display, keeping only the last four digits.
                Assert.Contains("2 Social Security # •••-••-6789", Ui.Texts(f));
                f.Close();
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void InstallCopiesAddsEntriesAndRunValueAndUninstallRemovesThem()
        {
            // Saving first gives settings.json to check at the end, since uninstall must leave it.
            Config.Save();
            string desktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "FillOnce.url");
            Assert.Equal(Installer.ExePath, Installer.Install(true, true));
            Assert.True(File.Exists(Installer.ExePath));
            Assert.Contains(new Uri(Installer.ExePath).AbsoluteUri, File.ReadAllText(desktop));
            Assert.True(Installer.StartsWithWindows);
            // The run value is turned off and on through the property, and left on so Uninstall
            // has it to remove.
            Installer.StartsWithWindows = false;
            Assert.False(Installer.StartsWithWindows);
            Installer.StartsWithWindows = true;

            Installer.Uninstall();
            Assert.False(File.Exists(desktop));
            Assert.False(Installer.StartsWithWindows);
            // The folder is left to the command processor, which removes it a few seconds later.
            Assert.True(Ui.Pump(() => !Directory.Exists(Path.GetDirectoryName(Installer.ExePath)), 10000));
            Assert.True(File.Exists(Path.Combine(Config.Dir, "settings.json")));
        }

        [Fact]
        public void OpenLogFolderShowsTheLogFolder()
        {
            var f = Ui.Start();
            Ui.Menu(f, "&Help", "Open &log folder").PerformClick();
            // The window opened for the folder is found by a title holding Config.Dir; it is
            // killed afterwards so it outlives no test.
            Assert.True(Ui.Pump(() => Xdotool("search --name " + Config.Dir).Length > 0));
            Xdotool("search --name " + Config.Dir + " windowkill");
            f.Close();
        }

        static string Xdotool(string args)
        {
            // The result is empty when no window matches.
            var p = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true });
            string o = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return o.Trim();
        }
    }
}
