using System;
using System.IO;
using Microsoft.Win32;

namespace LockYourTime.Common
{
    /// <summary>
    /// 屏蔽与恢复系统干扰：专注时隐藏任务视图按钮、禁用三指手势。
    /// 变更前先记录相关注册表值的快照，再应用；正常退出时恢复，未正常退出则在下次启动时恢复。
    /// </summary>
    public static class SystemTweaks
    {
        private const string SnapshotFileName = "registry_snapshot.ini";

        private const string ExplorerAdvanced = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced";
        private const string PrecisionTouchPad = @"Software\Microsoft\Windows\CurrentVersion\PrecisionTouchPad";
        private const string Synaptics = @"Software\Synaptics\SynTP\TouchPadPS2";
        private const string Elan = @"Software\Elantech\SmartPad";
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>
        /// Each entry is a subkey under HKEY_CURRENT_USER and a value name. Adding an entry here
        /// gets it snapshotted, set to 0 and later restored.
        /// </summary>
        private static readonly string[][] ManagedValues = new string[][]
        {
            new string[] { ExplorerAdvanced, "ShowTaskViewButton", "1" },
            new string[] { PrecisionTouchPad, "ThreeFingerSlideEnabled", "1" },
            new string[] { PrecisionTouchPad, "ThreeFingerTapEnabled", "1" },
            new string[] { Synaptics, "3FingerGesture", "1" },
            new string[] { Elan, "ThreeFingerGesture", "1" }
        };

        private static string AppDataDir
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FocusLock");
            }
        }

        public static string SnapshotPath
        {
            get { return Path.Combine(AppDataDir, SnapshotFileName); }
        }

        /// <summary>应用任务视图按钮/三指手势的禁用，快照不存在时先记录一次快照。</summary>
        public static void DisableForSession(Action<string> log)
        {
            try
            {
                // The snapshot is taken before any write, and only when none exists. A repeat
                // session or an unrestored earlier one then keeps the true originals, not the 0s
                // already applied.
                TakeSnapshotIfNeeded(log);
                ApplyDisabledValues(log);
            }
            catch (Exception exception)
            {
                // Failures are only reported, so the caller never sees an exception.
                Report(log, "禁用系统功能失败：" + exception.Message);
            }
        }

        /// <summary>从快照恢复系统设置（正常退出调用，会清掉快照）。</summary>
        public static void RestoreSession(Action<string> log)
        {
            try
            {
                RestoreFromSnapshot(log);
                // The snapshot is deleted only after restore returns. If reading it throws, the
                // file stays for the next start.
                DeleteSnapshot();
            }
            catch (Exception exception)
            {
                Report(log, "恢复系统设置失败：" + exception.Message);
            }
        }

        /// <summary>启动时自愈：若存在上次遗留的快照则恢复并清掉快照。返回是否执行了恢复。</summary>
        public static bool RecoverIfNeeded(Action<string> log)
        {
            try
            {
                // A snapshot still on disk means the last run did not restore.
                if (!System.IO.File.Exists(SnapshotPath))
                {
                    return false;
                }

                Report(log, "检测到上次没有正常退出，正在恢复系统设置");
                RestoreFromSnapshot(log);
                DeleteSnapshot();
                Report(log, "系统设置已恢复");
                return true;
            }
            catch (Exception exception)
            {
                Report(log, "自愈恢复失败：" + exception.Message);
                return false;
            }
        }

        private static void TakeSnapshotIfNeeded(Action<string> log)
        {
            if (System.IO.File.Exists(SnapshotPath))
            {
                return;
            }

            if (!Directory.Exists(AppDataDir))
            {
                Directory.CreateDirectory(AppDataDir);
            }

            var lines = new System.Collections.Generic.List<string>();
            lines.Add("# Lock Your Time 系统设置快照（正常退出或下次启动时用于恢复）");
            lines.Add("# 格式：注册表路径|值名|原值（MISSING 表示原本不存在）");
            foreach (var entry in ManagedValues)
            {
                // Writes one line per value, e.g. "Software\...\Advanced|ShowTaskViewButton|1".
                lines.Add(entry[0] + "|" + entry[1] + "|" + ReadValueAsText(entry[0], entry[1]));
            }

            // The startup Run entry is recorded too, so restore rewrites or deletes it.
            lines.Add(RunKey + "|FocusLock|" + ReadValueAsText(RunKey, "FocusLock"));
            // Written as UTF-8 without BOM, and ReadAllLines reads it back as UTF-8.
            System.IO.File.WriteAllLines(SnapshotPath, lines.ToArray(), new System.Text.UTF8Encoding(false));
            Report(log, "已记录系统设置快照：" + SnapshotPath);
        }

        /// <summary>
        /// A missing key, a missing value and a read error all yield "MISSING", which restore turns
        /// into a deletion.
        /// </summary>
        private static string ReadValueAsText(string path, string name)
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(path, false))
                {
                    if (key == null)
                    {
                        return "MISSING";
                    }

                    var value = key.GetValue(name);
                    if (value == null)
                    {
                        return "MISSING";
                    }

                    // DWORD values become decimal text such as "0", so restore can parse them
                    // back.
                    if (value is int)
                    {
                        return ((int)value).ToString();
                    }

                    return value.ToString();
                }
            }
            catch
            {
                return "MISSING";
            }
        }

        private static void ApplyDisabledValues(Action<string> log)
        {
            foreach (var entry in ManagedValues)
            {
                TryWriteDword(entry[0], entry[1], 0);
            }
        }

        private static void RestoreFromSnapshot(Action<string> log)
        {
            if (!System.IO.File.Exists(SnapshotPath))
            {
                return;
            }

            foreach (var raw in System.IO.File.ReadAllLines(SnapshotPath))
            {
                var line = (raw == null ? "" : raw).Trim();
                // Blank lines and the '#' header lines carry no value.
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }

                var parts = line.Split('|');
                // Lines with fewer than three fields are skipped.
                if (parts.Length < 3)
                {
                    continue;
                }

                var path = parts[0];
                var name = parts[1];
                var saved = parts[2];
                if (saved == "MISSING")
                {
                    TryDeleteValue(path, name);
                    continue;
                }

                int number;
                // Numeric text is written back as a DWORD, and anything else as a string.
                if (int.TryParse(saved, out number))
                {
                    TryWriteDword(path, name, number);
                }
                else
                {
                    TryWriteString(path, name, saved);
                }
            }
        }

        /// <summary>
        /// CreateSubKey creates the key if it is absent, so vendor keys that did not exist get
        /// created. Their snapshot line says MISSING, and restore removes only the value. Errors
        /// are swallowed so one failed value cannot stop the rest.
        /// </summary>
        private static void TryWriteDword(string path, string name, int value)
        {
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(path))
                {
                    if (key != null)
                    {
                        key.SetValue(name, value, RegistryValueKind.DWord);
                    }
                }
            }
            catch
            {
            }
        }

        private static void TryWriteString(string path, string name, string value)
        {
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(path))
                {
                    if (key != null)
                    {
                        key.SetValue(name, value, RegistryValueKind.String);
                    }
                }
            }
            catch
            {
            }
        }

        private static void TryDeleteValue(string path, string name)
        {
            try
            {
                // With no key or no value there is nothing to delete.
                using (var key = Registry.CurrentUser.OpenSubKey(path, true))
                {
                    if (key != null && key.GetValue(name) != null)
                    {
                        key.DeleteValue(name);
                    }
                }
            }
            catch
            {
            }
        }

        private static void DeleteSnapshot()
        {
            try
            {
                if (System.IO.File.Exists(SnapshotPath))
                {
                    System.IO.File.Delete(SnapshotPath);
                }
            }
            catch
            {
            }
        }

        private static void Report(Action<string> log, string message)
        {
            // A null log is allowed, and errors thrown by the log are swallowed so reporting
            // cannot interrupt a restore.
            if (log != null)
            {
                try
                {
                    log(message);
                }
                catch
                {
                }
            }
        }
    }
}
