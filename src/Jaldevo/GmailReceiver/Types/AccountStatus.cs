/*
 * Possible states of a mail account, stored as int.
 */
namespace Jaldevo.GmailReceiver.Types;

/// <summary>
/// アカウントの状態
/// </summary>
public enum AccountStatus : int
{
	Idle = 0,
	Receiving = 1,
	Error = 2,
	Expired = 3,
	Synchronizing = 4,
	Inactive = 5,
}
