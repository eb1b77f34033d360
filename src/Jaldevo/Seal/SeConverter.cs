using System;
using System.Text;
using Jaldevo.GmailReceiver.App;

namespace Jaldevo.Seal
{
    /// <summary>
    /// Where the per-user password key is kept in the registry.
    /// </summary>
    public sealed class SeSection
    {
        public string RegKeyPath { get; init; } = null!;

        public string Key { get; init; } = null!;
    }

    public static class ConfigSectionGetter
    {
        public static SeSection GetSeSection() => new() { RegKeyPath = $@"Software\Syromex\{Consts.AppName}\Se", Key = "Key" };
    }

    /// <summary>
    /// Encrypts text with AES (CryptoHelper) under a short key, as URL-safe base64.
    /// </summary>
    public static class SeConverter
    {
        public static string HighSpeedEncrypt(string raw, byte[] key)
        {
            var encrypted = CryptoHelper.EncryptP2P(Encoding.UTF8.GetBytes(raw), key);
            return Convert.ToBase64String(encrypted).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public static string HighSpeedDecrypt(byte[] encrypted, byte[] key)
        {
            return Encoding.UTF8.GetString(CryptoHelper.DecryptP2P(encrypted, key));
        }

        public static byte[] FromUrlSafeBase64String(this string s)
        {
            var base64 = s.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
        }
    }
}
