/*
 * Processor and memory details in a plain struct whose internal fields can only be reached from
 * within this assembly.
 */
namespace Jaldevo.GmailReceiver.Types;

/// <summary>
/// システム情報
/// </summary>
public struct SystemInfo
{
	internal ushort wProcessorArchitecture;
	internal ushort wReserved;
	internal int dwPageSize;
	/// <summary>
	/// The nint fields are pointer-sized, so the struct's size depends on whether the process is
	/// 32- or 64-bit.
	/// </summary>
	internal nint lpMinimumApplicationAddress;
	internal nint lpMaximumApplicationAddress;
	internal nint dwActiveProcessorMask;
	internal int dwNumberOfProcessors;
	internal int dwProcessorType;
	internal int dwAllocationGranularity;
	internal short wProcessorLevel;
	internal short wProcessorRevision;
}
