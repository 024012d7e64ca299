/*
 * Handles the numeric token string. DecodeToken checks the trailing checksum and unpacks the
 * version, serial, encrypted seed, flags, expiration and two 15-bit hashes. Decrypt derives a key
 * from the password and device ID with GetEncryptionKey and verifies the result against the stored
 * seed hash. Export reverses DecodeToken, re-encrypting the seed under a new key. The string is a
 * version digit, 12 serial digits, 63 characters carrying 189 bits at 3 bits each, and 5 checksum
 * characters: 81 digits in all.
 */
using System;
using DordeNo.ursa.Extensions;
using System.Text;
using System.Text.RegularExpressions;

namespace DordeNo.ursa
{
	/// <summary>
	/// Provides a class for managing RSA SecurID tokens, version 2, produced by most
	/// modern and capable token software.
	/// 
	/// Description of the token ("SecurID token" or "software token") may be found here:
	///     http://en.wikipedia.org/wiki/Securid
	/// You may also peruse the publicly available RSA documents here:
	///     http://www.realtimeadmin.com/documents/securid/
	/// and
	///     http://www.emc.com/domains/rsa/index.htm?id=4121
	/// 
	/// RSA likes to call software tokens as SecurID tokens, SDTID tokens, SD tokens, 
	/// CT-KIP tokens (in all sorts of varying capitalization), and RAND tokens.
	/// </summary>
	public class SecurIdV2Token : SecurIdToken
	{
		/// <summary>
		/// Contains the hash of the decrypted seed in this token object.
		/// </summary>
		protected ushort _decryptedSeedHash;

		/// <summary>
		/// Contains the device ID hash for this token object.  If this field is zero then
		/// this token is device ID agnostic.  Note that this ordinarily would be called
		/// device ID, but RSA calls it a "serial number" secret (but it really has nothing
		/// to do with the serial number of this token, so that is why we call it a device
		/// ID).
		/// </summary>
		protected ushort _deviceIdHash;

		/// <summary>
		/// Defines the length (in characters) of the version portion of a V2 token.
		/// </summary>
		protected const int VerChars = 1;
		/// <summary>
		/// Defines the number of bits represented by each character in a V2 token.
		/// </summary>
		protected const int TokenBitsPerChar = 3;
		/// <summary>
		/// Defines the minimum number of bits in a V2 token.
		/// </summary>
		protected const int MinTokenBits = 189;
		/// <summary>
		/// Defines the maximum number of bits in a V2 token.
		/// </summary>
		protected const int MaxTokenBits = 255;
		/// <summary>
		/// Defines the maximum length of a V2 token string including dashes.
		/// </summary>
		protected const int MaxTokenChars = 85;
		/// <summary>
		/// Defines the minimum length of a V2 token string including optional
		/// trailing dashes.
		/// </summary>
		protected const int MinTokenChars = 81;
		/// <summary>
		/// Defines the length (in bits) of the checksum in a V2 token.
		/// </summary>
		protected const int ChecksumBits = 15;
		/// <summary>
		/// Defines the length (in characters) of the checksum in a V2 token.
		/// </summary>
		protected const int ChecksumChars = 5;
		/// <summary>
		/// Defines the length of the binary encoded portion of a V2 token.
		/// </summary>
		protected const int BinEncBits = 189;
		/// <summary>
		/// Defines the length (in characters) of the binary encoded portion of a V2 token.
		/// </summary>
		protected const int BinEncChars = 63;
		/// <summary>
		/// Initializes a new instance of the ursa.SecurIdV2Token object with default values.
		/// </summary>
		public SecurIdV2Token()
			: this(null)
		{
		}

		/// <summary>
		/// Constructor.  Initializes a new instance of the ursa.SecurIdV2Token object
		/// with default values.
		/// </summary>
		/// <param name="token">A SecurIdToken object to apply to the new instance.
		/// May be null.</param>
		public SecurIdV2Token(
			SecurIdToken token)
			: base(token)
		{
			// The base constructor copies only base fields, so the hashes come from a V2 source
			// here and are zero otherwise.
			_decryptedSeedHash = (token as SecurIdV2Token)?._decryptedSeedHash ?? 0;
			_deviceIdHash = (token as SecurIdV2Token)?._deviceIdHash ?? 0;
		}


		#region BASE METHODS

		public override void Decrypt(
			string pass, string devid)
		{
			if (IsEmpty)
				throw new InvalidOperationException("Cannot decrypt; no valid token has been loaded.");

			ushort deviceIdHash = 0;
			// Both values are normalised first: a value that is not required becomes empty, and a
			// required but blank one throws.
			devid = ValidateDeviceIDForDecryption(devid);
			pass = ValidatePasswordForDecryption(pass);

			// set up the password and device id hash as the key
			byte[] key = GetEncryptionKey(pass, devid, out deviceIdHash);

			if (key.Length > 16)
				throw new ursaException(
					ursaError.DecryptionFailed,
					"Hash key returned by GetV2HashKey is too long.");
			// A wrong device ID is reported before decrypting, by comparing its hash with the one
			// stored in the token.
			if (IsDeviceIdRequired && deviceIdHash != _deviceIdHash)
				throw new ursaException(
					ursaError.DeviceIdInvalid);

			// decrypt and check hash
			byte[] seed = ursaEncryption.AesECBDecrypt(key, EncryptedSeed);
			ushort hash = ursaEncryption.ComputeShortMAC(seed, 16);
			// Success is judged only by the MAC of the decrypted seed matching the stored seed
			// hash, so a wrong password shows up here as DecryptionFailed and no seed is kept.
			if (hash != _decryptedSeedHash)
				throw new ursaException(ursaError.DecryptionFailed);
			_decryptedSeed = seed;
		}


		public override string Export(
			string pass,
			string devid)
		{
			// Export needs the plain seed, because the seed is re-encrypted under the new password
			// and device ID.
			if (!HasDecryptedSeed)
				throw new ursaException(ursaError.TokenNeedsDecrypted);

			devid = ScrubDeviceID(devid);

			// validate presence of password or device ID
			ushort deviceIdHash = 0;
			// The prompt flags of this token itself follow the new password and device ID: set
			// when non-empty and cleared when empty, so they stay so for later exports and for
			// ToString.
			_bFlagPasswordPrompt = pass.Length > 0;
			_bFlagSnPrompt = devid.Length > 0;

			// build bit string
			StringBuilder sb = new StringBuilder();
			// The version character is always written as 2, and the serial is padded with null
			// characters to reach 13 characters in total.
			sb.Append("2");
			if (sb.Length < VerChars)
				sb.Append('\0', VerChars - sb.Length);
			sb.Append(this.Serial);
			if (sb.Length < VerChars + SerialChars)
				sb.Append('\0', VerChars + SerialChars - sb.Length);

			// 63 zeroed bytes hold the 189-bit payload: the seed in bits 0–127, flags in 128–143,
			// expiration in 144–157, the seed hash in 159–173 and the device ID hash in 174–188.
			// Bit 158 stays zero.
			byte[] bin = new byte[BinEncChars];
			bin.SetAll(0);	// set all to zero

			byte[] key = GetEncryptionKey(
				pass, devid, out deviceIdHash);
			byte[] crypt = ursaEncryption.AesECBEncrypt(key, DecryptedSeed);
			crypt.CopyTo(0, bin, 0,
				Math.Min(16, crypt.Length));

			// encode flags
			UInt16 flags = 0;
			// The flag bits mirror DecodeToken. Both low bits mark a 60-second interval, and
			// digits minus one sits in bits 6–8, so 6 digits encode as 5 << 6 = 0x140; lengths 1
			// to 8 fit.
			flags |= (ushort) (IntervalSeconds == 60 ? 0x3 : 0);
			flags |= (ushort) (IsLocalPin ? 0x8 : 0);
			flags |= (ushort) (IsPinRequiredForTokencode ? 0x10 : 0);
			flags |= (ushort) (((TokencodeLength - 1) << 6) & 0x1C0);
			flags |= (ushort) (UsesTimeDerivedSeeds ? 0x200 : 0);
			flags |= (ushort) (HasModeFlag ? 0x400 : 0);
			flags |= (ushort) (UsesAppDerivedSeeds ? 0x800 : 0);
			flags |= (ushort) (IsDeviceIdRequired ? 0x1000 : 0);
			flags |= (ushort) (IsPasswordRequired ? 0x2000 : 0);
			flags |= (ushort) (Has128BitKey ? 0x4000 : 0);

			bin.SetBits(
				16 * 8, 16, flags);

			// encode expiration
			bin.SetBits(16 * 8 + 16,
				14,
				ConvertToSecuridDate(ExpirationDate));

			bin.SetBits(16 * 8 + 16 + ChecksumBits,
				ChecksumBits,
				ursaEncryption.ComputeShortMAC(DecryptedSeed, 16));
			bin.SetBits(
				16 * 8 + 16 + ChecksumBits + ChecksumBits,
				ChecksumBits,
				deviceIdHash);

			// compute hash on the right-most 189 bits of bin to get the next checksum;
			// encode bin in characters
			sb.Append(bin.EncodeBitsIntoChars(BinEncBits, TokenBitsPerChar));

			// The final checksum is the short MAC over the 76 characters written so far (version,
			// serial and payload). It is stored in 15 bits as 5 more characters, making 81.
			byte[] hash = new byte[2];
			hash.SetBits(0, ChecksumBits, 
				ursaEncryption.ComputeShortMAC(
					sb.ToString().ToCharArray().ToByteArray(),
					sb.Length));
			sb.Append(hash.EncodeBitsIntoChars(
				ChecksumBits, TokenBitsPerChar));

			return sb.ToString();
		}


		protected override void DecodeToken(
			string token, int tokenNumber)
		{
			// validate general token format
			Regex rgx = new Regex(@"^(?<token>[0-9-]+)", RegexOptions.None);
			// Only the leading run of digits and dashes is taken. Dashes are group separators and
			// are dropped before the length check against 81 to 85 characters.
			Match m = rgx.Match(token);
			if (!m.Success)
				throw new ursaException(
					ursaError.TokenStringInvalid);
			token = m.Groups["token"].Value.Replace("-", "");
			if (token.Length < MinTokenChars || token.Length > MaxTokenChars)
				throw new ursaException(
					ursaError.TokenStringInvalid,
					String.Format("Length of token string is invalid.  Expected length {0} to {1} characters; actual length {2} characters.",
					MinTokenChars, MaxTokenChars, token.Length));

			// validate checksum
			byte[] checksum = token.DecodeCharsIntoBits(
				token.Length - ChecksumChars, ChecksumBits, TokenBitsPerChar);
			// The last 5 characters carry the checksum, which must equal the short MAC of all the
			// characters before them.
			ushort checksum_i = checksum.GetBits(0, ChecksumBits);
			ushort hash = ursaEncryption.ComputeShortMAC(
				token.ToCharArray().ToByteArray(),
				token.Length - ChecksumChars);
			if (checksum_i != hash)
				throw new ursaException(ursaError.ChecksumFailed);


			// populate basic properties
			_version = token[0] - '0';
			// The first digit is the version and the next 12 are the serial. The version later
			// decides which device ID characters GetEncryptionKey keeps.
			_sSerial = token.Substring(VerChars, SerialChars);
			_encryptedSeed = new byte[16];
			_encryptedSeed.SetAll(0);
			// The payload is decoded from character 13 as 63 × 3 = 189 bits. The first 16 bytes
			// are the encrypted seed and the 16 bits after them are the flags.
			byte[] bits = token.DecodeCharsIntoBits(
				SerialChars + VerChars, BinEncChars * TokenBitsPerChar, TokenBitsPerChar);
			bits.CopyTo(0, _encryptedSeed, 0,
				Math.Min(16, bits.Length));
			ushort flags = bits.GetBits(16 * 8, 16);

			// extended properties
			_iIntervalSeconds = ((flags & 3) != 0 ? 60 : 30);
			_bFlagLocalPin = ((flags & 8) != 0);
			_bFlagAddPin = ((flags & 16) != 0);
			// Three bits hold digits minus one: 0x140 >> 6 = 5, giving 6 digits.
			_iDigits = ((flags & 0x1C0) >> 6) + 1;
			_bFlagTimeDerivedSeeds = ((flags & 0x200) != 0);
			_bFlagMode = ((flags & 0x400) != 0);
			_bFlagAppDerivedSeeds = ((flags & 0x800) != 0);
			_bFlagSnPrompt = ((flags & 0x1000) != 0);
			_bFlagPasswordPrompt = ((flags & 0x2000) != 0);
			_bFlag128Bit = ((flags & 0x4000) != 0);

			// expiration date
			_dtExpiration = ConvertSecuridDate(bits.GetBits(16 * 8 + 16, 14));

			// decrypted seed hash
			_decryptedSeedHash = bits.GetBits((8 * 16) + 16 + ChecksumBits, ChecksumBits);
			_deviceIdHash = bits.GetBits((8 * 16) + 16 + ChecksumBits + ChecksumBits, ChecksumBits);
		}


		protected byte[] GetEncryptionKey(
			string pass,
			string devid,
			out ushort deviceIdHash)
		{
			// A fixed six-byte constant is appended after the password and device ID before
			// hashing.
			byte[] v2padding = {
				216, 245, 50, 83, 130, 137
			};

			// Device IDs are checked at full length, 32 characters or 40 for smartphone tokens,
			// before any characters are filtered out. Both callers scrub separators out of the ID
			// first.
			int deviceIdLen = (IsSmartPhone ? 40 : 32);
			if (devid.Length > 0 && devid.Length != deviceIdLen)
				throw new ArgumentException(
					String.Format("Expecting device ID of length 0 or {0}.", deviceIdLen), "devid");
			// The buffer holds the password bytes, the kept device ID characters and the constant.
			// For password "abc" and a 32-character hex ID it is 42 bytes, of which 41 are hashed.
			byte[] tok_SN = new byte[pass.Length + devid.Length + v2padding.Length + 1];
			int iLen = 0;

			tok_SN.SetAll(0);
			if (!String.IsNullOrWhiteSpace(pass))
			{
				pass.ToCharArray().ToByteArray().CopyTo(
					0, tok_SN, 0, pass.Length);
				iLen += pass.Length;
			}

			// must save part of pass and devid for hashing later
			int offset = iLen;

			// offset marks where the device ID starts, so its hash excludes the password.
			deviceIdHash = 0;
			if (!String.IsNullOrWhiteSpace(devid))
			{
				char[] devid_c = devid.ToCharArray();
				// device id should not be trimmed, but could have characters removed depending upon _version
				for (int j = 0; j < devid_c.Length; j++)
				{
					// Version 1 tokens drop digits, and later versions drop anything that is not
					// hexadecimal; kept characters are upper-cased.
					if (_version == 1 && Char.IsDigit(devid_c[j]))
						continue;	// skip digits
					if (_version >= 2 && !Uri.IsHexDigit(devid_c[j]))
						continue;	// skip non-hex digits
					tok_SN[iLen++] = (byte) Char.ToUpper(devid_c[j]);
				}
				deviceIdHash = ursaEncryption.ComputeShortMAC(tok_SN, offset, devid_c.Length);
			}

			v2padding.CopyTo(0, tok_SN, iLen, v2padding.Length);
			iLen += v2padding.Length;

			// hash the device id, password, and the public constant
			return ursaEncryption.ComputeMAC(tok_SN, iLen);
		}

		#endregion BASE METHODS





		/// <summary>
		/// A V2 token also needs an encrypted seed to count as loaded, so Decrypt refuses objects
		/// that only have a serial.
		/// </summary>
		public override bool IsEmpty { get { return base.IsEmpty || !HasEncryptedSeed; } }
	}

}
