/*
 * Processor architecture identifiers; the numeric values are fixed and not sequential.
 */
namespace Jaldevo.GmailReceiver.Types;

/// <summary>
/// プロセッサアーキテクチャ
/// </summary>
public enum Architecture : int
{
	x86 = 0,
	x64 = 9,
	ARM64 = 12,
	Unknown = 65535,
}
