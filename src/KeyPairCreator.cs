/// <summary>
/// Generates a 2048-bit RSA key and returns it as a KeyPair whose full private parameters are
/// serialized and AES-encrypted under a fresh 32-byte key, which goes back to the caller through
/// the out parameter, next to a public-only serialization. VerifyKeyPair runs that path backwards
/// with a caller key: it decrypts and deserializes the blob, then compares its modulus and exponent
/// byte for byte with the stored public key. Intermediate plaintext copies are passed to clearing
/// helpers in finally blocks.
/// </summary>
internal sealed class KeyPairCreator : IKeyCipher
{
    public KeyPair CreateKeyPair(out byte[] key)
    {
        // KeyPair keeps no copy of this key, so the caller must retain it to decrypt the blob
        // later.
        key = TokenGenerator
            .Generate(32);

        using (var rsa = System.Security.Cryptography.RSA.Create(2048))
        {
            var keyPair =
                new KeyPair();

            // Exporting with true includes the private fields, so the encrypted blob holds both
            // halves of the key.
            var privateParameters =
                rsa
                    .ExportParameters(true);

            try
            {
                var serializedPrivate =
                    RsaKeySerializer
                        .Serialize(
                            privateParameters);

                // This nested finally clears the serialized plaintext even when Encrypt throws,
                // and it runs before the outer finally clears the parameters.
                try
                {
                    keyPair
                            .EncryptedPublicAndPrivateKey =
                        AesCrypto
                            .Encrypt(
                                serializedPrivate,
                                key);

                    keyPair.PublicKey =
                        RsaKeySerializer
                            .Serialize(
                                rsa
                                    .ExportParameters(false));

                    return
                        keyPair;
                }
                finally
                {
                    ByteArrayStreamExtensions
                        .ClearBytes(
                            serializedPrivate);
                }
            }
            finally
            {
                RsaKeySerializer
                    .Clear(
                        privateParameters);
            }
        }
    }
    
    public bool VerifyKeyPair(
        KeyPair keyPair,
        byte[] key)
    {
        // A wrong key or a damaged blob fails here, before anything is deserialized, so there is
        // nothing to clear yet.
        if (!AesCrypto
                .TryDecrypt(
                    keyPair
                        .EncryptedPublicAndPrivateKey,
                    key,
                    out var decrypted))
        {
            return false;
        }

        System.Security.Cryptography.RSAParameters privateParameters;

        try
        {
            privateParameters =
                RsaKeySerializer
                    .Deserialize(
                        decrypted);
        }
        catch
        {
            return false;
        }
        finally
        {
            ByteArrayStreamExtensions
                .ClearBytes(
                    decrypted);
        }

        try
        {
            var publicParameters =
                RsaKeySerializer
                    .Deserialize(
                        keyPair.PublicKey);

            // Lengths are checked first so that the loops, bounded by the public arrays, never
            // index past the private ones; a 256-byte modulus against a 255-byte one returns false
            // here.
            if (publicParameters.Modulus.Length !=
                privateParameters.Modulus.Length)
            {
                return false;
            }

            if (publicParameters.Exponent.Length !=
                privateParameters.Exponent.Length)
            {
                return false;
            }

            for (var i = 0;
                 i <
                 publicParameters.Modulus.Length;
                 i++)
            {
                if (publicParameters.Modulus[
                    i] !=
                    privateParameters.Modulus[
                        i])
                {
                    return false;
                }
            }

            for (var j = 0;
                 j <
                 publicParameters.Exponent.Length;
                 j++)
            {
                if (publicParameters.Exponent[
                    j] !=
                    privateParameters.Exponent[
                        j])
                {
                    return false;
                }
            }

            // Only the modulus and exponent take part in the match.
            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            RsaKeySerializer
                .Clear(
                    privateParameters);
        }
    }
}
