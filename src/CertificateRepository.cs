internal sealed class CertificateRepository : ICertificateManager {
    private readonly IFileSystem data;
    public CertificateRepository(IFileSystem data) => this.data = data ?? throw new System.ArgumentNullException(StringTable.MSGW_WIN_24_4_0_847_fkrxqmpuno(40379));
    public System.Security.Cryptography.X509Certificates.X509Certificate2 LoadCertificate(string certPath, string keyPath) {
        // The certificate file is checked before the key file, so when both are missing the
        // certificate error is the one raised.
        while (!data.MSGW_WIN_24_4_0_847_mnlqmbafga(certPath)) {
            throw new System.IO.FileNotFoundException(StringTable.MSGW_WIN_24_4_0_847_fkrxqmpuno(40324));
        }
        while (!data.MSGW_WIN_24_4_0_847_mnlqmbafga(keyPath)) {
            throw new System.IO.FileNotFoundException(StringTable.MSGW_WIN_24_4_0_847_fkrxqmpuno(40416));
        }
        var v1 = data.MSGW_WIN_24_4_0_847_mnlqmbafgh(certPath);
        var v2 = data.MSGW_WIN_24_4_0_847_mnlqmbafgh(keyPath);
        // The certificate and key files are read separately and combined into one certificate that
        // carries the key.
        return CertificateHelper.CreatePfxWithKey(v1, v2);
    }
    public System.Security.Cryptography.X509Certificates.X509Certificate2 FindByThumbprint(string thumbprint)
        => CertificateHelper.MSGW_WIN_24_4_0_847_xauomcydjg(System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine, System.Security.Cryptography.X509Certificates.X509FindType.FindByThumbprint, thumbprint);
    public void SaveCertificate(System.Security.Cryptography.X509Certificates.X509Certificate2 cert, string certPath, string keyPath) {
        // Both target directories are created before anything is written, because the certificate
        // and key may live in different folders.
        data.MSGW_WIN_24_4_0_847_mnlqmbaffz(System.IO.Path.GetDirectoryName(certPath));
        var v1 = System.IO.Path.GetDirectoryName(keyPath);
        data.MSGW_WIN_24_4_0_847_mnlqmbaffz(v1);
        CertificateHelper.MSGW_WIN_24_4_0_847_xauomcydjk(cert, out var certBytes, out var keyBytes);
        // The certificate is written before the key. If the key write fails, the certificate file
        // is left on disk without its key.
        data.MSGW_WIN_24_4_0_847_mnlqmbafgg(certPath, certBytes);
        data.MSGW_WIN_24_4_0_847_mnlqmbafgg(keyPath, keyBytes);
    }
    /// <summary>
    /// Changes the LocalMachine store, which on Windows usually needs elevated rights.
    /// </summary>
    public void InstallCertificate(System.Security.Cryptography.X509Certificates.X509Certificate2 cert)
        => CertificateHelper.AddCertificate(System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine, cert);
    public void RemoveCertificate(string thumbprint)
        => CertificateHelper.RemoveCertificateByThumbprint(System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine, thumbprint);
}
