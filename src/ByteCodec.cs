/*
 * Packs a byte array as the two HeaderBytes, then its raw deflate data, then (if asked) a
 * four-byte Hash trailer, and unpacks such a buffer by skipping the header and inflating the rest.
 * The capacity arguments only size the first MemoryStream buffer and default to the input length.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using Jaldevo.GmailReceiver;

public sealed class ByteCodec
{
    public static readonly byte[] HeaderBytes;

    static ByteCodec()
    {
        HeaderBytes = new byte[] { 0x1F, 0x8B };
    }

    /// <summary>
    /// Running sums modulo 0x3A over every byte; an empty buffer yields low = 1 and high = 0.
    /// </summary>
    private static byte[] Hash(byte[] buffer) //生成哈希数据
    {
        var high = 0u;
        var low = 1u;
        var j = 0;
        while (j < buffer.Length)
        {
            // Example for {1, 2}: low goes 2 then 4 and high goes 2 then 6, so the value is
            // 0x00060004, returned as 00 06 00 04 on a little-endian machine.
            low = (low + buffer[j]) % 0x3A;
            high = (high + low) % 0x3A;
            j++;
        }

        // The sum of sums goes in the high word and the byte sum in the low word, byte order reversed.
        return BitConverter.GetBytes((high << 16) | low).Reverse().ToArray();
    }

    public static byte[] ZlibCompress(byte[] buffer, bool appendHash = false, int? capacity = null)
    {
        using var destination = new MemoryStream(capacity ?? buffer.Length);

        var chunk = CompressStream(buffer);
        destination.Write(HeaderBytes, 0, HeaderBytes.Length);

        destination.Write(chunk, 0, chunk.Length);

        if (appendHash)
        {
            chunk = Hash(buffer);
            destination.Write(chunk, 0, chunk.Length);
        }


        return destination.ToArray();
    }

    private static byte[] CompressStream(byte[] buffer, int? capacity = null)
    {
        using var destination = new MemoryStream(capacity ?? buffer.Length);
        using (var source = new MemoryStream(buffer))
        using (var deflate = new DeflateStream(destination, CompressionMode.Compress))
        {
            source.CopyTo(deflate);
        }
        // ToArray runs after the using block, so disposing the DeflateStream has written its final
        // block; MemoryStream.ToArray still works once the stream is closed.
        return destination.ToArray();
    }

    public static byte[] ZlibDecompress(byte[] buffer, int? capacity = null)
    {
        using var destination = new MemoryStream(capacity ?? buffer.Length);
        using var source = new MemoryStream(buffer);
        // Skipping HeaderBytes.Length bytes lets this read what ZlibCompress wrote.
        source.Position = HeaderBytes.Length;
        using var deflate = new DeflateStream(source, CompressionMode.Decompress);
        deflate.CopyTo(destination);
        return destination.ToArray();
    }
}
