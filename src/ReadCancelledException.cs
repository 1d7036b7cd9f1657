/*
 * Sealed internal exception offering the usual three constructors, each passing its arguments
 * straight to Exception.
 */
using System;

internal sealed class ReadCancelledException : Exception
{
    public ReadCancelledException() : base()
    {
    }
    public ReadCancelledException(string message) : base(message)
    {
    }
    /// <summary>
    /// Keeps innerException as the underlying cause.
    /// </summary>
    public ReadCancelledException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
