/// <summary>
/// Reads an account's KeyPair from AccountDatabase and deserializes it into RSAParameters.
/// GetPrivateKey first decrypts the encrypted blob with the caller's key, clears that plaintext in
/// finally, and returns private parameters that the caller then holds. GetPublicKey deserializes
/// the public bytes directly. Failures become System.Exception with messages from StringTable.
/// </summary>
internal sealed class KeyPairRetriever : IKeyPairRetriever
{
    private readonly AccountDatabase accountDatabase;
    
    public KeyPairRetriever(
        AccountDatabase database)
    {
        if (database == null)
        {
            throw new System.ArgumentNullException(StringTable
                .Get(52178));
        }

        accountDatabase = database;
    }
    
    public System.Security.Cryptography.RSAParameters
        GetPrivateKey(
            string accountId,
            byte[] key)
    {
        // Neither the mailbox nor its KeyPair is checked for null before use.
        var encryptedKey =
            accountDatabase
                .GetUserMailbox(
                    accountId)
                .KeyPair.EncryptedPublicAndPrivateKey;
        
        if (!AesCrypto
                .TryDecrypt(
                    encryptedKey,
                    key,
                    out var decrypted))
        {
            // A decryption failure throws here, unlike VerifyKeyPair, which returns false for the
            // same case.
            throw new System.Exception(StringTable
                .Get(51722));
        }

        try
        {
            return
                RsaKeySerializer
                    .Deserialize(
                        decrypted);
        }
        catch
        {
            // The original deserialization exception is replaced and not attached as an inner
            // exception.
            throw new System.Exception(StringTable
                .Get(51744));
        }
        finally
        {
            ByteArrayStreamExtensions
                .ClearBytes(
                    decrypted);
        }
    }
    
    public System.Security.Cryptography.RSAParameters
        GetPublicKey(
            string accountId)
    {
        var keyPair =
            accountDatabase
                .GetUserMailbox(
                    accountId)
                .KeyPair;

        try
        {
            return
                RsaKeySerializer
                    .Deserialize(
                        keyPair.PublicKey);
        }
        catch
        {
            throw new System.Exception(StringTable
                .Get(51829));
        }
    }
}
