/*
 * Covers version 3 token strings: parsing the two sample URLs, decrypting with device ID and
 * password checks, exporting a decrypted v2 token as v3 and reading it back, and rejecting
 * malformed input. ErrorOf, Decrypted, Locked, Seed, Time and DeviceId are not declared here and
 * come in through the static using of the v2 test class.
 */
using System;
using DordeNo.ursa;
using Xunit;
using static DordeNo.ursa.Tests.SecurIdV2TokenTests;

namespace DordeNo.ursa.Tests
{
	public class SecurIdV3TokenTests
	{
		// From ../shared/samples/v3-tokens.txt: the first has no password and no device ID, the
		// second password "secret" and device ID DeviceId.
		const string PlainUrl = "http://127.0.0.1/securid/ctf?ctfData=AwAAV2EIfsXI%2B6Bh7vddrVbYRHVR5Amhvp3OzoQnhM%2FINF9XYQh%2Bxcj7oGHu912tVthEdVHkCaG%2Bnc7OhCeEz8g0XwkcD%2FCrRX0saLOe0IMeWDx4G1xJJ3kHzUUjxSJotuH25gy5RfuYfdf5B2e7QAETuMMFXaF2j3fpJG2K4seCJNypSvhf5rKI0%2BCO7Amt6b%2BKZ1aGN1rTbAPNQEY0gMYmO5YX6OwSBw7GVwY%2BJqgXoqcGLzn%2BZpAKCmJQ5uRtf9lB6SvRmIlh0UEKio2gsKvVWDxwNACzQIErYzQyGEnEJBgiwisnW78z3aEVBqslDgHSPEPPPc48nWR6Xdjudr9yEP0o0mp%2FCWyFb8C%2Fx3fZ52mvsI5KVaGlz8rR%2BjxPn0vJ";
		const string LockedUrl = "http://127.0.0.1/securid/ctf?ctfData=AwEByNLz%2BIc11oCB1tnfF1IuewKq3Sg9xbP%2BJkg1a5y5XtHGExxPNNe7cfZfXLiwLrLvhvXE3wCkNVGjTllcZypJVK0O2ecrEWF0PGYrOLDsoNkyWtRIoDuVhtVwUGclXlo8qeRFEoAtqmjbCL2N3AWZhI8Omkwt9VZ3Ri5QRpibKvKkLipl76a4Y3CLSQWmhx%2FD1MltfFK6fj3ojUXzvgBp8cKl1TiV47qtT%2Bh8JWVh6CQkILNGzXCULi%2FjsE4l%2BCbERBl703kd%2FEa2zXhyIyp2pdPtilAO7t%2FWwQV2%2BWYD9f3FznHSHzuDGn7aGAHvxSvKn1DZerOBvv0BzkN2%2BF3szk1K4akFymfMUS4wCaFt5anEPXkhFOzzFwDo7Ml1L5fX";

		[Fact]
		public void Parse_ReadsVersionAndFlagsOfBothSamples()
		{
			foreach (string url in new[] { PlainUrl, LockedUrl })
			{
				SecurIdToken t = SecurIdToken.Parse(url);
				Assert.IsType<SecurIdV3Token>(t);
				Assert.Equal(3, t.Version);
				Assert.True(t.IsSmartPhone);
				// Comparing with url == LockedUrl checks both directions: the flags must be set on
				// the locked sample and clear on the plain one.
				Assert.Equal(url == LockedUrl, t.IsPasswordRequired);
				Assert.Equal(url == LockedUrl, t.IsDeviceIdRequired);
			}
		}

		[Fact]
		public void Decrypt_ChecksDeviceIdAndPasswordHashes()
		{
			SecurIdToken t = SecurIdToken.Parse(LockedUrl);
			// With the right password, a wrong device ID alone gives DeviceIdInvalid, while a
			// wrong password with the right device ID gives DecryptionFailed.
			Assert.Equal(ursaError.DeviceIdInvalid, ErrorOf(() => t.Decrypt("secret", "FEDCBA9876543210FEDCBA9876543210")));
			Assert.Equal(ursaError.DecryptionFailed, ErrorOf(() => t.Decrypt("wrong", DeviceId)));
			Assert.Equal(ursaError.PasswordRequired, ErrorOf(() => t.Decrypt(null, DeviceId)));
		}

		[Fact]
		public void Export_RoundTripsAV2Token()
		{
			SecurIdToken v2 = Decrypted(Locked);
			// The password and device ID passed to Export are the ones the re-parsed token is then
			// decrypted with.
			string text = v2.AsV3Token.Export("secret", DeviceId);
			SecurIdToken t = SecurIdToken.Parse(text);
			t.Decrypt("secret", DeviceId);
			Assert.Equal(v2.Serial, t.Serial);
			Assert.Equal(Seed, Convert.ToHexStringLower(t.DecryptedSeed));
			Assert.Equal(Fields(v2), Fields(t));
			// A matching tokencode shows that the seed and timing parameters survived the round
			// trip.
			Assert.Equal("59992723", t.ComputeTokencode(Time, "1234"));
		}

		/// <summary>
		/// The tuple lets one Assert.Equal compare every flag and parameter by value.
		/// </summary>
		internal static object Fields(SecurIdToken t)
		{
			return (t.TokencodeLength, t.IntervalSeconds, t.ExpirationDate, t.IsPinRequiredForTokencode, t.IsLocalPin,
				t.UsesTimeDerivedSeeds, t.HasModeFlag, t.UsesAppDerivedSeeds, t.Has128BitKey);
		}

		[Fact]
		public void Errors_ForUndecryptedExportAndBadStrings()
		{
			// The plain sample is only parsed, not decrypted, so Export has no seed to write.
			Assert.Equal(ursaError.TokenNeedsDecrypted, ErrorOf(() => SecurIdToken.Parse(PlainUrl).Export("", "")));
			Assert.Equal(ursaError.TokenStringInvalid, ErrorOf(() => SecurIdToken.Parse("A!!")));
			Assert.Equal(ursaError.TokenStringInvalid, ErrorOf(() => SecurIdToken.Parse("AAAA")));
			byte[] tok = new byte[291];
			tok[0] = 2;
			// Setting only the first byte to 2 makes Parse report TokenVersionInvalid rather than
			// TokenStringInvalid.
			Assert.Equal(ursaError.TokenVersionInvalid, ErrorOf(() => SecurIdToken.Parse(Convert.ToBase64String(tok))));
		}
	}
}
