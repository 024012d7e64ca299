/*
 * Handles the XML token file. DecodeToken reads one TKN element of a TKNBatch, taking each field
 * from the TKN or, where it is absent, from the TKNHeader's Def field of the same name. The seed
 * key scheme is this library's own, since other programs' scheme is not known here: the key is
 * ComputeMAC of the header's Secret followed by the password, the seed is AES-decrypted with it,
 * and ComputeMAC of the key, the serial and the seed must equal the token's TokenMAC. The device ID
 * plays no part, and files made by other programs therefore do not decrypt.
 */
using System;
using System.Globalization;
using System.Text;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Linq;

namespace DordeNo.ursa
{
	/// <summary>
	/// Provides a class for managing RSA SecurID tokens stored in XML .sdtid files, the
	/// only format that may hold several tokens.
	/// </summary>
	public class SecurIdSdtidToken : SecurIdToken
	{
		/// <summary>
		/// Defines the format of the dates in an sdtid file.
		/// </summary>
		protected const string DateFormat = "yyyy/MM/dd";

		/// <summary>
		/// Contains the header's secret, which goes into the seed key.
		/// </summary>
		protected byte[] _secret;
		/// <summary>
		/// Contains the token's MAC, which checks the decrypted seed.
		/// </summary>
		protected byte[] _tokenMac;

		/// <summary>
		/// Initializes a new instance of the ursa.SecurIdSdtidToken object with default values.
		/// </summary>
		public SecurIdSdtidToken()
			: this(null)
		{
		}

		/// <summary>
		/// Constructor.  Initializes a new instance of the ursa.SecurIdSdtidToken object
		/// with default values.
		/// </summary>
		/// <param name="token">A SecurIdToken object to apply to the new instance.
		/// May be null.</param>
		public SecurIdSdtidToken(
			SecurIdToken token)
			: base(token)
		{
			_secret = (token as SecurIdSdtidToken)?._secret;
			_tokenMac = (token as SecurIdSdtidToken)?._tokenMac;
		}


		#region BASE METHODS

		public override void Decrypt(
			string pass, string devid)
		{
			if (IsEmpty)
				throw new InvalidOperationException("Cannot decrypt; no valid token has been loaded.");

			// An sdtid file carries no password flag, so the password is used as given.
			byte[] key = GetSeedKey(_secret, pass ?? "");
			byte[] seed = ursaEncryption.AesECBDecrypt(key, EncryptedSeed);
			if (!CryptographicOperations.FixedTimeEquals(GetTokenMac(key, seed), _tokenMac))
				throw new ursaException(ursaError.DecryptionFailed);
			_decryptedSeed = seed;
		}


		public override string Export(
			string pass,
			string devid)
		{
			if (!HasDecryptedSeed)
				throw new ursaException(ursaError.TokenNeedsDecrypted);

			byte[] secret = RandomNumberGenerator.GetBytes(16);
			byte[] key = GetSeedKey(secret, pass ?? "");

			XElement batch = new XElement("TKNBatch",
				new XElement("TKNHeader",
					new XElement("Secret", Convert.ToBase64String(secret)),
					new XElement("DefBirth", BirthDate.ToString(DateFormat, CultureInfo.InvariantCulture)),
					new XElement("DefDeath", ExpirationDate.ToString(DateFormat, CultureInfo.InvariantCulture)),
					new XElement("DefDigits", TokencodeLength),
					new XElement("DefInterval", IntervalSeconds),
					new XElement("DefMode", HasModeFlag ? 1 : 0),
					new XElement("DefAddPIN", IsPinRequiredForTokencode ? 1 : 0),
					new XElement("DefLocalPIN", IsLocalPin ? 1 : 0),
					new XElement("DefTimeDerivedSeeds", UsesTimeDerivedSeeds ? 1 : 0),
					new XElement("DefAppDerivedSeeds", UsesAppDerivedSeeds ? 1 : 0)),
				new XElement("TKN",
					new XElement("SN", Serial),
					new XElement("Seed", "=" + Convert.ToBase64String(ursaEncryption.AesECBEncrypt(key, DecryptedSeed))),
					new XElement("TokenMAC", Convert.ToBase64String(GetTokenMac(key, DecryptedSeed)))));

			// Parse recognises the format by its XML declaration.
			return "<?xml version=\"1.0\"?>" + Environment.NewLine + batch.ToString();
		}


		protected override void DecodeToken(
			string token, int tokenNumber)
		{
			try
			{
				XmlDocument doc = new XmlDocument();
				doc.LoadXml(token);
				XmlNode header = doc.SelectSingleNode("/TKNBatch/TKNHeader");
				XmlNodeList tkns = doc.SelectNodes("/TKNBatch/TKN");
				if (header == null || tkns.Count == 0)
					throw new ursaException(ursaError.XmlInvalid);
				if (tokenNumber < 0)
					tokenNumber = 0;
				if (tokenNumber >= tkns.Count)
					throw new ursaException(ursaError.SdtidMultipleTokens,
						String.Format("Token {0} was asked for; the file holds {1} tokens.", tokenNumber, tkns.Count));
				XmlNode tkn = tkns[tokenNumber];

				if (tkn["SN"] == null || tkn["Seed"] == null)
					throw new ursaException(ursaError.XmlInvalid);
				_sSerial = tkn["SN"].InnerText.Trim();
				_encryptedSeed = Convert.FromBase64String(tkn["Seed"].InnerText.Trim().TrimStart('='));
				_secret = Convert.FromBase64String(header["Secret"]?.InnerText ?? "");
				_tokenMac = Convert.FromBase64String(tkn["TokenMAC"]?.InnerText ?? "");

				// Each field falls back to the header's default of the same name.
				string birth = GetField(tkn, header, "Birth");
				string death = GetField(tkn, header, "Death");
				string digits = GetField(tkn, header, "Digits");
				string interval = GetField(tkn, header, "Interval");
				if (birth != null) _dtBirth = ParseDate(birth);
				if (death != null) _dtExpiration = ParseDate(death);
				if (digits != null) _iDigits = Int32.Parse(digits, CultureInfo.InvariantCulture);
				if (interval != null) _iIntervalSeconds = Int32.Parse(interval, CultureInfo.InvariantCulture);
				_bFlagMode = GetField(tkn, header, "Mode") == "1";
				_bFlagAddPin = GetField(tkn, header, "AddPIN") == "1";
				_bFlagLocalPin = GetField(tkn, header, "LocalPIN") == "1";
				_bFlagTimeDerivedSeeds = GetField(tkn, header, "TimeDerivedSeeds") == "1";
				_bFlagAppDerivedSeeds = GetField(tkn, header, "AppDerivedSeeds") == "1";
				_bFlag128Bit = true;
			}
			catch (XmlException ex)
			{
				throw new ursaException(ursaError.XmlInvalid, "", ex);
			}
			catch (FormatException ex)
			{
				throw new ursaException(ursaError.XmlInvalid, "", ex);
			}
		}


		/// <summary>
		/// Returns the trimmed text of the named field of the token, or of the header's Def field
		/// of that name, or null if neither is present.
		/// </summary>
		protected string GetField(
			XmlNode tkn, XmlNode header, string name)
		{
			return (tkn[name] ?? header["Def" + name])?.InnerText.Trim();
		}


		/// <summary>
		/// Reads a date of the file as UTC.
		/// </summary>
		protected DateTime ParseDate(
			string date)
		{
			return DateTime.ParseExact(date, DateFormat, CultureInfo.InvariantCulture,
				DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
		}


		/// <summary>
		/// Returns the seed key: the MAC of the secret followed by the password's bytes.
		/// </summary>
		protected byte[] GetSeedKey(
			byte[] secret, string pass)
		{
			byte[] data = [.. secret, .. Encoding.UTF8.GetBytes(pass)];
			return ursaEncryption.ComputeMAC(data, data.Length);
		}


		/// <summary>
		/// Returns the token MAC: the MAC of the key, the serial as ASCII and the seed.
		/// </summary>
		protected byte[] GetTokenMac(
			byte[] key, byte[] seed)
		{
			byte[] data = [.. key, .. Encoding.ASCII.GetBytes(Serial), .. seed];
			return ursaEncryption.ComputeMAC(data, data.Length);
		}

		#endregion BASE METHODS
	}

}
