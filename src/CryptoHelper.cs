/*
 * Encrypts and decrypts byte arrays by writing them through a CryptoStream into a MemoryStream.
 * The key/IV and parameterless overloads build a transform with CreateRijndael and pass it to the
 * ICryptoTransform core methods. The P2P variants put a newly generated 33-byte IV in front of the
 * ciphertext. On decryption they split those 33 bytes off again to build the matching decryptor.
 * Encrypt's addlen prefix pairs with Decrypt's extractStatic, which passes the plaintext to
 * ExtractStaticTypeNoEx.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

public static partial class CryptoHelper
{
    public static byte[] Encrypt(byte[] val, ICryptoTransform encryptor, bool addlen = true, int? val_len = null)
    {
        byte[] value_with_len;
        if (addlen)
        {
            // Prefixes the length, taking val_len over val.Length when supplied, so decryption
            // with extractStatic can recover it.
            value_with_len = AddInt32LEncoded(val, true, !val_len.HasValue ? val.Length : val_len.Value);
        }
        else 
        { 
            // Without a prefix, the input bytes are encrypted unchanged.
            value_with_len = val;
        }
        // val_len only sets the stream's initial capacity, and a MemoryStream grows past it, so a
        // small value cannot cut off the output.
        using (var to_encrypt_stream = new MemoryStream(!val_len.HasValue ? value_with_len.Length : val_len.Value))
        {
            using (var encstream = new CryptoStream(to_encrypt_stream, encryptor, CryptoStreamMode.Write))
            {
                // Disposing the CryptoStream at the end of this block flushes the final padded
                // block, so the buffer is complete only after the inner using closes.
                encstream.Write(value_with_len, 0, value_with_len.Length);
            }
            // ToArray is valid even though closing the CryptoStream also closed this MemoryStream.
            return to_encrypt_stream.ToArray();
        }
    }
    public static byte[] Encrypt(byte[] val, byte[] key, byte[] iv, bool addlen = true, int? val_len = null)
    {
        var alg = CreateRijndael(key, iv);
        return CryptoHelper.Encrypt(val, alg.CreateEncryptor(), addlen, val_len);
    }
    /// <summary>
    /// Uses whatever key and IV CreateRijndael() supplies, so a round trip through these overloads
    /// works only if both calls get the same ones.
    /// </summary>
    public static byte[] Encrypt(byte[] val, bool addlen = true, int? val_len = null)
    {
        var alg = CreateRijndael();
        return CryptoHelper.Encrypt(val, alg.CreateEncryptor(), addlen, val_len);
    }
    public static byte[] EncryptP2P(byte[] splitted_data, Func<byte[], ICryptoTransform> cryptoProvider, bool addlen = true, int? val_len = null)
    {
        // Each call gets a new IV, and its 33 bytes lead the result so DecryptP2P can rebuild the
        // decryptor.
        var IV = GenerateNewIV(33);
        var encryptor = cryptoProvider(IV);
        return IV.Concat(CryptoHelper.Encrypt(splitted_data, encryptor, addlen, val_len)).ToArray();
    }
    public static byte[] EncryptP2P(byte[] val, byte[] apw, bool addlen = true, int? val_len = null)
    {
        return EncryptP2P(val, (IVs) => CreateRijndael(apw, IVs).CreateEncryptor(), addlen, val_len);
    }
    public static byte[] EncryptP2P(byte[] val, bool addlen = true, int? val_len = null)
    {
        return EncryptP2P(val, (IVs) => CryptoHelper.CreateRijndael(IVs).CreateEncryptor(), addlen, val_len);
    }
    public static byte[] DecryptP2P(byte[] val, Func<byte[], ICryptoTransform> cryptoProvider, bool extractStatic = true, int? val_len = null)
    {
        // On input shorter than 33 bytes, Take and Skip return a short IV and an empty body
        // instead of throwing.
        var iv = val.Take(33).ToArray();
        var forstream = val.Skip(33).ToArray();
        var decryptor = cryptoProvider(iv);
        return Decrypt(forstream, decryptor, extractStatic, val_len);
    }
    public static byte[] DecryptP2P(byte[] val, byte[] apw, bool extractStatic = true, int? val_len = null)
    {
        return DecryptP2P(val,(IVs) => CreateRijndael(apw, IVs).CreateDecryptor(), extractStatic, val_len);
    }
    public static byte[] DecryptP2P(byte[] val, bool extractStatic = true, int? val_len = null)
    {
        return DecryptP2P(val, (IVs) => CreateRijndael(IVs).CreateDecryptor(), extractStatic, val_len);
    }
    public static byte[] Decrypt(byte[] val, ICryptoTransform decryptor, bool extractStatic = true, int? val_len = null)
    {
        using (var decrypt_stream = new MemoryStream(!val_len.HasValue ? val.Length : val_len.Value))
        {
            using (var decstream = new CryptoStream(decrypt_stream, decryptor, CryptoStreamMode.Write))
            {
                decstream.Write(val, 0, val.Length);
            }
            var decrypted = decrypt_stream.ToArray();
        if (extractStatic)
        {
            // The whole decrypted buffer goes to ExtractStaticTypeNoEx, together with val_len when
            // given or else the buffer's own length.
            return ExtractStaticTypeNoEx(decrypted, !val_len.HasValue ? decrypted.Length : val_len.Value);
        }
        return decrypted;
        }
    }
    public static byte[] Decrypt(byte[] val, byte[] key, byte[] iv, bool extractStatic = true, int? val_len = null)
    {
        var alg = CreateRijndael(key, iv);
        return CryptoHelper.Decrypt(val, alg.CreateDecryptor(), extractStatic, val_len);
    }
    public static byte[] Decrypt(byte[] val, bool extractStatic = true, int? val_len = null)
    {
        var alg = CreateRijndael();
        return CryptoHelper.Decrypt(val, alg.CreateDecryptor(), extractStatic, val_len);
    }
}
