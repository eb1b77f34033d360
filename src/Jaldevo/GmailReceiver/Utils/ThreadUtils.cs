/*
 * Limits the calling OS thread to its first N logical cores. A CoreLimitSize maps to a core count,
 * the count becomes a low-bit affinity mask, and the mask is set on the ProcessThread whose Id
 * matches the native id from kernel32 GetCurrentThreadId. Any failure is logged and ignored. Wait
 * blocks on a CancellationToken's wait handle for a bounded time.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace Jaldevo.GmailReceiver.Utils
{
    public static class ThreadUtils
    {
        public enum CoreLimitSize
        {
            Full,    // 코어 개수에 제한을 두지 않음.
            Half,    // 코어 개수의 절반을 사용함.
            Quarter, // 코어 개수의 1/4를 사용함.
            Single   // 단일 코어를 사용함.
        }

        /// <summary>
        /// Returns the native OS thread id, which is what ProcessThread.Id reports. The managed
        /// thread id is a different number.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();

        public static void ApplyCurrentThreadCoreLimit(CoreLimitSize coreLimitSize)
        {
            try
            {
                ProcessThread? t = GetThread();
                // If no process thread matches the current id, the affinity stays unchanged and
                // nothing is logged.
                if (t is not null)
                {
                    t.ProcessorAffinity = BuildAffinityMask();
                }
            }
            catch (Exception exc)
            {
                Logger.Error("Failed to apply thread core limit.", exc, "Ignore. This may not be important.");
            }

            nint BuildAffinityMask()
            {
                // Sets the low bits for the first N cores, e.g. 8 processors with Half gives N=4
                // and mask 0x0F, cores 0 to 3; shifting the 64-bit mask right keeps N up to 64.
                return (nint)(ulong.MaxValue >> (64 - CalculateCoreCount()));
            }

            int CalculateCoreCount()
            {
                // Starting at 1 means an enum value that no case matches falls back to a single
                // core.
                int count = 1;
                switch (coreLimitSize)
                {
                    case CoreLimitSize.Full:
                        count = Environment.ProcessorCount;
                        break;
                    case CoreLimitSize.Half:
                        count = Environment.ProcessorCount / 2;
                        break;
                    case CoreLimitSize.Quarter:
                        count = Environment.ProcessorCount / 4;
                        break;
                    case CoreLimitSize.Single:
                        count = 1;
                        break;
                }

                // Integer division can reach 0: with 3 processors, Quarter gives 3 / 4 = 0, which
                // is raised to 1 here so the mask always has at least one bit.
                return Math.Max(count, 1);
            }
        }

        /// <summary>
        /// Takes the current process's thread list and returns the entry whose Id equals this
        /// thread's native id, or null if none matches.
        /// </summary>
        private static ProcessThread? GetThread()
        {
            var threads = Process.GetCurrentProcess().Threads;
            int id = (int)GetCurrentThreadId();

            return threads
                .OfType<ProcessThread>()
                .FirstOrDefault(thread => thread.Id == id);
        }

        /// <summary>
        /// Blocks the caller up to timeOut. Returns true as soon as the token is cancelled and
        /// false if the time runs out first.
        /// </summary>
        public static bool Wait(this CancellationToken token, TimeSpan timeOut)
        {
            return token.WaitHandle.WaitOne(timeOut);
        }
    }
}
