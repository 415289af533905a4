using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Pelmetro.Encryption
{
	/// <summary>
	/// Various helper methods for handling common encryption operations.
	/// 
	/// Includes support for:
	/// * Random encryption key generation
	/// * MD5 hash generation
	/// </summary>
	public static class EncryptionHelper
	{
		/// <summary>
		/// One shared generator is used for every key and IV request.
		/// </summary>
		private static readonly RNGCryptoServiceProvider CryptoServiceProvider = new RNGCryptoServiceProvider();

		/// <summary>
		/// 16 bytes matches the AES block size.
		/// </summary>
		private const int IvLength = 16;

		/// <summary>
		/// Generates a random encryption key of a given size.
		/// </summary>
		/// <param name="length">
		/// The length, in bytes, of the key to generate.
		/// 
		/// e.g. A 128-bit key is equal to 16 byte key length.
		/// </param>
		/// <returns>A random encryption key of the specified size.</returns>
		public static byte[] GetRandomEncryptionKey(int length)
		{
			var randomEncryptionKey = new byte[length];
			CryptoServiceProvider.GetBytes(randomEncryptionKey);

			return randomEncryptionKey;
		}

		public static byte[] GenerateRandomIv()
		{
			return GetRandomEncryptionKey(IvLength);
		}

		/// <summary>
		/// Attempts to generate a MD5 hash from an input string.
		/// 
		/// If the crypto config is IsFipsCertified, then we cannot
		/// do MD5 hashes.
		/// 
		/// This method will attempt to do the MD5 hash generation, and if it fails
		/// (i.e. if the crypto services are FIPS certified) it will return false.
		/// </summary>
		/// <param name="input">Data to hash</param>
		/// <param name="hash">Generated hash</param>
		/// <returns>True if the data was hashed; otherwise false</returns>
		public static bool TryGenerateMD5Hash(string input, out string hash)
		{
			// When only FIPS algorithms are allowed, MD5 is not attempted at all and false is
			// returned.
			if (!CryptoConfig.AllowOnlyFipsAlgorithms)
			{
				try
				{
					// ASCII encoding turns characters outside 0-127 into '?', so different
					// non-ASCII inputs can give the same hash.
					byte[] hashData;
					using (var md5 = MD5.Create())
					{
						hashData = md5.ComputeHash(Encoding.ASCII.GetBytes(input));
					}

					var str = new StringBuilder();
					foreach (byte d in hashData)
					{
						str.Append(d.ToString("X2", CultureInfo.InvariantCulture));
					}

					hash = str.ToString();
					return true;
				}
				catch (Exception)
				{
				}
			}

			hash = null;
			return false;
		}

		/// <summary>
		/// Generates a thumbrprint from a encryption key.
		/// </summary>
		/// <param name="key">Key to generate thumprint for</param>
		/// <returns>A thumprint representation of the key passed in</returns>
		public static string GenerateThumbprint(byte[] key)
		{
			using (var sha256Provider = new SHA256CryptoServiceProvider())
			{
				var hash = sha256Provider.ComputeHash(key);
				// SHA-256 gives 32 bytes. Reducing them to 12 yields a 24-character hex
				// thumbprint.
				var reduced = ByteUtils.Reduce(hash, 12);
				return ByteUtils.ToHex(reduced);
			}
		}

		public static string StorageEncrypt(string data)
		{
			// Null and empty input both map to an empty string without calling DPAPI.
			// StorageDecrypt maps them back the same way.
			if (string.IsNullOrEmpty(data))
			{
				return string.Empty;
			}

			// UTF-16 (Encoding.Unicode) must match the decoding in StorageDecrypt.
			var encodedBytes = Encoding.Unicode.GetBytes(data);
			var protectedBytes = StorageEncrypt(encodedBytes);
			return Convert.ToBase64String(protectedBytes);
		}

		public static byte[] StorageEncrypt(byte[] data)
		{
			// CurrentUser scope means only the same Windows user can unprotect the data. No extra
			// entropy is used.
			return ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
		}

		public static string StorageDecrypt(string data)
		{
			if (string.IsNullOrEmpty(data))
			{
				return string.Empty;
			}

			// The input must be the Base64 text produced by StorageEncrypt. Any other text throws
			// a FormatException.
			var encodedBytes = Convert.FromBase64String(data);
			var unprotectedBytes = StorageDecrypt(encodedBytes);
			return Encoding.Unicode.GetString(unprotectedBytes);
		}

		public static byte[] StorageDecrypt(byte[] data)
		{
			return ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
		}
	}
}
