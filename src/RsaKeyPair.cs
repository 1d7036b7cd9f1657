/// <summary>
/// Holds an RSA key pair as two byte arrays: the public key and a blob of both keys that
/// RsaKeyProvider decrypts with a secret before parsing.
/// </summary>
public sealed class RsaKeyPair
{
    private byte[] publicKey;
    private byte[] encryptedPublicAndPrivateKey;
    public byte[] PublicKey
    {
        get
        {
            return publicKey;
        }
        set
        {
            publicKey = value;
        }
    }
    public byte[] EncryptedPublicAndPrivateKey
    {
        get
        {
            return encryptedPublicAndPrivateKey;
        }
        set
        {
            encryptedPublicAndPrivateKey = value;
        }
    }
}
