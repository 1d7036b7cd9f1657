/*
 * Adapts the account database to the credential repository. Summaries keep only each account's ID
 * and name, and a name lookup returns null when no account matches. Password retrieval decodes the
 * account's generated bytes as UTF-8 and then saves the database. An unknown id throws there
 * instead of returning null.
 */
using System.Linq;

internal sealed class CredentialStore(AccountDatabase configManager) : ICredentialRepository {
	private readonly AccountDatabase database = configManager ?? throw new System.ArgumentNullException(StringTable.Get(44058));

	private static IdNamePair ToSummary(AccountRecord c) {
		return new IdNamePair { ID = c.ID, Name = c.Name };
	}

	public System.Collections.Generic.IEnumerable<IdNamePair> GetAllSummaries() {
		// Select is deferred, so each account is projected only when the caller enumerates the
		// result.
		return database.GetAllSystemUsers().Select(ToSummary);
	}

	public PasswordInfo GetPassword(string id) {
		var account = database.GetSystemUser(id) ??
		                             throw new System.ArgumentException(
			                             StringTable.Get(44136),
			                             StringTable.Get(44155));

		// Raw password bytes are wiped in the finally block once decoded, even if decoding or
		// SaveAll throws.
		byte[] bytes = account.GeneratePassword();
		try {
			var info = new PasswordInfo {
				Password = System.Text.Encoding.UTF8.GetString(bytes)
			};
			// SaveAll runs only after a successful decode.
			database.SaveAll();
			return info;
		}
		finally {
			ByteArrayStreamExtensions.ClearBytes(bytes);
		}
	}

	public IdNamePair FindSummary(string name) {
		var account = database.GetSystemUser(name);
		return account is null ? null : ToSummary(account);
	}
}
