/*
 * Checks the digit-string V2 token through the public SecurIdToken API, using two samples with the
 * same serial and seed: fields and flags, bad strings, loading from a file, decryption, tokencodes
 * at fixed times, export and ToString. Its constants and helpers are shared with the sdtid and V3
 * tests.
 */
using System;
using System.IO;
using DordeNo.ursa;
using Xunit;

namespace DordeNo.ursa.Tests
{
	public class SecurIdV2TokenTests
	{
		// From ../shared/samples/v2-tokens.txt: the first has no password and no device ID, the
		// second password "secret" and device ID DeviceId.
		internal const string Plain = "205592305308332622234367574720650371316715323402454503664173150272374432716763111";
		internal const string Locked = "205592305308350206433121140731023147171470631117234161527173150272374436643112472";
		internal const string DeviceId = "0123456789ABCDEF0123456789ABCDEF";
		internal const string Seed = "e564601b760fbb8bb34cacbcf1167752";
		internal static readonly DateTime Time = new DateTime(2023, 11, 14, 22, 13, 20, DateTimeKind.Utc);

		/// <summary>
		/// Uses the Locked sample's credentials; tests also pass Plain here, relying on a token
		/// without prompt flags opening despite the extra password and device ID.
		/// </summary>
		internal static SecurIdToken Decrypted(string text)
		{
			SecurIdToken t = SecurIdToken.Parse(text);
			t.Decrypt("secret", DeviceId);
			return t;
		}

		/// <summary>
		/// Assert.Throws needs exactly ursaException, not a subclass, and fails the test if nothing
		/// is thrown.
		/// </summary>
		internal static ursaError ErrorOf(Action action)
		{
			return Assert.Throws<ursaException>(action).Error;
		}

		[Fact]
		public void Parse_ReadsFieldsAndFlagsOfBothSamples()
		{
			foreach (string text in new[] { Plain, Locked })
			{
				SecurIdToken t = SecurIdToken.Parse(text);
				Assert.IsType<SecurIdV2Token>(t);
				Assert.Equal(2, t.Version);
				Assert.Equal("055923053083", t.Serial);
				Assert.Equal(8, t.TokencodeLength);
				Assert.Equal(60, t.IntervalSeconds);
				Assert.Equal(new DateTime(2028, 4, 16, 0, 0, 0, DateTimeKind.Utc), t.ExpirationDate);
				Assert.True(t.IsPinRequiredForTokencode && t.IsLocalPin && t.UsesTimeDerivedSeeds && t.Has128BitKey);
				Assert.False(t.HasModeFlag || t.UsesAppDerivedSeeds || t.IsSmartPhone);
				Assert.Equal(text == Locked, t.IsPasswordRequired);
				Assert.Equal(text == Locked, t.IsDeviceIdRequired);
			}
		}

		[Fact]
		public void Parse_RejectsBadStringsAndMarksSmartphoneUrls()
		{
			// The digit at index 40 is changed, so the string stays well formed but its checksum
			// no longer matches.
			Assert.Equal(ursaError.ChecksumFailed, ErrorOf(() => SecurIdToken.Parse(Plain.Substring(0, 40) + "7" + Plain.Substring(41))));
			// Cutting the 81-digit string to 80 gives TokenStringInvalid rather than
			// ChecksumFailed.
			Assert.Equal(ursaError.TokenStringInvalid, ErrorOf(() => SecurIdToken.Parse(Plain.Substring(0, 80))));
			Assert.Equal(ursaError.TokenStringInvalid, ErrorOf(() => SecurIdToken.Parse("2x" + Plain)));
			Assert.Equal(ursaError.TokenStringInvalid, ErrorOf(() => SecurIdToken.Parse("no token here")));
			Assert.True(SecurIdToken.Parse("com.rsa.securid://ctf?ctfData=" + Plain).IsSmartPhone);
		}

		[Fact]
		public void Load_FindsTokenInFileAndWrapsReadErrors()
		{
			string path = Path.GetTempFileName();
			File.WriteAllText(path, "[Token]\nctfData=" + Locked + "\nName=VPN\n");
			Assert.Equal("055923053083", SecurIdToken.Load(path).Serial);
			File.Delete(path);

			// Once the file is deleted, the FileNotFoundException is kept as InnerException of a
			// FileReadFailed error.
			ursaException ex = Assert.Throws<ursaException>(() => SecurIdToken.Load(path));
			Assert.Equal(ursaError.FileReadFailed, ex.Error);
			Assert.IsType<FileNotFoundException>(ex.InnerException);
		}

		[Fact]
		public void Decrypt_GivesSeedOfBothSamples()
		{
			SecurIdToken t = SecurIdToken.Parse(Plain);
			// Plain opens with null password and device ID, and Locked gives the same seed with
			// its credentials.
			t.Decrypt(null, null);
			Assert.Equal(Seed, Convert.ToHexStringLower(t.DecryptedSeed));
			Assert.Equal(Seed, Convert.ToHexStringLower(Decrypted(Locked).DecryptedSeed));
		}

		[Fact]
		public void Decrypt_ChecksPasswordAndDeviceId()
		{
			SecurIdToken t = SecurIdToken.Parse(Locked);
			// An empty password gives PasswordRequired even with the right device ID; a wrong
			// device ID gives DeviceIdInvalid, and a wrong password DecryptionFailed.
			Assert.Equal(ursaError.PasswordRequired, ErrorOf(() => t.Decrypt("", DeviceId)));
			Assert.Equal(ursaError.DeviceIdRequired, ErrorOf(() => t.Decrypt("secret")));
			Assert.Equal(ursaError.DeviceIdInvalid, ErrorOf(() => t.Decrypt("secret", "FEDCBA9876543210FEDCBA9876543210")));
			Assert.Equal(ursaError.DecryptionFailed, ErrorOf(() => t.Decrypt("wrong", DeviceId)));
		}

		/// <summary>
		/// With a 60-second interval these three times fall in three consecutive intervals; the
		/// first is Time, whose code the export tests also expect.
		/// </summary>
		[Theory]
		[InlineData(13, 20, "59992723")]
		[InlineData(14, 0, "58589000")]
		[InlineData(15, 0, "48398201")]
		public void ComputeTokencode_MatchesSampleVectors(int minute, int second, string code)
		{
			SecurIdToken t = Decrypted(Locked);
			Assert.Equal(code, t.ComputeTokencode(new DateTime(2023, 11, 14, 22, minute, second, DateTimeKind.Utc), "1234"));
		}

		[Fact]
		public void ComputeTokencode_NeedsPinAndDecryptedSeed()
		{
			// Plain requires a PIN, so leaving it out fails, and a parsed but undecrypted token
			// has no seed to compute with.
			Assert.Equal(ursaError.PinRequired, ErrorOf(() => Decrypted(Plain).ComputeTokencode(Time)));
			Assert.Equal(ursaError.TokenNeedsDecrypted, ErrorOf(() => SecurIdToken.Parse(Plain).ComputeTokencode(Time, "1234")));
		}

		[Fact]
		public void Export_RoundTripsUnderNewPasswordAndDeviceId()
		{
			// The new device ID is given with dashes and the result opens with the same ID without
			// them.
			string text = Decrypted(Plain).Export("new", "FEDCBA98-76543210-FEDCBA98-76543210");
			SecurIdToken t = SecurIdToken.Parse(text);
			Assert.True(t.IsPasswordRequired && t.IsDeviceIdRequired);
			t.Decrypt("new", "FEDCBA9876543210FEDCBA9876543210");
			Assert.Equal(Seed, Convert.ToHexStringLower(t.DecryptedSeed));
			Assert.Equal("59992723", t.ComputeTokencode(Time, "1234"));
			Assert.Equal(ursaError.TokenNeedsDecrypted, ErrorOf(() => SecurIdToken.Parse(Plain).Export("", "")));

			// A locked token exported without password and device ID opens without them.
			t = SecurIdToken.Parse(Decrypted(Locked).Export("", ""));
			Assert.False(t.IsPasswordRequired || t.IsDeviceIdRequired);
			t.Decrypt(null, null);
			Assert.Equal(Seed, Convert.ToHexStringLower(t.DecryptedSeed));
		}

		[Fact]
		public void ToString_ListsSerialDigitsAndInterval()
		{
			// ToString works on an undecrypted token and writes each field as a label, a tab and
			// the value.
			string s = SecurIdToken.Parse(Plain).ToString();
			Assert.Contains("Serial number:\t055923053083", s);
			Assert.Contains("Tokencode digits:\t8", s);
			Assert.Contains("Seconds per tokencode:\t60", s);
		}
	}
}
