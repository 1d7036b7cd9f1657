/// <summary>
/// Keeps X509 certificates in two places: as a certificate file plus a separate key file, read and
/// written through the injected IFileSystem, and in the LocalMachine certificate store through
/// CertificateHelper. SaveCertificate exports PEM bytes to both paths, and LoadCertificate reads
/// both back into one certificate with its key. InstallCertificate, FindByThumbprint and
/// RemoveCertificate all target LocalMachine, so a certificate installed here can later be found or
/// removed by its thumbprint.
/// </summary>
internal sealed class CertificateRepository : ICertificateManager {
    private readonly IFileSystem data;
    public CertificateRepository(IFileSystem data) => this.data = data ?? throw new System.ArgumentNullException(StringTable.Get(40379));
    public System.Security.Cryptography.X509Certificates.X509Certificate2 LoadCertificate(string certPath, string keyPath) {
        // Both files are checked before either is read, so a missing key fails before any
        // certificate bytes are loaded.
        if (!data.FileExists(certPath)) {
            throw new System.IO.FileNotFoundException(StringTable.Get(40324));
        }
        if (!data.FileExists(keyPath)) {
            throw new System.IO.FileNotFoundException(StringTable.Get(40416));
        }
        var certificateData = data.ReadBinaryFile(certPath);
        var privateKeyData = data.ReadBinaryFile(keyPath);
        return CertificateHelper.CreatePfxWithKey(certificateData, privateKeyData);
    }
    public System.Security.Cryptography.X509Certificates.X509Certificate2 FindByThumbprint(string thumbprint)
        => CertificateHelper.FindCertificate(System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine, System.Security.Cryptography.X509Certificates.X509FindType.FindByThumbprint, thumbprint);
    public void SaveCertificate(System.Security.Cryptography.X509Certificates.X509Certificate2 cert, string certPath, string keyPath) {
        // Parent folders for both paths are created first. The certificate file is written before
        // the key file, so a failure on the key write can leave the certificate file on disk
        // without its key.
        data.CreateDirectory(System.IO.Path.GetDirectoryName(certPath));
        data.CreateDirectory(System.IO.Path.GetDirectoryName(keyPath));
        CertificateHelper.ExportToPem(cert, out var certBytes, out var keyBytes);
        data.WriteBinaryFile(certPath, certBytes);
        data.WriteBinaryFile(keyPath, keyBytes);
    }
    public void InstallCertificate(System.Security.Cryptography.X509Certificates.X509Certificate2 cert)
        => CertificateHelper.AddCertificate(System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine, cert);
    public void RemoveCertificate(string thumbprint)
        => CertificateHelper.RemoveCertificateByThumbprint(System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine, thumbprint);
}
