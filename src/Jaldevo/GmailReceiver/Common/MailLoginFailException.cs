/*
 * Authentication exception for a failed mail sign-in, built from a message or from another
 * exception's message and stack trace.
 */
using System;
using Jaldevo.GmailReceiver.App;

namespace Jaldevo.GmailReceiver.Common
{
    public class MailLoginFailException : AuthenticationException
    {
        public MailLoginFailException(string message) : base(message) { }
        public MailLoginFailException(Exception exception) : base(exception.Message, exception.GetStackTrace()) { }
    }
}
