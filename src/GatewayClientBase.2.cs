/*
 * Shared base for SMTP gateway client handlers. The constructor checks and stores the connection
 * collaborators, and helpers split SMTP command lines into parts for derived classes. Dispose
 * follows the standard pattern and leaves the real cleanup to the derived Dispose(bool).
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

abstract class GatewayClientBase<T>
				: IDisposable
			where T : PendingDownload
{
	protected readonly T SmtpCapabilityProvider;
	protected readonly SmtpConnectionContext SmtpConnectionContext;
	protected readonly SmtpConnectionBuffer ClientRequestBuffer;
	protected readonly SmtpResponseSender ResponseSender;
	protected readonly IIdGenerator IdGenerator;
	protected readonly CertificateSource CertificateSource;
	protected IClient Client;
	protected SmtpSession SmtpSession;
	protected SmtpMessage SmtpMessage;

	protected const string XRalviRioGatewayMetaName = "X-RalviRioGateway-";
	protected readonly System.Text.Encoding TextEncoding = EncodingProvider.GetAsciiExtended();

	/// <summary>
	/// Group 1 is text before the first '&lt;', group 2 runs to the last '&gt;' because the match
	/// is greedy, and group 3 is the remainder.
	/// </summary>
	static readonly Regex CommandLineRegex = new Regex("^([^<]*) *<(.*)> *(.*)$");

	protected GatewayClientBase(
		T smtpCapabilityProvider,
		IClient client,
		SmtpConnectionContext smtpConnectionContext,
		SmtpConnectionBuffer clientRequestBuffer,
		CertificateSource certificateSource,
		SmtpResponseSender responseSender,
		IIdGenerator idGenerator)
	{
		if (smtpCapabilityProvider is null)
		{
			throw new ArgumentNullException(nameof(smtpCapabilityProvider));
		}

		if (client is null)
		{
			throw new ArgumentNullException(nameof(client));
		}

		if (smtpConnectionContext is null)
		{
			throw new ArgumentNullException(nameof(smtpConnectionContext));
		}

		if (clientRequestBuffer is null)
		{
			throw new ArgumentNullException(nameof(clientRequestBuffer));
		}

		if (certificateSource is null)
		{
			throw new ArgumentNullException(nameof(certificateSource));
		}

		if (responseSender is null)
		{
			throw new ArgumentNullException(nameof(responseSender));
		}

		if (idGenerator is null)
		{
			throw new ArgumentNullException(nameof(idGenerator));
		}

		SmtpCapabilityProvider = smtpCapabilityProvider;
		Client = client;
		SmtpConnectionContext = smtpConnectionContext;
		ClientRequestBuffer = clientRequestBuffer;
		ResponseSender = responseSender;
		IdGenerator = idGenerator;
		CertificateSource = certificateSource;
	}

	/// <summary>
	/// Splits at the first space. For example, "mail  FROM:x" gives command "MAIL" and value
	/// "FROM:x". A line with no space becomes the command with an empty value.
	/// </summary>
	protected static void SplitCommandLine(string commandLine, out string command, out string value)
	{
		command = commandLine;
		value = string.Empty;

		int endOfCommand = command.IndexOf(' ');

		if (-1 != endOfCommand)
		{
			value = command.Substring(endOfCommand + 1).TrimStart(' ');
			command = command.Substring(0, endOfCommand);
		}

		// Only the command is upper-cased; the value keeps its case.
		command = command.ToUpperInvariant();
	}

	protected bool TrySplitCommandLine(
		string commandLine,
		out string command,
		out string forwardPathRaw,
		out string parameter)
	{
		var m = CommandLineRegex.Match(commandLine);

		// A line with no '<...>' pair fails, and every out value is null.
		if (!m.Success)
		{
			command = null;
			forwardPathRaw = null;
			parameter = null;

			return false;
		}

		// Group 1 is not trimmed or upper-cased, so "RCPT TO: <x>" yields "RCPT TO: " with its
		// trailing space.
		command = m.Groups[1].ToString();
		forwardPathRaw = m.Groups[2].ToString().Trim();
		parameter = m.Groups[3].ToString().Trim();

		return true;
	}

	public void Dispose()
	{
		Dispose(true);
		// Derived cleanup has already run, so finalization is skipped.
		GC.SuppressFinalize(this);
	}

	internal abstract void ResetProvider();
	protected abstract void Dispose(bool disposing);

	/// <summary>
	/// The value is null while no session is set.
	/// </summary>
	protected KeyValuePair<string, string> ServerEidResponse => new KeyValuePair<string, string>("EID", SmtpSession?.ID);

	protected bool HasSmtpMessage => SmtpMessage != null;
}
