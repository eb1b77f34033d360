/*
 * Exceptions for failures tied to one mail account: the abstract base keeps the MailAccount that
 * failed, and its subclasses cover an unauthorized account, with a fixed message, and a receiving
 * error with a caller-supplied message.
 */
using Jaldevo.GmailReceiver.Types;

namespace Jaldevo.GmailReceiver
{
    public abstract class AccountException : ReceiverException
    {
        public MailAccount MailAccount { get; protected set; }

        public AccountException(MailAccount mailAccount, string message) : base(message)
        {
            this.MailAccount = mailAccount;
        }
    }

    public class UnauthorizedException : AccountException
    {
        public UnauthorizedException(MailAccount mailAccount) : base(mailAccount, "The account is unauthorized.")
        {
        }
    }

    public class ReceivingException : AccountException
    {
        public ReceivingException(MailAccount mailAccount, string message) : base(mailAccount, message)
        {
        }
    }
}
