/*
 * Serves a fixed set of in-memory files as one flat folder through IFileProvider. GetFileInfo
 * finds a file by name, GetDirectoryContents lists every file at the root, and Watch reports no
 * changes. Each file carries the provider's creation time as its last-modified time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Primitives;

/// <summary>
/// Serves the in-memory files that LocalizationExport builds, keyed by file name, as one flat folder.
/// </summary>
internal sealed class ResourceFileProvider : IFileProvider
{
    private readonly Dictionary<string, byte[]> files;
    private readonly DateTimeOffset created = DateTimeOffset.UtcNow;

    public ResourceFileProvider(Dictionary<string, byte[]> files)
    {
        this.files = files ?? throw new ArgumentNullException(nameof(files));
    }

    public IFileInfo GetFileInfo(string subpath)
    {
        // The leading slash is dropped, so /app.js and app.js name the same entry, while a deeper
        // path matches only a key that contains its slashes.
        var name = subpath?.TrimStart('/');
        return name != null && files.TryGetValue(name, out var data) ? new ResourceFile(name, data, created) : new NotFoundFileInfo(subpath);
    }

    public IDirectoryContents GetDirectoryContents(string subpath)
    {
        // Only the root, given as null, empty or slashes, has contents; any subfolder is reported
        // missing.
        if (!string.IsNullOrEmpty(subpath?.Trim('/')))
        {
            return NotFoundDirectoryContents.Singleton;
        }
        return new ResourceFolder(files.Select(file => (IFileInfo)new ResourceFile(file.Key, file.Value, created)).ToList());
    }

    public IChangeToken Watch(string filter) => NullChangeToken.Singleton;

    private sealed class ResourceFile(string name, byte[] data, DateTimeOffset lastModified) : IFileInfo
    {
        public bool Exists => true;
        public long Length => data.Length;
        public string PhysicalPath => null;
        public string Name => name;
        public DateTimeOffset LastModified => lastModified;
        public bool IsDirectory => false;
        /// <summary>
        /// Each call returns a new read-only stream over the same bytes.
        /// </summary>
        public Stream CreateReadStream() => new MemoryStream(data, false);
    }

    private sealed class ResourceFolder(List<IFileInfo> entries) : IDirectoryContents
    {
        public bool Exists => true;
        public IEnumerator<IFileInfo> GetEnumerator() => entries.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
