/*
 * Writes a byte array to a path by writing a uniquely named temporary file in the same directory,
 * forcing it to disk and then moving it into place. When the destination already exists it is
 * swapped in with File.Replace, which keeps the previous contents at the BackupPath location.
 */
using System;
using System.IO;

namespace DraveVan.PhoneTile.Layouts.Engine;

public static class AtomicJsonFile
{
    public static string BackupPath(string path) => path + ".bak";

    // The write is atomic (temp+replace) with flush-to-disk, so a reader never sees a partial
    // or reordered file.
    public static void Write(string path, byte[] bytes)
    {
        // A bare file name has an empty directory part, so it is rejected rather than written to
        // the working directory.
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("A destination path is required.", nameof(path));
        var directory = Path.GetDirectoryName(path);
        if (string.IsNullOrWhiteSpace(directory))
            throw new ArgumentException("The destination must have a directory.", nameof(path));
        Directory.CreateDirectory(directory);
        // The dot prefix and a fresh GUID give each write its own temporary name, and
        // FileMode.CreateNew fails rather than reuse a file that is already there.
        var temporaryPath = Path.Combine(directory, $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        try
        {
            using (var stream = new FileStream(
                       temporaryPath, FileMode.CreateNew, FileAccess.Write,
                       FileShare.None, 4096, FileOptions.WriteThrough))
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
            if (File.Exists(path))
                File.Replace(temporaryPath, path, BackupPath(path), ignoreMetadataErrors: true);
            else
                File.Move(temporaryPath, path);
        }
        finally
        {
            // Only matters when the write, replace or move threw; after success the temporary file
            // has already been moved away.
            if (File.Exists(temporaryPath))
                File.Delete(temporaryPath);
        }
    }
}
