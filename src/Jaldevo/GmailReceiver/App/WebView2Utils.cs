/*
 * Sets up WebView2 controls and checks the installed runtime. Initialize creates a default
 * environment, attaches it, turns off browser features and tags the user agent with the runtime
 * version from GetVersion. HasInstalledAllowedVersion takes the version label that
 * BuildClientLabel builds from registry values and compares its major number with
 * MinimumMajorVersion.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using log4net;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Jaldevo.GmailReceiver.App.Util;
using Registry = JaldevoSeal.Utils.Registry;

namespace Jaldevo.GmailReceiver.App
{

    public static class WebView2Utils
    {
        /// <summary>
        /// Lowest runtime major version HasInstalledAllowedVersion accepts.
        /// </summary>
        public const int MinimumMajorVersion = 109;

        /// <summary>
        /// Create a WebView2 Environment and disable the browser features the window does not need
        /// </summary>
        public static async Task Initialize(this WebView2 webView)
        {
            // Null arguments use the installed runtime and the default user data folder.
            var env = await CoreWebView2Environment.CreateAsync(null, null);
            await webView.EnsureCoreWebView2Async(env);
            webView.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
            webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
            webView.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
            webView.CoreWebView2.Settings.IsPinchZoomEnabled = false;
            webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
            webView.CoreWebView2.Settings.IsZoomControlEnabled = false;
            // If GetVersion fails, only a trailing space is appended.
            webView.CoreWebView2.Settings.UserAgent = webView.CoreWebView2.Settings.UserAgent + " " + GetVersion();
        }

        /// <summary>
        /// Get the WebView2 runtime version number
        /// </summary>
        public static string GetVersion()
        {
            try
            {
                return CoreWebView2Environment.GetAvailableBrowserVersionString();
            }
            catch (Exception ex)
            {
                LogManager.GetLogger(MethodBase.GetCurrentMethod()!.DeclaringType).Error(ex);
                // Failures are logged and reported as an empty string instead of thrown.
                return string.Empty;
            }
        }

        /// <summary>
        /// Checks if the installed version satisfies the required minimum version
        /// </summary>
        public static bool HasInstalledAllowedVersion()
        {
            try
            {
                var version = BuildClientLabel();

                if (version.NOTNULLOrEmpty())
                {
                    // Only the text before the first dot counts, so "110.0.1587.57" gives 110,
                    // which passes, and an ARM version appended after a space is ignored. The
                    // "EMPTY" label has no dot, so Substring throws and the method returns false.
                    return int.Parse(version.Substring(0, version.IndexOf("."))) >= MinimumMajorVersion;
                }
            }
            catch (Exception ex)
            {
                LogManager.GetLogger(MethodBase.GetCurrentMethod()!.DeclaringType).Error(ex);
            }

            return false;
        }

        internal static string BuildClientLabel()
        {
            var installedBrowserVersion = Registry.ReadWebView2BrowserVersion();
            // A missing value becomes the marker "EMPTY", which later fails the version check.
            var installedClientVersion = installedBrowserVersion.IsEmpty() ? "EMPTY" : installedBrowserVersion;
            //Append the ARM installation's version if there is one
            if (Registry.ReadWebView2BrowserVersionArm().NOTEmpty())
            {
                installedClientVersion += $" {Registry.ReadWebView2BrowserVersionArm()}";
            }

            // Strips NUL characters so any that the registry values carry don't end up in the
            // label.
            return installedClientVersion.Replace("\0", string.Empty);
        }
    }
}
