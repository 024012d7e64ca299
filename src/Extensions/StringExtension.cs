/*
 * Decodes digits from a string as the char-array version does: each character minus '0', masked to
 * bitsPerChar bits, fills the next bits of a zeroed array most-significant-bit first, stopping
 * after totalBits bits or at the end of the string.
 */
using System;

namespace DordeNo.ursa.Extensions
{
	static class StringExtension
	{
		public static byte[] DecodeCharsIntoBits(this string str, Int32 offset, UInt32 totalBits, UInt32 bitsPerChar)
		{
			byte[] bytes = new byte[(totalBits + 7) / 8];
			bytes.SetAll(0);
			UInt32 bitNum = 0;
			UInt32 byteIdx = 0;
			Int32 bitPos = 16 - (Int32)bitsPerChar;
			UInt32 mask = (1U << (Int32)bitsPerChar) - 1;
			for (Int32 i = offset; i < str.Length && bitNum < totalBits; i++, bitNum += bitsPerChar)
			{
				UInt16 c = (UInt16)(((UInt16)(str[i] - '0')) & mask);

				c <<= bitPos;
				bytes[byteIdx] |= (Byte)(c >> 8);
				if (byteIdx + 1 < bytes.Length)
					bytes[byteIdx + 1] |= (Byte)(c & 0xFF);
				bitPos -= (Int32)bitsPerChar;
				if (bitPos < 0)
				{
					bitPos += 8;
					byteIdx++;
				}
			}
			return bytes;
		}
	}
}
