/*
 * Exception carrying a string error code beside its message, optionally wrapping the exception
 * that caused it.
 */
namespace ObnoRa.Core.Models;

public sealed class CloudServiceException : Exception
{
public CloudServiceException(string code, string message)
: base(message)
{
Code = code;
}

public CloudServiceException(string code, string message, Exception innerException)
: base(message, innerException)
{
Code = code;
}

public string Code { get; }
}
