/*
 * Appends time-stamped lines to one log file per day under <data root>/logs, or under
 * <app data>/logs once Program knows the app id. Writing never throws.
 */
using System;
using System.IO;
using System.Text;

namespace TinyShell
{
    internal static class Log
    {
        private static readonly object Gate = new object();
        private static string _dir;

        /// <summary>当前日志文件。</summary>
        public static string FilePath => Path.Combine(_dir ?? Path.Combine(ShellPaths.DataRoot, "logs"),
            "tinyshell-" + DateTime.Now.ToString("yyyyMMdd") + ".log");

        /// <summary>Program 读完配置后把日志挪到这个应用自己的数据目录下。</summary>
        public static void UseAppData(string dataDir)
        {
            _dir = Path.Combine(dataDir, "logs");
        }

        public static void Write(string message)
        {
            try
            {
                lock (Gate)
                {
                    string path = FilePath;
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.AppendAllText(path, DateTime.Now.ToString("HH:mm:ss.fff") + " " + message + Environment.NewLine, new UTF8Encoding(false));
                }
            }
            catch { }
        }
    }
}
