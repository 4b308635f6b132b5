using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace FillOnce
{
    // The settings: one JSON file in the program's folder under the user's local application data.
    internal static class Config
    {
        /// <summary>
        /// Log writes its file into this folder too.
        /// </summary>
        public static readonly string Dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FillOnce");
        static readonly string FilePath = Path.Combine(Dir, "settings.json");
        static readonly object Gate = new object();
        static Dictionary<string, object> values = new Dictionary<string, object>();

        public static void Load()
        {
            lock (Gate)
            {
                // A missing, unreadable or malformed file, or one holding JSON null, leaves empty
                // settings. No error reaches the caller.
                try { values = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(FilePath)) ?? new Dictionary<string, object>(); }
                catch (Exception) { values = new Dictionary<string, object>(); }
            }
        }

        public static void Save()
        {
            lock (Gate)
            {
                // On the first save the folder may not exist yet.
                Directory.CreateDirectory(Dir);
                File.WriteAllText(FilePath, new JavaScriptSerializer().Serialize(values));
            }
        }

        public static void Set(string key, object value)
        {
            // Set only changes memory. Nothing reaches the file until Save.
            lock (Gate) values[key] = value;
        }

        public static string Get(string key, string fallback)
        {
            // A key stored with a null value gives "" and not the fallback, because the key
            // exists.
            lock (Gate) return values.ContainsKey(key) ? J.Str(values, key) : fallback;
        }

        public static int GetInt(string key, int fallback)
        {
            lock (Gate) return values.ContainsKey(key) ? J.Int(values, key) : fallback;
        }

        public static bool GetBool(string key, bool fallback)
        {
            lock (Gate) return values.ContainsKey(key) ? J.Bool(values, key) : fallback;
        }
    }
}
