/*
 * Set and check go through one per-user folder. SetPassword writes a record holding the iteration
 * count, a random salt and the derived hash, and writes a separate marker file. VerifyPassword
 * reads that record back, derives the hash again with the stored salt and count, and compares the
 * bytes. Deleting only the record leaves the marker, so a machine that once had a password can be
 * told apart from one that never had one.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace LockYourTime
{
    /// <summary>
    /// 家长密码存储：DataDir 里的记录文件保存加盐哈希（PBKDF2），旁边的保护标记说明本机设置过密码。
    /// </summary>
    public static class PasswordFileStore
    {
        /// <summary>
        /// This count is used only when writing. Verification uses the count stored in each record,
        /// so changing this value leaves older records verifiable.
        /// </summary>
        private const int Iterations = 10000;

        public static string DataDir
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FocusLockPassword");
            }
        }

        private static string RecordPath
        {
            get { return Path.Combine(DataDir, "password.dat"); }
        }

        private static string MarkerPath
        {
            get { return Path.Combine(DataDir, "protected.marker"); }
        }

        public static bool HasPasswordRecord()
        {
            return File.Exists(RecordPath);
        }

        public static bool HasProtectionMarker()
        {
            return File.Exists(MarkerPath);
        }

        /// <summary>
        /// 记录格式：迭代次数:盐(Base64):哈希(Base64)。
        /// </summary>
        public static void SetPassword(string password)
        {
            if (string.IsNullOrEmpty(password)) throw new ArgumentException("家长密码不能为空");
            var salt = new byte[16];
            // A fresh salt on every call means setting the same password twice produces different
            // records.
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(salt);
            Directory.CreateDirectory(DataDir);
            // For example, the record is "10000:" followed by 24 Base64 characters for the 16-byte
            // salt, a colon, and 44 for the 32-byte hash. Base64 has no ':', so VerifyPassword's
            // split yields exactly three parts.
            File.WriteAllText(RecordPath, Iterations + ":" + Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(Hash(password, salt, Iterations)));
            File.WriteAllText(MarkerPath, "家长密码设置于 " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        }

        /// <summary>
        /// 没有记录或记录损坏时一律不通过。
        /// </summary>
        public static bool VerifyPassword(string password)
        {
            try
            {
                // A missing file, fewer than three parts, bad Base64 or a non-numeric count all
                // throw, and the catch turns every one of them into false.
                var parts = File.ReadAllText(RecordPath).Trim().Split(':');
                var expected = Convert.FromBase64String(parts[2]);
                // A null password is hashed as empty text. SetPassword refuses empty text, so an
                // empty or null entry never matches a record it wrote.
                return Hash(password ?? "", Convert.FromBase64String(parts[1]), int.Parse(parts[0])).SequenceEqual(expected);
            }
            catch (Exception ex)
            {
                LockYourTime.Common.Logger.Error("读取家长密码记录失败", ex);
                return false;
            }
        }

        private static byte[] Hash(string password, byte[] salt, int iterations)
        {
            // With this constructor Rfc2898DeriveBytes uses HMAC-SHA1, and the first 32 derived
            // bytes are the stored hash.
            using (var derive = new Rfc2898DeriveBytes(password, salt, iterations)) return derive.GetBytes(32);
        }
    }
}
