/*
 * Exposes the ini file's OAuth client credentials, read through the shared IniSetting on each
 * access.
 */
using Jaldevo.GmailReceiver.Ini;

namespace Jaldevo.GmailReceiver.OAuth
{
    public static class ConfigurationAccessor
    {
        public static string GOOGLE_OAUTH_2_CLIENT_ID => IniUtils.GetSettingInstance().GoogleOAuth2ClientId;

        public static string GOOGLE_OAUTH_2_CLIENT_SECRET => IniUtils.GetSettingInstance().GoogleOAuth2ClientSecret;
    }
}
