/*
 * Installs and uninstalls the two FocusLock programs and their readme. Main parses the switches.
 * Outside /TEST mode, a run without administrator rights relaunches itself through the runas verb.
 * Otherwise Main runs Install or Uninstall. Payload files come from beside the setup executable,
 * or are extracted from embedded resources into a temporary folder that Main deletes on exit.
 * Install copies files, creates shortcuts and an uninstall registry entry, and records the paths
 * it created in a manifest in the target folder. Uninstall first passes the parental password
 * check, then restores per-user registry settings and deletes what the manifest and a fixed list
 * of names cover.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace LockYourTimeSetup
{
    /// <summary>
    /// All state lives in static fields that Main sets once before Install or Uninstall runs, so
    /// the helpers read _targetDir, _testDir and _silent directly instead of taking them as
    /// parameters.
    /// </summary>
    internal static class Setup
    {
        private const string AppName = "Lock Your Time";
        private const string AppId = "LockYourTime";
        private const string Publisher = "Lock Your Time";
        /// <summary>
        /// Shown in the install prompt and written to DisplayVersion under the uninstall key.
        /// </summary>
        private const string Version = "1.1.0";
        /// <summary>
        /// Opened under HKLM, so creating and deleting it needs the elevated process.
        /// </summary>
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + AppId;
        /// <summary>
        /// Used only during uninstall, where the AppId value under this key is removed from the
        /// user's hive.
        /// </summary>
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>
        /// Drives the completeness check, the copy loop, the fixed-name cleanup in Uninstall and
        /// the size estimate. A new entry needs a file of that name beside setup, or an embedded
        /// resource named exactly the same, because ResolvePayload looks resources up by file name.
        /// </summary>
        private static readonly string[] Payload =
        {
            "FocusLock.exe",
            "FocusLock_Password.exe",
            "README.md"
        };

        /// <summary>
        /// Set by /S; message boxes are skipped and confirmations behave as if accepted, so only
        /// the log records what happened.
        /// </summary>
        private static bool _silent;
        // /TEST:<dir> — 把程序写到这条路径、不写注册表、不建桌面和开始菜单快捷方式，也不需要管理员权限。
        private static string _testDir;
        /// <summary>
        /// Folder of the running executable; when uninstall.exe runs from the install folder, this
        /// is the install folder itself.
        /// </summary>
        private static string _sourceDir;
        /// <summary>
        /// Always a full path: Program Files\LockYourTime normally, or the /TEST directory.
        /// </summary>
        private static string _targetDir;
        // 嵌入程序集里的载荷解压目录
        private static string _embeddedDir;
        // /SID:<sid> — 提权前用户的 SID。提权时输入别的管理员账号，HKCU 就是那个账号的，
        // 卸载要恢复的是这个用户（HKEY_USERS\<sid>）的设置。
        private static string _userSid;

        [STAThread]
        private static int Main(string[] args)
        {
            // 默认行为就是"安装"，卸载只能显式指定。
            var uninstall = false;
            // Each argument is tested against every switch on its own, unknown arguments are
            // ignored, and a repeated /TEST or /SID keeps the last value.
            foreach (var raw in args ?? new string[0])
            {
                var arg = raw.Trim();
                if (arg.Equals("/S", StringComparison.OrdinalIgnoreCase)) _silent = true;
                if (arg.Equals("/uninstall", StringComparison.OrdinalIgnoreCase)) uninstall = true;
                if (arg.StartsWith("/TEST:", StringComparison.OrdinalIgnoreCase))
                {
                    // Example: the argument /TEST: "D:\t" becomes the text after the prefix, is
                    // trimmed of spaces, and then loses the quotes, leaving D:\t.
                    _testDir = arg.Substring("/TEST:".Length).Trim().Trim('"');
                }
                // The SID is taken as written after the prefix; only the outer whitespace was
                // trimmed earlier.
                if (arg.StartsWith("/SID:", StringComparison.OrdinalIgnoreCase)) _userSid = arg.Substring("/SID:".Length);
            }

            _sourceDir = Path.GetDirectoryName(Application.ExecutablePath);
            _targetDir = string.IsNullOrEmpty(_testDir)
                ? Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), AppId))
                : Path.GetFullPath(_testDir);

            // Only non-test runs need administrator rights, because they write to HKLM, Program
            // Files and shared shortcut locations.
            if (string.IsNullOrEmpty(_testDir) && !IsAdministrator())
            {
                // Returns 0 right after starting the elevated copy without waiting for it. The
                // exit code therefore says nothing about the real result, and it is still 0 when
                // elevation is declined.
                RelaunchElevated(uninstall);
                return 0;
            }

            try
            {
                // Exit codes: 0 success, 1 failure, 2 cancelled in a confirmation box.
                return uninstall ? Uninstall() : Install();
            }
            catch (Exception ex)
            {
                // The dialog shows the short message followed by the full exception text, and the
                // same text goes to the log.
                Fail("操作失败：" + ex.Message + Environment.NewLine + ex);
                return 1;
            }
            finally
            {
                // 解压出来的载荷用完即删。
                if (_embeddedDir != null)
                {
                    try { Directory.Delete(_embeddedDir, true); } catch { }
                }
            }
        }

        // 优先取同目录的独立文件，没有才回退到嵌入资源。
        private static string ResolvePayload(string fileName)
        {
            // A loose file beside the setup wins, so a folder of updated files overrides what is
            // embedded.
            var onDisk = Path.Combine(_sourceDir, fileName);
            if (File.Exists(onDisk)) return onDisk;

            var assembly = Assembly.GetExecutingAssembly();
            using (var stream = assembly.GetManifestResourceStream(fileName))
            {
                if (stream == null) return null;
                // The temp folder is created lazily, only on the first extraction, with a GUID
                // name so concurrent runs do not share it.
                if (_embeddedDir == null)
                {
                    _embeddedDir = Path.Combine(Path.GetTempPath(),
                        "LockYourTime-setup-" + Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(_embeddedDir);
                }
                var extracted = Path.Combine(_embeddedDir, fileName);
                // Install resolves each name twice, once for the check and once for the copy; the
                // second call reuses the file already extracted.
                if (!File.Exists(extracted))
                {
                    using (var file = File.Create(extracted)) stream.CopyTo(file);
                }
                return extracted;
            }
        }

        /// <summary>
        /// Returns 1 when a payload is missing and 2 when cancelled. Exceptions from copying,
        /// shortcut folders or the registry propagate to Main, which reports them and returns 1.
        /// </summary>
        private static int Install()
        {
            // 1) 校验载荷完整
            foreach (var name in Payload)
            {
                // This check runs before anything is changed, so an incomplete package leaves the
                // machine untouched.
                if (ResolvePayload(name) == null)
                {
                    Fail("安装包不完整，缺少：" + name);
                    return 1;
                }
            }

            // 2) 确认
            if (!_silent)
            {
                var msg = AppName + " " + Version + Environment.NewLine + Environment.NewLine +
                          "安装位置：" + _targetDir + Environment.NewLine + Environment.NewLine +
                          "包含两个版本：" + Environment.NewLine +
                          "  · Lock Your Computer（免费版，3 次提前解锁）" + Environment.NewLine +
                          "  · 家长管控版（密码解锁）" + Environment.NewLine + Environment.NewLine +
                          "继续安装？";
                if (MessageBox.Show(msg, "安装 " + AppName, MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK)
                {
                    return 2;
                }
            }

            // 3) 程序运行中无法覆盖 exe
            StopRunningApp();

            // 4) 拷贝文件
            if (!Directory.Exists(_targetDir)) Directory.CreateDirectory(_targetDir);
            // Collects created paths in order for the manifest. Shortcuts are added even when
            // CreateShortcut failed, because it only logs its errors.
            var copied = new List<string>();
            foreach (var name in Payload)
            {
                var dest = Path.Combine(_targetDir, name);
                // Overwrite is allowed, so installing over an existing copy replaces the files;
                // StopRunningApp has already released them.
                File.Copy(ResolvePayload(name), dest, true);
                copied.Add(dest);
                Log("已安装 " + dest);
            }

            var exeFree = Path.Combine(_targetDir, "FocusLock.exe");
            var exePassword = Path.Combine(_targetDir, "FocusLock_Password.exe");

            // 测试安装（/TEST:）一律不动用户的快捷方式与注册表。
            if (string.IsNullOrEmpty(_testDir))
            {
                // 卸载程序复制到安装目录：安装包被删除或移动后，卸载信息和卸载快捷方式仍然有效。
                var uninstaller = Path.Combine(_targetDir, "uninstall.exe");
                // Copies the running setup executable itself. When uninstall.exe later runs from
                // here, _sourceDir and _targetDir point to the same folder.
                File.Copy(Application.ExecutablePath, uninstaller, true);
                copied.Add(uninstaller);

                // 5) 桌面快捷方式（默认启动免费版）
                var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                var desktopLnk = Path.Combine(desktop, "Lock Your Computer.lnk");
                CreateShortcut(desktopLnk, exeFree, "锁定电脑，保持专注", "");
                copied.Add(desktopLnk);

                // 6) 开始菜单
                var startMenuDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), AppName);
                if (!Directory.Exists(startMenuDir)) Directory.CreateDirectory(startMenuDir);
                var menuFree = Path.Combine(startMenuDir, "Lock Your Computer.lnk");
                var menuPassword = Path.Combine(startMenuDir, "家长管控版.lnk");
                var menuUninstall = Path.Combine(startMenuDir, "卸载 " + AppName + ".lnk");
                CreateShortcut(menuFree, exeFree, "免费版", "");
                CreateShortcut(menuPassword, exePassword, "密码解锁版", "");
                // The /uninstall switch is required because a run without switches installs.
                CreateShortcut(menuUninstall, uninstaller, "卸载 " + AppName, "/uninstall");
                copied.Add(menuFree);
                copied.Add(menuPassword);
                copied.Add(menuUninstall);

                // 7) 卸载注册（HKLM，需管理员）
                using (var key = Registry.LocalMachine.CreateSubKey(UninstallKey))
                {
                    key.SetValue("DisplayName", AppName);
                    key.SetValue("DisplayVersion", Version);
                    key.SetValue("Publisher", Publisher);
                    key.SetValue("InstallLocation", _targetDir);
                    key.SetValue("DisplayIcon", exeFree);
                    // The path is quoted because Program Files contains a space; without quotes
                    // the command line would split at it.
                    key.SetValue("UninstallString", "\"" + uninstaller + "\" /uninstall");
                    key.SetValue("QuietUninstallString", "\"" + uninstaller + "\" /uninstall /S");
                    key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                    // Measures the copied payload in the target folder, so it must run after the
                    // copy loop; uninstall.exe is not counted.
                    key.SetValue("EstimatedSize", EstimateSizeKb(), RegistryValueKind.DWord);
                }
                Log("已注册到 控制面板 → 应用和功能");
            }
            else
            {
                // 测试模式仍然在目录里放一份快捷方式副本，方便检查安装结果。
                var probe = Path.Combine(_targetDir, "Lock Your Computer.lnk");
                // This probe shortcut is not added to the manifest; Uninstall removes it by its
                // fixed name instead.
                CreateShortcut(probe, exeFree, "测试快捷方式", "");
                Log("测试模式：快捷方式写入目标目录");
            }

            // The manifest is written only after every step succeeded. If an exception ends
            // Install earlier, no manifest exists and Uninstall falls back to its fixed-name
            // deletions.
            WriteManifest(copied);
            Log("安装完成");

            if (!_silent)
            {
                MessageBox.Show(
                    "安装完成。" + Environment.NewLine + Environment.NewLine +
                    "程序目录：" + _targetDir + Environment.NewLine +
                    "可以从桌面快捷方式或开始菜单启动。" + Environment.NewLine + Environment.NewLine +
                    "卸载：控制面板 → 应用和功能 → " + AppName,
                    AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            return 0;
        }

        /// <summary>
        /// Returns 2 when cancelled, 1 when the password check refuses, and 0 otherwise. All
        /// deletions are best-effort and never abort the run.
        /// </summary>
        private static int Uninstall()
        {
            if (!_silent)
            {
                if (MessageBox.Show("确定要卸载 " + AppName + " 吗？" + Environment.NewLine + Environment.NewLine +
                                    "卸载会同时恢复程序运行期改过的系统设置" + Environment.NewLine +
                                    "（任务栏视图按钮、三指手势、开机自启动）。",
                                    "卸载 " + AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                {
                    return 2;
                }
            }

            // 卸载也要先过家长密码校验，否则"恢复任务栏/手势/开机启动"这个操作本身
            // 就能绕过家长版的时间锁。
            if (!VerifyParentPassword())
            {
                if (!_silent)
                {
                    MessageBox.Show("这台电脑设置了家长密码，需要输入正确密码才能卸载。\n\n如果确实需要强制卸载，可以重启进入安全模式后删除安装目录：" + Environment.NewLine + _targetDir,
                        AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                Log("卸载被拒绝：家长密码校验未通过");
                return 1;
            }

            // Both programs are ended only after the password check, before their files are
            // deleted.
            StopRunningApp();

            // 恢复改动过的系统设置（损坏/手动清理过 manifest 也尽量做到）
            if (string.IsNullOrEmpty(_testDir))
            {
                // Runs only outside test mode, because it writes to the registry.
                RestoreSystemSettings();
            }

            // 删除清单内的文件
            foreach (var file in ReadManifest())
            {
                try
                {
                    if (File.Exists(file))
                    {
                        File.Delete(file);
                        Log("已删除 " + file);
                    }
                }
                catch (Exception ex)
                {
                    Log("删除失败 " + file + "：" + ex.Message);
                }
            }

            // 清理目录（只删目录本身；用户放进去的东西原样保留）
            if (Directory.Exists(_targetDir))
            {
                // Fixed-name deletions cover a missing or edited manifest, and also test installs,
                // whose probe shortcut is never listed.
                foreach (var name in Payload) TryDelete(Path.Combine(_targetDir, name));
                TryDelete(ManifestPath);
                TryDelete(Path.Combine(_targetDir, "Lock Your Computer.lnk"));
                try
                {
                    // The folder is removed only when empty, so any leftover file keeps it in
                    // place, for example uninstall.exe still running.
                    if (Directory.GetFileSystemEntries(_targetDir).Length == 0)
                    {
                        Directory.Delete(_targetDir);
                        Log("已删除安装目录");
                    }
                }
                catch { }
            }

            if (string.IsNullOrEmpty(_testDir))
            {
                // 删除开始菜单快捷方式
                try
                {
                    var startMenuDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), AppName);
                    if (Directory.Exists(startMenuDir))
                    {
                        // Recursive delete, so anything else placed in this Start Menu folder goes
                        // with it.
                        Directory.Delete(startMenuDir, true);
                    }
                }
                catch { }

                // 删除卸载注册
                try
                {
                    // The false argument means a missing key raises no error.
                    Registry.LocalMachine.DeleteSubKeyTree(UninstallKey, false);
                    Log("已删除卸载信息");
                }
                catch { }
            }

            Log("卸载完成");
            if (!_silent)
            {
                MessageBox.Show("卸载完成。", AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            return 0;
        }

        // 调用 FocusLock_Password.exe /verify-uninstall 校验。
        // 退出码：0 通过，非 0 拒绝。
        // - 非家长版安装包没有该文件，直接放行；
        // - 超时或调用失败都按拒绝处理。
        private static bool VerifyParentPassword()
        {
            // Test installs have no password gate.
            if (!string.IsNullOrEmpty(_testDir)) return true;

            var parentExe = Path.Combine(_targetDir, "FocusLock_Password.exe");
            // A missing file means the free-only package, which has no password to check.
            if (!File.Exists(parentExe)) return true;

            try
            {
                // Started with the install folder as working directory; the exit code is the only
                // result read back.
                var psi = new ProcessStartInfo(parentExe, "/verify-uninstall")
                {
                    UseShellExecute = false,
                    WorkingDirectory = _targetDir
                };
                using (var process = Process.Start(psi))
                {
                    if (process == null) return false;
                    // Waits at most 120000 ms, two minutes, for the password to be entered.
                    if (!process.WaitForExit(120000))
                    {
                        try { process.Kill(); } catch { }
                        Log("卸载校验超时，按拒绝处理");
                        return false;
                    }
                    Log("卸载校验退出码：" + process.ExitCode);
                    return process.ExitCode == 0;
                }
            }
            catch (Exception ex)
            {
                Log("卸载校验调用失败：" + ex.Message);
                // 校验程序调不起来就无法确认密码，按拒绝处理。
                return false;
            }
        }

        /// <summary>
        /// Writes values that re-enable the task view button and three-finger gestures, and removes
        /// the autostart entry. Each value goes through TrySetValue, so a missing key or a failure
        /// skips only that one setting.
        /// </summary>
        private static void RestoreSystemSettings()
        {
            // 提权前的用户（/SID:）有就恢复他的设置，否则是当前账号的。
            var user = string.IsNullOrEmpty(_userSid) ? Registry.CurrentUser : Registry.Users.OpenSubKey(_userSid);

            // 开机自启动
            TrySetValue(user, RunKey, AppId, null);

            // 任务栏视图按钮
            TrySetValue(user, @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced",
                "ShowTaskViewButton", 1);

            // 三指手势（系统精确式触摸板、Synaptics、Elan）
            TrySetValue(user, @"Software\Microsoft\Windows\CurrentVersion\PrecisionTouchPad",
                "ThreeFingerSlideEnabled", 1);
            TrySetValue(user, @"Software\Microsoft\Windows\CurrentVersion\PrecisionTouchPad",
                "ThreeFingerTapEnabled", 1);
            TrySetValue(user, @"Software\Synaptics\SynTP\TouchPadPS2",
                "3FingerGesture", 1);
            TrySetValue(user, @"Software\ElanTech\SmartPad",
                "ThreeFingerGesture", 1);
        }

        /// <summary>
        /// With a null value the name is deleted only if present; otherwise the value is written as
        /// a DWORD. A missing key is skipped, not created, and any exception is swallowed so the
        /// remaining settings still run.
        /// </summary>
        private static void TrySetValue(RegistryKey root, string path, string name, object value)
        {
            try
            {
                using (var key = root.OpenSubKey(path, true))
                {
                    if (key == null) return;
                    if (value == null)
                    {
                        if (key.GetValue(name) != null) key.DeleteValue(name);
                    }
                    else
                    {
                        key.SetValue(name, value, RegistryValueKind.DWord);
                    }
                }
            }
            catch { }
        }

        // 清单写在目标目录里，卸载时读它
        private static string ManifestPath
        {
            // Derived from _targetDir, so a later uninstall run from the same folder finds the
            // same file.
            get { return Path.Combine(_targetDir, "install.manifest"); }
        }

        private static void WriteManifest(IEnumerable<string> files)
        {
            try
            {
                var sb = new StringBuilder();
                // The header starts with #, which ReadManifest skips.
                sb.AppendLine("# Lock Your Time 安装清单（卸载时按此清理）");
                foreach (var file in files)
                {
                    sb.AppendLine(file);
                }
                // Encoding.UTF8 writes a byte-order mark, which the UTF-8 read in ReadManifest
                // strips; non-ASCII shortcut names survive the round trip.
                File.WriteAllText(ManifestPath, sb.ToString(), Encoding.UTF8);
            }
            catch { }
        }

        private static IEnumerable<string> ReadManifest()
        {
            var list = new List<string>();
            try
            {
                if (!File.Exists(ManifestPath)) return list;
                foreach (var line in File.ReadAllLines(ManifestPath, Encoding.UTF8))
                {
                    var trimmed = line.Trim();
                    // Blank lines and lines starting with # are dropped. Everything else is taken
                    // as a path, with its surrounding whitespace trimmed.
                    if (trimmed.Length > 0 && !trimmed.StartsWith("#")) list.Add(trimmed);
                }
            }
            catch { }
            return list;
        }

        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path)) File.Delete(path);
            }
            catch { }
        }

        private static void StopRunningApp()
        {
            // Process names without .exe, as GetProcessesByName expects.
            foreach (var name in new[] { "FocusLock", "FocusLock_Password" })
            {
                foreach (var proc in Process.GetProcessesByName(name))
                {
                    try
                    {
                        proc.Kill();
                        // Waits up to 3 seconds per process so its file handles are released
                        // before files are copied or deleted; a process that cannot be killed is
                        // skipped silently.
                        proc.WaitForExit(3000);
                        Log("已结束正在运行的 " + name + ".exe");
                    }
                    catch { }
                }
            }
        }

        private static void CreateShortcut(string lnkPath, string target, string description, string arguments = "")
        {
            try
            {
                // The shortcut is built through late-bound COM calls on the WScript.Shell object,
                // setting each property by name.
                var wshType = Type.GetTypeFromProgID("WScript.Shell");
                var shell = Activator.CreateInstance(wshType);
                var shortcut = wshType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnkPath });
                var shortcutType = shortcut.GetType();
                SetProp(shortcutType, shortcut, "TargetPath", target);
                SetProp(shortcutType, shortcut, "WorkingDirectory", Path.GetDirectoryName(target));
                SetProp(shortcutType, shortcut, "Description", description);
                // The ",0" suffix selects the first icon inside the target executable.
                SetProp(shortcutType, shortcut, "IconLocation", target + ",0");
                // An empty argument string leaves the shortcut's Arguments property unset.
                if (!string.IsNullOrEmpty(arguments))
                {
                    SetProp(shortcutType, shortcut, "Arguments", arguments);
                }
                // Nothing reaches disk until Save. Any failure is logged and swallowed, so callers
                // continue either way.
                shortcutType.InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, null);
            }
            catch (Exception ex)
            {
                Log("创建快捷方式失败 " + lnkPath + "：" + ex.Message);
            }
        }

        private static void SetProp(Type type, object instance, string name, string value)
        {
            type.InvokeMember(name, BindingFlags.SetProperty, null, instance, new object[] { value });
        }

        /// <summary>
        /// Example: files of 2,000,000 and 500,000 bytes total 2,500,000 bytes, and 2,500,000 /
        /// 1024 truncates to 2441 KB. Files that are missing or unreadable add nothing.
        /// </summary>
        private static int EstimateSizeKb()
        {
            long total = 0;
            foreach (var name in Payload)
            {
                try
                {
                    var fi = new FileInfo(Path.Combine(_targetDir, name));
                    if (fi.Exists) total += fi.Length;
                }
                catch { }
            }
            return (int)(total / 1024);
        }

        /// <summary>
        /// Any failure counts as not an administrator, which makes Main relaunch with elevation.
        /// </summary>
        private static bool IsAdministrator()
        {
            try
            {
                using (var identity = WindowsIdentity.GetCurrent())
                {
                    var principal = new WindowsPrincipal(identity);
                    return principal.IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch
            {
                return false;
            }
        }

        private static void RelaunchElevated(bool uninstall)
        {
            // The runas verb works only through the shell, which is why UseShellExecute is true.
            var psi = new ProcessStartInfo
            {
                UseShellExecute = true,
                FileName = Application.ExecutablePath,
                Verb = "runas"
            };
            // The elevated copy gets /S only when this one was given it, and this user's SID so it
            // restores this user's settings even when another administrator's account elevates.
            psi.Arguments = (_silent ? "/S " : "") + (uninstall ? "/uninstall " : "") + "/SID:" + WindowsIdentity.GetCurrent().User.Value;
            try
            {
                // Declining the elevation prompt makes Process.Start throw, and the catch reports
                // the need for administrator rights.
                Process.Start(psi);
            }
            catch
            {
                MessageBox.Show("安装需要管理员权限。", AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private static void Log(string message)
        {
            try
            {
                // A single log file in the temp folder, appended to across runs and never
                // truncated here.
                var logPath = Path.Combine(Path.GetTempPath(), "LockYourTime-setup.log");
                // UTF8Encoding(false) writes no byte-order mark, so repeated appends add no marks
                // in the middle of the file.
                File.AppendAllText(logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + message + Environment.NewLine,
                    new UTF8Encoding(false));
            }
            catch { }
        }

        private static void Fail(string message)
        {
            Log("失败：" + message);
            // In silent mode the failure appears only in the log.
            if (_silent) return;
            MessageBox.Show(message, "安装失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
