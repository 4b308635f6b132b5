using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace FillOnce
{
    // Installs the program for this user alone: a copy in the user's own Programs folder, Start
    // menu and desktop entries, and the Run value that starts it with Windows. No administrator
    // and no COM: the entries are internet shortcut files that point at the installed exe.
    internal static class Installer
    {
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string RunName = "FillOnce";

        static readonly string InstallDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "FillOnce");

        public static readonly string ExePath = Path.Combine(InstallDir, "FillOnce.exe");

        public static bool IsInstalledCopy
        {
            get { return string.Equals(Path.GetFullPath(Application.ExecutablePath), ExePath, StringComparison.OrdinalIgnoreCase); }
        }

        static string[] Shortcuts
        {
            get
            {
                return new[] { Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                               Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) };
            }
        }

        public static string Install(bool shortcuts, bool startWithWindows)
        {
            Directory.CreateDirectory(InstallDir);
            if (!IsInstalledCopy)
            {
                // The exe and what it loads beside it.
                foreach (string f in Directory.GetFiles(Path.GetDirectoryName(Application.ExecutablePath)))
                {
                    string target = Path.GetFileName(f) == Path.GetFileName(Application.ExecutablePath) ? ExePath : Path.Combine(InstallDir, Path.GetFileName(f));
                    File.Copy(f, target, true);
                }
            }
            if (shortcuts)
            {
                foreach (string dir in Shortcuts)
                {
                    if (dir.Length == 0) continue;
                    Directory.CreateDirectory(dir);
                    File.WriteAllText(Path.Combine(dir, "FillOnce.url"),
                        "[InternetShortcut]\r\nURL=" + new Uri(ExePath).AbsoluteUri + "\r\nIconFile=" + ExePath + "\r\nIconIndex=0\r\n");
                }
            }
            StartsWithWindows = startWithWindows;
            return ExePath;
        }

        public static bool StartsWithWindows
        {
            get
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey)) return k != null && k.GetValue(RunName) != null;
            }
            set
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    if (value) k.SetValue(RunName, "\"" + ExePath + "\"");
                    else k.DeleteValue(RunName, false);
                }
            }
        }

        // Removes the copy and its entries; the settings file in Config.Dir stays. The Run value and
        // the entries go at once. Windows doesn't delete a running exe, so the copy's folder is left
        // to the command processor, which removes it a few seconds after the program has closed.
        public static void Uninstall()
        {
            StartsWithWindows = false;
            foreach (string dir in Shortcuts)
            {
                if (dir.Length > 0) File.Delete(Path.Combine(dir, "FillOnce.url"));
            }
            if (Directory.Exists(InstallDir))
                Process.Start(new ProcessStartInfo("cmd.exe", "/c timeout /t 3 /nobreak >nul & rd /s /q \"" + InstallDir + "\"")
                              { UseShellExecute = false, CreateNoWindow = true });
        }
    }
}
