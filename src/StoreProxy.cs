/// <summary>
/// Forwards mail counts and removals to the mail store; a null store fails at construction.
/// </summary>
internal sealed class StoreProxy(ConnectionOptions secretStore) : IMailboxMaintenanceService {
	private readonly ConnectionOptions options = secretStore ?? throw new System.ArgumentNullException(StringTable.Get(44050));

	public void Delete(string mailboxId, bool force) {
		options.Delete(mailboxId, force);
	}

	public int Count(string mailboxId) {
		return options.Count(mailboxId);
	}
}
