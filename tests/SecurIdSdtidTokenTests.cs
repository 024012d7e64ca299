/*
 * Checks reading of sdtid XML: fields from a sample file, choosing a token by its number with
 * header defaults filling fields a TKN lacks, rejecting broken XML, and a round trip in which a
 * decrypted V2 token is exported as sdtid, then read, decrypted and used for tokencodes. ErrorOf,
 * Plain, Seed, Time and Decrypted come from SecurIdV2TokenTests.
 */
using System;
using System.IO;
using DordeNo.ursa;
using Xunit;
using static DordeNo.ursa.Tests.SecurIdV2TokenTests;

namespace DordeNo.ursa.Tests
{
	public class SecurIdSdtidTokenTests
	{
		static string Batch(string tkns)
		{
			// Wraps TKN elements in a batch whose header sets only DefDigits to 6, so a TKN
			// without its own Digits gets 6 through GetField.
			return "<?xml version=\"1.0\"?><TKNBatch><TKNHeader><DefDigits>6</DefDigits></TKNHeader>" + tkns + "</TKNBatch>";
		}

		[Fact]
		public void Load_ReadsFieldsOfSampleFile()
		{
			SecurIdToken t = SecurIdToken.Load(Path.Combine(AppContext.BaseDirectory, "data", "one-token.sdtid"));
			Assert.IsType<SecurIdSdtidToken>(t);
			Assert.Equal("055923053083", t.Serial);
			Assert.Equal(8, t.TokencodeLength);
			Assert.Equal(60, t.IntervalSeconds);
			Assert.Equal(new DateTime(2028, 4, 16, 0, 0, 0, DateTimeKind.Utc), t.ExpirationDate);
			Assert.True(t.IsPinRequiredForTokencode && t.IsLocalPin && t.UsesTimeDerivedSeeds);
			Assert.False(t.HasModeFlag || t.UsesAppDerivedSeeds);
		}

		[Fact]
		public void Parse_PicksTokenByNumberAndRejectsBadXml()
		{
			string two = Batch("<TKN><SN>000000000001</SN><Seed>=AAAA</Seed></TKN><TKN><SN>000000000002</SN><Seed>=AAAA</Seed><Digits>8</Digits></TKN>");
			SecurIdToken t = SecurIdToken.Parse(two, 1);
			Assert.Equal("000000000002", t.Serial);
			Assert.Equal(8, t.TokencodeLength);
			// Without a number the first TKN is read, and it takes the header's 6 digits, while
			// the second TKN's own Digits of 8 wins over the default.
			Assert.Equal(6, SecurIdToken.Parse(two).TokencodeLength);
			// Numbers count from zero, so a batch of two TKNs allows 0 and 1, and 2 gives
			// SdtidMultipleTokens.
			Assert.Equal(ursaError.SdtidMultipleTokens, ErrorOf(() => SecurIdToken.Parse(two, 2)));
			// An unclosed TKN makes LoadXml throw XmlException, and a TKN without Seed fails the
			// SN and Seed check; both come out as XmlInvalid.
			Assert.Equal(ursaError.XmlInvalid, ErrorOf(() => SecurIdToken.Parse(Batch("<TKN>"))));
			Assert.Equal(ursaError.XmlInvalid, ErrorOf(() => SecurIdToken.Parse(Batch("<TKN><SN>000000000001</SN></TKN>"))));
		}

		[Fact]
		public void Export_RoundTripsAV2Token()
		{
			SecurIdToken v2 = Decrypted(Plain);
			SecurIdToken t = SecurIdToken.Parse(v2.AsSdtidToken.Export("pw", null));
			// A wrong password gives a different seed key, so the TokenMAC check fails before the
			// seed is stored.
			Assert.Equal(ursaError.DecryptionFailed, ErrorOf(() => t.Decrypt("other", null)));
			Assert.False(t.HasDecryptedSeed);
			t.Decrypt("pw", null);
			Assert.Equal(v2.Serial, t.Serial);
			Assert.Equal(Seed, Convert.ToHexStringLower(t.DecryptedSeed));
			Assert.Equal(SecurIdV3TokenTests.Fields(v2), SecurIdV3TokenTests.Fields(t));
			Assert.Equal("59992723", t.ComputeTokencode(Time, "1234"));

			// A serial stored without its leading zero is left-zero-filled.
			t = SecurIdToken.Parse(v2.AsSdtidToken.Export("pw", null).Replace("<SN>0", "<SN>"));
			t.Decrypt("pw", null);
			Assert.Equal("055923053083", t.Serial);
			Assert.Equal("59992723", t.ComputeTokencode(Time, "1234"));
			Assert.Equal(ursaError.TokenNeedsDecrypted, ErrorOf(() => SecurIdToken.Parse(Plain).AsSdtidToken.Export("pw", null)));
		}
	}
}
