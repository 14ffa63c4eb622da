/*
 * Starts the program and keeps it running. Main first hooks the global exception handlers, then
 * runs RunApplication inside a try/catch, so any startup or run failure is logged and its log path
 * shown to the user. RunApplication checks for administrator rights; without them it relaunches
 * itself elevated and returns. Otherwise it takes a machine-wide named mutex so only one copy
 * runs, creates a desktop shortcut on the first run, and blocks in the Windows Forms message loop
 * until MainForm closes. The mutex lives in a static field for the whole process lifetime.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using System.Security.Principal;
using System.Threading;
using LockYourTime.Common;

namespace FocusLock
{
    public class Program
    {
        /// <summary>
        /// Assigned only after the elevation check; when this process creates the mutex it also
        /// owns it, and the static reference keeps the object reachable while Application.Run is
        /// blocking.
        /// </summary>
        private static Mutex _singleInstanceMutex;

        /// <summary>
        /// Windows Forms and the WScript.Shell COM object used for the shortcut expect a
        /// single-threaded apartment on the main thread.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            // 注册全局异常处理器，防止奔溃
            RegisterGlobalExceptionHandlers();

            // 整个启动过程包进 try/catch，保证任何异常都写到日志
            try
            {
                // Exceptions thrown before the message loop starts, such as those from mutex
                // creation or form construction, land in the catch below.
                RunApplication(args);
            }
            catch (Exception ex)
            {
                Logger.Error("启动或运行过程中发生未处理异常", ex);
                // The log path is appended so the user knows where to find the details.
                MessageBox.Show("程序遇到问题，详情已记录到日志：" + Environment.NewLine + Logger.LogFilePath,
                    "出错了", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private static void RegisterGlobalExceptionHandlers()
        {
            // UI 线程异常
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            // With CatchException mode, UI-thread exceptions raise ThreadException instead of
            // ending the process; the handler only logs them, so the message loop keeps running.
            // The mode has to be set before any window is created.
            Application.ThreadException += Application_ThreadException;
            // 非 UI 线程异常 + AppDomain 最后兜底
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        }

        private static void RunApplication(string[] args)
        {
            // A null args array is logged as an empty string instead of being joined.
            Logger.Info("应用启动 v" + typeof(Program).Assembly.GetName().Version + "，参数: " + (args != null ? string.Join(" ", args) : string.Empty));

            // 检查管理员权限
            if (!IsAdministrator())
            {
                // This non-elevated process only launches the elevated copy and then exits Main;
                // it neither waits for the copy nor takes the mutex.
                RestartAsAdministrator(args);
                return;
            }

            // 单实例检查
            bool createdNew;
            // The "Global\" prefix puts the name in the global kernel namespace, so copies running
            // in other user sessions find the same mutex.
            _singleInstanceMutex = new Mutex(true, @"Global\LockYourTime.SingleInstance", out createdNew);
            
            // createdNew is false when another process already holds the name; this copy then
            // leaves without showing the main form.
            if (!createdNew)
            {
                Logger.Warn("检测到已有实例在运行，本次启动退出");
                MessageBox.Show("Lock Your Time 已经在运行了。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Both calls must run before the first window is created, so they come before the
            // shortcut step and MainForm.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // 首次运行时创建桌面快捷方式
            CheckAndCreateDesktopShortcut();

            // 启动主窗口
            var mainForm = new MainForm(args);
            // Blocks until the main form closes; the exit log line below is written only on that
            // normal path.
            Application.Run(mainForm);

            Logger.Info("应用正常退出");
        }

        /// <summary>
        /// 检查是否是首次运行，如果是则创建桌面快捷方式
        /// </summary>
        private static void CheckAndCreateDesktopShortcut()
        {
            try
            {
                // The flag file under LocalApplicationData\FocusLock records that the first-run
                // shortcut step has already happened.
                string appDataPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "FocusLock");
                
                string firstRunFlagPath = Path.Combine(appDataPath, "first_run.flag");
                
                // 如果是首次运行
                if (!File.Exists(firstRunFlagPath))
                {
                    // 确保目录存在
                    if (!Directory.Exists(appDataPath))
                    {
                        // The flag is written even when shortcut creation fails, because
                        // CreateDesktopShortcut catches its own errors, so a failed shortcut is
                        // not retried on later runs.
                        Directory.CreateDirectory(appDataPath);
                    }
                    
                    // 创建桌面快捷方式
                    CreateDesktopShortcut();
                    
                    // 创建首次运行标记文件
                    File.WriteAllText(firstRunFlagPath, "First run completed at " + DateTime.Now.ToString());
                }
            }
            catch (Exception ex)
            {
                // 忽略错误，不影响主程序运行
                System.Diagnostics.Debug.WriteLine("创建桌面快捷方式失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 创建桌面快捷方式
        /// </summary>
        private static void CreateDesktopShortcut()
        {
            try
            {
                // 获取桌面路径
                string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                // An existing file with this name is left untouched, so a shortcut the user has
                // edited is never overwritten.
                string shortcutPath = Path.Combine(desktopPath, "Lock Your Computer.lnk");
                string targetPath = Application.ExecutablePath;
                
                // 如果快捷方式已存在，直接返回
                if (File.Exists(shortcutPath))
                {
                    return;
                }
                
                // 通过 COM 接口创建快捷方式
                Type shellType = Type.GetTypeFromProgID("WScript.Shell");
                // Late binding through dynamic calls the COM shell object without an interop
                // assembly; CreateShortcut only builds the object in memory, and nothing reaches
                // disk until Save.
                dynamic shell = Activator.CreateInstance(shellType);
                dynamic shortcut = shell.CreateShortcut(shortcutPath);
                
                shortcut.TargetPath = targetPath;
                shortcut.WorkingDirectory = Path.GetDirectoryName(targetPath);
                shortcut.Description = "锁定你的电脑，保持专注";
                // The ",0" suffix picks the first icon resource in the executable.
                shortcut.IconLocation = targetPath + ",0";
                shortcut.Save();
            }
            catch (Exception ex)
            {
                // 忽略错误
                System.Diagnostics.Debug.WriteLine("创建桌面快捷方式失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 检查当前是否以管理员权限运行
        /// </summary>
        private static bool IsAdministrator()
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            // Under UAC an administrator running with a filtered token is not in this role, so the
            // method returns false and the program relaunches elevated.
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// 以管理员权限重新启动程序
        /// </summary>
        private static void RestartAsAdministrator(string[] args)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo();
            // Shell execution is required for the "runas" verb to bring up the elevation prompt.
            startInfo.UseShellExecute = true;
            startInfo.WorkingDirectory = Environment.CurrentDirectory;
            startInfo.FileName = Application.ExecutablePath;
            startInfo.Verb = "runas"; // 请求管理员权限
            // 原来的参数逐个加引号转交给提权后的副本
            startInfo.Arguments = string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\""));

            try
            {
                // If the user declines the UAC prompt, Process.Start throws, and the catch turns
                // that into a warning box.
                Process.Start(startInfo);
            }
            catch
            {
                // 如果用户拒绝授权，显示提示
                MessageBox.Show("需要管理员权限才能运行此程序。", "权限不足", 
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // -------- 全局异常处理器 --------
        private static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            // Only logs; because of CatchException mode, the application continues after this
            // returns.
            Logger.Error("UI 线程未处理异常", e.Exception);
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // IsTerminating true means the process ends once this handler returns; if the thrown
            // object is not an Exception, the "as" cast passes null to the logger.
            Logger.Error("AppDomain 未处理异常（即将终止: " + e.IsTerminating + "）",
                e.ExceptionObject as Exception);
        }
    }
}
