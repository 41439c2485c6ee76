/*
 * Reads named entries out of an .app package, which is a zip archive, and passes each entry's
 * stream to a reader function the caller supplies. Every call opens the archive anew and closes it
 * before returning, so no file handle is held between calls.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace AxUnit.Runner.Core.FileReader
{
    public interface IResourceProvider
    {
        T ReadResource<T>(string name, Func<Stream, T> reader);
        bool ContainsResource(string name);
    }

    /// <summary>
    /// The resources of an *.app package: a zip archive of named resources.
    /// </summary>
    public class PackageResourceProvider : IResourceProvider
    {
        public PackageResourceProvider(string appFile)
        {
            AppFile = appFile;
        }

        public string AppFile { get; }

        public T ReadResource<T>(string name, Func<Stream, T> reader)
        {
            using var archive = ZipFile.OpenRead(AppFile);
            // A missing entry throws; callers with optional resources test ContainsResource first.
            var entry = archive.GetEntry(name) ?? throw new FileNotFoundException($"'{AppFile}' holds no resource '{name}'.");
            using var stream = entry.Open();
            // The reader must finish with the stream here, because the stream and archive are
            // disposed on return.
            return reader(stream);
        }

        public bool ContainsResource(string name)
        {
            using var archive = ZipFile.OpenRead(AppFile);
            return archive.GetEntry(name) != null;
        }
    }
}
