// Stand-in for Rebex's PrivateKeyInfo (Rebex.Security.Cryptography.Pkcs), which needs a paid
// licence and is not served here. It has only the members that CertificateHelper calls, and
// reads a PEM private key, plain or encrypted with the given password, through
// System.Security.Cryptography.
using System.IO;
using System.Security.Cryptography;

namespace Rebex.Security.Cryptography.Pkcs
{
    public sealed class PrivateKeyInfo
    {
        private RSAParameters parameters;

        public void Load(Stream stream, string password)
        {
            using var reader = new StreamReader(stream);
            using var rsa = RSA.Create();
            var pem = reader.ReadToEnd();
            if (pem.Contains("ENCRYPTED PRIVATE KEY"))
            {
                rsa.ImportFromEncryptedPem(pem, password);
            }
            else
            {
                rsa.ImportFromPem(pem);
            }
            parameters = rsa.ExportParameters(true);
        }

        public RSAParameters GetRSAParameters() => parameters;
    }
}
