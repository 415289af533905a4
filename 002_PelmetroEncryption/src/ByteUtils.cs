using System;
using System.Globalization;
using System.Text;

namespace Pelmetro.Encryption
{
	/// <summary>
	/// Various helper methods for manipulating byte arrays.
	/// </summary>
	public static class ByteUtils
	{
		/// <summary>
		/// Converts a string containing only Hex values into a Byte Array.
		/// </summary>
		/// <param name="input">The hex value to be converted</param>
		/// <returns>Array of bytes</returns>
		/// <remarks>This will ignore any Hex modifier - such as '0x' - at the start of the string.</remarks>
		public static byte[] FromHex(string input)
		{
			// The length is checked before any "0x" prefix is removed, so a prefixed string passes
			// only if its digits are also even in number.
			if (input.Length % 2 != 0)
			{
				throw new ArgumentException("Input must have an even number of characters");
			}

			if (input.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
			{
				// Only a leading "0x" or "0X" is removed. Any other non-hex character makes
				// byte.Parse throw a FormatException.
				input = input.Substring(2);
			}

			var result = new byte[input.Length / 2];
			for (var i = 0; i < input.Length; i += 2)
			{
				// Each pair of characters becomes one byte, so "0A1F" gives { 10, 31 }.
				result[i / 2] = byte.Parse(input.Substring(i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
			}

			return result;
		}

		/// <summary>
		/// Returns a hex representation of an array of bytes.
		/// </summary>
		/// <param name="input">Array of bytes to represent</param>
		/// <returns>A string containing the hex representation of the <paramref name="input"/> array.</returns>
		public static string ToHex(byte[] input)
		{
			return ToHex(input, false);
		}

		/// <summary>
		/// Returns a hex representation of an array of bytes.
		/// </summary>
		/// <param name="input">Array of bytes to represent</param>
		/// <param name="includeHexSymbol">Determines whether the hex string generated should contain '0x' as a prefix</param>
		/// <returns>A string containing the hex representation of the <paramref name="input"/> array.</returns>
		public static string ToHex(byte[] input, bool includeHexSymbol)
		{
			var builder = new StringBuilder();

			if (includeHexSymbol)
			{
				builder.Append("0x");
			}

			foreach (var b in input)
			{
				// "X2" gives two upper-case digits per byte, so 10 becomes "0A". This keeps the
				// output readable by FromHex.
				builder.Append(b.ToString("X2", CultureInfo.InvariantCulture));
			}
			return builder.ToString();
		}

		/// <summary>
		/// Reduces a byte array by XOR'ing the second half of the array
		/// onto the first half.
		/// 
		/// e.g. 
		///		<code>
		/// <![CDATA[
		/// byte[] input = { 1,2,3,4,5,6,7,8 };
		/// 
		/// // will equal { 1 ^ 5, 2 ^ 6, 3 ^ 7, 4 ^ 8 }
		/// //         == { 1 ^ 0000 0101, 2 ^ 0000 0110, 3 ^ 0000 0111, 4 ^ 0000 1000 }
		/// // 1 ^ 5: 0000 0001 ^ 0000 0101 = 0000 0100
		/// // 2 ^ 6: 0000 0010 ^ 0000 0110 = 0000 0100
		/// // 3 ^ 7: 0000 0011 ^ 0000 0111 = 0000 0100
		/// // 4 ^ 8: 0000 0100 ^ 0000 1000 = 0000 1100
		/// // = { 4,4,4,12 }
		/// byte[] reduced = ByteUtils.Fold(bytes);
		/// ]]>
		/// </code>
		/// </summary>
		/// <param name="input">Byte array to reduce</param>
		/// <returns>Reduced byte array</returns>
		public static byte[] Fold(byte[] input)
		{
			// An odd element would have no partner in the second half, so it is rejected rather
			// than silently dropped.
			if (input.Length % 2 != 0)
			{
				throw new ArgumentException(
					"Array must have an even number of elements.",
					nameof(input));
			}

			var halfSize = input.Length / 2;
			var output = new byte[halfSize];
			for (var i = 0; i < output.Length; ++i)
			{
				// Byte i of the first half is paired with byte i of the second half.
				output[i] = (byte)(input[i] ^ input[i + halfSize]);
			}
			return output;
		}

		/// <summary>
		/// Reduce a byte array to a given length.
		/// 
		/// The byte array will be XOR'ed over until it meets the length, XOR's
		/// the rest, meaning no bytes are lost in the process.
		/// </summary>
		/// <param name="input">Array to reduce</param>
		/// <param name="desiredLength">Length to reduce to</param>
		/// <returns>An array of bytes reduced to <paramref name="desiredLength"/>.</returns>
		public static byte[] Reduce(byte[] input, int desiredLength)
		{
			// Folding stops once the array is no longer than twice the target. This leaves between
			// desiredLength and 2 * desiredLength bytes for the final pass.
			while (input.Length > desiredLength * 2)
			{
				input = Fold(input);
			}

			var output = new byte[desiredLength];
			// This is the number of leftover bytes after the first desiredLength. For a 32-byte
			// input reduced to 12, one fold leaves 16 bytes, so 4 bytes are left over.
			var remainingOffset = input.Length - desiredLength;
			for (var i = 0; i < desiredLength; ++i)
			{
				// The leftover bytes are reused cyclically so every byte is mixed in. With 4
				// leftovers, output[i] = input[i] ^ input[12 + i % 4].
				output[i] = (byte)(input[i] ^ input[desiredLength + (i % remainingOffset)]);
			}

			return output;
		}

		/// <summary>
		/// Tests whether one byte array is equal to another.
		/// </summary>
		/// <param name="firstArray">The first array.</param>
		/// <param name="secondArray">The second array.</param>
		/// <returns>
		///   <c>true</c> if the two byte arrays are equal; otherwise, <c>false</c>.
		/// </returns>
		public static bool Equals(byte[] firstArray, byte[] secondArray)
		{
			// Two null arrays count as equal. A single null never equals anything.
			if (firstArray == null && secondArray == null)
			{
				return true;
			}

			if (firstArray == null || secondArray == null)
			{
				return false;
			}

			if (firstArray.Length != secondArray.Length)
			{
				return false;
			}

			for (var i = 0; i < firstArray.Length; ++i)
			{
				if (firstArray[i] != secondArray[i])
				{
					return false;
				}
			}

			return true;
		}

	}
}
