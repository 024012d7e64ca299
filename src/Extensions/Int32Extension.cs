/*
 * Encodes a non-negative int as packed decimal, two digits per byte, most significant byte first;
 * an odd digit count leaves a zero top nibble, so 2024 gives 0x20 0x24 and 5 gives 0x05.
 */
using System;


namespace DordeNo.ursa.Extensions
{
	static class Int32Extension
	{
		public static byte[] ToPackedBCD(this Int32 val)
		{
			if (val < 0)
				throw new ArgumentException("Negative values are not permitted.", nameof(val));

			Int32 numBytes = val == 0 ? 1 : (Int32)Math.Ceiling(Math.Floor(Math.Log10(val) + 1) / 2);
			byte[] result = new byte[numBytes];
			for (Int32 bytePos = numBytes - 1; bytePos >= 0; bytePos--)
			{
				result[bytePos] = (byte)(val % 10);
				val /= 10;
				result[bytePos] |= (byte)((val % 10) << 4);
				val /= 10;
			}
			return result;
		}
	}
}
