/*
 * Packs a date and time into at least six bytes of packed decimal: the year in two bytes, then
 * month, day, hour and minute, with zeros after.
 */
using System;
namespace DordeNo.ursa.Extensions
{
	static class DateTimeExtension
	{
		public static byte[] ToBCDFormat(this DateTime dt)
		{
			return ToPackedBCD(dt, -1);
		}

		/// <summary>
		/// A negative byteCount picks the default of 6; 2024-03-15 14:07 gives 0x20 0x24 0x03 0x15
		/// 0x14 0x07.
		/// </summary>
		public static byte[] ToPackedBCD(this DateTime dt, Int32 byteCount)
		{
			if (byteCount < 0)
				byteCount = 6;
			else if (byteCount < 6)
				throw new ArgumentOutOfRangeException(nameof(byteCount), "Byte count must be at least 6.");

			byte[] data = new byte[byteCount];
			// we have 6 bytes of actual information
			byte[] bcd = dt.Year.ToPackedBCD();
			Array.Copy(bcd, 0, data, 0, Math.Min(bcd.Length, 2));
			bcd = dt.Month.ToPackedBCD();
			data[2] = bcd[0];
			bcd = dt.Day.ToPackedBCD();
			data[3] = bcd[0];
			bcd = dt.Hour.ToPackedBCD();
			data[4] = bcd[0];
			bcd = dt.Minute.ToPackedBCD();
			data[5] = bcd[0];
			for (int i = 6; i < byteCount; i++)
				data[i] = 0;
			return data;
		}
	}
}
