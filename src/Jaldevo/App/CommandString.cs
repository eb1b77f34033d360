/*
 * Holds the command names as string constants, one per command, each spelled exactly like the
 * constant that holds it.
 */
namespace Jaldevo.App
{
    /// <summary>
    /// Commands the parent program sends on the command line or over the pipe.
    /// </summary>
    public static class CommandString
    {
        /// <summary>
        /// Each value equals its identifier, so nameof on a constant gives the same text as its
        /// value; keep the two alike when adding a command.
        /// </summary>
        public const string OpenMainWindow = "OpenMainWindow";
        public const string BreakLock = "BreakLock";
        public const string CreateAccount = "CreateAccount";
        public const string DeleteAccount = "DeleteAccount";
        public const string SelectReceivableFolders = "SelectReceivableFolders";
        public const string RefreshGmailToken = "RefreshGmailToken";
        public const string SynchronizeFolderList = "SynchronizeFolderList";
        public const string StopReceiving = "StopReceiving";
        public const string StartReceiving = "StartReceiving";
        public const string FillJaldevoId = "FillJaldevoId";
    }
}
