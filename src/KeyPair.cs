/// <summary>
/// Holds two byte arrays: a serialized RSA public key and the AES-encrypted serialization of the
/// full private parameters.
/// </summary>
public sealed class KeyPair
{
    byte[] publicKey;

    public byte[] PublicKey
    {
        get => publicKey;
        set => publicKey = value;
    }

    byte[] encryptedPublicAndPrivateKey;

    public byte[] EncryptedPublicAndPrivateKey
    {
        get => encryptedPublicAndPrivateKey;
        set => encryptedPublicAndPrivateKey = value;
    }
}
