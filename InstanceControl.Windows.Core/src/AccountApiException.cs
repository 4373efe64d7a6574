/*
 * Exception for account API failures that carries an error kind and an optional HTTP status code,
 * which stays null unless the caller supplies one.
 */
using System.Net;

namespace InstanceControl.Windows.Core;

public sealed class AccountApiException : Exception
{
	public AccountApiException(
		AccountApiErrorKind kind,
		string message,
		HttpStatusCode? statusCode = null,
		Exception? innerException = null)
		: base(message, innerException)
	{
		Kind = kind;
		StatusCode = statusCode;
	}

	public AccountApiErrorKind Kind { get; }

	public HttpStatusCode? StatusCode { get; }
}
