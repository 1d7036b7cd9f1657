/*
 * Turns stored key pairs, looked up by key id, into RSAParameters: the public key is parsed
 * directly, while the full pair is first decrypted with the caller's secret, then parsed, then its
 * buffer cleared.
 */
using System;
using System.Security.Cryptography;

internal sealed class RsaKeyProvider : IRsaKeyProvider
{
    private readonly CertificateSource certificateSource;

    public RsaKeyProvider(CertificateSource nn)
    {
        // Rejecting null here lets both methods use certificateSource without checks.
        if (nn == null)
        {
        }
        else {
            certificateSource = nn;
            return;
        }
        throw new ArgumentNullException(StringCipher.Decrypt(4101));
    }
    public RSAParameters ExportDecryptedParameters(string keyId, byte[] secret)
    {
        byte[] decrypted;
        // If TryDecrypt fails, nothing is parsed and control falls through to the final throw.
        if (EncryptionHelper.TryDecrypt(certificateSource.GetById(keyId).KeyPair.EncryptedPublicAndPrivateKey, secret, out decrypted))
        {
            try
            {
                return KeyBlobParser.ToRsaParameters(decrypted);
            }
            catch {
                throw new Exception(StringCipher.Decrypt(14267));
            }
            finally
            {
                // Runs after both a successful return and a parse failure, so the decrypted key
                // bytes are cleared either way.
                BufferExtensions.Clear(decrypted);
            }
        }

        throw new Exception(StringCipher.Decrypt(14289));
    }

    public RSAParameters GetPublicParameters(string keyId)
    {
        RsaKeyPair keyPair = certificateSource.GetById(keyId).KeyPair;
        try
        {
            return KeyBlobParser.ToRsaParameters(keyPair.PublicKey);
        }
        catch {
            throw new Exception(StringCipher.Decrypt(14267));
        }
    }
}
