/*
 * Keeps encrypted, line-oriented records as files named by key plus ".dat", inside one folder per
 * package under the database's data directory. The store lists, counts and deletes records and
 * folders, and hands out readers and writers that wrap the IStreamCipher around file streams and
 * use Windows-1252 text. A writer writes to a ".tmp" file beside the final path. When it is
 * disposed, it moves that file into place only if Commit was called, and otherwise deletes it. A
 * reader decrypts the header as soon as it is constructed, so it needs the passphrase to unseal
 * the private key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

internal sealed class EncryptedFileStore : ConnectionOptions {
    private const string FileExtension = ".dat";

    private readonly IFileSystem fileSystem;
    private readonly ClockBase clock;
    private readonly AccountDatabase database;
    private readonly IStreamCipher cipher;


    public EncryptedFileStore(AccountDatabase database, IStreamCipher cipher,
        IFileSystem fileSystem, ClockBase clock) {
        if (database == null)
            throw new ArgumentNullException(nameof(database));

        if (cipher == null)
            throw new ArgumentNullException(nameof(cipher));

        if (fileSystem == null)
            throw new ArgumentNullException(nameof(fileSystem));

        if (clock == null)
            throw new ArgumentNullException(nameof(clock));

        this.database = database;
        this.cipher = cipher;

        this.fileSystem = fileSystem;
        this.clock = clock;
    }


    /// <summary>
    /// Returns key names as file names without the extension, in the order GetFilesByCreationTime
    /// gives them; a missing package folder yields an empty sequence instead of an error.
    /// </summary>
    public IEnumerable<string> ListKeys(string packageName) {
        var directory = fileSystem.CombinePath(database.DataDirectory, packageName);
        if (!fileSystem.DirectoryExists(directory))
            return Enumerable.Empty<string>();

        return fileSystem.GetFilesByCreationTime(directory, $"*{FileExtension}")
            .Select(GetKeyName);
    }

    /// <summary>
    /// Counts the same files that ListKeys would name, and returns 0 when the package folder does
    /// not exist.
    /// </summary>
    public int Count(string packageName) {
        var directory = fileSystem.CombinePath(database.DataDirectory, packageName);
        if (!fileSystem.DirectoryExists(directory)) {
            return 0;
        }

        return fileSystem.GetFilesByCreationTime(directory, $"*{FileExtension}")
            .Count();
    }

    /// <summary>
    /// A missing folder is a silent no-op; with recursive false, the removal is left to
    /// DeleteEmptyDirectory.
    /// </summary>
    public void Delete(string packageName, bool recursive) {
        var directory = fileSystem.CombinePath(database.DataDirectory, packageName);
        if (!fileSystem.DirectoryExists(directory)) {
            return;
        }

        if (recursive) {
            fileSystem.DeleteDirectoryRecursive(directory);
        } else {
            fileSystem.DeleteEmptyDirectory(directory);
        }
    }

    private string CreateKeyName() {
        // Each writer gets a new GUID string from the clock as its key name, so a writer never
        // targets the name of an existing record.
        return clock.NewGuid().ToString();
    }

    public ILineWriter CreateWriter(string packageName) {
        return new EncryptedLineWriter(database, cipher, fileSystem,
            packageName, CreateKeyName());
    }

    /// <summary>
    /// Opens an existing record for reading; the passphrase unseals the private key.
    /// </summary>
    public ILineReader OpenReader(string packageName, string keyName,
        byte[] passphrase) {
        return new EncryptedLineReader(database, cipher, fileSystem,
            packageName, keyName, passphrase);
    }

    /// <summary>
    /// Unlike Delete, a missing folder or record here throws InvalidOperationException instead of
    /// returning quietly.
    /// </summary>
    public void DeleteKey(string packageName, string keyName) {
        var directory = fileSystem.CombinePath(database.DataDirectory, packageName);
        if (!fileSystem.DirectoryExists(directory))
            throw new InvalidOperationException("The shadow store is invalid.");

        var filePath = fileSystem.CombinePath(directory, keyName) + FileExtension;
        if (!fileSystem.FileExists(filePath))
            throw new InvalidOperationException("The shadow store is invalid.");

        fileSystem.DeleteFile(filePath);
    }

    private string GetKeyName(string path) {
        return fileSystem.GetFileNameWithoutExtension(path);
    }


    /// <summary>
    /// Opens the file and decrypts its header in the constructor, so a bad passphrase or a missing
    /// file fails at construction instead of on the first read.
    /// </summary>
    private class EncryptedLineReader : ILineReader, ISecureResource, IDisposable {
        private readonly IFileSystem fileSystem;
        private readonly IStreamCipher cipher;
        private readonly IDisposable[] disposables;
        private readonly Stream fileStream;
        private readonly Stream cryptoStream;
        private readonly string name;
        private readonly string folder;
        private readonly StreamReader reader;
        private bool disposed = false;

        public bool IsAtEnd =>
            reader.EndOfStream;

        public string Name =>
            name;

        public string Folder =>
            folder;


        public EncryptedLineReader(AccountDatabase database, IStreamCipher cipher,
            IFileSystem fileSystem, string packageName, string keyName, byte[] passphrase) {
            if (database == null)
                throw new ArgumentNullException(nameof(database));

            if (cipher == null)
                throw new ArgumentNullException(nameof(cipher));

            if (fileSystem == null)
                throw new ArgumentNullException(nameof(fileSystem));

            this.cipher = cipher;
            this.fileSystem = fileSystem;
            this.folder = packageName;
            this.name = keyName;

            var directory = fileSystem.CombinePath(database.DataDirectory, packageName);
            if (!fileSystem.DirectoryExists(directory)) {
                throw new InvalidOperationException("The shadow store is invalid.");
            }

            var filePath = fileSystem.CombinePath(directory, keyName + FileExtension);
            if (!fileSystem.FileExists(filePath)) {
                throw new InvalidOperationException("The shadow store is invalid.");
            }

            fileStream = fileSystem.OpenReadStream(filePath);
            try {
                // DecryptStream rewinds the file and consumes both headers, leaving the file
                // positioned at the ciphertext.
                cryptoStream = cipher.DecryptStream(fileStream, packageName, keyName, passphrase, out disposables);
            } catch {
                // A wrong passphrase or a damaged header returns no object to dispose.
                fileStream.Dispose();
                throw;
            }
            // The reader does not detect byte order marks, and it leaves the crypto stream open
            // because Dispose releases that stream separately.
            reader = new(cryptoStream, EncodingFactory.CreateWindows1252(),
                false, 4096, true);
        }

        /// <summary>
        /// Releases the layers from the outside in: the text reader, the crypto stream, the file,
        /// and then the transform and the Aes object.
        /// </summary>
        public void Dispose() {
            if (disposed)
                return;


            reader?.Dispose();

            // A CryptographicException raised while disposing the crypto stream is ignored, so the
            // file and the cipher objects are still released.
            try {
                cryptoStream?.Dispose();
            } catch (CryptographicException) {
            }
            fileStream?.Dispose();
            disposables?.ToList().ForEach(x => x?.Dispose());

            disposed = true;
        }

        public string ReadLine() {
            // Returns null once the decrypted text is exhausted, which IsAtEnd also reports.
            return reader.ReadLine();
        }
    }


    /// <summary>
    /// Writes lines through the cipher into a temporary file, which becomes the visible record only
    /// if Commit is called before Dispose.
    /// </summary>
    private class EncryptedLineWriter : ILineWriter, ISecureResource, IDisposable {
        private readonly IFileSystem fileSystem;
        private readonly IStreamCipher cipher;
        private readonly IDisposable[] disposables;
        private readonly Stream fileStream;
        private readonly Stream cryptoStream;
        private readonly string filePath;
        private readonly string folder;
        private readonly string tempFilePath;
        private readonly string name;
        private readonly StreamWriter writer;
        /// <summary>
        /// Stays false unless Commit is called, so a writer disposed without committing discards
        /// its output.
        /// </summary>
        private bool committed = false;
        private bool disposed = false;

        public string Name =>
            name;

        public string Folder =>
            folder;


        public EncryptedLineWriter(AccountDatabase database, IStreamCipher cipher,
            IFileSystem fileSystem, string packageName, string keyName) {
            if (database == null)
                throw new ArgumentNullException(nameof(database));

            if (cipher == null)
                throw new ArgumentNullException(nameof(cipher));

            if (fileSystem == null)
                throw new ArgumentNullException(nameof(fileSystem));

            this.cipher = cipher;
            this.fileSystem = fileSystem;
            this.folder = packageName;
            this.name = keyName;

            var directory = fileSystem.CombinePath(database.DataDirectory, packageName);
            if (!fileSystem.DirectoryExists(directory)) {
                fileSystem.CreateDirectory(directory);
            }

            filePath = fileSystem.CombinePath(directory,
                keyName) + FileExtension;
            // For example, key "abc" gives "abc.dat" as the final path and "abc.dat.tmp" as the
            // file actually written.
            tempFilePath = filePath + ".tmp";
            fileStream =
                fileSystem.CreateNewStream(tempFilePath);
            // The key and IV headers are written to the temporary file right away, before any
            // line.
            cryptoStream = cipher.EncryptStream(fileStream, packageName, keyName, out disposables);
            // The writer leaves the crypto stream open so that Dispose can finish that stream
            // itself.
            writer = new(cryptoStream, EncodingFactory.CreateWindows1252(),
                4096, true);
        }

        /// <summary>
        /// The order matters: buffered text must reach the crypto stream before the final padded
        /// block is written, and every stream must be closed before the temporary file is moved or
        /// deleted.
        /// </summary>
        public void Dispose() {
            if (disposed)
                return;


            writer?.Dispose();
            if (cryptoStream is CryptoStream finalStream) {
                // Writes the last padded AES block; without it, the tail of the text would be
                // missing from the file.
                finalStream.FlushFinalBlock();
            }
            cryptoStream?.Dispose();
            fileStream.Flush();

            if (fileStream.CanSeek) {
                fileStream.SetLength(fileStream.Length);
            }

            fileStream?.Dispose();
            (disposables ?? []).ToList().ForEach(x => x?.Dispose());

            // Renames the temporary file to the ".dat" path only for committed writers; otherwise
            // it removes the temporary file.
            if (committed) {
                fileSystem.MoveFile(tempFilePath, filePath);
            } else {
                fileSystem.DeleteFile(tempFilePath);
            }

            disposed = true;
        }

        public void Flush() {
            // Pushes buffered text into the crypto stream only; the final block reaches the file
            // only in Dispose.
            writer.Flush();
        }

        public void Commit() {
            // Only sets a flag; nothing appears at the final path until Dispose runs.
            committed = true;
        }

        public void WriteLine(string line) {
            writer.WriteLine(line);
        }
    }
}
