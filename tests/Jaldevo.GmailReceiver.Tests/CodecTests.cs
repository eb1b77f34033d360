/*
 * Checks that the project's byte helpers give back what they were given: each CryptoHelper encrypt
 * overload against its matching decrypt, the peer-to-peer form with its leading IV, ZlibCompress
 * with and without a trailing hash, JsonHelper's runtime type names, and MailAccount's conversion
 * to and from its record. Most assertions compare decoded output with the original bytes, so they
 * hold for any layout the helpers use, as long as both directions agree.
 */
using System.Text;
using Jaldevo.GmailReceiver.Record;
using Jaldevo.GmailReceiver.Types;
using Xunit;

namespace Jaldevo.GmailReceiver.Tests;

public class CodecTests
{
    /// <summary>
    /// The ✓ takes more than one byte in UTF-8, so the input is not plain ASCII.
    /// </summary>
    private static readonly byte[] Plain = Encoding.UTF8.GetBytes("secret mail password ✓");

    [Fact]
    public void EveryEncryptOverloadRoundTripsThroughItsDecrypt()
    {
        var key = new byte[] { 1, 2, 3 };
        var iv = RandomHelper.NextBytes(16);

        Assert.Equal(Plain, CryptoHelper.Decrypt(CryptoHelper.Encrypt(Plain)));
        Assert.Equal(Plain, CryptoHelper.Decrypt(CryptoHelper.Encrypt(Plain, false), false));
        Assert.Equal(Plain, CryptoHelper.Decrypt(CryptoHelper.Encrypt(Plain, key, iv), key, iv));
        Assert.Equal(Plain, CryptoHelper.Decrypt(CryptoHelper.Encrypt(Plain, key, iv, true, Plain.Length), key, iv, true, Plain.Length));
    }

    [Fact]
    public void PeerToPeerEncryptionPutsA33ByteIvBeforeTheCipherText()
    {
        var key = new byte[] { 9, 9, 9 };

        var encrypted = CryptoHelper.EncryptP2P(Plain, key);
        Assert.Equal(Plain, CryptoHelper.DecryptP2P(encrypted, key));
        // Encrypting with no key must also match decrypting with the flag true. So must the
        // overloads that take a factory building the transform from each IV.
        Assert.Equal(Plain, CryptoHelper.DecryptP2P(CryptoHelper.EncryptP2P(Plain), true));
        Assert.Equal(Plain, CryptoHelper.DecryptP2P(
            CryptoHelper.EncryptP2P(Plain, iv => CryptoHelper.CreateRijndael(key, iv).CreateEncryptor()),
            iv => CryptoHelper.CreateRijndael(key, iv).CreateDecryptor()));
        // The peer-to-peer output is exactly 33 bytes longer than the keyed Encrypt output for the
        // same input. Two runs with one key differ, so each call uses a fresh IV.
        Assert.Equal(33 + CryptoHelper.Encrypt(Plain, key, new byte[16]).Length, encrypted.Length);
        Assert.NotEqual(encrypted, CryptoHelper.EncryptP2P(Plain, key));
    }

    [Fact]
    public void ShortPeerToPeerInputNeverThrows()
    {
        // Two bytes are shorter than the 33-byte IV, and the result is an empty array rather than
        // an exception.
        Assert.Empty(CryptoHelper.DecryptP2P(new byte[] { 1, 2 }, new byte[] { 1, 2, 3 }));
    }

    [Fact]
    public void ZlibRoundTripsWithAndWithoutHash()
    {
        var data = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("abc", 100)));

        var plain = ByteCodec.ZlibCompress(data);
        Assert.Equal(ByteCodec.HeaderBytes, plain.Take(2));
        Assert.Equal(data, ByteCodec.ZlibDecompress(plain));

        var hashed = ByteCodec.ZlibCompress(data, true);
        Assert.Equal(plain.Length + 4, hashed.Length);
        Assert.Equal(data, ByteCodec.ZlibDecompress(hashed));
        // The hash adds four bytes. For empty input they read 0,0,0,1, which matches the
        // big-endian Adler-32 trailer of zlib, whose value for no data is 1.
        Assert.Equal(new byte[] { 0, 0, 0, 1 }, ByteCodec.ZlibCompress(Array.Empty<byte>(), true).TakeLast(4));
    }

    public class Box
    {
        public object? Content { get; set; }
    }

    [Fact]
    public void JsonKeepsRuntimeTypesOfTheLibraryOnly()
    {
        var json = JsonHelper.SerializeToString(new Box { Content = new MailServer("imap.example.com", 993, true) });
        var box = JsonHelper.DeserializeFromString<Box>(json);

        var server = Assert.IsType<MailServer>(box!.Content);
        Assert.Equal(993, server.Port);
        Assert.Equal("imap.example.com", JsonHelper.DeserializeFromBytes<MailServer>(JsonHelper.SerializeToBytes(server, true))!.Server);
        // A $type naming a class outside the library is refused with Newtonsoft's
        // JsonSerializationException. The MailServer stored in Content above came back as its own
        // type.
        Assert.Throws<Newtonsoft.Json.JsonSerializationException>(() =>
            JsonHelper.DeserializeFromString<Box>("{\"Content\":{\"$type\":\"System.Text.StringBuilder, System.Private.CoreLib\"}}"));
    }

    [Fact]
    public void MailAccountRoundTripsThroughItsRecordAndClonesItsServers()
    {
        var account = new MailAccount
        {
            Email = "alice@example.com",
            JaldevoId = "u1",
            DataFilePath = "/data/alice",
            AccountType = MailAccountType.Gmail,
            IncomingServer = new MailServer("imap.gmail.com", 993, true),
        };

        var record = account.ToRecord();
        // A new account's record has RecordId 0, and DataFilePath is carried over as DbFilePath.
        Assert.Equal(0, record.RecordId);
        Assert.Equal("/data/alice", record.DbFilePath);
        var back = record.ToMailAccount()!;
        Assert.Equal(account.Sid, back.Sid);
        Assert.Equal(MailAccountType.Gmail, back.AccountType);
        Assert.Equal("imap.gmail.com", back.IncomingServer.Server);

        var clone = (MailAccount)account.Clone();
        // Changing the clone's server port leaves the original at 993, so Clone copies
        // IncomingServer rather than sharing it.
        clone.IncomingServer.Port = 1;
        Assert.Equal(993, account.IncomingServer.Port);
        Assert.Equal("alice@example.com", clone.Email);
    }
}
