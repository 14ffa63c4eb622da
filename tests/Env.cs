/*
 * These helpers put the per-user data folders and the HKCU registry values into a known state.
 * They find and click controls by the Name the forms assign, pump the message loop while waiting,
 * and run a built executable under mono. DialogDriver works alongside Env.Click: a test creates it
 * before clicking a button that opens a modal dialog. Its timer then hands each dialog that
 * appears to the next queued step, so a blocking ShowDialog on the same thread can still be
 * answered.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Tests
{
    /// <summary>
    /// 测试共用的环境：临时 HOME 下的程序文件、注册表、窗口控件和外部进程。
    /// </summary>
    public static class Env
    {
        public const string Explorer = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced";
        public const string TouchPad = @"Software\Microsoft\Windows\CurrentVersion\PrecisionTouchPad";

        /// <summary>
        /// Each entry is {subkey under HKCU, value name}. These are the five values that Reset
        /// removes and that the tests expect a session to set to 0 and restore afterwards.
        /// </summary>
        public static readonly string[][] ManagedValues =
        {
            new[] { Explorer, "ShowTaskViewButton" },
            new[] { TouchPad, "ThreeFingerSlideEnabled" },
            new[] { TouchPad, "ThreeFingerTapEnabled" },
            new[] { @"Software\Synaptics\SynTP\TouchPadPS2", "3FingerGesture" },
            new[] { @"Software\Elantech\SmartPad", "ThreeFingerGesture" }
        };

        public static string AppData(params string[] parts)
        {
            // The base folder is put first and the whole array goes to Path.Combine. For example,
            // AppData("FocusLock", "settings.ini") gives
            // LocalApplicationData\FocusLock\settings.ini.
            var all = new[] { Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) }.Concat(parts).ToArray();
            return Path.Combine(all);
        }

        public static string Root
        {
            get
            {
                // Walks up from the folder holding the test binaries until one contains the
                // solution file, so relative paths such as stubs/… resolve from the solution
                // folder.
                var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!File.Exists(Path.Combine(dir.FullName, "LockYourTime.sln"))) dir = dir.Parent;
                return dir.FullName;
            }
        }

        /// <summary>
        /// 每个测试从干净的状态开始（生成好的壁纸保留，省时间）。
        /// </summary>
        public static void Reset()
        {
            // Only these three files are removed, so wallpapers kept in the same FocusLock folder
            // survive. The password folder is removed whole, remote.ini included.
            foreach (var name in new[] { "settings.ini", "early_unlocks.dat", "registry_snapshot.ini" })
                File.Delete(AppData("FocusLock", name));
            if (Directory.Exists(AppData("FocusLockPassword"))) Directory.Delete(AppData("FocusLockPassword"), true);
            // CreateSubKey creates a missing key and DeleteValue with false ignores a missing
            // value, so every managed value ends up absent.
            foreach (var value in ManagedValues)
                using (var key = Registry.CurrentUser.CreateSubKey(value[0])) key.DeleteValue(value[1], false);
        }

        public static object ReadValue(string path, string name)
        {
            // Returns null both for a missing key and for a missing value, and the assertions use
            // null to mean "not set".
            using (var key = Registry.CurrentUser.OpenSubKey(path)) return key == null ? null : key.GetValue(name);
        }

        public static T Find<T>(Control parent, string name) where T : Control
        {
            // Searches all descendants. Single throws when no control, or more than one, carries
            // the name.
            return (T)parent.Controls.Find(name, true).Single();
        }

        /// <summary>
        /// 像用户一样点按钮：在选项卡里的先切到那一页。
        /// </summary>
        public static void Click(Control parent, string name)
        {
            var button = Find<Button>(parent, name);
            var page = button.Parent as TabPage;
            // A button on a hidden tab page cannot be selected, and PerformClick does nothing
            // then, so its page is brought to the front first.
            if (page != null) ((TabControl)page.Parent).SelectedTab = page;
            // Pumping before and after the click lets the tab switch finish and lets work queued
            // by the click run before the caller checks results.
            Application.DoEvents();
            button.PerformClick();
            Application.DoEvents();
        }

        public static Form LockScreen()
        {
            // Matching by type name lets one helper find the lock screen of either edition; Single
            // fails when none, or two, are open.
            return Application.OpenForms.Cast<Form>().Single(f => f.GetType().Name == "LockForm" && !f.IsDisposed);
        }

        public static void Pump(Func<bool> done, int seconds)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            // Stops at whichever comes first, the condition turning true or the deadline, and does
            // not say which, so callers check the condition again.
            while (!done() && DateTime.Now < until)
            {
                Application.DoEvents();
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// 运行程序；它弹出的 OK 消息框用 xdotool 点掉。返回退出码。
        /// </summary>
        public static int Run(string exe, string arguments, string workingDirectory = null)
        {
            // The path is quoted so that a path containing spaces stays one argument to mono.
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { UseShellExecute = false };
            if (workingDirectory != null) start.WorkingDirectory = workingDirectory;
            using (var process = Process.Start(start))
            {
                var until = DateTime.Now.AddSeconds(90);
                // Every half second while the program runs, any window titled exactly "OK" is
                // clicked so message boxes cannot stall it. After 90 seconds the program is
                // killed.
                while (!process.WaitForExit(500) && DateTime.Now < until)
                {
                    using (var click = Process.Start(new ProcessStartInfo("sh", "-c 'for w in $(xdotool search --name \"^OK$\"); do xdotool mousemove --window $w 10 10 click 1; done'") { UseShellExecute = false }))
                        click.WaitForExit();
                }
                if (!process.HasExited) process.Kill();
                process.WaitForExit();
                // After a kill, the exit code is whatever the killed process reports, not a value
                // the program chose.
                return process.ExitCode;
            }
        }
    }

    /// <summary>
    /// 模态对话框出现时依次交给各步骤处理；同一线程的 WinForms 计时器在模态循环里照样触发。
    /// </summary>
    public sealed class DialogDriver : IDisposable
    {
        private readonly Queue<Action<Form>> _steps;
        private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = 300 };

        public DialogDriver(params Action<Form>[] steps)
        {
            _steps = new Queue<Action<Form>>(steps);
            _timer.Tick += (s, e) =>
            {
                // The last open form that is modal and visible is taken as the newest dialog. Each
                // 300 ms tick feeds at most one step to it.
                var dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible && !f.IsDisposed);
                // With no dialog showing, or no steps left, a tick does nothing, and any steps
                // still queued show up in StepsLeft.
                if (dialog != null && _steps.Count > 0) _steps.Dequeue()(dialog);
            };
            _timer.Start();
        }

        public int StepsLeft
        {
            get { return _steps.Count; }
        }

        /// <summary>
        /// 在密码框里输入并按确定。
        /// </summary>
        public static Action<Form> Type(string password)
        {
            return dialog =>
            {
                Env.Find<TextBox>(dialog, "password").Text = password;
                // Clicking OK runs the dialog's own check, so a wrong or empty entry leaves the
                // dialog open for the next step to handle.
                Env.Find<Button>(dialog, "ok").PerformClick();
            };
        }

        public static void Close(Form dialog)
        {
            dialog.Close();
        }

        public void Dispose()
        {
            // Disposing stops the timer, so dialogs opened later in the same test are not driven.
            _timer.Dispose();
        }
    }
}
