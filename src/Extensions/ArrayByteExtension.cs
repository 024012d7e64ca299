/*
 * Static byte-array helpers that read and write runs of bits most-significant-bit first, turn bits
 * into digit characters, and fill, copy, compare and hex-print arrays. Bit 0 is the top bit of
 * element 0, and GetBits, SetBits and EncodeBitsIntoChars all walk bits in that order, moving to
 * the next byte after eight bits.
 */
using System;
using System.Linq;

namespace DordeNo.ursa.Extensions
{
	static class ArrayByteExtension
	{
		// Bit #s starting at 0
		public static UInt16 GetBits(this byte[] data, UInt32 startBit, Int32 totalBits)
		{
			if (totalBits < 0 || totalBits > sizeof(UInt16) * 8)
				throw new ArgumentException($"Bits to be retrieved must be between 0 and {sizeof(UInt16) * 8}.", nameof(totalBits));
			if (totalBits == 0)
				return 0;

			UInt16 bits = 0;
			UInt32 curByte = startBit / 8;
			startBit %= 8;

			if (curByte >= data.Length)
				throw new ArgumentOutOfRangeException($"Starting bit position {startBit} is out of range of the available bits (0-{data.Length * 8 - 1}).", nameof(startBit));

			for (Int32 bitCount = 0; bitCount < totalBits && curByte < data.Length; bitCount++)
			{
				bits <<= 1;
				// Shifting the byte left by the bit offset brings the wanted bit to the top, where
				// 0x80 tests it.
				if (((data[curByte] << (Byte)(startBit)) & 0x80) > 0) bits |= 1;
				if (++startBit == 8)
				{
					startBit = 0;
					++curByte;
				}
			}

			return bits;
		}

		/// <summary>
		/// Writes the low totalBits bits of val from startBit on, setting or clearing each bit and
		/// leaving the others untouched; startBit 4, totalBits 4, val 0xA turns data[0] 0xFF into
		/// 0xFA.
		/// </summary>
		public static void SetBits(this byte[] data, UInt32 startBit, Int32 totalBits, UInt32 val)
		{
			const Int32 bits = sizeof(UInt32) * 8;
			UInt32 curByte = startBit / 8;
			startBit %= 8;

			if (curByte >= data.Length)
				throw new ArgumentOutOfRangeException($"Starting bit position {startBit} is out of range of the available bits (0-{data.Length * 8 - 1}).", nameof(startBit));

			// Moving the wanted bits to the top of the 32-bit value drops any higher ones, so each
			// pass tests bit 31 and then shifts left.
			val <<= bits - totalBits;

			for (Int32 bitCount = 0; bitCount < totalBits && curByte < data.Length; bitCount++)
			{
				if ((val & (1 << (bits - 1))) > 0) data[curByte] |=  (Byte)(1 << (7 - (Int32)startBit));
				else                                       data[curByte] &= (Byte)~(1 << (7 - (Int32)startBit));
				val <<= 1;
				if (++startBit == 8)
				{
					startBit = 0;
					++curByte;
				}
			}
		}

		/// <summary>
		/// Emits ceil(totalBits / bitsPerChar) digits through a 16-bit window over data[bitNum] and
		/// the next byte; with 3 bits per digit bitPos runs 13, 10, 7, 4, 1, then -2 becomes 6 on
		/// the next byte, so the sixth digit covers bits 15 to 17.
		/// </summary>
		public static string EncodeBitsIntoChars(this byte[] data, UInt32 totalBits, UInt32 bitsPerChar)
		{
			Char[] arr = new Char[(Int32)Math.Ceiling((Double)totalBits / bitsPerChar)];
			UInt32 bitNum = 0;
			Int32 idx = 0;
			Int32 bitPos = 16 - (Int32)bitsPerChar;
			for (UInt32 bitOffset = 0; bitOffset < totalBits; idx++)
			{
				UInt16 s = (UInt16)(((UInt32)data[bitNum] << 8) | (bitNum + 1 < data.Length ? data[bitNum + 1] : (Byte)0));
				arr[idx] = (Char)((((s >> bitPos) & ((1 << (Int32)bitsPerChar) - 1)) + '0'));
				bitPos -= (Int32)bitsPerChar;
				if (bitPos < 0)
				{
					bitPos += 8;
					bitNum++;
				}
				bitOffset += bitsPerChar;
			}
			return new string(arr, 0, idx);
		}

		public static Char[] ToCharArray(this byte[] data, Int32 offset, Int32 count)
		{
			if (offset + count > data.Length)
				throw new ArgumentException("The offset + count is greater than the length of the source array.");
			Char[] arr = new Char[count];
			for (Int32 i = 0; i < count; i++)
				arr[i] = (Char)data[offset + i];
			return arr;
		}

		public static string ToHexString(this byte[] data)
		{
			if (data.Length == 0)
				return "";
			// Each byte becomes two lowercase hex digits, so {0x0A, 0xFF} gives "0aff".
			return String.Join("", data.ToList<byte>().ConvertAll<String>(b => String.Format("{0:x2}", b)));
		}

		public static void SetAll(this byte[] data, byte val)
		{
			SetAll(data, val, -1, -1);
		}

		/// <summary>
		/// A negative start means 0 and a negative count means the rest of the array.
		/// </summary>
		public static void SetAll(this byte[] data, byte val, Int32 start, Int32 count)
		{
			if (start < 0) start = 0;
			if (count < 0) count = data.Length - start;
			if (start + count > data.Length)
				throw new ArgumentException("The value of start + count must be less than or equal to the length of data.");
			for (Int32 i = 0; i < count; i++)
				data[i + start] = val;
		}

		public static void CopyTo(this byte[] src, Int32 srcOffset, byte[] dest, Int32 destOffset, Int32 count)
		{
			if (dest == null)
				throw new ArgumentNullException("dest");
			if (srcOffset + count > src.Length)
				throw new ArgumentException("The srcOffset + count is greater than the length of the source array.");
			if (destOffset + count > dest.Length)
				throw new ArgumentException("The destOffset + count is greater than the length of the destination array.");
			for (Int32 i = 0; i < count; i++)
				dest[destOffset + i] = src[srcOffset + i];
		}

		public static Int32 CompareTo(this byte[] src, byte[] other, Int32 count)
		{
			return CompareTo(src, 0, other, 0, count);
		}

		/// <summary>
		/// Compares bytes as unsigned values in order and returns the sign of the first difference;
		/// a null other gives 1.
		/// </summary>
		public static Int32 CompareTo(this byte[] src, Int32 srcOffset, byte[] other, Int32 otherOffset, Int32 count)
		{
			if (other == null)
				return 1;
			if (srcOffset + count > src.Length)
				throw new ArgumentException("The srcOffset + count is greater than the length of the source array.");
			if (otherOffset + count > other.Length)
				throw new ArgumentException("The otherOffset + count is greater than the length of the other array.");
			for (Int32 i = 0; i < count; i++)
			{
				if (src[srcOffset + i] > other[otherOffset + i]) return 1;
				if (src[srcOffset + i] < other[otherOffset + i]) return -1;
			}
			return 0;
		}
	}
}
