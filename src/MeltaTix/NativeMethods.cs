/*
 * Declares kernel32's GetNativeSystemInfo, which fills a SystemInfo passed by reference.
 */
using System.Runtime.InteropServices;
using Jaldevo.GmailReceiver.Types;

namespace MeltaTix;

internal static class NativeMethods
{
    [DllImport("kernel32.dll")]
    internal static extern void GetNativeSystemInfo(ref SystemInfo systemInfo);
}
