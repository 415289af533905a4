using System;
using Pelmetro.Encryption;

public static class Program
{
    public static void Main()
    {
        var key = EncryptionHelper.GetRandomEncryptionKey(16);
        // Passing true adds the "0x" prefix, so the 16-byte key prints as 0x and 32 hex digits.
        Console.WriteLine("Key:        " + ByteUtils.ToHex(key, true));
        Console.WriteLine("Thumbprint: " + EncryptionHelper.GenerateThumbprint(key));
        string hash;
        if (EncryptionHelper.TryGenerateMD5Hash("hello", out hash))
        {
            Console.WriteLine("MD5:        " + hash);
        }
        var secret = EncryptionHelper.StorageEncrypt("secret text");
        Console.WriteLine("Encrypted:  " + secret);
        Console.WriteLine("Decrypted:  " + EncryptionHelper.StorageDecrypt(secret));
    }
}
