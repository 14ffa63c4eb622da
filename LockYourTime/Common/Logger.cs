/*
 * Appends timestamped, level-tagged lines to a per-day log file under the local application data
 * folder. Info, Warn and Error all go through Write, which formats the line and then, under one
 * lock, creates the folder, clears an oversized file and appends. Any exception inside Write is
 * swallowed, so logging never throws to callers.
 */
using System;
using System.IO;

namespace LockYourTime.Common
{
    /// <summary>
    /// 简单文件型日志器
    /// 把日志写到 %LOCALAPPDATA%\FocusLock\logs\app-YYYYMMDD.log
    /// 文件超过 1MB 会删除后重新写入
    /// </summary>
    public static class Logger
    {
        private static readonly object _sync = new object();
        private static string _logDir;

        private static string LogDir
        {
            get
            {
                if (_logDir == null)
                {
                    _logDir = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "FocusLock", "logs");
                }
                return _logDir;
            }
        }

        public static string LogFilePath
        {
            // The date is read on every call, so the first write after midnight goes to a new
            // file.
            get { return Path.Combine(LogDir, "app-" + DateTime.Now.ToString("yyyyMMdd") + ".log"); }
        }

        public static void Info(string message)  { Write("INFO",  message, null); }
        public static void Warn(string message)  { Write("WARN",  message, null); }
        public static void Error(string message, Exception ex) { Write("ERROR", message, ex); }

        private static void Write(string level, string message, Exception ex)
        {
            try
            {
                string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}",
                    DateTime.Now, level, message,
                    ex == null ? string.Empty : Environment.NewLine + ex);

                lock (_sync)
                {
                    if (!Directory.Exists(LogDir)) Directory.CreateDirectory(LogDir);
                    // The path is read once, so the size check and the append hit the same file
                    // even across midnight.
                    string path = LogFilePath;
                    var fi = new FileInfo(path);
                    // The limit is 1,048,576 bytes. It is checked before appending, so a file can
                    // pass it by one line, and after the delete the append recreates the file.
                    if (fi.Exists && fi.Length > 1024 * 1024)
                    {
                        // 超过 1MB 覆盖写
                        fi.Delete();
                    }
                    File.AppendAllText(path, line + Environment.NewLine);
                }
            }
            catch { /* 日志失败不影响主流程 */ }
        }
    }
}
