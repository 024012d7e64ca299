/*
 * Turns digit characters back into packed bits, the reverse of EncodeBitsIntoChars, and narrows
 * chars to bytes.
 */
using System;

namespace DordeNo.ursa.Extensions
{
	static class ArrayCharExtension
	{
		/// <summary>
		/// Each digit's value is masked to bitsPerChar bits and ORed into a two-byte window at
		/// bitPos, so the array must start zeroed; with 3 bits, '7' first lands as 0xE0 in
		/// bytes[0].
		/// </summary>
		public static byte[] DecodeCharsIntoBits(this char[] cArray, Int32 offset, UInt32 totalBits, UInt32 bitsPerChar)
		{
			byte[] bytes = new byte[(totalBits + 7) / 8];
			bytes.SetAll(0);
			UInt32 bitNum = 0;
			UInt32 byteIdx = 0;
			Int32 bitPos = 16 - (Int32)bitsPerChar;
			UInt32 mask = (1U << (Int32)bitsPerChar) - 1;
			for (Int32 i = offset; i < cArray.Length && bitNum < totalBits; i++, bitNum += bitsPerChar)
			{
				UInt16 c = (UInt16)(((UInt32)(cArray[i] - '0')) & mask);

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

		public static byte[] ToByteArray(this Char[] cArray)
		{
			byte[] data = new byte[cArray.Length];
			for (Int32 i = 0; i < cArray.Length; i++)
				data[i] = (byte)cArray[i];
			return data;
		}
	}
}
