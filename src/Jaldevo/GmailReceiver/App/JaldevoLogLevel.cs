/*
 * Log levels that can be combined, since each value has its own bit.
 */
namespace Jaldevo.GmailReceiver.App;

using System;

/// <summary>
/// ログ出力レベル
/// </summary>
[Flags]
public enum JaldevoLogLevel : int
{
	Info = 2,
	Warn = 4,
	Error = 8,
	Debug = 16,
	Profile = 32,
	Fatal = 64,
	/// <summary>
	/// ~0 sets every bit, so All matches every level.
	/// </summary>
	All = ~0,
}
