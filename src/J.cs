using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace FillOnce
{
    // Reads values out of what JavaScriptSerializer gives back: dictionaries and arrays. A missing
    // key or a null dictionary gives the empty value of the type instead of throwing.
    internal static class J
    {
        static object Value(Dictionary<string, object> d, string key)
        {
            object v;
            return d != null && d.TryGetValue(key, out v) ? v : null;
        }

        public static string Str(Dictionary<string, object> d, string key)
        {
            return Convert.ToString(Value(d, key), CultureInfo.InvariantCulture);
        }

        public static int Int(Dictionary<string, object> d, string key)
        {
            object v = Value(d, key);
            int n;
            if (v is string) return int.TryParse((string)v, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : 0;
            return v == null ? 0 : Convert.ToInt32(v, CultureInfo.InvariantCulture);
        }

        public static bool Bool(Dictionary<string, object> d, string key)
        {
            return Value(d, key) as bool? ?? false;
        }

        public static Dictionary<string, object> Dict(Dictionary<string, object> d, string key)
        {
            return Value(d, key) as Dictionary<string, object>;
        }

        public static IList List(Dictionary<string, object> d, string key)
        {
            return Value(d, key) as IList;
        }
    }
}
