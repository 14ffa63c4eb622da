using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    public class SetupTests
    {
        [Theory]
        [InlineData("003_LockYourTimeSetup", "LockYourTimeParentSetup.exe", new[] { "FocusLock_Password.exe", "README.md" })]
        [InlineData("004_LockYourTimeSetup", "LockYourTimeSetup.exe", new[] { "FocusLock.exe", "FocusLock_Password.exe", "README.md" })]
        public void A_setup_alone_in_an_empty_folder_installs_its_embedded_payload_and_uninstalls_it(string part, string setup, string[] payload)
        {
            string work = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string target = Path.Combine(work, "installed");
            Directory.CreateDirectory(work);
            File.Copy(Path.Combine(Env.Root, part, "src", "bin", "Debug", "net48", setup), Path.Combine(work, setup));
            try
            {
                Assert.Equal(0, Env.Run(Path.Combine(work, setup), "/S /TEST:" + target, work));
                foreach (var name in payload)
                    Assert.Equal(File.ReadAllBytes(Built(name)), File.ReadAllBytes(Path.Combine(target, name)));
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

        private static string Built(string name)
        {
            if (name == "README.md") return Path.Combine(Env.Root, name);
            string part = name == "FocusLock.exe" ? "001_FocusLock" : "002_FocusLockPassword";
            return Path.Combine(Env.Root, part, "src", "bin", "Debug", "net48", name);
        }
    }
}
