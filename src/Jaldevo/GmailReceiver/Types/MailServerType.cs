namespace Jaldevo.GmailReceiver.Types;

/// <summary>
/// メールサーバーの種類
/// </summary>
public enum MailServerType : int
{
	/// <summary>
	/// Explicit numbers keep each server kind's value fixed if members are reordered.
	/// </summary>
	Imap = 0,
	Pop = 1,
	Exchange = 2,
}
