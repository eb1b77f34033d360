/*
 * Encrypts and decrypts mail account passwords with SeConverter, using a key taken from a GUID
 * string kept under the current user's registry at the path and value name given by the Se config
 * section. Encrypt creates and saves that GUID on first use, but Decrypt only reads it, so a
 * password decrypts only while the GUID used to encrypt it is still stored.
 */
using Microsoft.Win32;
using Jaldevo.Seal;
using System;
using System.Linq;
using System.Text;

namespace Jaldevo.GmailReceiver.Common
{
    public static class MailAccountPasswordConverter
    {
        public static string Encrypt(string rawPassword)
        {
            var seSection = ConfigSectionGetter.GetSeSection();

            using var seKey = Registry.CurrentUser.CreateSubKey(seSection.RegKeyPath);
            // A missing value reads as the empty string, which the check below treats as "no GUID
            // yet".
            var guid = (string)seKey.GetValue(seSection.Key, string.Empty);
            if (string.IsNullOrEmpty(guid))
            {
                guid = Guid.NewGuid().ToString();
                seKey.SetValue(seSection.Key, guid);
            }

            return SeConverter.HighSpeedEncrypt(rawPassword, GetKey(guid));
        }

        public static string Decrypt(string encryptedPassword)
        {
            var seSection = ConfigSectionGetter.GetSeSection();

            using var seKey = Registry.CurrentUser.CreateSubKey(seSection.RegKeyPath);
            // No GUID is created here; an empty one makes GetKey throw inside the try below.
            var guid = (string)seKey.GetValue(seSection.Key, string.Empty);

            try
            {
                return SeConverter.HighSpeedDecrypt(encryptedPassword.FromUrlSafeBase64String(), GetKey(guid));
            }
            catch
            {
                throw new Exception("パスワードの暗号化に失敗しました。");
            }
        }
        

        private static byte[] GetKey(string pKey)
        {
            // Only the first three UTF-8 bytes of the stored string become the key, so shorter
            // values, such as empty, fail the length check.
            var key = Encoding.UTF8.GetBytes(pKey).Take(3).ToArray();
            if (key.Length != 3)
                throw new Exception("パスワードの暗号化に失敗しました。");

            return key;
        }
    }
}
