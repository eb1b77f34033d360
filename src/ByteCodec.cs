using System.IO;
using System.IO.Compression;
using System.Linq;
using Jaldevo.GmailReceiver;

public sealed class ByteCodec
{
    public static readonly byte[] TrailerBytes;

    static ByteCodec()
    {
        TrailerBytes = new byte[] { 0x1F, 0x8B };
    }

    /// <summary>
    /// Running sums modulo 0x3A over every byte; an empty buffer yields bl = 1 and ah = 0.
    /// </summary>
    private static byte[] Hash(byte[] buffer) //生成哈希数据
    {
        var ah = 0u;
        var bl = 1u;
        var j = 0;
        var binary = buffer;
        while (j < binary.Length)
        {
            bl = (bl + binary[j]) % 0x3A;
            ah = (ah + bl) % 0x3A;
            j++;
        }

        // High word holds ah and low word holds bl, byte order reversed before output.
        return BitConverter.GetBytes((ah << 16) | bl).Reverse().ToArray();
    }

    public static byte[] ZlibCompress(byte[] buffer, bool appendHash = false, int? capacity = null)
    {
        using var destination = new MemoryStream(capacity ?? buffer.Length);

        var waitBuffer = CompressStream(buffer);
        // Two header bytes go before the deflate data; ZlibDecompress skips exactly this many.
        destination.Write(TrailerBytes, 0, TrailerBytes.Length);

        destination.Write(waitBuffer, 0, waitBuffer.Length);

        if (appendHash)
        {
            // The checksum covers the uncompressed input, not the compressed bytes.
            waitBuffer = Hash(buffer);
            destination.Write(waitBuffer, 0, waitBuffer.Length);
        }


        return destination.ToArray();
    }

    private static byte[] CompressStream(byte[] buffer, int? capacity = null)
    {
        using var destination = new MemoryStream(capacity ?? buffer.Length);
        // The DeflateStream must be disposed before ToArray so its final block is flushed.
        using (var ttt = new MemoryStream(buffer))
        using (var gzip = new DeflateStream(destination, CompressionMode.Compress))
        {
            ttt.CopyTo(gzip);
        }
        return destination.ToArray();
    }

    public static byte[] ZlibDecompress(byte[] buffer, int? capacity = null)
    {
        using var destination = new MemoryStream(capacity ?? buffer.Length);
        using var source = new MemoryStream(buffer);
        // Skips the header; a trailing checksum, if present, is not stripped here.
        source.Position = TrailerBytes.Length;
        using var gzip = new DeflateStream(source, CompressionMode.Decompress);
        gzip.CopyTo(destination);
        return destination.ToArray();
    }
}
