using System;

namespace Jaldevo.GmailReceiver.Utils
{
    public static class PathUtil
    {
        /// <summary>
        /// Folder names are the same when they differ only in case.
        /// </summary>
        public static bool IsSame(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }
}
