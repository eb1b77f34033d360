/*
 * Draws random values from a fresh cryptographic RandomNumberGenerator on each call, disposed in
 * finally.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using Jaldevo.GmailReceiver;

public static class RandomHelper
{
    /// <summary>
    /// Returns a random number from <paramref name="minValue"/> to <paramref name="maxValue"/> (inclusive).
    /// </summary>
    public static int NextInt(int minValue = Int32.MinValue, int maxValue = Int32.MaxValue)
    {
        // Equal bounds throw too, so a one-value range is rejected.
        if (minValue >= maxValue) throw new ReceiverException("minValue 必须小于 maxValue。");

        // Computed as long because, with the default bounds, the size is 4294967296, beyond int.
        var intervalValue = (long)maxValue - minValue + 1;
        var random = RandomNumberGenerator.Create();
        try
        {
            var randomData = new byte[4];
            random.GetBytes(randomData);

            var rand = BitConverter.ToUInt32(randomData);
            // Example: minValue 1, maxValue 6 gives intervalValue 6; rand 10 yields 10 % 6 + 1 =
            // 5.
            return (int)(rand % intervalValue + minValue);
        }
        finally
        {
            random?.Dispose();
        }
    }

    /// <summary>
    /// Returns cryptography random data.
    /// </summary>
    public static byte[] NextBytes(int length)
    {
        var random = RandomNumberGenerator.Create();
        try
        {
            var data = new byte[length];
            random.GetBytes(data);

            return data;
        }
        finally
        {
            random?.Dispose();
        }
    }
}
