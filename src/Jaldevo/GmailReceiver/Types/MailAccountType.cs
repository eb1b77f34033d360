/*
 * Kinds of mail account; Manual is the zero default value.
 */
namespace Jaldevo.GmailReceiver.Types;

/// <summary>
/// メールアカウントの種類
/// </summary>
public enum MailAccountType : int
{
	Manual = 0,
	Gmail = 1,
	Exchange = 2,
	Outlook = 3,
}
