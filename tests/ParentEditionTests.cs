/*
 * Tests the parent edition, referenced through an extern alias because its types share names with
 * the free edition's. The tests cover password storage, setting and changing the password from the
 * main window, early unlock by password only, and the uninstall check run both as a process and
 * through reflection. They also pair against a local Python console script. DialogDriver answers
 * the modal password dialogs that each click or call opens, and Env.Run drives the built
 * executable under mono.
 */
extern alias parent;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using ParentMain = parent::FocusLockPassword.MainForm;
using ParentProgram = parent::FocusLockPassword.Program;
using PasswordFileStore = parent::LockYourTime.PasswordFileStore;
using RemoteAgent = parent::LockYourTime.RemoteAgent;

namespace Tests
{
    public class ParentEditionTests
    {
        private static string Exe
        {
            // Points at the same assembly the aliased types load from, so the process runs the
            // same build that is exercised in-process.
            get { return typeof(ParentMain).Assembly.Location; }
        }

        [Fact]
        public void A_set_password_verifies_only_itself_and_an_empty_one_is_refused()
        {
            Env.Reset();
            Assert.Throws<ArgumentException>(() => PasswordFileStore.SetPassword(""));
            Assert.False(PasswordFileStore.HasPasswordRecord());
            // With no record, VerifyPassword must refuse anything.
            Assert.False(PasswordFileStore.VerifyPassword("anything"));

            PasswordFileStore.SetPassword("家长的密码");
            Assert.True(PasswordFileStore.HasPasswordRecord());
            Assert.True(PasswordFileStore.HasProtectionMarker());
            Assert.True(PasswordFileStore.VerifyPassword("家长的密码"));
            Assert.False(PasswordFileStore.VerifyPassword("家长的密"));
            Assert.False(PasswordFileStore.VerifyPassword(""));
            // No file in the data folder may hold the password text itself.
            Assert.DoesNotContain(Directory.GetFiles(PasswordFileStore.DataDir), f => File.ReadAllText(f).Contains("家长的密码"));
        }

        [Fact]
        public void The_main_window_sets_the_password_and_asks_for_the_current_one_before_changing_it()
        {
            Env.Reset();
            using (var main = new ParentMain(new string[0]))
            {
                main.Show();
                // The empty entry is refused and leaves the dialog open, "first" is accepted, and
                // the last step closes whatever dialog is still showing. Zero steps left proves a
                // dialog was there for each of the three steps.
                using (var driver = new DialogDriver(DialogDriver.Type(""), DialogDriver.Type("first"), DialogDriver.Close))
                {
                    Env.Click(main, "password");
                    Assert.Equal(0, driver.StepsLeft);
                }
                Assert.True(PasswordFileStore.VerifyPassword("first"));

                // A wrong current password must block the change, so "first" still verifies.
                using (new DialogDriver(DialogDriver.Type("wrong"), DialogDriver.Close))
                    Env.Click(main, "password");
                Assert.True(PasswordFileStore.VerifyPassword("first"));

                // Changing the password takes the current one first, then the new one.
                using (new DialogDriver(DialogDriver.Type("first"), DialogDriver.Type("second"), DialogDriver.Close))
                    Env.Click(main, "password");
                Assert.True(PasswordFileStore.VerifyPassword("second"));
            }
        }

        [Fact]
        public void Only_the_parent_password_unlocks_a_session_early()
        {
            Env.Reset();
            using (var main = new ParentMain(new string[0]))
            {
                main.Show();
                // 没有密码时先要求设置，取消就不锁屏
                using (new DialogDriver(DialogDriver.Close, DialogDriver.Close))
                    main.StartSession(25);
                Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f.GetType().Name == "LockForm");

                PasswordFileStore.SetPassword("pw");
                main.StartSession(25);
                var lockScreen = Env.LockScreen();
                Assert.Equal("家长解锁", Env.Find<Button>(lockScreen, "unlock").Text);
                string message = null;
                // The middle step reads the message label while the dialog is still open after the
                // wrong entry, before Close dismisses it.
                using (new DialogDriver(DialogDriver.Type("bad"), d => message = Env.Find<Label>(d, "message").Text, DialogDriver.Close))
                    Env.Click(lockScreen, "unlock");
                Assert.Equal("密码错误，请重试", message);
                Assert.False(lockScreen.IsDisposed);
                Assert.Equal(0, Env.ReadValue(Env.Explorer, "ShowTaskViewButton"));

                // The right password closes the dialog as OK, which ends the session, shows the
                // main window and removes the values.
                using (new DialogDriver(DialogDriver.Type("pw")))
                    Env.Click(lockScreen, "unlock");
                Assert.True(lockScreen.IsDisposed);
                Assert.True(main.Visible);
                Assert.Null(Env.ReadValue(Env.Explorer, "ShowTaskViewButton"));
            }
        }

        [Fact]
        public void Verify_uninstall_allows_without_a_password_and_refuses_a_marker_without_record_or_a_cancel()
        {
            Env.Reset();
            // With no password stored, the uninstall check exits with 0.
            Assert.Equal(0, Env.Run(Exe, "/verify-uninstall"));

            // The non-public method is called in-process so that DialogDriver can answer its
            // dialog; it returns 0 to allow and 1 to refuse.
            var verify = typeof(ParentProgram).GetMethod("VerifyUninstallPassword", BindingFlags.NonPublic | BindingFlags.Static);
            PasswordFileStore.SetPassword("pw");
            using (new DialogDriver(DialogDriver.Type("pw")))
                Assert.Equal(0, verify.Invoke(null, null));
            using (new DialogDriver(DialogDriver.Close))
                Assert.Equal(1, verify.Invoke(null, null));

            // Leaving the marker without the record must refuse, so deleting the record alone does
            // not allow uninstall.
            File.Delete(Path.Combine(PasswordFileStore.DataDir, "password.dat"));
            Assert.Equal(1, Env.Run(Exe, "/verify-uninstall"));
        }

        [Fact]
        public void Pairing_with_the_console_stand_in_saves_the_device_and_a_used_code_or_no_server_fails()
        {
            Env.Reset();
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Binding to port 0 gets a free port from the OS, and stopping the listener frees that
            // port for the script to bind.
            listener.Stop();
            var start = new ProcessStartInfo("python3", "stubs/parent_console.py --port " + port + " --code 424242")
            {
                WorkingDirectory = Env.Root, UseShellExecute = false, RedirectStandardOutput = true
            };
            using (var console = Process.Start(start))
            {
                try
                {
                    // The script's first output line is taken as the sign that it is listening.
                    console.StandardOutput.ReadLine();
                    string server = "http://127.0.0.1:" + port;
                    // Pairs through the executable; the saved id must then appear in the console's
                    // device list, and the server address must be saved.
                    Assert.Equal(0, Env.Run(Exe, "/pair " + server + " 424242"));
                    var saved = File.ReadAllText(Path.Combine(PasswordFileStore.DataDir, "remote.ini"));
                    string devices = new WebClient { Encoding = System.Text.Encoding.UTF8 }.DownloadString(server + "/api/devices");
                    // 9 is the length of "DeviceId=", so Substring(9) leaves the id, and Trim
                    // drops any "\r" left by splitting on "\n".
                    string deviceId = saved.Split('\n').Single(l => l.StartsWith("DeviceId=")).Substring(9).Trim();
                    Assert.Contains(deviceId, devices);
                    Assert.Contains("ServerUrl=" + server, saved);

                    // Reusing the code makes the executable exit 1. An unknown code brings back
                    // the server's own error text as the exception message.
                    Assert.Equal(1, Env.Run(Exe, "/pair " + server + " 424242"));
                    var refused = Assert.Throws<InvalidOperationException>(() => RemoteAgent.Pair(server, "111111", "PC"));
                    Assert.Equal("配对码无效或已被使用", refused.Message);
                }
                finally
                {
                    console.Kill();
                }
            }
            // Once the console is killed nothing listens on the port, so the failure has no
            // response and reaches the caller as WebException rather than
            // InvalidOperationException.
            Assert.Throws<WebException>(() => RemoteAgent.Pair("http://127.0.0.1:" + port, "424242", "PC"));
        }
    }
}
