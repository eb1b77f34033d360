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

            using var localMachine = Registry.CurrentUser.CreateSubKey(seSection.RegKeyPath);
            var tmpGuid = (string)localMachine.GetValue(seSection.Key, string.Empty);
            if (string.IsNullOrEmpty(tmpGuid))
            {
                tmpGuid = Guid.NewGuid().ToString();
                localMachine.SetValue(seSection.Key, tmpGuid);
            }

            var encryptedPassword = SeConverter.HighSpeedEncrypt(rawPassword, GetKey(tmpGuid));
            return encryptedPassword;
        }

        public static string Decrypt(string encryptedPassword)
        {
            var seSection = ConfigSectionGetter.GetSeSection();

            using var localMachine = Registry.CurrentUser.CreateSubKey(seSection.RegKeyPath);
            var tmpGuid = (string)localMachine.GetValue(seSection.Key, string.Empty);

            try
            {
                var rawPassword = SeConverter.HighSpeedDecrypt(encryptedPassword.FromUrlSafeBase64String(), GetKey(tmpGuid));
                return rawPassword;
            }
            catch
            {
                throw new Exception("パスワードの暗号化に失敗しました。");
            }
        }
        

        private static byte[] GetKey(string pKey)
        {
            var key = Encoding.UTF8.GetBytes(pKey).Take(3).ToArray();
            if (key.Length != 3)
                throw new Exception("パスワードの暗号化に失敗しました。");

            return key;
        }
    }
}
