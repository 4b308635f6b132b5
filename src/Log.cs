using System;
using System.IO;

namespace FillOnce
{
    // A timestamped line a call, appended to the log file in Config.Dir.
    internal static class Log
    {
        static readonly object Gate = new object();

        public static void Write(string line)
        {
            lock (Gate)
            {
                try
                {
                    Directory.CreateDirectory(Config.Dir);
                    File.AppendAllText(Path.Combine(Config.Dir, "log.txt"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + line + Environment.NewLine);
                }
                catch (Exception) { }
            }
        }
    }
}
