/*
 * Recognises earlier installs of the desktop product, including ones without a usable manifest,
 * and finds where they are. ReadInstalled prefers the folder's manifest.json, read through
 * DesktopRelease.Read in legacy mode. Otherwise it falls back to HasFootprint, which checks the
 * headers of the main executable and specific bridge and streaming components without running
 * them. RegisteredSequence reads a folder's sequence from the per-user registry key. Discover
 * gathers candidates from old shortcuts, from version-named sibling folders and from the fallback,
 * and refuses to pick when it finds more than one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

internal static class LegacyInstallation {
    // Reading the executable header is enough here. The installer does not
    // run any piece of INK while it inspects an old copy.
    private static bool PortableExecutable(string path) {
        if (!File.Exists(path)) return false;
        using (FileStream s = File.OpenRead(path)) using (BinaryReader r = new BinaryReader(s)) {
            // The DOS header needs at least 64 bytes and must start with "MZ" (0x5A4D).
            if (s.Length < 64 || r.ReadUInt16() != 0x5A4D) return false;
            // Offset 60 holds the position of the PE signature. That position must lie past the
            // DOS header and leave room for four bytes.
            s.Position = 60; int offset = r.ReadInt32();
            if (offset < 64 || offset > s.Length - 4) return false;
            // "PE\0\0" read as a little-endian uint is 0x00004550.
            s.Position = offset; return r.ReadUInt32() == 0x00004550;
        }
    }

    internal static bool HasFootprint(string path) {
        Maintenance.CheckTree(Path.GetDirectoryName(path), path);
        // Returns false when the folder is itself the profile, desktop, documents or app-data
        // folder. Such a folder is never taken as an install, even if the files are present.
        foreach (Environment.SpecialFolder folder in new[] { Environment.SpecialFolder.UserProfile, Environment.SpecialFolder.DesktopDirectory,
                                                             Environment.SpecialFolder.Personal, Environment.SpecialFolder.LocalApplicationData,
                                                             Environment.SpecialFolder.ApplicationData }) {
            string root = Environment.GetFolderPath(folder);
            if (!string.IsNullOrEmpty(root) && string.Equals(Path.GetFullPath(path).TrimEnd('\\'),
                Path.GetFullPath(root).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return false;
        }
        string executable = Path.Combine(path, "INK.exe");
        // GetAssemblyName reads metadata without running the file. A native executable throws
        // BadImageFormatException and counts as no footprint.
        try { if (!PortableExecutable(executable) || AssemblyName.GetAssemblyName(executable).Name != "INK") return false; }
        catch (BadImageFormatException) { return false; }
        return PortableExecutable(Path.Combine(path, @"bridge\INKBridge.exe"))
            && PortableExecutable(Path.Combine(path, @"stream\sunshine.exe"))
            && (PortableExecutable(Path.Combine(path, @"bridge\INKGate.dll")) || PortableExecutable(Path.Combine(path, @"bridge\INKRouteTransport.dll")));
    }

    internal static long RegisteredSequence(string path) {
        using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Maintenance.Key)) {
            // Returns 0 when the key is missing or names another product. It also returns 0 when
            // the registered folder resolves elsewhere, or when the sequence is non-positive or
            // unparseable.
            if (key == null || Convert.ToString(key.GetValue("ProductId")) != "INK.Desktop.Windows") return 0;
            string location = key.GetValue("InstallLocation") as string;
            // The registered location is resolved the same way as the target, so a path through a
            // link still matches.
            if (string.IsNullOrEmpty(location) || !string.Equals(InstallPaths.ResolveDirectory(location, true), path, StringComparison.OrdinalIgnoreCase)) return 0;
            long sequence;
            return long.TryParse(Convert.ToString(key.GetValue("DesktopSequence")), out sequence) && sequence > 0 ? sequence : 0;
        }
    }

    internal static DesktopRelease ReadInstalled(string path) {
        string manifestPath = Path.Combine(path, "manifest.json");
        if (File.Exists(manifestPath)) {
            if (new FileInfo(manifestPath).Length > 1024 * 1024)
                throw new InvalidDataException("INK 版本资料过大，未自动覆盖。");
            byte[] bytes = File.ReadAllBytes(manifestPath); Dictionary<string, object> values = null;
            // Parse errors are swallowed here; this parse is used only to read the product id.
            try { values = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(bytes).TrimStart((char)0xFEFF)); }
            catch (ArgumentException) { }
            catch (InvalidOperationException) { }
            object product;
            // A manifest naming another product stops at once. A manifest that is unreadable, or
            // that Read rejects, only falls through to the footprint check.
            if (values != null && values.TryGetValue("productId", out product) && Convert.ToString(product) != "INK.Desktop.Windows")
                throw new InvalidDataException("所选目录标记为其他产品，未覆盖。");
            try { return DesktopRelease.Read(bytes, true); }
            catch (InvalidDataException) { }
        }
        // Without a usable manifest, the program and its components must
        // identify the folder as INK before it is migrated.
        if (!HasFootprint(path))
            throw new InvalidDataException("原 INK 安装不完整，尚不能确认此目录是 INK；未覆盖任何文件。请提供安装报告或选择正确安装位置。");
        InstallReport.Note("已通过程序元数据、桥接与串流组件识别旧 INK；版本清单无需逐版匹配，将迁移并保留旧目录备份。");
        // A null return tells Plan the folder is a recognised install without a readable release,
        // which leads to Migrate or KeepNewer.
        return null;
    }

    internal static string Discover(string fallback, string shortcut) {
        HashSet<string> unique = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string shortcutDirectory = Path.GetDirectoryName(shortcut);
        // Only these shortcut names are looked for, in the folder of the given shortcut. A link
        // counts only if it has no arguments and an absolute target named INK.exe.
        string[] names = { "INK测试 0.1.lnk", "INK（v0.1内测）.lnk", "INK测试 0.2.lnk" };
        foreach (string name in names) {
            string link = Path.Combine(shortcutDirectory, name);
            if (!File.Exists(link)) continue;
            InkShellLink.Entry entry = InkShellLink.Read(link);
            if (!string.IsNullOrEmpty(entry.Arguments) || !Path.IsPathRooted(entry.Target)
                || !string.Equals(Path.GetFileName(entry.Target), "INK.exe", StringComparison.OrdinalIgnoreCase)) continue;
            string folder = Path.GetDirectoryName(entry.Target);
            if (!Directory.Exists(folder)) continue;
            folder = InstallPaths.ResolveDirectory(folder, false);
            if (HasFootprint(folder)) unique.Add(folder);
        }
        string selectedParent = Path.GetDirectoryName(fallback);
        // Sibling folders of the fallback count as candidates only when their names start with
        // "0.1" or "0.2" or equal "current".
        if (Directory.Exists(selectedParent)) foreach (string directory in Directory.GetDirectories(selectedParent)) {
            string name = Path.GetFileName(directory);
            if (name.StartsWith("0.1", StringComparison.Ordinal) || name.StartsWith("0.2", StringComparison.Ordinal)
                || name == "current") {
                string product = InstallPaths.ResolveDirectory(directory, false);
                if (HasFootprint(product)) unique.Add(product);
            }
        }
        if (Directory.Exists(fallback) && HasFootprint(fallback)) unique.Add(fallback);
        if (unique.Count > 1) throw new InvalidDataException(
            "检测到多份旧 INK 安装，未合并或删除其身份与配置。请先打开要保留的那份 INK，或把安装报告交给作者确认。");
        // With no candidate, the fallback is returned unchanged, even if it does not exist. With
        // exactly one candidate, that candidate wins over the fallback.
        if (unique.Count != 1) return fallback;
        return unique.Single();
    }
}
