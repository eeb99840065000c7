/*
 * Verifies a zip package against an expected SHA-256 and unpacks it into a destination folder that
 * must not exist yet. Every entry's path, type, count and total size is checked before anything is
 * written, so a rejected package leaves no folder behind. Only then are directories created and
 * each file written with CreateNew.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;

internal static class Package {
    public static void Extract(Stream input, string destination, string expectedHash) {
        if (!input.CanSeek) throw new InvalidDataException("Package stream must be seekable");
        input.Position = 0;
        using (SHA256 sha = SHA256.Create())
            if (BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "") != expectedHash)
                throw new InvalidDataException("安装包校验失败，请重新获取完整文件。");
        // Rewinds after hashing so ZipArchive reads from the start. Passing leaveOpen true leaves
        // the input stream for the caller to close.
        input.Position = 0;
        char separator = Path.DirectorySeparatorChar;
        string root = Path.GetFullPath(destination).TrimEnd(separator);
        if (Directory.Exists(root) || File.Exists(root))
            throw new IOException("目标目录已经存在，未覆盖；请先使用已安装版本，或联系开发者检查。");
        HashSet<string> targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (ZipArchive archive = new ZipArchive(input, ZipArchiveMode.Read, true)) {
            long total = 0;
            foreach (ZipArchiveEntry entry in archive.Entries) {
                string relative = entry.FullName.Replace('/', separator);
                string full = Path.GetFullPath(Path.Combine(root, relative));
                // For zips made on Unix, the upper 16 bits of the external attributes hold the
                // file mode. Type 0xA000 in that mode is a symbolic link.
                bool symbolicLink = ((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000;
                // Each entry must resolve strictly inside root; the appended separator also
                // rejects a sibling such as D:\App2. It must have no ".." segment and no colon,
                // must not be a link, and must not map, ignoring case, to the same path as an
                // earlier entry.
                if (!full.StartsWith(root + separator, StringComparison.OrdinalIgnoreCase)
                    || relative.Split(separator).Any(part => part == "..")
                    || relative.Contains(":") || symbolicLink || !targets.Add(full))
                    throw new InvalidDataException("安装包路径异常，停止安装。");
                // Checked arithmetic turns an overflowing sum into OverflowException. The limits
                // are 2 GiB of declared uncompressed size and 15000 entries.
                total = checked(total + entry.Length);
                if (total > 2L * 1024 * 1024 * 1024 || archive.Entries.Count > 15000)
                    throw new InvalidDataException("安装包尺寸异常。");
            }
            Directory.CreateDirectory(root);
            foreach (ZipArchiveEntry entry in archive.Entries) {
                string full = Path.GetFullPath(Path.Combine(root, entry.FullName.Replace('/', separator)));
                // Names ending in a separator are directory entries and get only a folder.
                if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\")) {
                    Directory.CreateDirectory(full);
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(full));
                // CreateNew throws if the file already exists instead of overwriting it.
                using (FileStream output = new FileStream(full, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (Stream source = entry.Open())
                    source.CopyTo(output);
            }
        }
    }
}
