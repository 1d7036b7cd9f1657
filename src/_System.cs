/*
 * Wraps file, console, clock and path access behind small service classes, and adds static helpers
 * for AES encryption, certificate store work, process facts and a code-page 1252 encoding.
 * AesCrypto relies on ByteArrayStreamExtensions to frame both the IV and the payload as
 * length-prefixed blocks, so the same prefix rules apply on both sides. CertificateHelper's
 * removal goes through its own search, so both share its private-key filter. EnvironmentInfo
 * gathers its values once, on first use of the class, and keeps them for the life of the process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

using Rebex.Security.Cryptography.Pkcs;

#pragma warning disable 1591 // Missing XML comment for publicly visible type or member

/// <summary>
/// Each member hands straight to System.IO with no catch or retry, so any I/O exception reaches the
/// caller.
/// </summary>
internal sealed class FileSystemService : IFileSystem
{
	public string CombinePath(params string[] parts) => Path.Combine(parts);
	public string GetDirectoryName(string path) => Path.GetDirectoryName(path);
	public string GetFileNameWithoutExtension(string path) => Path.GetFileNameWithoutExtension(path);
	public bool DirectoryExists(string path) => Directory.Exists(path);
	public void CreateDirectory(string path) => Directory.CreateDirectory(path);
	public bool FileExists(string path) => File.Exists(path);
	/// <summary>
	/// A non-recursive delete throws if the directory still holds entries.
	/// </summary>
	public void DeleteEmptyDirectory(string path) => Directory.Delete(path, false);
	public void DeleteDirectoryRecursive(string path) => Directory.Delete(path, true);
	/// <summary>
	/// Only the top directory is searched; full paths come back oldest first by UTC creation time.
	/// The file list is taken when this is called, but the sort runs when the result is enumerated.
	/// </summary>
	public IEnumerable<string> GetFilesByCreationTime(string directory, string searchPattern) => new DirectoryInfo(directory).GetFiles(searchPattern, SearchOption.TopDirectoryOnly).OrderBy(static file => file.CreationTimeUtc).Select(static file => file.FullName);
	public string ReadTextFile(string path) => File.ReadAllText(path);
	public void WriteTextFile(string path, string content) => File.WriteAllText(path, content);
	public void WriteBinaryFile(string path, byte[] data) => File.WriteAllBytes(path, data);
	public byte[] ReadBinaryFile(string path) => File.ReadAllBytes(path);
	/// <summary>
	/// CreateNew throws if the file already exists. WriteThrough skips OS write caching, and
	/// FileShare.Read lets other readers open the file while it is being written.
	/// </summary>
	public Stream CreateNewStream(string path) => new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read, 4096, FileOptions.WriteThrough);
	public Stream OpenAppendStream(string path)
	{
		// FileMode.Append does not allow ReadWrite access, so the file is opened with OpenOrCreate
		// and moved to its end instead. This gives append behaviour while the stream can still be
		// read.
		FileStream stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read, 4096, FileOptions.WriteThrough);
		stream.Seek(0, SeekOrigin.End);

		return stream;
	}

	public Stream OpenReadStream(string path) => File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
	public void MoveFile(string sourcePath, string destinationPath) => File.Move(sourcePath, destinationPath);
	public void DeleteFile(string path) => File.Delete(path);
}

internal sealed class ConsoleWriter : ConsoleBase
{
	public void WriteValue<T>(T value) => Console.Write(value);
	public void WriteValueLine<T>(T value) => Console.WriteLine(value);
	public void WriteEmptyLine() => Console.WriteLine();
	/// <summary>
	/// Reads and sets the console colour for the whole process, not just for this instance.
	/// </summary>
	public ConsoleColor TextColor { get => Console.ForegroundColor; set => Console.ForegroundColor = value; }
}

internal sealed class ClockService : ClockBase
{
	public DateTime LocalNow => DateTime.Now;
	public DateTimeOffset LocalNowOffset => DateTimeOffset.Now;
	public DateTime UtcNow => DateTime.UtcNow;
	public System.Guid NewGuid() => Guid.NewGuid();
	public int CurrentThreadId => Thread.CurrentThread.ManagedThreadId;
}

internal sealed class AppDataPaths : AppPathsBase
{
	/// <summary>
	/// Every path below except SettingsPath is built under this root.
	/// </summary>
	public string AppDataRoot => ServerDefaults.ServiceDirectory;
	/// <summary>
	/// The path is joined with a literal backslash, not Path.Combine, so it uses the Windows
	/// separator.
	/// </summary>
	public string ConfigFolder => Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\ExampleVendor\\Backup";
	public string CacheFolder => Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\ExampleVendor\\Tmp";
	public string TempFolder => Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\ExampleVendor\\Installer";
	public string SettingsPath => Path.Combine(AppContext.BaseDirectory, "appsettings.json");
	public string ConfigPath => Path.Combine(AppDataRoot, "config.json");
	public string UsersPath => Path.Combine(AppDataRoot, "users.json");
	public string LogDirectory => Path.Combine(AppDataRoot, "logs");
	public string DataDirectory => Path.Combine(AppDataRoot, "data");
}

internal static class AesCrypto
{
	/// <summary>
	/// Output layout is [4-byte IV length][IV][ciphertext of (4-byte data length + data)], using
	/// the default Aes mode and padding. For 10 bytes of data and a 16-byte IV: 4+16 = 20 cleartext
	/// bytes, then 14 plaintext bytes padded to 16, for 36 in total. A key that is not a valid AES
	/// size throws when assigned.
	/// </summary>
	public static byte[] Encrypt(byte[] data, byte[] key)
	{
		Aes aes = Aes.Create();
		aes.Key = key;
		ICryptoTransform encryptor = aes.CreateEncryptor();
		using (MemoryStream output = new MemoryStream())
		{
			// IV is needed for decryption, stored in cleartext
			aes.IV.WriteLengthPrefixed(output);

			// leaveOpen keeps the memory stream usable for ToArray after the crypto stream is
			// disposed.
			using (CryptoStream cryptoStream = new CryptoStream(output, encryptor, CryptoStreamMode.Write, leaveOpen: true))
			{
				data.WriteLengthPrefixed(cryptoStream);

				// Writes the final padded block; without it the last part of the framed data would
				// be missing from the output.
				cryptoStream.FlushFinalBlock();
			}

			return output.ToArray();
		}
	}

	/// <summary>
	/// Reverses Encrypt. Any exception, such as a wrong key, truncated input or a bad padding or
	/// length, yields false with data set to null. A payload framed as null (-1) returns true with
	/// null data.
	/// </summary>
	public static bool TryDecrypt(byte[] encrypted, byte[] key, out byte[] data)
	{
		try
		{
			using (MemoryStream input = new MemoryStream(encrypted))
			{
				Aes aes = Aes.Create();
				aes.Key = key;
				// The IV is read from the cleartext header before the decryptor is created,
				// because CreateDecryptor uses the Key and IV set at that moment.
				aes.IV = input.ReadLengthPrefixed();
				ICryptoTransform decryptor = aes.CreateDecryptor();
				using (CryptoStream cryptoStream = new CryptoStream(input, decryptor, CryptoStreamMode.Read))
				{
					data = cryptoStream.ReadLengthPrefixed();
					return true;
				}
			}
		}
		catch
		{
			data = null;
			return false;
		}
	}
}

internal static class ByteArrayStreamExtensions
{
	/// <summary>
	/// Writes a 4-byte BitConverter length in machine byte order, using -1 for null, then the
	/// bytes. An empty array writes only the prefix 0.
	/// </summary>
	public static void WriteLengthPrefixed(this byte[] data, Stream stream)
	{
		int length = data == null ? -1 : data.Length;

		// Write length prefix
		stream.Write(BitConverter.GetBytes(length), 0, 4);

		if (length > 0)
		{
			// Write data
			stream.Write(data, 0, data.Length);
		}
	}

	/// <summary>
	/// Mirrors WriteLengthPrefixed: a prefix of 0 gives an empty array and -1 gives null. Any other
	/// value allocates that many bytes.
	/// </summary>
	public static byte[] ReadLengthPrefixed(this Stream stream)
	{
		byte[] header = new byte[4];
		stream.Read(header, 0, header.Length);
		int length = BitConverter.ToInt32(header);

		if (length == 0)
		{
			return new byte[0];
		}

		if (length == -1)
		{
			return null;
		}

		byte[] data = new byte[length];

		int totalRead = 0, read;

		// Read may return fewer bytes than asked for, especially from a CryptoStream, so it is
		// called until the length is reached or the stream ends.
		while (totalRead < length)
		{
			read = stream.Read(data, totalRead, length - totalRead);

			if (read <= 0)
			{
				break;
			}

			totalRead += read;
		}

		if (totalRead < length)
		{
			throw new InvalidDataException($"Expected to read {length} bytes, got {totalRead} instead");
		}

		return data;
	}

	/// <summary>
	/// Zeroes the array in place; a null array throws.
	/// </summary>
	public static void ClearBytes(this byte[] data) => Array.Clear(data, 0, data.Length);
}

internal static class CertificateHelper
{
	/// <summary>
	/// Searches the personal (My) store. A currently valid certificate with a private key is
	/// preferred; if none is found, any match with a private key is used, expired or not. Returns
	/// null if no match has a private key.
	/// </summary>
	public static X509Certificate2 FindCertificate(StoreLocation location, X509FindType findType, string findValue)
	{
		X509Store store = new X509Store(StoreName.My, location);

		try
		{
			store.Open(OpenFlags.ReadOnly);
			foreach (X509Certificate2 certificate in store.Certificates.Find(findType, findValue, validOnly: true))
			{
				if (certificate.HasPrivateKey)
				{
					return certificate;
				}
			}

			foreach (X509Certificate2 certificate in store.Certificates.Find(findType, findValue, validOnly: false))
			{
				if (certificate.HasPrivateKey)
				{
					return certificate;
				}
			}
		}
		finally
		{
			// The store is closed on every path, including the early returns inside the loops.
			store.Close();
		}

		return null;
	}

	public static void AddCertificate(StoreLocation location, X509Certificate2 certificate)
	{
		using (var store = new X509Store(StoreName.My, location))
		{
			store.Open(OpenFlags.ReadWrite);
			store.Add(certificate);
		}
	}

	/// <summary>
	/// Because lookup goes through FindCertificate, a certificate without a private key is never
	/// found here, and nothing is removed.
	/// </summary>
	public static void RemoveCertificateByThumbprint(StoreLocation location, string thumbprint)
	{
		X509Certificate2 certificate = FindCertificate(location, X509FindType.FindByThumbprint, thumbprint);

		if (certificate != null)
		{
			using (var store = new X509Store(StoreName.My, location))
			{
				store.Open(OpenFlags.ReadWrite);
				store.Remove(certificate);
			}
		}
	}

	/// <summary>
	/// Attaches an RSA key parsed by PrivateKeyInfo to the certificate, then round-trips it through
	/// PFX so it can be imported with Exportable and PersistKeySet. This lets the key survive being
	/// added to a store and be exported later.
	/// </summary>
	public static X509Certificate2 CreatePfxWithKey(byte[] certificateData, byte[] privateKeyData)
	{
		X509Certificate2 certificate = new X509Certificate2(certificateData);

		PrivateKeyInfo privateKey = new PrivateKeyInfo();
		
		privateKey.Load(new MemoryStream(privateKeyData), "");

		return new X509Certificate2(certificate.CopyWithPrivateKey(RSA.Create(privateKey.GetRSAParameters())).Export(X509ContentType.Pfx), "", X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
	}

	/// <summary>
	/// The certificate is PEM-encoded from its DER bytes. The key is written as encrypted PKCS#8
	/// using AES-256-CBC, SHA-256 and 100,000 iterations. A certificate with no RSA private key
	/// makes GetRSAPrivateKey return null, and the export call then throws.
	/// </summary>
	public static void ExportToPem(this X509Certificate2 certificate, out byte[] certificatePem, out byte[] privateKeyPem)
	{
		RSA privateKey = certificate.GetRSAPrivateKey();
		byte[] rawData = certificate.RawData;

		certificatePem = Encoding.ASCII.GetBytes(PemEncoding.Write("CERTIFICATE", rawData));
		byte[] encryptedKey = privateKey.ExportEncryptedPkcs8PrivateKey("".AsSpan(), new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 100_000));
		privateKeyPem = Encoding.ASCII.GetBytes(PemEncoding.Write("ENCRYPTED PRIVATE KEY", encryptedKey));
	}
}

/// <summary>
/// All fields are set once in the static constructor on first access. Only CurrentDirectory and
/// Uptime are computed on each read.
/// </summary>
internal static class EnvironmentInfo
{
	public static readonly string ProductId;
	private static readonly Assembly EntryAssembly;
	private static readonly AssemblyName EntryAssemblyName;
	public static readonly string AssemblyVersion;
	public static readonly string ProductVersion;
	public static readonly string AssemblyLocation;
	public static readonly string OSDescription;
	public static readonly string OSArchitecture;
	public static readonly string ProcessArchitecture;
	public static readonly string TargetFramework;
	public static readonly string FrameworkDescription;
	public static readonly string RuntimeVersion;
	public static readonly string CurrentCulture;
	public static readonly string CurrentUICulture;
	public static readonly string MachineName;
	public static readonly string UserName;
	public static readonly string UserDomainName;
	public static readonly string ProcessId;
	public static readonly string ProcessName;
	public static readonly string ProcessorCount;
	public static readonly string SystemPageSize;
	public static readonly string StartTime;
	public static readonly string AppName;
	public static readonly string AppVersion;
	public static readonly string AppBuild;
	private static readonly DateTime StartedAt;
	public static string CurrentDirectory => Environment.CurrentDirectory;
	/// <summary>
	/// Both sides are local time, since Process.StartTime is local. The TimeSpan prints in its
	/// default d.hh:mm:ss form.
	/// </summary>
	public static string Uptime => (DateTime.Now - StartedAt).ToString();

	static EnvironmentInfo()
	{
		ProductId = "20ed6bebbe82418a8caaafd338c20d91";
		EntryAssembly = Assembly.GetEntryAssembly();
		// If GetEntryAssembly returns null, this throws, and every later use of the class fails
		// with TypeInitializationException.
		EntryAssemblyName = AssemblyName.GetAssemblyName(EntryAssembly.Location);
		AssemblyVersion = EntryAssemblyName.Version.ToString();
		ProductVersion = "24.4.0.847";
		AssemblyLocation = EntryAssembly.Location;
		OSDescription = RuntimeInformation.OSDescription;
		OSArchitecture = RuntimeInformation.OSArchitecture.ToString();
		ProcessArchitecture = RuntimeInformation.ProcessArchitecture.ToString();
		// Stays null when the entry assembly carries no TargetFrameworkAttribute.
		TargetFramework = EntryAssembly.GetCustomAttribute<TargetFrameworkAttribute>()?.FrameworkName;
		FrameworkDescription = RuntimeInformation.FrameworkDescription;
		RuntimeVersion = Environment.Version.ToString();
		CurrentCulture = Thread.CurrentThread.CurrentCulture.ToString();
		CurrentUICulture = Thread.CurrentThread.CurrentUICulture.ToString();
		MachineName = Environment.MachineName;
		UserName = Environment.UserName;
		UserDomainName = Environment.UserDomainName;
		// The Process handle is released once the three values are read.
		using (var process = System.Diagnostics.Process.GetCurrentProcess())
		{
			ProcessId = process.Id.ToString();
			ProcessName = process.ProcessName;
			StartedAt = process.StartTime;
		}
		ProcessorCount = Environment.ProcessorCount.ToString();
		SystemPageSize = Environment.SystemPageSize.ToString();
		// The "o" round-trip format with the invariant culture gives the same ISO 8601 text on any
		// machine culture.
		StartTime = StartedAt.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
		AppName = EntryAssemblyName.Name;
		// AppVersion copies ProductVersion and AppBuild copies the assembly version, so each pair
		// always matches.
		AppVersion = ProductVersion;
		AppBuild = AssemblyVersion;
	}
}

internal static class EncodingFactory
{
	public static Encoding CreateWindows1252()
	{
		// Encodings from the provider are read-only, so setting a fallback on one directly would
		// throw. The clone makes a writable copy.
		Encoding encoding = (Encoding)CodePagesEncodingProvider.Instance.GetEncoding(1252).Clone();
		// Characters outside code page 1252 are encoded as '?' instead of raising an error; the
		// replacement must itself be in the code page.
		encoding.EncoderFallback = new EncoderReplacementFallback("?");

		return encoding;
	}
}
