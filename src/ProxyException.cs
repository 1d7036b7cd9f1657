using System;

/// <summary>
/// An exception that carries a message.
/// </summary>

internal sealed class ProxyException : Exception {
	/// <summary>
	/// Initializes a new instance of the <see cref="ProxyException"/> class.
	/// </summary>
	/// <param name="message">The exception message.</param>

	public ProxyException(string message)
		: base(message) {
	}
}
