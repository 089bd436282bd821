// Stand-in for Lexical.FileProvider's ZipFileProvider (the package is not served): serves the entries of a zip
// archive as read-only files, through System.IO.Compression.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Primitives;

namespace Lexical.FileProvider
{
    public class ZipFileProvider : IFileProvider, IDisposable
    {
        private readonly ZipArchive archive;
        private readonly DateTimeOffset lastModified;

        public ZipFileProvider(Stream stream, Encoding encoding = default, string path = null, DateTimeOffset? dateTime = null)
        {
            archive = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: false, encoding);
            lastModified = dateTime ?? DateTimeOffset.UtcNow;
        }

        private static string Normalize(string subpath) => (subpath ?? string.Empty).Replace('\\', '/').Trim('/');

        public IFileInfo GetFileInfo(string subpath)
        {
            var entry = archive.GetEntry(Normalize(subpath));
            return entry == null || entry.FullName.EndsWith('/') ? new NotFoundFileInfo(subpath) : new EntryInfo(entry, this);
        }

        public IDirectoryContents GetDirectoryContents(string subpath)
        {
            var prefix = Normalize(subpath);
            prefix = prefix.Length == 0 ? prefix : prefix + "/";
            var files = archive.Entries
                .Where(e => e.FullName.StartsWith(prefix, StringComparison.Ordinal) && e.FullName.Length > prefix.Length && !e.FullName[prefix.Length..].TrimEnd('/').Contains('/'))
                .Select(e => (IFileInfo)new EntryInfo(e, this))
                .ToList();
            return files.Count == 0 ? NotFoundDirectoryContents.Singleton : new Contents(files);
        }

        public IChangeToken Watch(string filter) => NullChangeToken.Singleton;

        public void Dispose() => archive.Dispose();

        private sealed class Contents(List<IFileInfo> files) : IDirectoryContents
        {
            public bool Exists => true;
            public IEnumerator<IFileInfo> GetEnumerator() => files.GetEnumerator();
            IEnumerator IEnumerable.GetEnumerator() => files.GetEnumerator();
        }

        private sealed class EntryInfo(ZipArchiveEntry entry, ZipFileProvider provider) : IFileInfo
        {
            public bool Exists => true;
            public bool IsDirectory => entry.FullName.EndsWith('/');
            public long Length => entry.Length;
            public string PhysicalPath => null;
            public string Name => entry.FullName.TrimEnd('/').Split('/').Last();
            public DateTimeOffset LastModified => provider.lastModified;

            public Stream CreateReadStream()
            {
                lock (provider.archive)
                {
                    using var source = entry.Open();
                    var copy = new MemoryStream();
                    source.CopyTo(copy);
                    copy.Position = 0;
                    return copy;
                }
            }
        }
    }
}
