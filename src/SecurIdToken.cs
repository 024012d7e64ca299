/*
 * Defines the shared state and operations of a token object. Parse and Load pick a concrete
 * subclass from the text, and subclasses fill the protected fields in DecodeToken. Decrypt turns
 * the encrypted seed into the decrypted seed, and ComputeTokencode derives the current code from
 * the decrypted seed, the serial and the time. The protected fields hold everything a subclass
 * reads or writes, while the public properties only read them. A token must be parsed before it is
 * decrypted, and decrypted before a tokencode is computed or, in SecurIdV2Token, before it is
 * exported. The conversion properties copy these fields between subclasses through the copy
 * constructor and ShallowCopyTo.
 */
using System;
using DordeNo.ursa.Extensions;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace DordeNo.ursa
{
	/// <summary>
	/// Provides a base class for managing RSA SecurID tokens.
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
	public abstract class SecurIdToken
	{

		/// <summary>
		/// Defines the number of characters containing the serial number.
		/// </summary>
		protected const int SerialChars = 12;

		/// <summary>
		/// Defines the token version of this token object.
		/// </summary>
		protected int _version;
		/// <summary>
		/// Contains the serial number of this token object.  Note that this value may
		/// not be left-zero-filled as usual so use the Serial property to get a 
		/// left-zero-filled serial number.
		/// </summary>
		protected string _sSerial;
		/// <summary>
		/// True if this is a smartphone token, false if it is not.
		/// </summary>
		protected bool _bIsSmartphone;
		/// <summary>
		/// Contains the encrypted seed of this token object.
		/// </summary>
		protected byte[] _encryptedSeed;
		/// <summary>
		/// Contains the decrypted seed of this token object.
		/// </summary>
		protected byte[] _decryptedSeed;
		/// <summary>
		/// Defines the token birth date of this token object.
		/// </summary>
		protected DateTime? _dtBirth;
		/// <summary>
		/// Defines the token expiration date of this token object.
		/// </summary>
		protected DateTime? _dtExpiration;
		/// <summary>
		/// Defines the number of seconds between new tokencodes generated for this 
		/// token object.  Valid values are 30 (two new tokens per minute) or 60 
		/// (one new token per minute).
		/// </summary>
		protected int _iIntervalSeconds;
		/// <summary>
		/// Defines whether the token expires on the device without server validation.
		/// </summary>
		protected bool _bFlagLocalPin;
		/// <summary>
		/// Defines whether this token object requires a PIN in addition to its 
		/// tokencode when used for authentication.
		/// </summary>
		protected bool _bFlagAddPin;
		/// <summary>
		/// Defines the number of digits in a tokencode produced by this token object.
		/// </summary>
		protected int _iDigits;
		/// <summary>
		/// Defines whether this token object uses time-derived seeds.
		/// </summary>
		protected bool _bFlagTimeDerivedSeeds;
		/// <summary>
		/// Defines whether this token object uses PIN Mode 0 if it requires a Mode flag.
		/// </summary>
		protected bool _bFlagMode;
		/// <summary>
		/// Defines whether this token object uses application-derived seeds.
		/// </summary>
		protected bool _bFlagAppDerivedSeeds;
		/// <summary>
		/// Defines whether a device ID is required to decrypt this token object.
		/// </summary>
		protected bool _bFlagSnPrompt;
		/// <summary>
		/// Defines whether a password is required to decrypt this token object.
		/// </summary>
		protected bool _bFlagPasswordPrompt;
		/// <summary>
		/// Defines whether this token object uses a 128-bit key.
		/// </summary>
		protected bool _bFlag128Bit;


		/// <summary>
		/// Defines a Regex object that matches one non-alphanumeric character.
		/// </summary>
		protected Regex _rgxNonAlphaNum = new Regex("[^0-9a-z]", RegexOptions.IgnoreCase | RegexOptions.Compiled);

		#region ABSTRACT METHODS

		/// <summary>
		/// When implemented by a child class, attempts to use the specified password and device ID to 
		/// decrypt this token object.  This method may not be called if the IsPasswordRequired 
		/// or IsDeviceIdRequired properties are true and their corresponding value parameter
		/// (pass and devid) is not an empty string or null.  It will raise an exception if this
		/// is the case.
		/// </summary>
		/// <param name="pass">A password to be used for decryption.  May be empty or 
		/// null if the corresponding flags are false in this empty token object.</param>
		/// <param name="devid">A device ID to be used for decryption.  May be empty or
		/// null if the corresponding flags are false in this empty token object.</param>
		public abstract void Decrypt(string pass, string devid);

		/// <summary>
		/// When implemented by a child class, creates an encoded string representation of 
		/// this token object, encrypting it with the specified parameters.
		/// </summary>
		/// <param name="pass">A password to use for encrypting this token object.  May be 
		/// an empty string or null even if the IsPasswordRequired flag is true in this
		/// token object.</param>
		/// <param name="devid">A device ID to use for encrypting this token object.  May
		/// be an empty string or null even if the IsDeviceIdRequired flag is true in 
		/// this token object.</param>
		/// <returns>An encoded string representation of this token object encrypted 
		/// with the specified parameters.</returns>
		public abstract string Export(string pass, string devid);

		/// <summary>
		/// When implemented by a child class, decodes a string representation of a token
		/// into a token object.
		/// </summary>
		/// <param name="token">A string containing the token.</param>
		/// <param name="tokenNumber">The number of the token in the specified string.  
		/// The first token is token zero.  If this parameter is less than zero then
		/// the first token is loaded.</param>
		protected abstract void DecodeToken(string token, int tokenNumber);

		#endregion ABSTRACT METHODS


		/// <summary>
		/// Constructor.  Initializes a new instance of the ursa.SecurIdToken object
		/// with default values.
		/// </summary>
		/// <param name="token">A SecurIdToken object to apply to the new instance.
		/// May be null.</param>
		protected SecurIdToken(
			SecurIdToken token)
		{
			// The defaults describe a plain token: a 60-second interval, 6 digits, no serial, no
			// seeds and every flag off. The empty serial is what IsEmpty reads as "nothing
			// loaded".
			_version = 0;
			_sSerial = "";
			_bIsSmartphone = false;
			_encryptedSeed = null;
			_decryptedSeed = null;
			_dtBirth = null;
			_dtExpiration = null;
			_iIntervalSeconds = 60;
			_bFlagLocalPin = false;
			_bFlagAddPin = false;
			_iDigits = 6;
			_bFlagTimeDerivedSeeds = false;
			_bFlagMode = false;
			_bFlagAppDerivedSeeds = false;
			_bFlagSnPrompt = false;
			_bFlagPasswordPrompt = false;
			_bFlag128Bit = false;

			// Copying after the defaults lets a source token override every base field. Subclass
			// constructors run after this one, so fields they set themselves replace rather than
			// inherit copied values.
			if (token != null)
				token.ShallowCopyTo(this);
		}



		/// <summary>
		/// Decodes a string representation of a SecurIdToken object.  Use static methods
		/// because the object returned may be a child class.
		/// </summary>
		/// <param name="token">A string containing the token.</param>
		public static SecurIdToken Parse(
			string token)
		{
			// A negative token number asks the decoder for the first token in the string.
			return Parse(token, -1);
		}


		/// <summary>
		/// Decodes a string representation of a SecurIdToken object.  Use static methods
		/// because the object returned may be a child class.
		/// </summary>
		/// <param name="token">A string containing the token.</param>
		/// <param name="tokenNumber">The number of the token in the specified string.  
		/// The first token is token zero.  If this parameter is less than zero then
		/// the first token is loaded.</param>
		public static SecurIdToken Parse(
			string token,
			int tokenNumber)
		{
			// iStart stays -1 until one of the recognised formats is found; it then marks where
			// the encoded token begins.
			int iStart = -1;
			bool bIsSdtid = false;
			// The longer marker is tried first because the shorter one is its prefix. Matching the
			// shorter one first would leave its extra characters at the start of the token text.
			string[] asIni = { "ctfData=3D", "ctfData=" };
			string sOriginal = token;
			SecurIdToken t;

			// try to find an INI section; first variation in sdtid file
			for (int i = 0; i < asIni.Length; i++)
			{
				// Matching ignores case using the current culture, so an upper-case marker is
				// found as well.
				int iTemp = token.IndexOf(asIni[i], StringComparison.CurrentCultureIgnoreCase);
				if (iTemp >= 0)
				{
					// Skips past the marker so the token text starts right after it.
					iStart = iTemp + asIni[i].Length;
					break;
				}
			}
			if (iStart < 0)
			{	// sdtid file without an INI section
				// Text without the key=value wrapper is recognised by its XML declaration.
				int iTemp = token.IndexOf("<?xml ", StringComparison.CurrentCultureIgnoreCase);
				if (iTemp >= 0)
				{
					// The XML declaration itself is kept, because the sdtid decoder receives the
					// text from that point on.
					iStart = iTemp;
					bIsSdtid = true;
				}
			}
			// Bare token strings begin with their version character: '1' or '2' for SecurIdV2Token
			// and 'A' for SecurIdV3Token. An empty string fails this index with an
			// IndexOutOfRangeException before any ursaException is raised.
			if (iStart < 0
				&& (token[0] == '1' || token[0] == '2' || token[0] == 'A')
				)
			{
				iStart = 0;
			}

			// Text before the token, such as file headers, is cut off so that every decoder sees
			// its token at index zero.
			if (iStart < 0)
				throw new ursaException(
					ursaError.TokenStringInvalid);
			else if (iStart > 0)
				token = token.Remove(0, iStart);

			// determine type
			t = null;
			// Only the sdtid decoder receives tokenNumber, because that text can hold several
			// tokens. The single-token string formats are always decoded as token zero.
			if (bIsSdtid)
			{
				t = new SecurIdSdtidToken();
				t.DecodeToken(token, tokenNumber);
			}
			else if (token[0] == '1' || token[0] == '2')
			{
				t = new SecurIdV2Token();
				t.DecodeToken(token, 0);
			}
			else if (token[0] == 'A')
			{
				t = new SecurIdV3Token();
				t.DecodeToken(token, 0);
			}
			else
				throw new ursaException(
					ursaError.TokenStringInvalid);


			// some smartphone tokens can be converted with just a little addl processing
			if (!bIsSdtid &&
				(sOriginal.StartsWith("com.rsa.securid.iphone://ctf", StringComparison.CurrentCultureIgnoreCase)
				|| sOriginal.StartsWith("com.rsa.securid://ctf", StringComparison.CurrentCultureIgnoreCase)
				|| sOriginal.StartsWith("http://127.0.0.1/securid/ctf", StringComparison.CurrentCultureIgnoreCase)))
			{
				t._bIsSmartphone = true;
			}

			return t;
		}



		/// <summary>
		/// Loads a physical file into this object.  Use static method because the object
		/// returned may be a child class.
		/// </summary>
		/// <param name="filename">The path to the token file to load.</param>
		public static SecurIdToken Load(string filename)
		{
			SecurIdToken t = null;

			try
			{
				// The StreamReader wraps this stream and disposes it when the using block ends.
				FileStream fs = File.OpenRead(filename);
				if (fs != null)
				{
					using(StreamReader s = new StreamReader(fs))
					{
						string tok = s.ReadToEnd();
						// The whole file is handed to Parse, which finds the token inside any
						// surrounding text and returns the first token.
						t = Parse(tok);
					}
				}
			}
			catch (ursaException)
			{
				// Parse errors are rethrown unchanged, so callers can still tell an invalid token
				// from an unreadable file.
				throw;
			}
			catch (Exception ex)
			{
				// Any other failure, such as a missing file or denied access, is wrapped as
				// FileReadFailed with the original exception as its inner exception.
				throw new ursaException(ursaError.FileReadFailed,
					"", ex);
			}
			return t;
		}


		/// <summary>
		/// Attempts to decrypt this token object using the specified device ID.  If the
		/// IsDeviceIdRequired flag is true in this token object then the specified device
		/// ID must be the device ID required for decryption using any valid password.
		/// </summary>
		/// <param name="pass">A password to be used in decryption.  Must be an empty string
		/// or null if the IsPasswordRequired flag is false in this empty token object.</param>
		public void Decrypt(string pass)
		{
			// An empty device ID passes validation only when IsDeviceIdRequired is false;
			// otherwise SecurIdV2Token's Decrypt throws DeviceIdRequired.
			Decrypt(pass, "");
		}



		/// <summary>
		/// Computes the tokencode given by this token at the specified time.
		/// </summary>
		/// <param name="time">The reference time at which to compute the tokencode.  
		/// Other calls to this method may need to be made to get the previous and 
		/// upcoming codes.</param>
		/// <returns>The tokencode at the specified time.</returns>
		public string ComputeTokencode(
			DateTime time)
		{
			// With the empty PIN, this overload throws PinRequired whenever
			// IsPinRequiredForTokencode is true.
			return ComputeTokencode(time, "");
		}



		/// <summary>
		/// Computes the tokencode given by this token at the specified time using the 
		/// specified PIN.
		/// </summary>
		/// <param name="time">The reference time at which to compute the tokencode.  
		/// Other calls to this method may need to be made to get the previous  and
		/// upcoming codes.</param>
		/// <param name="pin">PIN to use when calculating the tokencode.  May be an
		/// empty string or null if the IsLocalPin flag is false in this token object.</param>
		public string ComputeTokencode(
			DateTime time,
			string pin)
		{
			byte[] key, key1;
			byte[] bcdTime;
			int offset;
			uint byteval;
			string str;

			// A missing PIN matters only for tokens flagged to add one. Otherwise pin may be null,
			// because the later pin.Length check is short-circuited by the same flag.
			if (IsPinRequiredForTokencode && String.IsNullOrWhiteSpace(pin))
				throw new ursaException(ursaError.PinRequired);
			if (!HasDecryptedSeed)
				throw new ursaException(ursaError.TokenNeedsDecrypted);

			// round time down to next higher-order epoch
			time = time.ToUniversalTime();
			// Minutes are masked down to the start of the current block. With 60-second codes,
			// minute 47 (binary 101111) & ~3 gives 44, the start of a four-minute block; with
			// 30-second codes, & ~1 gives 46, the start of a two-minute block. The result is
			// packed into 8 BCD bytes for KeyFromBcdTime.
			bcdTime = (time.AddMinutes(
				(time.Minute & ~(IntervalSeconds == 60 ? 3 : 1)) - time.Minute).ToPackedBCD(8));

			// Five chained AES steps follow. Each step encrypts a time block built from 2, 3, 4, 5
			// and finally 8 BCD bytes, keyed by the previous result; the first step uses the
			// decrypted seed as its key. key and key1 alternate so that each step is keyed by the
			// block just produced.
			key = KeyFromBcdTime(bcdTime, 2);

			key = ursaEncryption.AesECBEncrypt(DecryptedSeed, key);
			key1 = KeyFromBcdTime(bcdTime, 3);

			key1 = ursaEncryption.AesECBEncrypt(key, key1);
			key = KeyFromBcdTime(bcdTime, 4);

			key = ursaEncryption.AesECBEncrypt(key1, key);
			key1 = KeyFromBcdTime(bcdTime, 5);

			key1 = ursaEncryption.AesECBEncrypt(key, key1);
			key = KeyFromBcdTime(bcdTime, 8);

			key = ursaEncryption.AesECBEncrypt(key1, key);
			// The final 16 bytes hold four 4-byte codes, one per interval in the block, and offset
			// picks the current one. At 60 seconds, minute 46 gives (46 & 3) << 2 = 8. At 30
			// seconds, minute 47 second 40 gives (1 << 3) | (1 << 2) = 12, while minute 46 second
			// 10 gives 0.
			offset = (IntervalSeconds == 60 ?
				(time.Minute & 3) << 2 :
				((time.Minute & 1) << 3) | ((time.Second < 30 ? 0 : 1) << 2));
			// The four bytes are read big-endian into an unsigned 32-bit value, so the decimal
			// string has up to 10 digits.
			byteval =
				(uint) key[offset + 0] << 24 |
				(uint) key[offset + 1] << 16 |
				(uint) key[offset + 2] << 8 |
				(uint) key[offset + 3] << 0;

			str = byteval.ToString();
			// Only the rightmost TokencodeLength digits are kept; for example, 4294967295 with 6
			// digits gives 967295.
			if (str.Length > TokencodeLength)
				str = str.Substring(str.Length - TokencodeLength);
			// The PIN is added digit by digit from the right, modulo 10 and without carries. Code
			// 123456 with PIN 1234 gives 124680. When the PIN is longer than the code, its leading
			// digits are ignored.
			if (IsPinRequiredForTokencode && pin.Length > 0)
			{
				char[] str_c = str.ToCharArray();

				for (int i = 0; i < pin.Length && i < str_c.Length; i++)
				{
					str_c[str_c.Length - 1 - i] = (char) ((((str_c[str_c.Length - 1 - i] - 48)
						+ (pin[pin.Length - 1 - i] - 48)) % 10) + 48);
				}

				str = new string(str_c);
			}

			return str;
		}


		/// <summary>
		/// Returns a human-readable, pseudo-XML representation of the token.  Any character data 
		/// that were stored in the token as an eight-bit character type will be EBCDIC encoded.
		/// </summary>
		public override string ToString()
		{
			// Each field goes on its own tab-separated line. Seeds appear in hex only when
			// present, and a token without an expiration shows DateTime.MaxValue.
			StringBuilder sb = new StringBuilder();

			sb.AppendFormat("Serial number:\t{0}{1}", Serial, Environment.NewLine);
			if (HasDecryptedSeed)
				sb.AppendFormat("Decrypted seed:\t{0}{1}", DecryptedSeed.ToHexString(), Environment.NewLine);
			if (HasEncryptedSeed)
				sb.AppendFormat("Encrypted seed:\t{0}{1}", EncryptedSeed.ToHexString(), Environment.NewLine);
			sb.AppendFormat("Password required:\t{0}{1}", IsPasswordRequired, Environment.NewLine);
			sb.AppendFormat("Device ID required:\t{0}{1}", IsDeviceIdRequired, Environment.NewLine);
			sb.AppendFormat("PIN required:\t{0}{1}", IsPinRequiredForTokencode, Environment.NewLine);
			sb.AppendFormat("Expiration date:\t{0}{1}", ExpirationDate, Environment.NewLine);
			sb.AppendFormat("Key length:\t{0}{1}", Has128BitKey ? "128" : "64", Environment.NewLine);
			sb.AppendFormat("Tokencode digits:\t{0}{1}", TokencodeLength, Environment.NewLine);
			sb.AppendFormat("Seconds per tokencode:\t{0}{1}", IntervalSeconds, Environment.NewLine);
			sb.AppendFormat("App-derived seeds:\t{0}{1}", UsesAppDerivedSeeds, Environment.NewLine);
			sb.AppendFormat("Time-derived seeds:\t{0}{1}", UsesTimeDerivedSeeds, Environment.NewLine);
			sb.AppendFormat("Local PIN:\t{0}{1}", IsLocalPin, Environment.NewLine);
			sb.AppendFormat("Mode:\t{0}{1}", HasModeFlag, Environment.NewLine);

			return sb.ToString();
		}


		/// <summary>
		/// Generates a byte array for encrpytion.  Byte array consists of 64 bits of 
		/// time BCD-encrypted and 64 bits of IN, padded with 0xaa and 0xbb.
		/// </summary>
		/// <param name="timeBCD">The BCD-encoded time, where the lowest-order epoch has 
		/// already been masked off.</param>
		/// <param name="byteCount">The number of bytes to use when encrypting.</param>
		protected byte[] KeyFromBcdTime(
			byte[] timeBCD, int byteCount)
		{
			// Builds a 16-byte block. Bytes 0–7 take the first byteCount BCD time bytes, with 0xaa
			// filling the rest; bytes 8–11 pack serial characters 4 to 11 two digits per byte;
			// bytes 12–15 are 0xbb. For serial 000123456789, the serial bytes are 0x23 0x45 0x67
			// 0x89.
			byte[] ret = new byte[16];
			int iOffset;

			// fill with 0xaa bytes
			for (int i = 0; i < 8; i++)
				ret[i] = 0xaa;

			// copy time bytes
			timeBCD.CopyTo(0, ret, 0, byteCount);

			// copy serial number; serial number has been validated as decimal digits at this point
			iOffset = 8;
			// Serial is left-zero-filled to at least SerialChars characters.
			for (int i = 4; i < SerialChars; i += 2, iOffset += 1)	// 4 is to skip type byte for version 2 tokens
				ret[iOffset] = (byte) (((Serial[i] - '0') << 4) | (Serial[i + 1] - '0'));

			// fill with 0xbb bytes
			for (int i = SerialChars; i < 16; i++)
				ret[i] = 0xbb;

			return ret;
		}


		/// <summary>
		/// Validates a device ID for decryption.
		/// </summary>
		/// <param name="deviceId">The device ID to validated.</param>
		/// <returns>The device ID to use for decryption.</returns>
		protected string ValidateDeviceIDForDecryption(
			string deviceId)
		{
			// When no device ID is required, any supplied value is discarded and the empty string
			// is returned, so it cannot affect the derived key. A required one is scrubbed, so
			// "ab-12 cd" becomes "AB12CD".
			if (IsDeviceIdRequired)
			{
				if (String.IsNullOrWhiteSpace(deviceId))
					throw new ursaException(ursaError.DeviceIdRequired);
				return ScrubDeviceID(deviceId);
			}
			else
				return "";
		}


		/// <summary>
		/// Validates a password for decryption.
		/// </summary>
		/// <param name="password">The password to validate.</param>
		/// <returns>The password to use for decryption.</returns>
		protected string ValidatePasswordForDecryption(
			string password)
		{
			// As with the device ID, a password is returned only when it is required; otherwise it
			// is replaced by the empty string. A required password is passed through untrimmed.
			if (IsPasswordRequired)
			{
				if (String.IsNullOrWhiteSpace(password))
					throw new ursaException(ursaError.PasswordRequired);
				return password;
			}
			else
				return "";
		}


		/// <summary>
		/// Converts a packed date to a DateTime object.
		/// </summary>
		/// <param name="securIdDate">The packed date.</param>
		/// <returns></returns>
		protected DateTime ConvertSecuridDate(
			ushort securIdDate)
		{
			// Dates count whole days from a fixed UTC epoch, so a stored value of 10 means ten
			// days after it. The ushort parameter limits dates to 65535 days after the epoch.
			return new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddDays(securIdDate);
		}


		/// <summary>
		/// Converts a DateTime object to a SecurID date.
		/// </summary>
		/// <param name="date">The DateTime object.</param>
		/// <returns></returns>
		protected ushort ConvertToSecuridDate(
			DateTime date)
		{
			// This is the inverse of ConvertSecuridDate. The cast truncates the fractional day, so
			// a time 4.5 days after the epoch gives 4.
			return (ushort) (date - new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalDays;
		}


		/// <summary>
		/// Removes non-alphanumeric characters from a device ID and makes sure it is
		/// upper-case.
		/// </summary>
		/// <param name="deviceId">The device ID to scrub.</param>
		protected string ScrubDeviceID(
			string deviceId)
		{
			// Letters and digits are kept regardless of case and then upper-cased using the
			// current culture.
			return _rgxNonAlphaNum.Replace(deviceId, "").ToUpper();
		}


		/// <summary>
		/// Applies the values of this instance to the specified token object.
		/// </summary>
		/// <param name="token">Token object to which this instance should copy 
		/// its values.  Should be a new, empty token object.</param>
		protected void ShallowCopyTo(
			SecurIdToken token)
		{
			if (token == null)
				throw new ArgumentNullException(nameof(token));

			// The seed arrays are assigned, not cloned, so both objects share the same byte arrays
			// afterwards. Fields declared only in subclasses are not copied.
			token._version = this._version;
			token._sSerial = this._sSerial;
			token._bIsSmartphone = this._bIsSmartphone;
			token._encryptedSeed = this._encryptedSeed;
			token._decryptedSeed = this._decryptedSeed;
			token._dtBirth = this._dtBirth;
			token._dtExpiration = this._dtExpiration;
			token._iIntervalSeconds = this._iIntervalSeconds;
			token._bFlagLocalPin = this._bFlagLocalPin;
			token._bFlagAddPin = this._bFlagAddPin;
			token._iDigits = this._iDigits;
			token._bFlagTimeDerivedSeeds = this._bFlagTimeDerivedSeeds;
			token._bFlagMode = this._bFlagMode;
			token._bFlagAppDerivedSeeds = this._bFlagAppDerivedSeeds;
			token._bFlagSnPrompt = this._bFlagSnPrompt;
			token._bFlagPasswordPrompt = this._bFlagPasswordPrompt;
			token._bFlag128Bit = this._bFlag128Bit;
		}




		/// <summary>
		/// A token counts as empty until a decoder sets a serial; SecurIdV2Token also requires an
		/// encrypted seed.
		/// </summary>
		public virtual bool IsEmpty { get { return _sSerial.Length == 0; } }

		/// <summary>
		/// Returns the token serial number.
		/// </summary>
		public string Serial { get { return _sSerial.PadLeft(SerialChars, '0'); } }

		/// <summary>
		/// Returns the encrypted seed.
		/// </summary>
		public byte[] EncryptedSeed { get { return _encryptedSeed; } }

		/// <summary>
		/// Returns true if this token object has an encrypted seed, false if it does not.
		/// </summary>
		public bool HasEncryptedSeed { get { return EncryptedSeed != null && EncryptedSeed.Length != 0; } }

		/// <summary>
		/// Returns the decrypted seed.
		/// </summary>
		public byte[] DecryptedSeed { get { return _decryptedSeed; } }

		/// <summary>
		/// Returns true if this token object has a decrypted seed, false if it does not.
		/// </summary>
		public bool HasDecryptedSeed { get { return DecryptedSeed != null && DecryptedSeed.Length != 0; } }

		/// <summary>
		/// Returns the version of this token object.
		/// </summary>
		public int Version { get { return _version; } }

		/// <summary>
		/// Returns whether this token object uses application-derived seeds.
		/// </summary>
		public bool UsesAppDerivedSeeds { get { return _bFlagAppDerivedSeeds; } }

		/// <summary>
		/// Returns whether this token object uses time-derived seeds.
		/// </summary>
		public bool UsesTimeDerivedSeeds { get { return _bFlagTimeDerivedSeeds; } }

		/// <summary>
		/// Returns whether this token object uses PIN Mode 0.
		/// </summary>
		public bool HasModeFlag { get { return _bFlagMode; } }

		/// <summary>
		/// Returns whether this token object uses a 128-bit key.
		/// </summary>
		public bool Has128BitKey { get { return _bFlag128Bit; } }

		/// <summary>
		/// Returns whether a device ID is required to decrypt this token object.
		/// </summary>
		public bool IsDeviceIdRequired { get { return _bFlagSnPrompt; } }

		/// <summary>
		/// Returns whether a password is required to decrypt this token object.
		/// </summary>
		public bool IsPasswordRequired { get { return _bFlagPasswordPrompt; } }

		/// <summary>
		/// Returns whether this token object requires a PIN in addition to its tokencode
		/// for authentication.
		/// </summary>
		public bool IsPinRequiredForTokencode { get { return _bFlagAddPin; } }

		/// <summary>
		/// Returns whether this is a smartphone soft token.
		/// </summary>
		public bool IsSmartPhone { get { return _bIsSmartphone; } }

		/// <summary>
		/// Returns whether this token object expires on the device without server 
		/// validation.
		/// </summary>
		public bool IsLocalPin { get { return _bFlagLocalPin; } }

		/// <summary>
		/// Returns the number of digits in a tokencode produced by this token object.
		/// </summary>
		public int TokencodeLength { get { return _iDigits; } }

		/// <summary>
		/// Returns the number seconds between new tokencodes produced by this token object.
		/// </summary>
		public int IntervalSeconds { get { return _iIntervalSeconds; } }


		/// <summary>
		/// Returns the expiration date of this token object or DateTime.MaxValue if it 
		/// expires never.
		/// </summary>
		public DateTime ExpirationDate
		{
			get
			{
				// A missing expiration reads as DateTime.MaxValue, meaning no expiry.
				if (!_dtExpiration.HasValue) return DateTime.MaxValue;
				else return _dtExpiration.Value;
			}
		}


		/// <summary>
		/// Returns the birth date of this token object or DateTime.MinValue if it has no
		/// birth date.
		/// </summary>
		public DateTime BirthDate
		{
			get
			{
				// A missing birth date reads as DateTime.MinValue.
				if (!_dtBirth.HasValue) return DateTime.MinValue;
				else return _dtBirth.Value;
			}
		}

		/// <summary>
		/// Returns this object cast as a ursa.SecurIdV2Token object if it is an object of
		/// that type, or creates and copies values to a new ursa.SecurIdV2Token object.
		/// </summary>
		public SecurIdV2Token AsV2Token
		{
			get
			{
				// A conversion builds a new object through the copy constructor, which copies only
				// base fields. The new SecurIdV2Token therefore starts with zero seed and device
				// ID hashes.
				if (this is SecurIdV2Token) return (SecurIdV2Token) this;
				else return new SecurIdV2Token(this);
			}
		}


		/// <summary>
		/// Returns this object cast as a ursa.SecurIdV3Token object if it is an object of
		/// that type, or creates and copies values to a new ursa.SecurIdV3Token object.
		/// </summary>
		public SecurIdV3Token AsV3Token
		{
			get
			{
				if (this is SecurIdV3Token) return (SecurIdV3Token) this;
				else return new SecurIdV3Token(this);
			}
		}


		/// <summary>
		/// Returns this object cast as a ursa.SecurIdSdtidToken object if it is an object of
		/// that type, or creates and copies values to a new ursa.SecurIdSdtidToken object.
		/// </summary>
		public SecurIdSdtidToken AsSdtidToken
		{
			get
			{
				if (this is SecurIdSdtidToken) return (SecurIdSdtidToken) this;
				else return new SecurIdSdtidToken(this);
			}
		}
	}

}
