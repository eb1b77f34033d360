/*
 * Formats an exception as text for logs. The text holds the first inner exception's message and
 * stack trace, then the outer message, an optional "Line:" entry from Exception.Data, and last the
 * outer type name and message.
 */
using System;
using Microsoft.Win32;

namespace Jaldevo.GmailReceiver.App
{
    public static class JaldevoExtension
    {
        public static string GetStackTrace(this Exception exception)
        {
            string result = string.Empty;

            if (exception.InnerException != null)
            {
                result = result + $"{exception.InnerException.Message}{Environment.NewLine}{exception.InnerException.StackTrace}{Environment.NewLine}{exception.Message}{Environment.NewLine}";
            }

            // Only a string stored under the "Line" key is used; for example "42" adds "Line: 42"
            // before the final type-and-message line.
            if (exception.Data["Line"] is string line)
            {
                result = string.Concat(result, "Line: ", line, Environment.NewLine);
            }

            return result + getExceptionChain(exception);
        }

        private static string getExceptionChain(Exception exception)
        {
            return string.Concat(exception.GetType().FullName, ": ", exception.Message);
        }
    }
}
