using Microsoft.Win32;

namespace JaldevoSeal.Utils;

/// <summary>
/// Reads the installed WebView2 runtime's version ("pv") where its installer registers it.
/// </summary>
public static class Registry
{
    private const string ClientKey = @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";

    /// <summary>
    /// The per-machine install (WOW6432Node on 64-bit Windows), else the per-user one; "" when none.
    /// </summary>
    public static string ReadWebView2BrowserVersion()
    {
        return Read(RegistryHive.LocalMachine, RegistryView.Registry32) ?? Read(RegistryHive.CurrentUser, RegistryView.Default) ?? string.Empty;
    }

    /// <summary>
    /// The per-machine install in the native 64-bit view, where an ARM64 runtime registers; "" when none.
    /// </summary>
    public static string ReadWebView2BrowserVersionArm()
    {
        return Read(RegistryHive.LocalMachine, RegistryView.Registry64) ?? string.Empty;
    }

    private static string? Read(RegistryHive hive, RegistryView view)
    {
        using var baseKey = RegistryKey.OpenBaseKey(hive, view);
        using var key = baseKey.OpenSubKey(ClientKey);
        return key?.GetValue("pv") as string;
    }
}
