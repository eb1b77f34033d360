using System;

namespace Jaldevo.App
{
    public static partial class JaldevoApp
    {
        /// <summary>
        /// One name for the single-instance mutex and the command pipe, per application and user.
        /// </summary>
        static string ProcessMutex => $"{AppName}.{Environment.UserName}";
    }
}
