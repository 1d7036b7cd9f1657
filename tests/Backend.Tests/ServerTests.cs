/*
 * Covers parts of server start-up and I/O. It checks that BootstrapContext hands the root
 * provider's instances to the web host, that invalid configurations make Open throw, and that
 * certificates kept as files round-trip. It also checks stream reading on a non-seekable stream
 * and address parsing from MAIL and RCPT arguments.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

public class ServerTests
{
    [Fact]
    public void TheWebHostSharesTheInstancesOfTheRootProvider()
    {
        var services = new ServiceCollection();
        ServiceProvider root = null;
        // The provider is passed as a lambda because it is built only after the registrations;
        // root is still null here.
        var bootstrap = new BootstrapContext(services, () => root);
        var clock = new ClockService();
        bootstrap.RegisterInstance<ClockBase>(clock);
        bootstrap.RegisterSingleton<HostResolver, StartupTask>();
        root = services.BuildServiceProvider();

        var web = new ServiceCollection();
        bootstrap.ApplyTo(web);
        var webProvider = web.BuildServiceProvider();

        // Assert.Same requires the very objects from the root provider, not new ones built by the
        // web provider.
        Assert.Same(clock, webProvider.GetService<ClockBase>());
        Assert.Same(root.GetService<HostResolver>(), webProvider.GetService<HostResolver>());
    }

    /// <summary>
    /// 70000 lies above the highest TCP port, 65535. The last two cases each leave out a setting:
    /// the Store case has no thumbprint, and the Filesystem case has no private key file.
    /// </summary>
    [Theory]
    [InlineData(", \"Ports\": { \"smtp\": { \"ImplicitTLS\": 465, \"StartTLS\": 8450 } }", "\"CertificateStoreLocation\": \"Store\", \"CertificateThumbprint\": \"00\"")]
    [InlineData(", \"Ports\": { \"smtp\": { \"ImplicitTLS\": 465, \"StartTLS\": 70000 } }", "\"CertificateStoreLocation\": \"Store\", \"CertificateThumbprint\": \"00\"")]
    [InlineData("", "\"CertificateStoreLocation\": \"Store\"")]
    [InlineData("", "\"CertificateStoreLocation\": \"Filesystem\", \"CertificatePublicKeyFile\": \"cert.pem\"")]
    public void AConfigurationThatBreaksARuleIsRefused(string ports, string certificate)
    {
        using var store = new TestStore();
        Assert.Throws<StreamException>(() => store.Open(ports: ports, certificate: certificate));
    }

    [Fact]
    public void ACertificateKeptAsFilesComesBackWithItsPrivateKey()
    {
        using var store = new TestStore();
        var certPath = Path.Combine(store.Root, "certificate", "cert.pem");
        var keyPath = Path.Combine(store.Root, "key", "key.pem");
        store.Open(certificate: $"\"CertificateStoreLocation\": \"Filesystem\", \"CertificatePublicKeyFile\": \"{certPath}\", \"CertificatePrivateKeyFile\": \"{keyPath}\"");
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=mail.test", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(90));

        store.Database.SetCertificate(certificate);
        var loaded = store.Database.GetCertificate();

        Assert.Equal(certificate.Thumbprint, loaded.Thumbprint);
        Assert.True(loaded.HasPrivateKey);
        // Matching moduli prove that the loaded private key is the one generated here.
        Assert.Equal(rsa.ExportParameters(false).Modulus, loaded.GetRSAPrivateKey().ExportParameters(false).Modulus);
    }

    [Fact]
    public void NoByteIsLostWhereverTheReadStarts()
    {
        var bytes = Encoding.ASCII.GetBytes("BDAT 5\r\nhello");
        using var memory = new MemoryStream(bytes) { Position = 4 };
        // ToByteArray must return all 13 bytes from the start, not only from Position 4 onward.
        Assert.Equal(bytes, memory.ToByteArray());

        // The wrapped stream cannot seek. After ReadByte returns 'B', a single Read must still
        // deliver the other 12 bytes.
        using var stream = new CancellableStream(new NetworkLikeStream(bytes), null);
        Assert.Equal('B', stream.ReadByte());
        var rest = new byte[bytes.Length - 1];
        Assert.Equal(rest.Length, stream.Read(rest, 0, rest.Length));
        Assert.Equal(bytes[1..], rest);
    }

    private sealed class NetworkLikeStream(byte[] bytes) : MemoryStream(bytes)
    {
        public override bool CanSeek => false;
    }

    [Theory]
    [InlineData("FROM:<sender@mail.test> BODY=8BITMIME", true, "sender@mail.test")]
    [InlineData("TO: mailbox_a@mail.test", true, "mailbox_a@mail.test")]
    [InlineData("FROM <sender@mail.test>", false, null)]
    public void MailAddressesAreTakenFromMailAndRcpt(string argument, bool parsed, string address)
    {
        // The address may sit inside angle brackets or follow the colon after a space. A missing
        // colon fails and leaves email null.
        Assert.Equal(parsed, MailParser.TryParseAddress(argument, out var email));
        Assert.Equal(address, email);
    }
}
