using System;
using System.IO;

namespace stream.flashupdate
{
    /// <summary>
    /// Appends time-stamped lines to FlashUpdate.log beside the exe. FlashUpgrade writes from its
    /// timer thread, so each line is written under a lock.
    /// </summary>
    static class LogHelper
    {
        private static readonly object log_lock = new object();

        private static readonly string log_path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FlashUpdate.log");

        public static void Write(string text)
        {
            lock (log_lock)
            {
                File.AppendAllText(log_path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + text + Environment.NewLine);
            }
        }
    }
}
