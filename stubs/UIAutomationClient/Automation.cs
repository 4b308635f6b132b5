// A stand-in for the client side of Windows UI Automation, for running off Windows.
// Focus changes come from a feed file instead of the desktop: the environment variable
// UIA_FOCUS_FEED names a file, and each line appended to it is one focused element of
// another program, with TAB-separated fields:
//   control type, name [, value [, flags]]
// A value column (even empty) means the element supports ValuePattern. Flags are
// comma-separated: password, readonly, pid=N (ProcessId, otherwise 0), label=TEXT (LabeledBy: an
// element named TEXT), help=TEXT (HelpText), id=TEXT (AutomationId). The element's runtime id
// follows its control type, name and flags, so the same line again is the same box.
// Only the members FillOnce uses are here.
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace System.Windows.Automation
{
    public delegate void AutomationFocusChangedEventHandler(object sender, AutomationFocusChangedEventArgs e);

    public class AutomationFocusChangedEventArgs : EventArgs { }
    public class AutomationProperty { internal AutomationProperty() { } }
    public class AutomationPattern { internal AutomationPattern() { } }

    public class ControlType
    {
        static readonly Dictionary<string, ControlType> all = new Dictionary<string, ControlType>();
        public static readonly ControlType Edit = Get("Edit");
        public static readonly ControlType ComboBox = Get("ComboBox");
        public static readonly ControlType Document = Get("Document");
        public static readonly ControlType Custom = Get("Custom");

        public string ProgrammaticName { get; private set; }
        ControlType(string name) { ProgrammaticName = "ControlType." + name; }

        // One instance per name, so == works as with the real ControlType.
        internal static ControlType Get(string name)
        {
            ControlType t;
            lock (all) if (!all.TryGetValue(name, out t)) all[name] = t = new ControlType(name);
            return t;
        }
    }

    public class ValuePattern
    {
        internal ValuePattern() { }
        public static readonly AutomationPattern Pattern = new AutomationPattern();
        public readonly ValuePatternInformation Current = new ValuePatternInformation();
        public class ValuePatternInformation { public string Value; public bool IsReadOnly; }
    }

    public class AutomationElement
    {
        public static readonly AutomationProperty LabeledByProperty = new AutomationProperty();

        public class AutomationElementInformation
        {
            public int ProcessId;
            public ControlType ControlType;
            public bool IsPassword;
            public string Name = "", HelpText = "", AutomationId = "";
        }

        public readonly AutomationElementInformation Current = new AutomationElementInformation();
        readonly int[] runtimeId;
        readonly ValuePattern value; // null when the feed line has no value column
        readonly AutomationElement labeledBy; // null without a label= flag
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();

        // Parses one feed line (see the top of this file).
        internal AutomationElement(string line)
        {
            string[] f = line.Split('\t');
            Current.ControlType = ControlType.Get(f[0].Trim());
            Current.Name = f.Length > 1 ? f[1] : "";
            bool readOnly = false;
            if (f.Length > 3)
                foreach (string flag in f[3].Split(','))
                {
                    string w = flag.Trim();
                    int pid;
                    if (w == "password") Current.IsPassword = true;
                    else if (w == "readonly") readOnly = true;
                    else if (w.StartsWith("pid=") && int.TryParse(w.Substring(4), out pid)) Current.ProcessId = pid;
                    else if (w.StartsWith("label=")) labeledBy = new AutomationElement("Text\t" + w.Substring(6));
                    else if (w.StartsWith("help=")) Current.HelpText = w.Substring(5);
                    else if (w.StartsWith("id=")) Current.AutomationId = w.Substring(3);
                }
            if (f.Length > 2) { value = new ValuePattern(); value.Current.Value = f[2]; value.Current.IsReadOnly = readOnly; }

            string key = Current.ControlType.ProgrammaticName + "\t" + Current.Name + "\t" + (f.Length > 3 ? f[3] : "");
            int id;
            lock (ids) { if (!ids.TryGetValue(key, out id)) ids[key] = id = ids.Count + 1; }
            runtimeId = new[] { 42, id };
        }

        public int[] GetRuntimeId() { return (int[])runtimeId.Clone(); }

        // LabeledBy is the only property asked for.
        public object GetCurrentPropertyValue(AutomationProperty property) { return property == LabeledByProperty ? labeledBy : null; }

        public bool TryGetCurrentPattern(AutomationPattern pattern, out object patternObject)
        {
            patternObject = pattern == ValuePattern.Pattern ? value : null;
            return patternObject != null;
        }
    }

    public static class Automation
    {
        static readonly List<AutomationFocusChangedEventHandler> handlers = new List<AutomationFocusChangedEventHandler>();
        static int generation; // bumped to start a new follower or stop the running one

        public static void AddAutomationFocusChangedEventHandler(AutomationFocusChangedEventHandler eventHandler)
        {
            if (eventHandler == null) throw new ArgumentNullException("eventHandler");
            lock (handlers)
            {
                handlers.Add(eventHandler);
                if (handlers.Count > 1) return;
                string path = Environment.GetEnvironmentVariable("UIA_FOCUS_FEED");
                if (string.IsNullOrEmpty(path)) return;
                int gen = ++generation;
                long start = File.Exists(path) ? new FileInfo(path).Length : 0;
                var t = new Thread(() => Follow(path, start, gen));
                t.IsBackground = true;
                t.Name = "UIA focus feed";
                t.Start();
            }
        }

        public static void RemoveAutomationFocusChangedEventHandler(AutomationFocusChangedEventHandler eventHandler)
        {
            lock (handlers) if (handlers.Remove(eventHandler) && handlers.Count == 0) generation++;
        }

        static bool Running(int gen) { lock (handlers) return gen == generation; }

        // Follows the file from 'pos', raising the handlers once per complete line.
        static void Follow(string path, long pos, int gen)
        {
            var partial = new List<byte>();
            var buf = new byte[4096];
            while (Running(gen))
            {
                Thread.Sleep(50);
                try
                {
                    if (!File.Exists(path)) continue;
                    using (var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    {
                        if (s.Length < pos) { pos = 0; partial.Clear(); } // truncated: start over
                        s.Position = pos;
                        int n;
                        while ((n = s.Read(buf, 0, buf.Length)) > 0)
                        {
                            pos += n;
                            for (int i = 0; i < n; i++)
                            {
                                if (buf[i] != (byte)'\n') { partial.Add(buf[i]); continue; }
                                string line = Encoding.UTF8.GetString(partial.ToArray()).TrimEnd('\r');
                                partial.Clear();
                                if (Running(gen)) Raise(line);
                            }
                        }
                    }
                }
                catch (IOException) { }
            }
        }

        static void Raise(string line)
        {
            if (line.Split('\t')[0].Trim() == "") return; // no control type: not an element
            var el = new AutomationElement(line);
            AutomationFocusChangedEventHandler[] hs;
            lock (handlers) hs = handlers.ToArray();
            foreach (var h in hs)
            {
                try { h(el, new AutomationFocusChangedEventArgs()); }
                catch (Exception) { } // a failing handler must not end the feed
            }
        }
    }
}
