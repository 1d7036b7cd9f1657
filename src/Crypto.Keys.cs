/*
 * Encrypts and decrypts streams with a hybrid scheme: a fresh AES key and IV encrypt the payload,
 * and the AES key is sealed with the package's RSA public key using PKCS#1 v1.5 padding. The
 * stream starts with two length-prefixed headers, first the RSA-encrypted key and then the IV,
 * followed by the ciphertext. Both methods return a CryptoStream that leaves the underlying stream
 * open, and they hand back the transform and the Aes object for the caller to dispose after that
 * stream.
 */
using System;
using System.IO;
using System.Security.Cryptography;

internal sealed class HybridStreamCipher : IStreamCipher {
    private readonly IKeyPairRetriever keyPairRetriever;


    public HybridStreamCipher(IKeyPairRetriever keyPairRetriever) {
        if (keyPairRetriever == null)
            throw new ArgumentNullException(nameof(keyPairRetriever));

        this.keyPairRetriever = keyPairRetriever;
    }

    /// <inheritdoc/>
    public Stream DecryptStream(Stream stream, string packageName, string keyName, byte[] passphrase, out IDisposable[] disposables) {
        // The header starts at position zero, so the stream is rewound whatever its current
        // position is.
        stream.Seek(0, SeekOrigin.Begin);
        RSAParameters privateKey = keyPairRetriever.GetPrivateKey(packageName, passphrase);
        byte[] key;
        try {
            using (var rsa = RSA.Create(privateKey)) {
                var encryptedKey = ByteArrayStreamExtensions.ReadLengthPrefixed(stream);
                key = rsa.Decrypt(encryptedKey, RSAEncryptionPadding.Pkcs1);
            }
        } finally {
            // Runs even when decryption fails, so the private key parameters are cleared on every
            // path.
            RsaKeySerializer.Clear(privateKey);
        }
        // This read must follow the key read, matching the order in which EncryptStream writes the
        // headers.
        var iv = ByteArrayStreamExtensions.ReadLengthPrefixed(stream);
        var aes = Aes.Create();
        aes.Key = key;
        aes.IV = iv;
        var transform = aes.CreateDecryptor();
        disposables = [transform, aes];
        return new CryptoStream(stream, transform, CryptoStreamMode.Read, leaveOpen: true);
    }


    /// <inheritdoc/>
    public Stream EncryptStream(Stream stream, string packageName, string keyName, out IDisposable[] disposables) {
        var aes = Aes.Create();
        // Aes.Create generates a random key and IV, so the key sealed below and the IV written
        // below are the ones this transform uses.
        var transform = aes.CreateEncryptor();

        var packagePublicKey = keyPairRetriever.GetPublicKey(packageName);
        using (var rsa = RSA.Create(packagePublicKey)) {
            var encryptedKey = rsa.Encrypt(
                aes.Key,
                RSAEncryptionPadding.Pkcs1);
            ByteArrayStreamExtensions.WriteLengthPrefixed(encryptedKey, stream);
        }

        ByteArrayStreamExtensions.WriteLengthPrefixed(aes.IV, stream);

        disposables = [transform, aes];
        // The caller keeps ownership of the underlying stream and must dispose the returned
        // disposables.
        return new CryptoStream(stream, transform, CryptoStreamMode.Write, leaveOpen: true);
    }
}
