using System;
using System.IO;
using System.Threading;
using BelleLio.Model;

namespace BelleLio.Common
{
    public class Delay
    {
        /// <summary>
        /// Blocks the calling thread for the given number of milliseconds.
        /// </summary>
        public static void Start(int milliseconds)
        {
            Thread.Sleep(milliseconds);
        }
    }

    public class LogManager
    {
        private static readonly object locker = new object();

        public static void WriteLog(string message)
        {
            Write(message);
        }

        public static void WriteErrLog(string message, Exception ex)
        {
            Write(message + "\r\n" + ex);
        }

        // One file a day in the Log folder beside the program.
        private static void Write(string text)
        {
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log");
            DateTime now = DateTime.Now;
            lock (locker)
            {
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, now.ToString("yyyyMMdd") + ".log"),
                    now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + text + "\r\n");
            }
        }
    }

    public static class MainModel
    {
        /// <summary>
        /// The server address the client works against.
        /// </summary>
        public static string URL { get; set; }

        /// <summary>
        /// The member logged in, or null.
        /// </summary>
        public static Member CurrentMember { get; set; }

        /// <summary>
        /// The time as milliseconds since 1970-01-01 UTC.
        /// </summary>
        public static string getStampByDateTime(DateTime time)
        {
            return ((long)(time.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds).ToString();
        }
    }
}
