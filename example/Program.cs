/*
 * The library's example: reads a token from its text or from a token file, decrypts it with the
 * password and device ID given, and prints its fields and the tokencode for now with the PIN.
 * Usage: dotnet run --project example -- <token text or path of a token file> [password] [device ID] [PIN]
 */
using System;
using System.IO;
using DordeNo.ursa;

try
{
	SecurIdToken token = File.Exists(args[0]) ? SecurIdToken.Load(args[0]) : SecurIdToken.Parse(args[0]);
	token.Decrypt(args.Length > 1 ? args[1] : "", args.Length > 2 ? args[2] : "");
	Console.Write(token.ToString());
	Console.WriteLine("Tokencode:\t{0}", token.ComputeTokencode(DateTime.UtcNow, args.Length > 3 ? args[3] : ""));
}
catch (ursaException ex)
{
	Console.WriteLine("{0}: {1}", ex.Error, ex.Message);
	return 1;
}
return 0;
