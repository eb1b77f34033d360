using System.Runtime.InteropServices;

namespace Jaldevo.Shell
{
    public static class ShellExtensions
    {
        [DllImport("shell32.dll", EntryPoint = "SetCurrentProcessExplicitAppUserModelID", CharSet = CharSet.Unicode, PreserveSig = false)]
        private static extern void SetAppUserModelId(string appId);

        /// <summary>
        /// Sets this string as the process's AppUserModelID, which groups its windows on the taskbar.
        /// </summary>
        public static void SetCurrentProcessExplicitAppUserModelID(this string appUserModelId)
        {
            SetAppUserModelId(appUserModelId);
        }
    }
}
