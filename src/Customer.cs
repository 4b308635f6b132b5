using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace FillOnce
{
    // One detail of a customer, as the server sends it.
    internal class Field
    {
        public string Key = "", Label = "", Type = "", Value = "", Source = "";

        // The text that gets typed into the other program.
        public string TypedValue { get { return Value ?? ""; } }

        // What the page shows: a Social Security number keeps only its last four digits while
        // maskSsn is on.
        public string Display(bool maskSsn)
        {
            if (!maskSsn || !(Type == "ssn" || Key == "ssn" || Key == "co_ssn")) return TypedValue;
            string digits = Regex.Replace(TypedValue, "[^0-9]", "");
            return "•••-••-" + digits.Substring(Math.Max(0, digits.Length - 4));
        }
    }

    internal class Section
    {
        public string Title = "";
        public List<Field> Fields = new List<Field>();
    }

    internal class Customer
    {
        public string Id = "", DealType = "", Status = "";
        public int Version;
        public bool Offline;
        public List<Section> Sections = new List<Section>();

        // Every field that has a value, in section order: the lines the page numbers and the
        // Ctrl+Alt+1…9 hotkeys index.
        public IEnumerable<Field> Filled
        {
            get { return Sections.SelectMany(s => s.Fields).Where(f => !string.IsNullOrEmpty(f.Value)); }
        }

        // The server's session object: {id, version, deal_type, status, sections: [{title, fields}]}.
        public static Customer FromJson(Dictionary<string, object> d)
        {
            Customer c = new Customer
            {
                Id = J.Str(d, "id"), Version = J.Int(d, "version"),
                DealType = J.Str(d, "deal_type"), Status = J.Str(d, "status")
            };
            foreach (Dictionary<string, object> s in J.List(d, "sections") ?? new ArrayList())
            {
                Section section = new Section { Title = J.Str(s, "title") };
                foreach (Dictionary<string, object> f in J.List(s, "fields") ?? new ArrayList())
                {
                    section.Fields.Add(new Field
                    {
                        Key = J.Str(f, "key"), Label = J.Str(f, "label"), Type = J.Str(f, "type"),
                        Value = J.Str(f, "value"), Source = J.Str(f, "source")
                    });
                }
                c.Sections.Add(section);
            }
            return c;
        }

        // The offline test values file: one "Label = value" a line.
        public static Customer FromFieldsFile(string path)
        {
            Section s = new Section { Title = "Offline test values" };
            foreach (string line in File.ReadAllLines(path))
            {
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                string label = line.Substring(0, eq).Trim();
                string key = Regex.Replace(label.ToLowerInvariant(), "[^a-z0-9]+", "_").Trim('_');
                // A label the matcher takes for a Social Security number gets the ssn type, so it is masked.
                bool ssn = Matcher.Match(label, new[] { new Field { Key = "ssn" }, new Field { Key = "co_ssn" } }) != null;
                s.Fields.Add(new Field { Key = key, Label = label, Type = ssn ? "ssn" : "text", Value = line.Substring(eq + 1).Trim(), Source = "file" });
            }
            Customer c = new Customer { Offline = true, DealType = "Offline test values", Status = "offline" };
            c.Sections.Add(s);
            return c;
        }
    }
}
