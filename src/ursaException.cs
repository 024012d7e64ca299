/*
 * The exception thrown for every token failure. It carries the ursaError that names the failure,
 * and the error's name serves as the message when none is given.
 */
using System;

namespace DordeNo.ursa
{
	/// <summary>
	/// Represents a failure while reading, decrypting or exporting a token.
	/// </summary>
	public class ursaException : Exception
	{
		/// <summary>
		/// Initializes a new instance of the ursa.ursaException object with the specified error.
		/// </summary>
		/// <param name="error">The error that occurred.</param>
		public ursaException(
			ursaError error)
			: this(error, "", null)
		{
		}

		/// <summary>
		/// Initializes a new instance of the ursa.ursaException object with the specified error
		/// and message.
		/// </summary>
		/// <param name="error">The error that occurred.</param>
		/// <param name="message">A message describing the error.  May be empty or null.</param>
		public ursaException(
			ursaError error,
			string message)
			: this(error, message, null)
		{
		}

		/// <summary>
		/// Initializes a new instance of the ursa.ursaException object with the specified error,
		/// message and inner exception.
		/// </summary>
		/// <param name="error">The error that occurred.</param>
		/// <param name="message">A message describing the error.  May be empty or null.</param>
		/// <param name="innerException">The exception that caused this one.  May be null.</param>
		public ursaException(
			ursaError error,
			string message,
			Exception innerException)
			: base(String.IsNullOrEmpty(message) ? error.ToString() : message, innerException)
		{
			Error = error;
		}

		/// <summary>
		/// Returns the error that this exception was made with.
		/// </summary>
		public ursaError Error { get; }
	}
}
