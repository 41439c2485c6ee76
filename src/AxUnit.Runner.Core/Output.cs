/*
 * FileInfo helpers: one builds a file under a directory, and the other deletes a file if it exists
 * and returns the same FileInfo so that calls can chain.
 */
using System.IO;

namespace AxUnit.Runner.Core.Output
{
    public static class FileSystemExtensions
    {
        public static FileInfo GetFileInfo(this DirectoryInfo directory, string name) => new FileInfo(Path.Combine(directory.FullName, name));

        public static FileInfo RemoveIfExists(this FileInfo file)
        {
            if (file.Exists)
            {
                file.Delete();
            }
            return file;
        }
    }
}
