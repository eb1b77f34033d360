using System;
using System.IO;

namespace Jaldevo.GmailReceiver.Ini
{
    /// <summary>
    /// Settings read from Jaldevo.GmailReceiver.ini beside the library; values can be changed on
    /// the object in code.
    /// </summary>
    public class IniSetting
    {
        /// <summary>
        /// Days back from the start of receiving whose mail is received.
        /// </summary>
        public int SyncDays { get; set; } = 30;

        public string GoogleOAuth2ClientId { get; set; } = string.Empty;

        public string GoogleOAuth2ClientSecret { get; set; } = string.Empty;

        /// <summary>
        /// Root URL of a stand-in Google server; empty uses Google's own endpoints.
        /// </summary>
        public string GoogleServerUrl { get; set; } = string.Empty;
    }

    public static class IniUtils
    {
        public const string IniFileName = "Jaldevo.GmailReceiver.ini";

        private static readonly object s_lock = new();
        private static IniSetting? s_setting;

        public static IniSetting GetSettingInstance()
        {
            lock (s_lock)
            {
                return s_setting ??= Read(Path.Combine(Path.GetDirectoryName(typeof(IniUtils).Assembly.Location)!, IniFileName));
            }
        }

        /// <summary>
        /// Reads "Name=Value" lines; sections, comments (";" or "#") and unknown names are passed
        /// over, and a missing file leaves the defaults.
        /// </summary>
        private static IniSetting Read(string path)
        {
            var setting = new IniSetting();
            if (!File.Exists(path)) return setting;

            foreach (var line in File.ReadAllLines(path))
            {
                var i = line.IndexOf('=');
                if (i <= 0 || line.TrimStart().StartsWith(';') || line.TrimStart().StartsWith('#')) continue;

                var value = line.Substring(i + 1).Trim();
                switch (line.Substring(0, i).Trim().ToLowerInvariant())
                {
                    case "syncdays": setting.SyncDays = int.Parse(value); break;
                    case "googleoauth2clientid": setting.GoogleOAuth2ClientId = value; break;
                    case "googleoauth2clientsecret": setting.GoogleOAuth2ClientSecret = value; break;
                    case "googleserverurl": setting.GoogleServerUrl = value; break;
                }
            }
            return setting;
        }
    }
}
