/*
 * The AES primitives the token classes call: single-key AES-128 in ECB mode without padding, and
 * a Davies-Meyer style hash built from it. ComputeMAC absorbs 16-byte blocks into a state that
 * starts as 0xFF bytes, pads an odd block count with a zero block, absorbs the length in bits and
 * finishes by encrypting the state with itself. ComputeShortMAC keeps the top 15 bits of that hash.
 */
using System;
using System.Security.Cryptography;

namespace DordeNo.ursa
{
	/// <summary>
	/// Provides the encryption and hashing used by the token classes.
	/// </summary>
	public static class ursaEncryption
	{
		/// <summary>
		/// Encrypts data with AES in ECB mode without padding.
		/// </summary>
		/// <param name="key">The 128-bit key.</param>
		/// <param name="data">The data, a whole number of 16-byte blocks.</param>
		/// <returns>The encrypted data.</returns>
		public static byte[] AesECBEncrypt(
			byte[] key, byte[] data)
		{
			using (Aes aes = Aes.Create())
			{
				aes.Key = key;
				return aes.EncryptEcb(data, PaddingMode.None);
			}
		}

		/// <summary>
		/// Decrypts data with AES in ECB mode without padding.
		/// </summary>
		/// <param name="key">The 128-bit key.</param>
		/// <param name="data">The data, a whole number of 16-byte blocks.</param>
		/// <returns>The decrypted data.</returns>
		public static byte[] AesECBDecrypt(
			byte[] key, byte[] data)
		{
			using (Aes aes = Aes.Create())
			{
				aes.Key = key;
				return aes.DecryptEcb(data, PaddingMode.None);
			}
		}

		/// <summary>
		/// Computes the 16-byte hash of the first length bytes of data.
		/// </summary>
		/// <param name="data">The data to hash.</param>
		/// <param name="length">The number of bytes to hash.</param>
		/// <returns>The 16-byte hash.</returns>
		public static byte[] ComputeMAC(
			byte[] data, int length)
		{
			byte[] state = new byte[16];
			byte[] block = new byte[16];
			int offset = 0;
			int blocks = 0;

			for (int i = 0; i < 16; i++)
				state[i] = 0xff;

			// Every block but the last is absorbed whole and counted; the last 1 to 16 bytes are
			// zero-filled, and an odd count adds one zero block.
			for (; length - offset > 16; offset += 16, blocks++)
			{
				Array.Copy(data, offset, block, 0, 16);
				Absorb(state, block);
			}
			Array.Clear(block);
			Array.Copy(data, offset, block, 0, length - offset);
			Absorb(state, block);
			if ((blocks & 1) != 0)
			{
				Array.Clear(block);
				Absorb(state, block);
			}

			// The length in bits ends the input as a big-endian number.
			Array.Clear(block);
			long bits = (long) length * 8;
			for (int i = 15; i >= 0 && bits != 0; i--, bits >>= 8)
				block[i] = (byte) bits;
			Absorb(state, block);

			Absorb(state, state);
			return state;
		}

		/// <summary>
		/// Computes the 15-bit hash of the first length bytes of data.
		/// </summary>
		/// <param name="data">The data to hash.</param>
		/// <param name="length">The number of bytes to hash.</param>
		/// <returns>The top 15 bits of the 16-byte hash.</returns>
		public static ushort ComputeShortMAC(
			byte[] data, int length)
		{
			byte[] hash = ComputeMAC(data, length);
			return (ushort) ((hash[0] << 7) | (hash[1] >> 1));
		}

		/// <summary>
		/// Computes the 15-bit hash of length bytes of data starting at offset.
		/// </summary>
		/// <param name="data">The data to hash.</param>
		/// <param name="offset">The index of the first byte to hash.</param>
		/// <param name="length">The number of bytes to hash.</param>
		/// <returns>The top 15 bits of the 16-byte hash.</returns>
		public static ushort ComputeShortMAC(
			byte[] data, int offset, int length)
		{
			byte[] part = new byte[length];
			Array.Copy(data, offset, part, 0, length);
			return ComputeShortMAC(part, length);
		}

		/// <summary>
		/// Replaces state with the encryption of state under key, XORed with state.
		/// </summary>
		private static void Absorb(
			byte[] state, byte[] key)
		{
			byte[] enc = AesECBEncrypt(key, state);
			for (int i = 0; i < 16; i++)
				state[i] ^= enc[i];
		}
	}
}
