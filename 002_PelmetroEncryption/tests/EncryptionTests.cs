using System;
using System.Text;
using Pelmetro.Encryption;
using Xunit;

public class ByteUtilsTests
{
    [Fact]
    public void HexRoundTripsWithAndWithoutPrefix()
    {
        // Case is ignored, so "ff" parses like "FF" to 255.
        Assert.Equal(new byte[] { 10, 31, 255 }, ByteUtils.FromHex("0A1Fff"));
        Assert.Equal(new byte[] { 10, 31 }, ByteUtils.FromHex("0x0A1F"));
        Assert.Equal("0A1FFF", ByteUtils.ToHex(new byte[] { 10, 31, 255 }));
        Assert.Equal("0x0A1F", ByteUtils.ToHex(new byte[] { 10, 31 }, true));
        // Three hex digits cannot form whole bytes, so an odd length is rejected.
        Assert.Throws<ArgumentException>(() => ByteUtils.FromHex("0A1"));
    }

    [Fact]
    public void FoldAndReduceXorTheHalves()
    {
        // Each byte of the first half is XORed with its partner in the second: 1^5=4, 2^6=4,
        // 3^7=4, 4^8=12.
        Assert.Equal(new byte[] { 4, 4, 4, 12 }, ByteUtils.Fold(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }));
        Assert.Throws<ArgumentException>(() => ByteUtils.Fold(new byte[] { 1, 2, 3 }));

        var input = new byte[32];
        for (var i = 0; i < input.Length; i++)
        {
            input[i] = (byte)i;
        }
        var folded = ByteUtils.Fold(input);
        var reduced = ByteUtils.Reduce(input, 12);
        Assert.Equal(12, reduced.Length);
        for (var i = 0; i < 12; i++)
        {
            // Reducing to 12 folds 32 bytes to 16, then XORs the 4 bytes past 12 onto the first 12
            // in turn, e.g. reduced[5] = folded[5] ^ folded[13].
            Assert.Equal((byte)(folded[i] ^ folded[12 + i % 4]), reduced[i]);
        }
    }

    [Fact]
    public void EqualsComparesContentAndNulls()
    {
        Assert.True(ByteUtils.Equals(null, null));
        // An empty array is not treated like null.
        Assert.False(ByteUtils.Equals(new byte[0], null));
        Assert.False(ByteUtils.Equals(new byte[] { 1 }, new byte[] { 1, 2 }));
        Assert.False(ByteUtils.Equals(new byte[] { 1, 2 }, new byte[] { 1, 3 }));
        Assert.True(ByteUtils.Equals(new byte[] { 1, 2 }, new byte[] { 1, 2 }));
    }
}

public class EncryptionHelperTests
{
    [Fact]
    public void RandomKeysAndIvsHaveTheAskedLengthAndDiffer()
    {
        var key = EncryptionHelper.GetRandomEncryptionKey(32);
        Assert.Equal(32, key.Length);
        Assert.False(ByteUtils.Equals(key, EncryptionHelper.GetRandomEncryptionKey(32)));
        var iv = EncryptionHelper.GenerateRandomIv();
        Assert.Equal(16, iv.Length);
        Assert.False(ByteUtils.Equals(iv, EncryptionHelper.GenerateRandomIv()));
    }

    [Fact]
    public void Md5HashOfString()
    {
        string hash;
        Assert.True(EncryptionHelper.TryGenerateMD5Hash("hello", out hash));
        Assert.Equal("5D41402ABC4B2A76B9719D911017C592", hash);
    }

    [Fact]
    public void ThumbprintIs24HexCharactersOfTheKey()
    {
        var thumbprint = EncryptionHelper.GenerateThumbprint(Encoding.ASCII.GetBytes("key"));
        // The thumbprint is always 24 characters and repeats for the same key.
        Assert.Equal(24, thumbprint.Length);
        Assert.Equal(thumbprint, EncryptionHelper.GenerateThumbprint(Encoding.ASCII.GetBytes("key")));
        Assert.NotEqual(thumbprint, EncryptionHelper.GenerateThumbprint(Encoding.ASCII.GetBytes("kez")));
    }

    [Fact]
    public void StorageEncryptionRoundTrips()
    {
        var encrypted = EncryptionHelper.StorageEncrypt("secret text");
        Assert.NotEqual("secret text", encrypted);
        Assert.Equal("secret text", EncryptionHelper.StorageDecrypt(encrypted));

        var bytes = new byte[] { 1, 2, 3, 4 };
        var protectedBytes = EncryptionHelper.StorageEncrypt(bytes);
        Assert.False(ByteUtils.Equals(bytes, protectedBytes));
        Assert.Equal(bytes, EncryptionHelper.StorageDecrypt(protectedBytes));

        // Null text encrypts to an empty string instead of throwing, and an empty string decrypts
        // to empty.
        Assert.Equal(string.Empty, EncryptionHelper.StorageEncrypt((string)null));
        Assert.Equal(string.Empty, EncryptionHelper.StorageDecrypt(string.Empty));
    }
}
