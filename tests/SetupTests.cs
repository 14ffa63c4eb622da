/*
 * Runs the built setup programs of both editions as separate processes and checks what they leave
 * on disk and in Mono's file-backed registry. One test installs into a chosen folder through /TEST
 * and compares the files with the build outputs. The other does a default install, then uses the
 * registered uninstaller after the setup file is gone, and checks that a protection marker without
 * a password record blocks it.
 */
extern alias parent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;
using PasswordFileStore = parent::LockYourTime.PasswordFileStore;

namespace Tests
{
    public class SetupTests
    {
        [Theory]
        [InlineData("LockYourTimeParentSetup", "LockYourTimeParentSetup.exe", new[] { "FocusLock_Password.exe", "README.md" })]
        [InlineData("LockYourTimeSetup", "LockYourTimeSetup.exe", new[] { "FocusLock.exe", "FocusLock_Password.exe", "README.md" })]
        public void A_setup_alone_in_an_empty_folder_installs_its_embedded_payload_and_uninstalls_it(string part, string setup, string[] payload)
        {
            // A random temp folder isolates each run, and the finally block deletes it together
            // with anything installed inside it.
            string work = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string target = Path.Combine(work, "installed");
            Directory.CreateDirectory(work);
            // The setup is copied alone into an empty folder, so its files can only come from its
            // embedded payload.
            File.Copy(Path.Combine(Env.Root, part, "bin", "Debug", "net48", setup), Path.Combine(work, setup));
            try
            {
                Assert.Equal(0, Env.Run(Path.Combine(work, setup), "/S /TEST:" + target, work));
                foreach (var name in payload)
                    Assert.Equal(File.ReadAllBytes(Built(name)), File.ReadAllBytes(Path.Combine(target, name)));
                // Manifest lines starting with # are skipped; the rest must list the full
                // installed paths in payload order.
                var manifest = File.ReadAllLines(Path.Combine(target, "install.manifest")).Where(l => !l.StartsWith("#"));
                Assert.Equal(payload.Select(n => Path.Combine(target, n)), manifest);

                Assert.Equal(0, Env.Run(Path.Combine(work, setup), "/S /uninstall /TEST:" + target, work));
                Assert.False(Directory.Exists(target));
            }
            finally
            {
                Directory.Delete(work, true);
            }
        }

        [Theory]
        [InlineData("LockYourTimeParentSetup", "LockYourTimeParentSetup.exe", "lockyourtimeparent")]
        [InlineData("LockYourTimeSetup", "LockYourTimeSetup.exe", "lockyourtime")]
        public void A_real_install_is_uninstalled_from_its_folder_only_when_the_parent_edition_allows_it(string part, string setup, string key)
        {
            Env.Reset();
            string work = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // Without /TEST the install is expected in a LockYourTime folder beside the setup.
            string target = Path.Combine(work, "LockYourTime");
            // Mono stores registry keys as directories, so the key's existence is checked with
            // Directory.Exists.
            string uninstallKey = "/etc/mono/registry/LocalMachine/software/microsoft/windows/currentversion/uninstall/" + key;
            Directory.CreateDirectory(work);
            File.Copy(Path.Combine(Env.Root, part, "bin", "Debug", "net48", setup), Path.Combine(work, setup));
            try
            {
                Assert.Equal(0, Env.Run(Path.Combine(work, setup), "/S", work));
                Assert.True(File.Exists(Path.Combine(target, "FocusLock_Password.exe")));
                Assert.True(Directory.Exists(uninstallKey));
                // 下载的安装包删掉以后，登记的卸载程序照样能用。
                File.Delete(Path.Combine(work, setup));
                string uninstaller;
                using (var uninstall = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + key))
                    uninstaller = ((string)uninstall.GetValue("UninstallString")).Split('"')[1];

                // 保护标记在、密码记录没了：家长版的校验拒绝，什么都不删，正在锁屏的程序（同名进程）也不结束。
                Directory.CreateDirectory(PasswordFileStore.DataDir);
                File.WriteAllText(Path.Combine(PasswordFileStore.DataDir, "protected.marker"), "");
                // /bin/sleep, copied as FocusLock_Password and run for 60, gives a live process
                // with that name during the refused uninstall.
                File.Copy("/bin/sleep", Path.Combine(work, "FocusLock_Password"));
                using (var locking = Process.Start(new ProcessStartInfo(Path.Combine(work, "FocusLock_Password"), "60") { UseShellExecute = false }))
                {
                    Assert.Equal(1, Env.Run(uninstaller, "/S /uninstall", work));
                    Assert.False(locking.HasExited);
                    locking.Kill();
                }
                Assert.True(File.Exists(Path.Combine(target, "FocusLock_Password.exe")));
                Assert.True(Directory.Exists(uninstallKey));

                // After Env.Reset the same uninstaller exits 0 and removes both the folder and the
                // registry key.
                Env.Reset();
                Assert.Equal(0, Env.Run(uninstaller, "/S /uninstall", work));
                Assert.False(Directory.Exists(target));
                Assert.False(Directory.Exists(uninstallKey));
            }
            finally
            {
                Directory.Delete(work, true);
            }
        }

        /// <summary>
        /// README.md comes from the root, FocusLock.exe from the FocusLock build, and any other
        /// name from the FocusLockPassword build.
        /// </summary>
        private static string Built(string name)
        {
            if (name == "README.md") return Path.Combine(Env.Root, name);
            string part = name == "FocusLock.exe" ? "FocusLock" : "FocusLockPassword";
            return Path.Combine(Env.Root, part, "bin", "Debug", "net48", name);
        }
    }
}
