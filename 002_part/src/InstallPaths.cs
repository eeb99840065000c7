/*
 * Turns a user-chosen folder into a verified local drive path by following NTFS redirections one
 * component at a time through kernel32 calls, logging each step to InstallReport. Failure writes
 * each error into the report and returns a coded IOException for the caller to throw.
 * ResolveDirectoryCore opens each component without following links to check its reparse tag, then
 * reopens it with following to learn its final path, which becomes the base for the next
 * component. CheckPlainAncestors then demands that the result contain no redirection. Lease later
 * keeps those ancestors open so they cannot be deleted or renamed while it is held.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using SafeHandles = Microsoft.Win32.SafeHandles;

// Resolves NTFS directory redirections (mount points and symbolic links) to a
// verified local path without opening any file inside it.
internal static class InstallPaths {
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern uint GetFileAttributesW(string path);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern SafeHandles.SafeFileHandle CreateFileW(string path, uint access, uint share,
        IntPtr security, uint creation, uint flags, IntPtr template);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetFileInformationByHandleEx(SafeHandles.SafeFileHandle handle, int infoClass, out TagInfo info, uint size);
    /// <summary>
    /// Layout of FILE_ATTRIBUTE_TAG_INFO: two uints, eight bytes, matching the size that Tag
    /// passes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct TagInfo { public uint Attributes; public uint Tag; }
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern uint GetFinalPathNameByHandleW(SafeHandles.SafeFileHandle handle,
        StringBuilder path, uint size, uint flags);

    /// <summary>
    /// Returns rather than throws, so callers write "throw Failure(...)". The Win32 error code is
    /// added to the text only when it is nonzero.
    /// </summary>
    internal static IOException Failure(string code, string explanation, string path, int native = 0) {
        string text = "[" + code + "] " + explanation + "\r\n相关位置：" + path;
        if (native != 0) text += "\r\nWindows 错误：" + native;
        InstallReport.Note(text);
        return new IOException(text);
    }

    /// <summary>
    /// Accepts only drive-letter paths such as "D:\Apps" or "D:/Apps". UNC paths, relative paths,
    /// "D:foo" and any further colon (as in a stream name) are rejected. Trailing separators are
    /// trimmed except on a bare root, so "D:\Apps\" becomes "D:\Apps" while "D:\" stays.
    /// </summary>
    static string LocalPath(string path) {
        if (string.IsNullOrWhiteSpace(path) || path.Length < 3 || !char.IsLetter(path[0]) || path[1] != ':'
            || (path[2] != '\\' && path[2] != '/') || path.Substring(2).Contains(":"))
            throw Failure("INSTALL_PATH_NOT_LOCAL", "安装位置必须是可确认的本机磁盘目录。", path);
        string full = Path.GetFullPath(path); return full.Length > 3 ? full.TrimEnd('\\') : full;
    }

    internal static uint? Attributes(string path) {
        uint value = GetFileAttributesW(path);
        if (value != uint.MaxValue) return value;
        int error = Marshal.GetLastWin32Error();
        // ERROR_FILE_NOT_FOUND and ERROR_PATH_NOT_FOUND mean absent and yield null. Any other
        // error, such as access denied, throws.
        if (error == 2 || error == 3) return null;
        throw Failure("INSTALL_PATH_UNREADABLE", "无法读取此目录的属性，请保存安装报告。", path, error);
    }

    static SafeHandles.SafeFileHandle Open(string path, bool noFollow, uint share) {
        // Backup semantics lets CreateFileW open a directory. The no-follow flag (open reparse
        // point) opens a link itself rather than its target. Access 0 only queries metadata, and
        // creation mode 3 is OPEN_EXISTING.
        const uint SEMANTICS = 0x02000000, NO_FOLLOW = 0x00200000;
        SafeHandles.SafeFileHandle handle = CreateFileW(path, 0, share, IntPtr.Zero,
            3, SEMANTICS | (noFollow ? NO_FOLLOW : 0), IntPtr.Zero);
        if (handle.IsInvalid) {
            int error = Marshal.GetLastWin32Error(); handle.Dispose();
            throw Failure("INSTALL_PATH_OPEN_FAILED", "无法打开目录，可能是链接失效、目录被占用或没有访问权限。", path, error);
        }
        return handle;
    }

    static TagInfo Tag(SafeHandles.SafeFileHandle handle, string path) {
        TagInfo info;
        // Class 9 is FileAttributeTagInfo, which gives the attributes and reparse tag of exactly
        // the object this handle refers to.
        if (!GetFileInformationByHandleEx(handle, 9, out info, 8))
            throw Failure("INSTALL_PATH_TAG_FAILED", "无法确认目录类型。", path, Marshal.GetLastWin32Error());
        return info;
    }

    static string Final(SafeHandles.SafeFileHandle handle, string path) {
        var sb = new StringBuilder(32768);
        uint n = GetFinalPathNameByHandleW(handle, sb, (uint)sb.Capacity, 0);
        // Zero means failure. A value at or above the capacity is the size needed, meaning the
        // path did not fit.
        if (n == 0 || n >= (uint)sb.Capacity)
            throw Failure("INSTALL_PATH_RESOLVE_FAILED", "无法确认目录的真实位置。", path, Marshal.GetLastWin32Error());
        string value = sb.ToString();
        // Strips the "\\?\" prefix so LocalPath sees "C:\...". Forms such as "UNC\server\..." stay
        // non-local and are rejected there.
        if (value.StartsWith("\\\\?\\", StringComparison.Ordinal)) value = value.Substring(4);
        return LocalPath(value);
    }

    // Follow NTFS mount points / symbolic links until the Windows final path. Every component is opened
    // with NO_FOLLOW and the reparse type returned by that same handle is checked. When missing
    // components are allowed, they are appended unchanged to the verified part.
    internal static string ResolveDirectory(string requested, bool allowMissing = true)
        => ResolveDirectoryCore(requested, allowMissing, false);
    internal static string ResolveDesktopDirectory(string requested)
        => ResolveDirectoryCore(requested, false, true);

    /// <summary>
    /// Desktop mode allows a bare drive root and resolves it, but never allows missing components.
    /// </summary>
    static string ResolveDirectoryCore(string requested, bool allowMissing, bool desktop) {
        InstallReport.Note("检查目录：" + requested);
        string path = LocalPath(requested), root = Path.GetPathRoot(path);
        var parts = path.Substring(root.Length).Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) {
            if (!desktop) throw Failure("INSTALL_PATH_ROOT", "不能把整个磁盘当成 INK 安装目录。", requested);
            using (SafeHandles.SafeFileHandle handle = Open(root, false, 7)) root = Final(handle, root);
        }
        for (int i = 0; i < parts.Length; i++) {
            string current = Path.Combine(root, parts[i]);
            uint? attributes = Attributes(current);
            if (attributes == null) {
                if (!allowMissing) throw Failure("INSTALL_PATH_MISSING", "目录不存在。", current);
                while (i < parts.Length) root = Path.Combine(root, parts[i++]);
                break;
            }
            if ((attributes.Value & 16) == 0)
                throw Failure("INSTALL_PATH_NOT_DIRECTORY", "安装路径中出现了同名文件。", current);
            using (SafeHandles.SafeFileHandle handle = Open(current, true, 7)) {
                TagInfo tag = Tag(handle, current);
                // Attribute 1024 marks a reparse point. Only the mount point tag 0xA0000003 and
                // the symbolic link tag 0xA000000C are followed; any other tag stops with its hex
                // value.
                if ((tag.Attributes & 1024) != 0 && tag.Tag != 0xA0000003u && tag.Tag != 0xA000000Cu)
                    throw Failure("INSTALL_PATH_LINK_TYPE", "此目录类型暂不能自动处理（类型 0x" + tag.Tag.ToString("X8") + "）。请保存安装报告。", current);
                if ((tag.Attributes & 1024) != 0) InstallReport.Note("目录跳转：" + current + "；类型：0x" + tag.Tag.ToString("X8"));
            }
            // This handle follows links, so the final path is the real target, and later
            // components are resolved beneath that target.
            using (SafeHandles.SafeFileHandle handle = Open(current, false, 7)) root = Final(handle, current);
            if (!string.Equals(root, current, StringComparison.OrdinalIgnoreCase))
                InstallReport.Note("真实位置：" + root);
        }
        // A redirection that ends on a drive root is refused outside desktop mode, even when the
        // requested path was deeper.
        if (root.Length <= 3 && !desktop) throw Failure("INSTALL_PATH_ROOT", "跳转结果不能是整个磁盘。", requested);
        CheckPlainAncestors(root); InstallReport.Note("确认目录：" + root); return root;
    }

    // Every existing ancestor of the resolved path must be a plain directory.
    internal static void CheckPlainAncestors(string path) {
        // Walks from the path up to the drive root, skipping levels that do not exist.
        // GetDirectoryName returns null at the root, which ends the loop.
        for (string current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current)) {
            uint? attributes = Attributes(current);
            if (attributes == null) continue;
            if ((attributes.Value & 1024) != 0)
                throw Failure("INSTALL_PATH_CHANGED", "实际操作路径仍包含目录跳转，已停止。请保存安装报告。", current);
            if ((attributes.Value & 16) == 0)
                throw Failure("INSTALL_PATH_NOT_DIRECTORY", "安装路径中出现了同名文件。", current);
        }
    }

    // Holds the existing ancestors open without delete sharing so they cannot
    // be swapped while the lease lives.
    internal sealed class Lease : IDisposable {
        readonly List<SafeHandles.SafeFileHandle> handles = new List<SafeHandles.SafeFileHandle>();
        internal Lease(string parent) {
            try {
                var ancestors = new Stack<string>();
                // The stack reverses the upward walk, so ancestors are opened from the drive root
                // downward. The first missing level stops the loop, and deeper levels are not
                // held.
                for (string item = LocalPath(parent); !string.IsNullOrEmpty(item); item = Path.GetDirectoryName(item)) ancestors.Push(item);
                foreach (string directory in ancestors) {
                    if (Attributes(directory) == null) break;
                    // Share mode 3 grants read and write but not delete. That refusal is what
                    // blocks deleting or renaming the directory while the handle is open.
                    SafeHandles.SafeFileHandle handle = Open(directory, true, 3);
                    handles.Add(handle);
                    // Each held directory must not be a reparse point, and its final path must
                    // still equal the name used, compared without case.
                    if ((Tag(handle, directory).Attributes & 1024) != 0 || !string.Equals(Final(handle, directory), directory, StringComparison.OrdinalIgnoreCase))
                        throw Failure("INSTALL_PATH_CHANGED", "目录在检查后发生变化，已停止操作。", directory);
                }
            } catch { Dispose(); throw; }
        }
        /// <summary>
        /// Releases the handles deepest first, in reverse order of opening. Clear makes a second
        /// Dispose do nothing.
        /// </summary>
        public void Dispose() { for (int i = handles.Count - 1; i >= 0; i--) handles[i].Dispose(); handles.Clear(); }
    }
}
