/*
 * Appends lines of the form time [category] message to a daily file named yyyyMMdd.log, in a Log
 * folder under the application directory.
 */
using System;
using System.IO;

namespace Torvoza.Common.Dal
{
    /// <summary>
    /// 日志：按日写入程序目录下 Log 文件夹
    /// </summary>
    public class Log
    {
        public static readonly Log Instance = new Log();

        public void SaveLog(string category, string message)
        {
            string folder = Path.Combine(AppContext.BaseDirectory, "Log");
            // Locking the shared Instance keeps writers in this process from mixing their lines;
            // CreateDirectory does nothing when the folder already exists.
            lock (this)
            {
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, DateTime.Now.ToString("yyyyMMdd") + ".log"),
                    string.Format("{0:yyyy-MM-dd HH:mm:ss} [{1}] {2}{3}", DateTime.Now, category, message, Environment.NewLine));
            }
        }
    }
}
