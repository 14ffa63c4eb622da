/*
 * Installs or uninstalls the parent edition. Install copies its payload into Program Files, or a
 * /TEST: directory, and records every created path in a manifest that uninstall later reads back.
 * Main parses the switches and relaunches itself elevated when a normal run lacks admin rights. It
 * then runs Install or Uninstall and afterwards removes any temporary folder ResolvePayload
 * extracted embedded resources into. Uninstall first asks the installed program to verify the
 * parent password, then stops the programs, resets per-user registry settings, and deletes
 * manifest entries plus known fixed names. All state lives in static fields that Main fills before
 * anything else runs.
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
    /// Exit codes from Main are 0 for success or after handing off to the elevated copy, 1 for
    /// failure or a refused uninstall, and 2 when the user cancels a dialog.
    /// </summary>
    internal static class Setup
    {
        // —— 应用信息 ——
        private const string AppName = "Lock Your Time 家长版";
        /// <summary>
        /// AppId is both the name of the uninstall registry key and the name of the Run value that
        /// uninstall deletes.
        /// </summary>
        private const string AppId = "LockYourTimeParent";
        private const string Publisher = "Lock Your Time";
        private const string Version = "1.1.0";
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + AppId;
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        // 安装包内嵌的载荷：家长版应用 + 说明文件
        private static readonly string[] Payload = { "FocusLock_Password.exe", "README.md" };

        /// <summary>
        /// When set, every message box is suppressed and results go only to the temp log.
        /// </summary>
        private static bool _silent = false;
        private static string _testDir = null;
        private static string _sourceDir;
        private static string _targetDir;
        /// <summary>
        /// Stays null unless an embedded resource is extracted; Main's finally deletes it
        /// recursively.
        /// </summary>
        private static string _embeddedDir;
        // /SID:<sid>：提权前用户的 SID，卸载时恢复这个用户（HKEY_USERS\<sid>）的设置
        private static string _userSid;

        /// <summary>
        /// Switches are matched case-insensitively in any order, unknown arguments are ignored, and
        /// a repeated /TEST: or /SID: keeps the last value.
        /// </summary>
        private static int Main(string[] args)
        {
            bool uninstall = false;
            foreach (string a in args)
            {
                string arg = a.Trim();
                if (arg.Equals("/S", StringComparison.OrdinalIgnoreCase)) _silent = true;
                else if (arg.Equals("/uninstall", StringComparison.OrdinalIgnoreCase)) uninstall = true;
                else if (arg.StartsWith("/TEST:", StringComparison.OrdinalIgnoreCase))
                    _testDir = arg.Substring("/TEST:".Length).Trim().Trim('"');
                else if (arg.StartsWith("/SID:", StringComparison.OrdinalIgnoreCase))
                    _userSid = arg.Substring("/SID:".Length);
            }

            _sourceDir = Path.GetDirectoryName(Application.ExecutablePath);
            // Without /TEST: the target is Program Files\LockYourTime; a relative test path is
            // resolved against the current directory, so /TEST:t gives <cwd>\t.
            _targetDir = string.IsNullOrEmpty(_testDir)
                ? Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "LockYourTime"))
                : Path.GetFullPath(_testDir);

            // 测试模式不需要管理员（只动指定目录）；正式安装需要
            if (string.IsNullOrEmpty(_testDir) && !IsAdministrator())
            {
                // The elevated copy is started and not waited on, so the 0 returned here says
                // nothing about its outcome.
                RelaunchElevated(uninstall);
                return 0;
            }

            try
            {
                return uninstall ? Uninstall() : Install();
            }
            catch (Exception ex)
            {
                // Any exception from Install or Uninstall ends here; Fail logs it and shows it
                // unless silent.
                Fail("操作失败：" + ex.Message + Environment.NewLine + ex);
                return 1;
            }
            finally
            {
                // 释放出来的载荷用完即删
                if (_embeddedDir != null) try { Directory.Delete(_embeddedDir, true); } catch { }
            }
        }

        // ============ 安装 ============

        private static int Install()
        {
            // Every payload is resolved before the dialog, process kill or copy, so an incomplete
            // package exits with 1 and changes nothing.
            foreach (string f in Payload)
            {
                if (ResolvePayload(f) == null)
                {
                    Fail("安装包不完整，缺少：" + f);
                    return 1;
                }
            }

            if (!_silent)
            {
                string msg = AppName + " " + Version + Environment.NewLine + Environment.NewLine
                    + "安装位置：" + _targetDir + Environment.NewLine + Environment.NewLine
                    + "包含两个版本：" + Environment.NewLine
                    + "  · Lock Your Computer（免费版，3 次提前解锁）" + Environment.NewLine
                    + "  · 家长管控版（密码解锁）" + Environment.NewLine + Environment.NewLine
                    + "继续安装？";
                // Any answer other than OK, including closing the box, returns 2 before anything
                // is touched.
                if (MessageBox.Show(msg, "安装 " + AppName, MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK)
                    return 2;
            }

            // Running copies are killed first because a running exe cannot be overwritten.
            StopRunningApp();

            if (!Directory.Exists(_targetDir)) Directory.CreateDirectory(_targetDir);

            var installed = new List<string>();
            foreach (string f in Payload)
            {
                string src = ResolvePayload(f);
                string dst = Path.Combine(_targetDir, f);
                // ResolvePayload is called again here; for an embedded resource it returns the
                // file already extracted during the check. Passing true replaces files from an
                // earlier install.
                File.Copy(src, dst, true);
                installed.Add(dst);
                Log("已安装 " + dst);
            }

            // The desktop shortcut and both start-menu launch shortcuts point at this exe, the
            // only program in this payload.
            string exePassword = Path.Combine(_targetDir, "FocusLock_Password.exe");
            // 测试模式不注册卸载信息、不建桌面和开始菜单快捷方式
            if (string.IsNullOrEmpty(_testDir))
            {
                // 卸载程序复制进安装目录，安装包被删除或移动后仍能卸载
                string uninstaller = Path.Combine(_targetDir, "uninstall.exe");
                // The running setup exe copies itself as uninstall.exe, so the registered
                // uninstall command still works after the package is moved or deleted.
                File.Copy(Application.ExecutablePath, uninstaller, true);
                installed.Add(uninstaller);

                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                string desktopLnk = Path.Combine(desktop, "Lock Your Computer 家长版.lnk");
                CreateShortcut(desktopLnk, exePassword, "家长管控版", "");
                // The path enters the list even if CreateShortcut failed, since it only logs
                // errors; uninstall skips paths that do not exist.
                installed.Add(desktopLnk);

                string startMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), AppName);
                if (!Directory.Exists(startMenu)) Directory.CreateDirectory(startMenu);
                string lock1Lnk = Path.Combine(startMenu, "Lock Your Computer.lnk");
                string lock2Lnk = Path.Combine(startMenu, "家长管控版.lnk");
                string uninstLnk = Path.Combine(startMenu, "卸载 " + AppName + ".lnk");
                CreateShortcut(lock1Lnk, exePassword, "家长管控版", "");
                CreateShortcut(lock2Lnk, exePassword, "密码解锁版", "");
                // Only the uninstall shortcut passes an argument, /uninstall, so launching it goes
                // straight to Uninstall.
                CreateShortcut(uninstLnk, uninstaller, "卸载 " + AppName, "/uninstall");
                installed.Add(lock1Lnk);
                installed.Add(lock2Lnk);
                installed.Add(uninstLnk);

                // Writing under HKLM needs the elevation Main requested; an exception here goes to
                // Main's catch, so the manifest is never written.
                RegistryKey rk = Registry.LocalMachine.CreateSubKey(UninstallKey);
                try
                {
                    rk.SetValue("DisplayName", AppName);
                    rk.SetValue("DisplayVersion", Version);
                    rk.SetValue("Publisher", Publisher);
                    rk.SetValue("InstallLocation", _targetDir);
                    rk.SetValue("DisplayIcon", exePassword);
                    // Quoting the path keeps spaces in Program Files from splitting the command;
                    // the quiet variant adds /S.
                    rk.SetValue("UninstallString", "\"" + uninstaller + "\" /uninstall");
                    rk.SetValue("QuietUninstallString", "\"" + uninstaller + "\" /uninstall /S");
                    // NoModify and NoRepair as DWORD 1 hide those buttons in the Windows app list.
                    rk.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    rk.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                    // This runs after the copy, so it measures the installed files.
                    rk.SetValue("EstimatedSize", EstimateSizeKb(), RegistryValueKind.DWord);
                }
                finally { if (rk != null) rk.Dispose(); }
                Log("已注册到 控制面板 → 应用和功能");
            }
            else
            {
                // In test mode only this shortcut is made, inside the target directory; it stays
                // out of the manifest and uninstall deletes it by this fixed name.
                string testLnk = Path.Combine(_targetDir, "Lock Your Computer.lnk");
                CreateShortcut(testLnk, exePassword, "测试快捷方式", "");
                Log("测试模式：快捷方式写入目标目录");
            }

            // Written last so it lists the shortcuts and the uninstaller too; a write failure is
            // swallowed and install still returns 0.
            WriteManifest(installed);
            Log("安装完成");

            if (!_silent)
            {
                MessageBox.Show("安装完成。" + Environment.NewLine + Environment.NewLine
                    + "程序目录：" + _targetDir + Environment.NewLine
                    + "可以从桌面快捷方式或开始菜单启动。" + Environment.NewLine + Environment.NewLine
                    + "卸载：控制面板 → 应用和功能 → " + AppName,
                    AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            return 0;
        }

        // ============ 卸载 ============

        private static int Uninstall()
        {
            // A No or a closed dialog returns 2 with nothing changed.
            if (!_silent)
            {
                string msg = "确定要卸载 " + AppName + " 吗？" + Environment.NewLine + Environment.NewLine
                    + "卸载会同时恢复程序运行期改过的系统设置" + Environment.NewLine
                    + "（任务栏视图按钮、三指手势、开机自启动）。";
                if (MessageBox.Show(msg, "卸载 " + AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    return 2;
            }

            // 锁屏程序提供卸载前的密码校验（/verify-uninstall）。
            // 卸载前必须重新输入家长密码。
            // 测试模式（/TEST:，只在临时目录跑）不强制：方便脚本批量回归测试。
            if (!VerifyParentPassword())
            {
                if (!_silent)
                {
                    MessageBox.Show("这台电脑设置了家长密码，需要输入正确密码才能卸载。\n\n"
                        + "如果确实需要强制卸载，可以重启进入安全模式后删除安装目录：" + Environment.NewLine + _targetDir,
                        AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                Log("卸载被拒绝：家长密码校验未通过");
                // Nothing has been stopped, restored or deleted yet, so the uninstall can be
                // retried.
                return 1;
            }

            // 校验通过后才结束正在运行的锁屏程序
            StopRunningApp();

            // Settings are restored before any file is deleted and whatever the manifest holds;
            // test runs never touched the registry.
            if (string.IsNullOrEmpty(_testDir)) RestoreSystemSettings();

            // Each path is deleted on its own; a failure is logged and the rest continue.
            foreach (string file in ReadManifest())
            {
                try
                {
                    if (File.Exists(file))
                    {
                        File.Delete(file);
                        Log("已删除 " + file);
                    }
                }
                catch (Exception ex) { Log("删除失败 " + file + "：" + ex.Message); }
            }

            if (Directory.Exists(_targetDir))
            {
                // These fixed names are deleted again, so the directory is still cleared when the
                // manifest is missing or damaged.
                foreach (string f in Payload)
                    TryDelete(Path.Combine(_targetDir, f));
                TryDelete(ManifestPath);
                TryDelete(Path.Combine(_targetDir, "Lock Your Computer.lnk"));
                try
                {
                    // The directory is removed only when empty, so anything the user added keeps
                    // it in place.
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
                try
                {
                    string startMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), AppName);
                    // The recursive delete also removes anything else placed in this start-menu
                    // folder.
                    if (Directory.Exists(startMenu)) Directory.Delete(startMenu, true);
                }
                catch { }
                // Passing false means a missing key does not throw.
                try { Registry.LocalMachine.DeleteSubKeyTree(UninstallKey, false); Log("已删除卸载信息"); }
                catch { }
            }

            Log("卸载完成");
            if (!_silent)
                MessageBox.Show("卸载完成。", AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        }

        /// <summary>调用已安装的锁屏程序做密码校验。程序不存在 / 调用机制异常 → 放行
        /// （绝不能让异常状态把用户锁死在卸载之外）；校验未通过或超时则拒绝。</summary>
        private static bool VerifyParentPassword()
        {
            // Test installs skip the check, and so does a target with no installed program to ask.
            if (!string.IsNullOrEmpty(_testDir)) return true; // 测试模式跳过
            string exe = Path.Combine(_targetDir, "FocusLock_Password.exe");
            if (!File.Exists(exe)) return true; // 锁屏程序不在，校验无意义
            try
            {
                var psi = new ProcessStartInfo(exe, "/verify-uninstall");
                psi.UseShellExecute = false;
                psi.WorkingDirectory = _targetDir;
                using (Process p = Process.Start(psi))
                {
                    // A null process means no new process was started; this allows the uninstall,
                    // as the catch below does.
                    if (p == null) return true;
                    // The parent gets 120000 ms, two minutes, to type the password; on timeout the
                    // process is killed and uninstall is refused.
                    if (!p.WaitForExit(120000))
                    {
                        try { p.Kill(); } catch { }
                        Log("卸载校验超时，按拒绝处理");
                        return false;
                    }
                    Log("卸载校验退出码：" + p.ExitCode);
                    // Exit code 1, for example, returns false, and Uninstall then returns 1.
                    return p.ExitCode == 0; // 0 = 校验通过，非 0 = 被拒绝
                }
            }
            catch (Exception ex)
            {
                Log("卸载校验调用失败：" + ex.Message);
                return true; // 调用机制异常 → 放行，宁可让用户能卸载也不锁死
            }
        }

        /// <summary>恢复程序运行期修改过的系统设置。</summary>
        private static void RestoreSystemSettings()
        {
            // 提权时可能输入了别的管理员账号，HKCU 就不是这个用户的：有 /SID: 就写回原用户
            RegistryKey user = string.IsNullOrEmpty(_userSid) ? Registry.CurrentUser : Registry.Users.OpenSubKey(_userSid);
            // With /SID: the values go to HKEY_USERS\<sid>; if that key cannot be opened, user is
            // null and each TrySetValue call ends in its catch. The null value deletes the Run
            // entry rather than writing one.
            TrySetValue(user, RunKey, AppId, null);                                                        // 开机自启动
            TrySetValue(user, @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced", "ShowTaskViewButton", 1);
            TrySetValue(user, @"Software\Microsoft\Windows\CurrentVersion\PrecisionTouchPad", "ThreeFingerSlideEnabled", 1);
            TrySetValue(user, @"Software\Microsoft\Windows\CurrentVersion\PrecisionTouchPad", "ThreeFingerTapEnabled", 1);
            TrySetValue(user, @"Software\Synaptics\SynTP\TouchPadPS2", "3FingerGesture", 1);
            TrySetValue(user, @"Software\ElanTech\SmartPad", "ThreeFingerGesture", 1);
        }

        /// <summary>
        /// A null value deletes the named value; any other value is written as a DWORD, so it must
        /// be an int. Missing keys are not created, and all errors are ignored.
        /// </summary>
        private static void TrySetValue(RegistryKey root, string path, string name, object value)
        {
            try
            {
                RegistryKey k = root.OpenSubKey(path, true);
                if (k == null) return;
                try
                {
                    // GetValue is checked first because DeleteValue throws for a missing name.
                    if (value == null) { if (k.GetValue(name) != null) k.DeleteValue(name); }
                    else k.SetValue(name, value, RegistryValueKind.DWord);
                }
                finally { if (k != null) k.Dispose(); }
            }
            catch { }
        }

        // ============ 载荷解析 ============

        /// <summary>优先用安装包旁边的文件（便于测试迭代），否则从内嵌资源释放一份。</summary>
        private static string ResolvePayload(string fileName)
        {
            string onDisk = Path.Combine(_sourceDir, fileName);
            if (File.Exists(onDisk)) return onDisk;

            Assembly asm = Assembly.GetExecutingAssembly();
            // The resource name must equal the bare file name; a null stream makes Install report
            // the file as missing.
            Stream res = asm.GetManifestResourceStream(fileName);
            if (res == null) return null;

            if (_embeddedDir == null)
            {
                // A GUID-named folder keeps this run apart from other runs and is created only on
                // the first extraction.
                _embeddedDir = Path.Combine(Path.GetTempPath(), "LockYourTime-setup-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(_embeddedDir);
            }
            string extracted = Path.Combine(_embeddedDir, fileName);
            // On a second call the file already exists, so the stream is only disposed and the
            // earlier extraction is reused.
            if (!File.Exists(extracted))
            {
                using (Stream inStream = res)
                using (FileStream fs = File.Create(extracted)) inStream.CopyTo(fs);
            }
            else res.Dispose();
            return extracted;
        }

        // ============ 清单 ============

        private static string ManifestPath { get { return Path.Combine(_targetDir, "install.manifest"); } }

        private static void WriteManifest(IEnumerable<string> files)
        {
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("# Lock Your Time 安装清单（卸载时按此清理）");
                foreach (string f in files) sb.AppendLine(f);
                // One path per line in UTF-8; the # header line is skipped by ReadManifest.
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
                string[] lines = File.ReadAllLines(ManifestPath, Encoding.UTF8);
                foreach (string line in lines)
                {
                    string t = line.Trim();
                    // Lines are trimmed, and blank ones or ones starting with # are dropped; a
                    // missing or unreadable file gives an empty list.
                    if (t.Length > 0 && !t.StartsWith("#")) list.Add(t);
                }
            }
            catch { }
            return list;
        }

        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch { }
        }

        // ============ 进程 / 快捷方式 ============

        private static void StopRunningApp()
        {
            // Process names go without .exe, and both names are stopped although this payload
            // installs only the password program.
            foreach (string n in new[] { "FocusLock", "FocusLock_Password" })
            {
                foreach (Process p in Process.GetProcessesByName(n))
                {
                    // Waiting up to 3000 ms lets the process release its exe before it is
                    // overwritten or deleted; errors such as an already-exited process are
                    // ignored.
                    try { p.Kill(); p.WaitForExit(3000); Log("已结束正在运行的 " + n + ".exe"); }
                    catch { }
                }
            }
        }

        /// <summary>用 WScript.Shell COM 创建 .lnk。</summary>
        private static void CreateShortcut(string lnkPath, string target, string description, string arguments = "")
        {
            try
            {
                // The shell object comes from the WScript.Shell ProgID and is driven by
                // reflection, so no interop assembly is referenced.
                Type wshType = Type.GetTypeFromProgID("WScript.Shell");
                object shell = Activator.CreateInstance(wshType);
                object shortcut = wshType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnkPath });
                Type shortcutType = shortcut.GetType();
                SetProp(shortcutType, shortcut, "TargetPath", target);
                SetProp(shortcutType, shortcut, "WorkingDirectory", Path.GetDirectoryName(target));
                SetProp(shortcutType, shortcut, "Description", description);
                // Index 0 picks the first icon in the target exe.
                SetProp(shortcutType, shortcut, "IconLocation", target + ",0");
                if (!string.IsNullOrEmpty(arguments)) SetProp(shortcutType, shortcut, "Arguments", arguments);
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
        /// Only payload files are counted, not uninstall.exe; integer division truncates, so
        /// 2,048,000 bytes gives 2000 KB.
        /// </summary>
        private static int EstimateSizeKb()
        {
            long total = 0;
            foreach (string f in Payload)
            {
                try
                {
                    var fi = new FileInfo(Path.Combine(_targetDir, f));
                    if (fi.Exists) total += fi.Length;
                }
                catch { }
            }
            return (int)(total / 1024);
        }

        private static bool IsAdministrator()
        {
            try
            {
                using (WindowsIdentity id = WindowsIdentity.GetCurrent())
                {
                    // Under UAC an admin running without elevation reports false, which triggers
                    // the relaunch; an exception also counts as not admin.
                    return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch { return false; }
        }

        private static void RelaunchElevated(bool uninstall)
        {
            var psi = new ProcessStartInfo();
            psi.UseShellExecute = true;
            psi.FileName = Application.ExecutablePath;
            // The runas verb with UseShellExecute brings up the UAC prompt.
            psi.Verb = "runas";
            // 提权后的副本只在本次带了 /S 时静默；带上本用户的 SID，恢复设置时不会写到别的账号
            psi.Arguments = (uninstall ? "/uninstall " : "") + (_silent ? "/S " : "") + "/SID:" + WindowsIdentity.GetCurrent().User.Value;
            // The relaunch passes /uninstall before /S and always adds this user's SID; /TEST: is
            // never forwarded, because test runs do not relaunch. The catch is reached when
            // elevation fails, such as a declined prompt.
            try { Process.Start(psi); }
            catch
            {
                // 用户取消了 UAC
                MessageBox.Show("安装需要管理员权限。", AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private static void Log(string message)
        {
            try
            {
                // The log accumulates in the temp folder across runs, in UTF-8 without a BOM, and
                // logging errors never abort setup.
                File.AppendAllText(
                    Path.Combine(Path.GetTempPath(), "LockYourTime-setup.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + message + Environment.NewLine,
                    new UTF8Encoding(false));
            }
            catch { }
        }

        private static void Fail(string message)
        {
            Log("失败：" + message);
            // In silent mode failures go only to the log.
            if (_silent) return;
            MessageBox.Show(message, "安装失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
