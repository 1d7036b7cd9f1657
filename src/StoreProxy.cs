/// <summary>
/// Forwards option reads and writes to the connection settings; a null store fails at construction.
/// </summary>
internal sealed class StoreProxy(ConnectionOptions secretStore) : IMailboxMaintenanceService {
	private readonly ConnectionOptions options = secretStore ?? throw new System.ArgumentNullException(StringTable.Get(44050));

	public void SetOptionValue(string key, bool value) {
		options.Delete(key, value);
	}

	public int GetOptionValue(string key) {
		return options.Count(key);
	}
}
