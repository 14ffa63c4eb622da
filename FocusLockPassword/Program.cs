/*
 * Entry point for the password-lock program: Main sets up global exception logging, then picks one
 * of three modes from the command line. The uninstall check and the remote pairing each show a
 * small dialog and report their result through the process exit code. The normal path makes sure
 * the process is elevated, allows only one instance through a named global mutex, creates a
 * desktop shortcut on first run and then runs the main form's message loop. Errors that reach Main
 * are logged and shown along with the log file path.
 */
using System;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using LockYourTime.Common;
using LockYourTime;

namespace FocusLockPassword
{
    public class Program
    {
        /// <summary>
        /// Held in a static field so the mutex stays referenced for the whole life of the process;
        /// while it lives, later launches see createdNew as false and quit.
        /// </summary>
        private static Mutex _singleInstanceMutex;

        [STAThread]
        public static void Main(string[] args)
        {
            // Runs first because SetUnhandledExceptionMode must be called before any window is
            // created, and both flag branches below create dialogs.
            RegisterGlobalExceptionHandlers();

            // Flags are matched anywhere in args; /verify-uninstall is tested first, so a command
            // line carrying both flags runs only the uninstall check.
            try
            {
                // /verify-uninstall：被 Inno Setup 在"卸载前"以管理员身份调用，弹解锁窗口校验家长密码。
                // 通过退出码告知安装器结果（0=放行卸载，1=拒绝）。
                if (HasFlag(args, "/verify-uninstall"))
                {
                    // Both flag branches return before RunApplication, so each sets up visual
                    // styles itself before its first dialog is created.
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    Environment.ExitCode = VerifyUninstallPassword();
                    return;
                }
                // /pair <服务器地址> <配对码>：用配对码把本机绑定到家长的网页控制台（见 RemoteAgent）。
                if (args != null && args.Length >= 3 && HasFlag(args, "/pair"))
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    // Exit code from PairRemote is 0 on success, 1 when pairing throws and 2 when
                    // the server or code is missing.
                    Environment.ExitCode = PairRemote(args);
                    return;
                }
                // Any other command line, including an empty one, starts the normal app, and the
                // arguments are passed on to MainForm.
                RunApplication(args);
            }
            catch (Exception ex)
            {
                // With CatchException mode set, exceptions raised inside the UI message loop go to
                // Application_ThreadException instead, so this mainly catches failures outside
                // that loop.
                Logger.Error("启动或运行过程中发生未处理异常", ex);
                MessageBox.Show(
                    "程序遇到问题，详情已记录到日志：" + Environment.NewLine + Logger.LogFilePath,
                    "出错了",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        private static bool HasFlag(string[] args, string flag)
        {
            if (args == null) return false;
            // Each entry is trimmed and compared case-insensitively, and null entries are skipped;
            // e.g. " /PAIR " matches "/pair".
            foreach (string a in args) if (a != null && a.Trim().Equals(flag, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private static int PairRemote(string[] args)
        {
            try
            {
                // 取 /pair 后面跟的两个值（兼容 /pair SERVER TOKEN）
                string server = null, token = null;
                for (int i = 0; i < args.Length; i++)
                {
                    // Takes the two arguments after the first /pair that has both; e.g. {"-x",
                    // "/pair", "srv", "123456"} gives server "srv" and token "123456". A /pair in
                    // the last two positions is passed over.
                    if (args[i] != null && args[i].Trim().Equals("/pair", StringComparison.OrdinalIgnoreCase) && i + 2 < args.Length)
                    { server = args[i + 1]; token = args[i + 2]; break; }
                }
                // Only a missing or empty server or code is rejected here, with exit code 2 so
                // that usage errors can be told apart from a failed pairing (1).
                if (string.IsNullOrEmpty(server) || string.IsNullOrEmpty(token))
                {
                    MessageBox.Show("用法：FocusLock_Password.exe /pair <服务器地址> <6 位配对码>", "配对", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return 2;
                }
                // The machine name is sent as the device name; any exception thrown while pairing
                // falls to the catch below and yields exit code 1.
                RemoteConfig cfg = RemoteAgent.Pair(server, token, Environment.MachineName);
                Logger.Info("远程配对成功，deviceId=" + cfg.DeviceId);
                MessageBox.Show(
                    "配对成功！" + Environment.NewLine + Environment.NewLine +
                    "设备：" + cfg.DeviceName + Environment.NewLine +
                    "服务器：" + cfg.ServerUrl + Environment.NewLine + Environment.NewLine +
                    "之后家长可以在网页控制台查看使用情况、远程锁屏。",
                    "配对成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 0;
            }
            catch (Exception ex)
            {
                Logger.Error("远程配对失败", ex);
                MessageBox.Show("配对失败：" + ex.Message, "配对失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }

        /// <summary>
        /// 卸载时的家长密码校验（/verify-uninstall）。
        /// 返回码：0 = 允许卸载；1 = 拒绝卸载。
        /// </summary>
        private static int VerifyUninstallPassword()
        {
            // Three outcomes: no record and no marker allows the uninstall, a marker without a
            // record refuses it, and an existing record requires the password in the dialog.
            bool hasRecord = PasswordFileStore.HasPasswordRecord();

            if (!hasRecord)
            {
                // 密码记录不存在：可能是没设密码，也可能是被删除了（自锁失效）——区分处理。
                if (PasswordFileStore.HasProtectionMarker())
                {
                    Logger.Warn("卸载校验：保护标记存在但密码记录缺失（疑似被删除），拒绝卸载");
                    MessageBox.Show(
                        "检测到家长密码数据被删除或损坏，无法校验密码，卸载已中止。\n\n" +
                        "请让家长恢复密码数据；如确实需要卸载，请重启进入安全模式后删除：\n" + PasswordFileStore.DataDir,
                        "解锁校验失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return 1;
                }
                Logger.Info("卸载校验：本机没有设置家长密码，允许卸载");
                return 0;
            }

            // 弹出解锁对话框，复用 PasswordUnlockDialog（输入正确密码才放行）
            var dialogTheme = new Theme("Uninstall", "", System.Drawing.Color.Black, System.Drawing.Color.White,
                System.Drawing.Color.Gray, System.Drawing.Color.White, System.Drawing.Color.Black);
            // The dialog gets PasswordFileStore.VerifyPassword as its checker and reports the
            // outcome through PasswordCorrect; the theme built above is black with white text.
            using (var dialog = new PasswordUnlockDialog(dialogTheme, PasswordFileStore.VerifyPassword))
            {
                // TopMost keeps the prompt above the calling installer's window so it does not
                // open hidden behind it.
                dialog.TopMost = true;
                var result = dialog.ShowDialog();
                // Both conditions are needed: closing or cancelling the dialog, or an OK without a
                // correct password, all return 1 and block the uninstall.
                bool ok = result == DialogResult.OK && dialog.PasswordCorrect;
                Logger.Info("卸载校验：" + (ok ? "密码正确，允许卸载" : "密码错误或取消，拒绝卸载"));
                return ok ? 0 : 1;
            }
        }

        private static void RegisterGlobalExceptionHandlers()
        {
            // CatchException routes UI-thread exceptions to ThreadException instead of the default
            // error dialog; that handler only logs, so the message loop keeps running after such
            // an error.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += Application_ThreadException;
            // Covers exceptions on other threads; this handler can only log, because the process
            // still terminates when IsTerminating is true.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        }

        private static void RunApplication(string[] args)
        {
            Logger.Info("家长管控版启动 v" + typeof(Program).Assembly.GetName().Version
                + "，参数: " + (args != null ? string.Join(" ", args) : string.Empty));

            // A non-elevated copy only starts an elevated copy of itself and returns, so
            // everything below runs as administrator; the single-instance check comes after this,
            // so a second launch still raises the elevation prompt first.
            if (!IsAdministrator())
            {
                RestartAsAdministrator(args);
                return;
            }

            bool createdNew;
            // The Global\\ prefix makes the name visible across all sessions, so a second instance
            // is refused even when it is started from another session.
            _singleInstanceMutex = new Mutex(true, "Global\\LockYourTime.SingleInstance", out createdNew);
            if (!createdNew)
            {
                Logger.Warn("检测到已有实例在运行，本次启动退出");
                MessageBox.Show("Lock Your Time 已经在运行了。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Set before MainForm is constructed, since these settings must be in place before the
            // first window is created.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // 首次运行创建桌面快捷方式
            CheckAndCreateDesktopShortcut();

            var mainForm = new MainForm(args);
            // Blocks until the main form closes; the exit line is logged only when Run returns
            // normally.
            Application.Run(mainForm);
            Logger.Info("家长管控版正常退出");
        }

        /// <summary>
        /// 检查是否是第一次运行，如果是则创建桌面快捷方式
        /// </summary>
        private static void CheckAndCreateDesktopShortcut()
        {
            try
            {
                string appDataPath = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "FocusLockPassword");
                // The flag is written after the shortcut attempt whether or not it succeeded,
                // because CreateDesktopShortcut swallows its own errors, so a failed shortcut is
                // not retried on later launches.
                string firstRunFlagPath = System.IO.Path.Combine(appDataPath, "first_run.flag");

                if (!System.IO.File.Exists(firstRunFlagPath))
                {
                    // 确保AppData目录存在
                    if (!System.IO.Directory.Exists(appDataPath))
                    {
                        System.IO.Directory.CreateDirectory(appDataPath);
                    }

                    // 创建桌面快捷方式
                    CreateDesktopShortcut();

                    // 创建首次运行标记文件
                    System.IO.File.WriteAllText(firstRunFlagPath, "First run completed at " + DateTime.Now.ToString());
                }
            }
            catch (Exception)
            {
                // 如果创建快捷方式失败，不影响程序正常运行
            }
        }

        /// <summary>
        /// 创建桌面快捷方式
        /// </summary>
        private static void CreateDesktopShortcut()
        {
            try
            {
                string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                string shortcutPath = System.IO.Path.Combine(desktopPath, "Lock Your Computer (Password).lnk");
                string executablePath = Application.ExecutablePath;

                // 如果快捷方式已存在，不重复创建
                if (System.IO.File.Exists(shortcutPath))
                {
                    // An existing shortcut is left untouched, even if it points at a different
                    // executable path.
                    return;
                }

                // 使用WScript.Shell创建快捷方式
                Type shellType = Type.GetTypeFromProgID("WScript.Shell");
                // WScript.Shell is used late-bound through dynamic, so no interop assembly is
                // needed; if the ProgID is not registered, shellType is null and CreateInstance
                // throws into the catch below.
                dynamic shell = Activator.CreateInstance(shellType);
                dynamic shortcut = shell.CreateShortcut(shortcutPath);

                shortcut.TargetPath = executablePath;
                shortcut.WorkingDirectory = System.IO.Path.GetDirectoryName(executablePath);
                shortcut.Description = "锁定你的电脑，使用密码解锁";
                // ",0" selects the first icon resource inside the executable.
                shortcut.IconLocation = executablePath + ",0";
                // Nothing is written to disk until Save is called.
                shortcut.Save();
            }
            catch (Exception)
            {
                // 如果创建失败，静默处理
            }
        }

        private static bool IsAdministrator()
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            // Under UAC, an administrator running with a filtered token is not in this role, so a
            // true result means the process is elevated.
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        private static void RestartAsAdministrator(string[] args)
        {
            var startInfo = new System.Diagnostics.ProcessStartInfo();
            startInfo.UseShellExecute = true;
            startInfo.WorkingDirectory = Environment.CurrentDirectory;
            startInfo.FileName = Application.ExecutablePath;
            // The runas verb only works through the shell, hence UseShellExecute is true; each
            // argument is quoted so that ones with spaces survive, e.g. {"a b", "c"} becomes "a b"
            // "c".
            startInfo.Verb = "runas";
            // 原来的参数逐个加引号转交给提权后的副本
            startInfo.Arguments = string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\""));

            try
            {
                // If the user declines the elevation prompt, Process.Start throws and the message
                // below is shown; in either case this process then returns and exits.
                System.Diagnostics.Process.Start(startInfo);
            }
            catch
            {
                MessageBox.Show("需要管理员权限才能运行此程序。", "权限不足", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            // Only logs; the UI thread carries on after the faulting event.
            Logger.Error("UI 线程未处理异常", e.Exception);
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject can be something other than an Exception, in which case null is
            // logged in its place.
            Logger.Error("AppDomain 未处理异常（即将终止: " + e.IsTerminating + "）", e.ExceptionObject as Exception);
        }
    }
}
