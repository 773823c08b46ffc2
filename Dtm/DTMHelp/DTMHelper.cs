using System;

namespace DTMHelp
{
	/// <summary>
	/// This class provides helper methods for en/decoding frames.
	/// </summary>
	public class DTMHelper
	{
		/// <summary>
		/// Converts a HEX string into a byte array
		/// </summary>
		public static byte[] ToByteArray(string HexString)
		{
			int NumberChars = HexString.Length;
			// Each byte needs two hex digits; for example "0A1F" gives {0x0A, 0x1F}, an empty
			// string gives an empty array, and non-hex characters throw.
			if (NumberChars%2 != 0)
			{
				throw(new FormatException("missing digit in hex string"));
			}

			byte[] bytes = new byte[NumberChars/2];
			for (int i=0; i<NumberChars; i+=2)
			{
				bytes[i/2] = Convert.ToByte(HexString.Substring(i, 2), 16);
			}

			return bytes;
		}
	}
}
