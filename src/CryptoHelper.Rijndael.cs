using System;
using System.Buffers.Binary;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

public static partial class CryptoHelper
{
    /// <summary>
    /// AES with the key of this user on this machine and an IV derived from it.
    /// </summary>
    public static Aes CreateRijndael()
    {
        return CreateRijndael(MD5.HashData(DefaultKey()));
    }

    /// <summary>
    /// AES with the key of this user on this machine and the given IV.
    /// </summary>
    public static Aes CreateRijndael(byte[] iv)
    {
        return CreateRijndael(DefaultKey(), iv);
    }

    /// <summary>
    /// AES keyed by the SHA-256 of any key; an IV of another length than the block size (such as
    /// the 33 bytes of EncryptP2P) is cut or zero-padded to the block size.
    /// </summary>
    public static Aes CreateRijndael(byte[] key, byte[] iv)
    {
        var alg = Aes.Create();
        alg.Key = SHA256.HashData(key);
        var blockIv = new byte[alg.BlockSize / 8];
        Array.Copy(iv, blockIv, Math.Min(iv.Length, blockIv.Length));
        alg.IV = blockIv;
        return alg;
    }

    public static byte[] GenerateNewIV(int length)
    {
        return RandomHelper.NextBytes(length);
    }

    /// <summary>
    /// Puts the length as an Int32 little-endian before (prepend) or after the value.
    /// </summary>
    public static byte[] AddInt32LEncoded(byte[] val, bool prepend, int length)
    {
        var encoded = new byte[sizeof(int)];
        BinaryPrimitives.WriteInt32LittleEndian(encoded, length);
        return (prepend ? encoded.Concat(val) : val.Concat(encoded)).ToArray();
    }

    /// <summary>
    /// Returns the payload after the Int32 little-endian length prefix, at most maxLength bytes;
    /// a short or damaged input gives what is there, never an exception.
    /// </summary>
    public static byte[] ExtractStaticTypeNoEx(byte[] val, int maxLength)
    {
        if (val.Length < sizeof(int))
            return Array.Empty<byte>();

        var length = BinaryPrimitives.ReadInt32LittleEndian(val);
        length = Math.Max(0, Math.Min(Math.Min(length, maxLength), val.Length - sizeof(int)));
        return val.Skip(sizeof(int)).Take(length).ToArray();
    }

    private static byte[] DefaultKey()
    {
        return Encoding.UTF8.GetBytes(Environment.UserName + "@" + Environment.MachineName);
    }
}
