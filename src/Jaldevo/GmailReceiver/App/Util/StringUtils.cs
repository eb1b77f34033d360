/*
 * Null-tolerant string tests as extension methods; each one wraps a string.IsNullOrEmpty or
 * string.Equals call.
 */
using System;

namespace Jaldevo.GmailReceiver.App.Util
{
    public static class StringUtils
    {
        /// <summary>
        /// True for null or "".
        /// </summary>
        public static bool IsEmpty(this string? s) => string.IsNullOrEmpty(s);

        public static bool NOTEmpty(this string? s) => !IsEmpty(s);

        /// <summary>
        /// Gives the same result as NOTEmpty, without going through IsEmpty.
        /// </summary>
        public static bool NOTNULLOrEmpty(this string? s) => !string.IsNullOrEmpty(s);

        public static bool NotEqualsCustom(this string? a, string? b, StringComparison comparison) => !string.Equals(a, b, comparison);
    }
}
