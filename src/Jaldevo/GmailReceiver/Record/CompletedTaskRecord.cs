/*
 * Row type for an SQLite table that records each finished task by id, with its email, result,
 * message and creation time.
 */
using SQLite;
using System;

namespace Jaldevo.GmailReceiver.Record
{
    public class CompletedTaskRecord
    {
        [PrimaryKey]
        public string TaskId { get; set; } = null!;

        public string Email { get; set; } = null!;

        public string Result { get; set; } = null!;

        public string Message { get; set; } = null!;

        public DateTime Created { get; set; }
    }
}
