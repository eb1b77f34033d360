namespace Jaldevo.GmailReceiver.App
{
    /// <summary>
    /// Names shared by the program and its library: data folder, pipe and file names.
    /// </summary>
    public static class Consts
    {
        public const string AppName = "MeltaTix";

        public static class Pipe
        {
            public const string PIPE_HEADER_NAME = "Jaldevo.Pipe.";
        }

        public static class Folder
        {
            public const string Log = "Log";
        }

        public static class File
        {
            public const string LogExtension = ".log";
            /// <summary>
            /// Extension of an account database; account databases are built with none.
            /// </summary>
            public const string NotificationDatabase = "";
            public const string WalSuffix = "-wal";
            public const string ShmSuffix = "-shm";
        }
    }
}
