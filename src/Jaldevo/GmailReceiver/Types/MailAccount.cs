/*
 * Holds the settings of one local mail account: login, data file path, server type, incoming and
 * outgoing servers, polling interval, display name and a pivot time. Every property setter goes
 * through the inherited SetField. Clone copies the account through the base class and then gives
 * the copy clones of both server objects.
 */
using Jaldevo.GmailReceiver.Core;
using System;

namespace Jaldevo.GmailReceiver.Types
{
    // Jaldevo 계정 정보.
    // 로컬 시스템 내부 Jaldevo 계정에 대한 구분
    // SID는 자동 생성됨.
    public class MailAccount : ObservableData
    {
        /// <summary>
        /// Each new instance gets a fresh GUID string as its Sid unless a setter later replaces it.
        /// </summary>
        private string sid = Guid.NewGuid().ToString();
        private MailAccountType accountType;
        private string jaldevoId = null!;
        private string email = null!;
        private string password = null!;
        private string dataFilePath = null!;
        private MailServerType serverType;
        /// <summary>
        /// Both servers start as empty instances, so they are non-null until something assigns
        /// null.
        /// </summary>
        private MailServer incomingServer = new();
        private MailServer outgoingServer = new();
        /// <summary>
        /// Polling interval defaults to 32 minutes when nothing else sets it.
        /// </summary>
        private int pollingIntervalMinutes = 32;
        private string sendDisplayName = null!;
        /// <summary>
        /// Left at default(DateTime) until PivotTime is set.
        /// </summary>
        private DateTime pivotTime;

        public string Sid { get => sid; set => SetField(ref sid, value); }

        public MailAccountType AccountType { get => accountType; set => SetField(ref accountType, value); }

        // Jaldevo ID
        public string JaldevoId { get => jaldevoId; set => SetField(ref jaldevoId, value); }

        // 메일 주소
        public string Email { get => email; set => SetField(ref email, value); }

        // 메일 비밀번호
        public string Password { get => password; set => SetField(ref password, value); }

        // 메일 데이터 파일 경로
        public string DataFilePath { get => dataFilePath; set => SetField(ref dataFilePath, value); }

        public MailServerType ServerType { get => serverType; set => SetField(ref serverType, value); }

        public MailServer IncomingServer { get => incomingServer; set => SetField(ref incomingServer, value); }

        public MailServer OutgoingServer { get => outgoingServer; set => SetField(ref outgoingServer, value); }

        public int PollingIntervalMinutes { get => pollingIntervalMinutes; set => SetField(ref pollingIntervalMinutes, value); }

        public string SendDisplayName { get => sendDisplayName; set => SetField(ref sendDisplayName, value); }

        public DateTime PivotTime { get => pivotTime; set => SetField(ref pivotTime, value); }

        public override object Clone()
        {
            var ret = (MailAccount)base.Clone();
            // Replaces the server references from base.Clone with clones of this account's
            // servers, so changing a server on the copy does not change the original's. A null
            // server stays null.
            ret.IncomingServer = this.IncomingServer is null ? null! : (MailServer)this.IncomingServer.Clone();
            ret.OutgoingServer = this.OutgoingServer is null ? null! : (MailServer)this.OutgoingServer.Clone();

            return ret;
        }
    }
}
