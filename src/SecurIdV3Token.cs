/*
 * Handles the base64 token string. The decoded token is 291 bytes: the version 3, a password flag
 * and a device ID flag, a SHA-256 hash of the nonce and device ID, a SHA-256 hash of the nonce,
 * device ID and password, a 16-byte nonce, a 176-byte encrypted payload and a 32-byte MAC. The
 * payload holds the serial, seed, digits, interval, flags, birth and expiration. Its key scheme is
 * this library's own, since other programs' scheme is not known here: PBKDF2 with HMAC-SHA256 over
 * the password and the 48-byte device ID, salted with the nonce, gives an AES-256-CBC key for the
 * payload and an HMAC-SHA256 key for the MAC over all bytes before it. Payloads made by other
 * programs therefore do not open, though their device ID and password hashes are checked.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace DordeNo.ursa
{
	/// <summary>
	/// Provides a class for managing RSA SecurID tokens, version 3, given as base64
	/// strings, often inside a smartphone URL.
	/// </summary>
	public class SecurIdV3Token : SecurIdToken
	{
		/// <summary>
		/// Defines the length (in bytes) of a decoded V3 token.
		/// </summary>
		protected const int TokenBytes = 291;
		/// <summary>
		/// Defines the length (in bytes) of the device ID as it is hashed.
		/// </summary>
		protected const int DeviceIdBytes = 48;
		/// <summary>
		/// Defines the length (in bytes) of the payload.
		/// </summary>
		protected const int PayloadBytes = 176;
		/// <summary>
		/// Defines the offset of the payload in a decoded V3 token.
		/// </summary>
		protected const int PayloadOffset = 83;
		/// <summary>
		/// Defines the offset of the MAC in a decoded V3 token.
		/// </summary>
		protected const int MacOffset = PayloadOffset + PayloadBytes;

		/// <summary>
		/// Contains the SHA-256 hash of the nonce and the device ID.
		/// </summary>
		protected byte[] _deviceIdHash;
		/// <summary>
		/// Contains the SHA-256 hash of the nonce, the device ID and the password.
		/// </summary>
		protected byte[] _passwordHash;
		/// <summary>
		/// Contains the nonce that salts the hashes and keys of this token object.
		/// </summary>
		protected byte[] _nonce;
		/// <summary>
		/// Contains the encrypted payload of this token object.
		/// </summary>
		protected byte[] _encryptedPayload;
		/// <summary>
		/// Contains the MAC over every byte before it in the decoded token.
		/// </summary>
		protected byte[] _mac;

		/// <summary>
		/// Initializes a new instance of the ursa.SecurIdV3Token object with default values.
		/// </summary>
		public SecurIdV3Token()
			: this(null)
		{
		}

		/// <summary>
		/// Constructor.  Initializes a new instance of the ursa.SecurIdV3Token object
		/// with default values.
		/// </summary>
		/// <param name="token">A SecurIdToken object to apply to the new instance.
		/// May be null.</param>
		public SecurIdV3Token(
			SecurIdToken token)
			: base(token)
		{
			SecurIdV3Token v3 = token as SecurIdV3Token;
			_deviceIdHash = v3?._deviceIdHash;
			_passwordHash = v3?._passwordHash;
			_nonce = v3?._nonce;
			_encryptedPayload = v3?._encryptedPayload;
			_mac = v3?._mac;
		}


		#region BASE METHODS

		public override void Decrypt(
			string pass, string devid)
		{
			if (IsEmpty)
				throw new InvalidOperationException("Cannot decrypt; no valid token has been loaded.");

			devid = ValidateDeviceIDForDecryption(devid);
			pass = ValidatePasswordForDecryption(pass);

			byte[] devidBytes = GetDeviceIdBytes(devid);
			byte[] passBytes = Encoding.UTF8.GetBytes(pass);
			if (!CryptographicOperations.FixedTimeEquals(HashDeviceId(devidBytes), _deviceIdHash))
				throw new ursaException(ursaError.DeviceIdInvalid);
			if (!CryptographicOperations.FixedTimeEquals(HashPassword(devidBytes, passBytes), _passwordHash))
				throw new ursaException(ursaError.DecryptionFailed);

			// The payload opens only when the MAC over the token, made with the derived key,
			// matches the stored one.
			byte[] keys = DeriveKeys(passBytes, devidBytes);
			byte[] tok = BuildToken(_encryptedPayload, _mac);
			if (!CryptographicOperations.FixedTimeEquals(
				HMACSHA256.HashData(keys[32..], tok.AsSpan(0, MacOffset)), _mac))
				throw new ursaException(ursaError.DecryptionFailed);

			byte[] payload;
			using (Aes aes = Aes.Create())
			{
				aes.Key = keys[..32];
				payload = aes.DecryptCbc(_encryptedPayload, _nonce, PaddingMode.None);
			}

			_sSerial = Encoding.ASCII.GetString(payload, 0, 16).TrimEnd('\0');
			_decryptedSeed = payload[16..32];
			_iDigits = payload[32];
			_iIntervalSeconds = payload[33];
			_bFlagLocalPin = (payload[34] & 1) != 0;
			_bFlagAddPin = (payload[34] & 2) != 0;
			_bFlagTimeDerivedSeeds = (payload[34] & 4) != 0;
			_bFlagMode = (payload[34] & 8) != 0;
			_bFlagAppDerivedSeeds = (payload[34] & 16) != 0;
			_bFlag128Bit = (payload[34] & 32) != 0;
			_dtBirth = ConvertSecuridDate((ushort) ((payload[35] << 8) | payload[36]));
			_dtExpiration = ConvertSecuridDate((ushort) ((payload[37] << 8) | payload[38]));
		}


		public override string Export(
			string pass,
			string devid)
		{
			if (!HasDecryptedSeed)
				throw new ursaException(ursaError.TokenNeedsDecrypted);

			devid = ScrubDeviceID(devid);

			// As in SecurIdV2Token, the prompt flags follow the new password and device ID.
			_bFlagPasswordPrompt = pass.Length > 0;
			_bFlagSnPrompt = devid.Length > 0;

			byte[] devidBytes = GetDeviceIdBytes(devid);
			byte[] passBytes = Encoding.UTF8.GetBytes(pass);
			_nonce = RandomNumberGenerator.GetBytes(16);
			_deviceIdHash = HashDeviceId(devidBytes);
			_passwordHash = HashPassword(devidBytes, passBytes);

			// The plain payload mirrors what Decrypt reads; the bytes after the dates stay zero.
			byte[] payload = new byte[PayloadBytes];
			Encoding.ASCII.GetBytes(Serial, 0, Math.Min(16, Serial.Length), payload, 0);
			Array.Copy(DecryptedSeed, 0, payload, 16, Math.Min(16, DecryptedSeed.Length));
			payload[32] = (byte) TokencodeLength;
			payload[33] = (byte) IntervalSeconds;
			payload[34] = (byte) ((IsLocalPin ? 1 : 0) | (IsPinRequiredForTokencode ? 2 : 0)
				| (UsesTimeDerivedSeeds ? 4 : 0) | (HasModeFlag ? 8 : 0)
				| (UsesAppDerivedSeeds ? 16 : 0) | (Has128BitKey ? 32 : 0));
			ushort birth = _dtBirth.HasValue ? ConvertToSecuridDate(BirthDate) : (ushort) 0;
			ushort expiration = ConvertToSecuridDate(ExpirationDate);
			payload[35] = (byte) (birth >> 8);
			payload[36] = (byte) birth;
			payload[37] = (byte) (expiration >> 8);
			payload[38] = (byte) expiration;

			byte[] keys = DeriveKeys(passBytes, devidBytes);
			using (Aes aes = Aes.Create())
			{
				aes.Key = keys[..32];
				_encryptedPayload = aes.EncryptCbc(payload, _nonce, PaddingMode.None);
			}
			byte[] tok = BuildToken(_encryptedPayload, new byte[32]);
			_mac = HMACSHA256.HashData(keys[32..], tok.AsSpan(0, MacOffset));
			_mac.CopyTo(tok, MacOffset);

			return Uri.EscapeDataString(Convert.ToBase64String(tok));
		}


		protected override void DecodeToken(
			string token, int tokenNumber)
		{
			// Only the leading run of base64 and URL-escape characters is the token; a URL may go
			// on after it.
			Match m = new Regex(@"^(?<token>[A-Za-z0-9+/=%]+)", RegexOptions.None).Match(token);
			byte[] tok;
			try
			{
				tok = Convert.FromBase64String(Uri.UnescapeDataString(m.Groups["token"].Value));
			}
			catch (FormatException ex)
			{
				throw new ursaException(ursaError.TokenStringInvalid, "", ex);
			}
			if (tok.Length != TokenBytes)
				throw new ursaException(
					ursaError.TokenStringInvalid,
					String.Format("Length of decoded token is invalid.  Expected {0} bytes; actual {1} bytes.",
					TokenBytes, tok.Length));
			if (tok[0] != 3)
				throw new ursaException(ursaError.TokenVersionInvalid);

			_version = 3;
			_bFlagPasswordPrompt = tok[1] == 1;
			_bFlagSnPrompt = tok[2] == 1;
			_deviceIdHash = tok[3..35];
			_passwordHash = tok[35..67];
			_nonce = tok[67..PayloadOffset];
			_encryptedPayload = tok[PayloadOffset..MacOffset];
			_mac = tok[MacOffset..];
		}


		/// <summary>
		/// Lays out the decoded token from the fields of this token object, the given payload
		/// and the given MAC.
		/// </summary>
		protected byte[] BuildToken(
			byte[] payload, byte[] mac)
		{
			byte[] tok = new byte[TokenBytes];
			tok[0] = 3;
			tok[1] = (byte) (IsPasswordRequired ? 1 : 0);
			tok[2] = (byte) (IsDeviceIdRequired ? 1 : 0);
			_deviceIdHash.CopyTo(tok, 3);
			_passwordHash.CopyTo(tok, 35);
			_nonce.CopyTo(tok, 67);
			payload.CopyTo(tok, PayloadOffset);
			mac.CopyTo(tok, MacOffset);
			return tok;
		}


		/// <summary>
		/// Returns the device ID as ASCII, zero-filled to 48 bytes.
		/// </summary>
		protected byte[] GetDeviceIdBytes(
			string devid)
		{
			byte[] ret = new byte[DeviceIdBytes];
			Encoding.ASCII.GetBytes(devid, 0, Math.Min(DeviceIdBytes, devid.Length), ret, 0);
			return ret;
		}


		/// <summary>
		/// Returns the SHA-256 hash of the nonce and the device ID.
		/// </summary>
		protected byte[] HashDeviceId(
			byte[] devidBytes)
		{
			return SHA256.HashData([.. _nonce, .. devidBytes]);
		}


		/// <summary>
		/// Returns the SHA-256 hash of the nonce, the device ID and the password.
		/// </summary>
		protected byte[] HashPassword(
			byte[] devidBytes, byte[] passBytes)
		{
			return SHA256.HashData([.. _nonce, .. devidBytes, .. passBytes]);
		}


		/// <summary>
		/// Derives 64 bytes from the password and device ID: the payload key, then the MAC key.
		/// </summary>
		protected byte[] DeriveKeys(
			byte[] passBytes, byte[] devidBytes)
		{
			byte[] secret = [.. passBytes, .. devidBytes];
			return Rfc2898DeriveBytes.Pbkdf2(secret, _nonce, 1000, HashAlgorithmName.SHA256, 64);
		}

		#endregion BASE METHODS





		/// <summary>
		/// The serial and seed of a V3 token are inside its payload, so the token counts as
		/// loaded once a payload is held.
		/// </summary>
		public override bool IsEmpty { get { return _encryptedPayload == null; } }
	}

}
