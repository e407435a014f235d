/*
 * Exercises ValsaNexEnc's file encryption. A plain file reads back without a key, is encrypted in
 * place once, then reads back only with its key and is refused without one. A wrong key or a
 * truncated file must raise a CryptographicException. Each test instance gets its own temporary
 * file, which Dispose deletes.
 */
using System.Security.Cryptography;
using System.Text;
using ValsaNex.Crypto;
using Xunit;

namespace Program.Tests.Core;

[Collection("core")]
public sealed class ValsaNexEncTests : IDisposable
{
    readonly string f = Path.GetTempFileName();
    /// <summary>
    /// The text has two JSON lines ending in a newline, so ReadAllLines must yield exactly two
    /// lines with no empty last one.
    /// </summary>
    readonly byte[] key = ValsaNexEnc.NewKey(), text = Encoding.UTF8.GetBytes("{\"a\":1}\n{\"b\":2}\n");
    public void Dispose() => File.Delete(f);

    [Fact]
    public void ProfileFileReadsBackWithItsKey()
    {
        File.WriteAllBytes(f, text);
        Assert.False(ValsaNexEnc.IsEncrypted(f));
        Assert.Equal(text, ValsaNexEnc.ReadAllBytes(null, f));
        // The third argument is passed as true here and again in the next call.
        Assert.True(ValsaNexEnc.EncryptFileInPlace(key, f, true));
        // A second call returns false for a file that is already encrypted.
        Assert.False(ValsaNexEnc.EncryptFileInPlace(key, f, true));
        Assert.True(ValsaNexEnc.IsEncrypted(f));
        // Latin-1 maps every byte to one char, so the raw bytes can be searched for the plain text
        // without decoding errors.
        Assert.DoesNotContain("\"a\":1", Encoding.Latin1.GetString(File.ReadAllBytes(f)));
        Assert.Equal(text, ValsaNexEnc.ReadAllBytes(key, f));
        Assert.Equal(["{\"a\":1}", "{\"b\":2}"], ValsaNexEnc.ReadAllLines(key, f));
        // With a null key an encrypted file throws ValsaNexLockedException rather than returning
        // its raw bytes.
        Assert.Throws<ValsaNexLockedException>(() => ValsaNexEnc.ReadAllBytes(null, f));
        Assert.NotEqual(ValsaNexEnc.KeyCheck(key), ValsaNexEnc.KeyCheck(ValsaNexEnc.NewKey()));
    }

    [Theory]
    [InlineData("wrong key")]
    [InlineData("cut short")]
    public void WrongKeyOrChangedFileFails(string fault)
    {
        ValsaNexEnc.WriteAllBytes(key, f, text);
        var data = File.ReadAllBytes(f);
        // Keeping only the first 20 bytes cuts the file short, and the read must then fail rather
        // than return partial data.
        if (fault == "cut short") File.WriteAllBytes(f, data[..20]);
        var k = fault == "wrong key" ? ValsaNexEnc.NewKey() : key;
        Assert.ThrowsAny<CryptographicException>(() => ValsaNexEnc.ReadAllBytes(k, f));
    }
}
