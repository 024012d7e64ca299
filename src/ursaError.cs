/*
 * Failure codes for token handling; None is 0 and each later member counts up by one from 1.
 */
namespace DordeNo.ursa
{
	public enum ursaError
	{
		None = 0,
		GeneralError,
		XmlInvalid,
		TokenStringInvalid,
		TokenVersionInvalid,
		ChecksumFailed,
		PasswordRequired,
		PinRequired,
		TokenNeedsDecrypted,
		DecryptionFailed,
		DeviceIdInvalid,
		DeviceIdRequired,
		FileReadFailed,
		SdtidMultipleTokens,
	}
}
