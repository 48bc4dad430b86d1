/*
 * Appends timestamped lines to one log file per day under logs in the program directory. Info and
 * both Error overloads all go through Write.
 */
using System;
using System.IO;

namespace NewMem.utility
{
    /// <summary>
    /// 日志,按天写入程序目录下的logs文件夹
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// The lock serializes the directory check and the append, so lines from concurrent threads
        /// in this process don't interleave.
        /// </summary>
        private static readonly object locker = new object();

        public static void Info(Type type, string msg)
        {
            Write("INFO", type, msg);
        }

        public static void Error(Type type, string msg)
        {
            Write("ERROR", type, msg);
        }

        public static void Error(Type type, string msg, Exception ex)
        {
            // Exception.ToString adds the type, message and stack trace on new lines.
            Write("ERROR", type, msg + "\n" + ex);
        }

        internal static void Write(string level, Type type, string msg, string file = "")
        {
            string dir = Path.Combine(AppContext.BaseDirectory, "logs");
            lock (locker)
            {
                Directory.CreateDirectory(dir);
                // The file is named with the file prefix plus yyyyMMdd, so file "sms" writes to
                // sms followed by the eight date digits and .log.
                File.AppendAllText(Path.Combine(dir, file + DateTime.Now.ToString("yyyyMMdd") + ".log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + level + " " + type?.FullName + " " + msg + Environment.NewLine);
            }
        }
    }
}
