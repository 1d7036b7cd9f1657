/// <summary>
/// Maps an account key type to the Let's Encrypt staging or production ACME v2 URI; any other value
/// throws InvalidOperationException.
/// </summary>
internal static class ServerEnvironmentExtensions
{
    public static System.Uri ToServerUri(this AccountKeyType keyType)
    {
        return keyType switch
        {
            AccountKeyType.Staging2 => Certes.Acme.WellKnownServers.LetsEncryptStagingV2,
            AccountKeyType.Production => Certes.Acme.WellKnownServers.LetsEncryptV2,
            _ => throw new System.InvalidOperationException()
        };
    }
}
