/*
 * Identifies a desktop build from its JSON manifest and decides what installing over a chosen
 * folder should do. Read hashes the manifest bytes and parses the product id, sequence number and
 * optional channel into a DesktopRelease. Incoming applies Read to the manifest inside the
 * embedded package zip. Plan resolves the target folder, reads the installed release or falls back
 * to the legacy path, and compares the two releases by sequence. When both releases are identical,
 * RuntimeIntact checks each listed runtime file by size and SHA-256, and a damaged install becomes
 * a repair.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

internal sealed class DesktopRelease {
    internal string Product;
    internal string Version;
    /// <summary>
    /// Lower-case hex SHA-256 of the raw manifest bytes. Compare uses it to tell apart two
    /// manifests that carry the same Sequence.
    /// </summary>
    internal string Digest;
    internal long Sequence;
    internal string Channel;
    /// <summary>
    /// Read accepts a Sequence at or above this value only on the "owner-private" channel. Compare
    /// also keeps such builds from replacing, or being replaced by, builds of another channel.
    /// </summary>
    internal const long OwnerBuildBase = 1000000000L;

    internal static DesktopRelease Read(byte[] bytes, bool legacy) {
        // The 1 MiB cap is checked before hashing or parsing, so an oversized manifest fails
        // before any work is done on it.
        if (bytes.Length > 1024 * 1024) throw new InvalidDataException("INK 版本资料过大，停止更新。");
        string digest;
        using (SHA256 sha = SHA256.Create())
            digest = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        // This applies only in legacy mode. Three known manifest digests are accepted as an old
        // release with Sequence 0 and skip the JSON checks below, so Compare treats any valid
        // incoming build (Sequence 1 or more) as an upgrade.
        if (legacy && (digest == "d02403e87e8bedf7b7c0a55ce90df6f09f9fa209934fb6ba4327c2eeca624a59"
                || digest == "7dcb0bb285f6f8cf32824312509e7c527c0fc79802d61647ce92045894dc00de"
                || digest == "25395dc51fab8f2f02580344fcdda99a7143e0afc03983d9b905df38a362c252"))
            return new DesktopRelease { Product = "INK.Desktop.Windows", Version = "0.2（旧版）", Sequence = 0, Digest = digest };
        try {
            // The byte-order mark is trimmed after UTF-8 decoding. A missing key throws
            // KeyNotFoundException, which the catch below rewraps like every other failure.
            Dictionary<string, object> values = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF'));
            object sequence = values["desktopSequence"];
            // JavaScriptSerializer yields int or long for whole JSON numbers. A decimal or quoted
            // sequence is rejected rather than converted.
            if (!(sequence is int) && !(sequence is long)) throw new FormatException();
            DesktopRelease release = new DesktopRelease {
                Product = (string)values["productId"], Version = (string)values["version"],
                Sequence = Convert.ToInt64(sequence), Digest = digest
            };
            object channel;
            release.Channel = values.TryGetValue("channel", out channel) ? Convert.ToString(channel) : null;
            // For example, Sequence 1000000005 with channel "release" or no channel fails here.
            // The same sequence passes on "owner-private".
            if (release.Sequence >= OwnerBuildBase && release.Channel != "owner-private") throw new FormatException();
            if (release.Product != "INK.Desktop.Windows" || release.Sequence < 1 || string.IsNullOrWhiteSpace(release.Version))
                throw new FormatException();
            return release;
        } catch (Exception ex) {
            throw new InvalidDataException("无法确认 INK 的新旧版本，未覆盖。请保留当前程序并反馈版本资料。", ex);
        }
    }

    /// <summary>
    /// Reads manifest.json from the package zip embedded as a resource and validates it strictly,
    /// with legacy set to false. A build without that resource can only uninstall, so it stops here
    /// with a message saying so.
    /// </summary>
    internal static DesktopRelease Incoming() {
        using (Stream package = Assembly.GetExecutingAssembly().GetManifestResourceStream("ink-package.zip")) {
            if (package == null) throw new InvalidDataException("此文件仅用于卸载，请打开完整 INK 新版程序。");
            using (ZipArchive archive = new ZipArchive(package, ZipArchiveMode.Read))
            using (Stream manifest = archive.GetEntry("manifest.json").Open())
            using (MemoryStream buffer = new MemoryStream()) {
                manifest.CopyTo(buffer);
                return Read(buffer.ToArray(), false);
            }
        }
    }

    /// <summary>
    /// A null installed release means a fresh install. Otherwise the product ids must match before
    /// sequences are compared.
    /// </summary>
    internal static UpdateAction Compare(DesktopRelease installed, DesktopRelease incoming) {
        if (installed == null) return UpdateAction.NewInstall;
        if (installed.Product != incoming.Product) throw new InvalidDataException("所选目录不是同一款 INK 产品，停止更新。");
        // The channel rule runs only when either side is in the owner range. For example,
        // installed "release" 40 against incoming owner-private 1000000001 throws, and so does an
        // installed owner-private build against an incoming build on any other channel or none.
        // Two ordinary builds skip this block whatever their channels.
        if (installed.Sequence >= OwnerBuildBase || incoming.Sequence >= OwnerBuildBase) {
            if ((installed.Channel == "release" && incoming.Channel == "owner-private")
                || (installed.Channel == "owner-private" && incoming.Channel != "owner-private"))
                throw new InvalidDataException("个人开发版和普通用户版不能互相覆盖。请使用对应渠道的安装包或独立目录，原身份和配对未修改。");
        }
        if (installed.Sequence < incoming.Sequence) return UpdateAction.Upgrade;
        if (installed.Sequence > incoming.Sequence) return UpdateAction.KeepNewer;
        // Equal sequences must come with equal manifest digests. Two builds both numbered 57 but
        // with different manifests stop here instead of counting as already installed.
        if (installed.Digest != incoming.Digest)
            throw new InvalidDataException("两个 INK 包的内部编号相同，但内容不同。未覆盖，请反馈开发者重新编号。");
        return UpdateAction.AlreadyInstalled;
    }

    /// <summary>
    /// Walks the files array of the installed manifest.json and skips paths that Maintenance.IsData
    /// accepts. It returns false at the first file that is missing, has a different length, has a
    /// different hash, or cannot be read, and notes which file it was. A listed path that escapes
    /// the target throws instead.
    /// </summary>
    internal static bool RuntimeIntact(string target) {
        Dictionary<string, object> manifest = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(target, "manifest.json")));
        // The trailing separator makes the prefix test exact. With target C:\App, a listed file
        // resolving into C:\App2 is rejected.
        string root = Path.GetFullPath(target).TrimEnd('\\') + "\\";
        foreach (Dictionary<string, object> file in (IEnumerable)manifest["files"]) {
            string relative = Convert.ToString(file["path"]).Replace('/', '\\');
            if (Maintenance.IsData(relative)) continue;
            string full = Path.GetFullPath(Path.Combine(target, relative));
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("运行文件路径无效，未修复。");
            try {
                // The length is compared before hashing, so a size mismatch skips the hash.
                if (!File.Exists(full) || new FileInfo(full).Length != Convert.ToInt64(file["bytes"])
                    || !string.Equals(DesktopCleanup.Hash(full), Convert.ToString(file["sha256"]), StringComparison.OrdinalIgnoreCase)) {
                    InstallReport.Note("需要修复运行文件：" + relative);
                    return false;
                }
            } catch (IOException) {
                InstallReport.Note("无法校验运行文件：" + relative);
                return false;
            } catch (UnauthorizedAccessException) {
                InstallReport.Note("运行文件访问受限：" + relative);
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Resolves links and checks the tree before anything is read, so every later step works on the
    /// verified real folder.
    /// </summary>
    internal static UpdateAction Plan(string target) {
        target = InstallPaths.ResolveDirectory(target, true);
        Maintenance.CheckTree(Path.GetDirectoryName(target), target);
        DesktopRelease installed = null;
        if (Directory.Exists(target)) {
            installed = LegacyInstallation.ReadInstalled(target);
            // This branch handles a folder recognised only by its files. If the registered
            // sequence is higher than the incoming one, the newer copy is kept; otherwise the
            // folder is migrated. RegisteredSequence returns 0 when unknown, which always leads to
            // Migrate.
            if (installed == null)
                return LegacyInstallation.RegisteredSequence(target) > Incoming().Sequence ? UpdateAction.KeepNewer : UpdateAction.Migrate;
        }
        UpdateAction action = Compare(installed, Incoming());
        // Only an identical, already-installed release is checked file by file, and any mismatch
        // turns it into a repair.
        if (action == UpdateAction.AlreadyInstalled && !RuntimeIntact(target)) return UpdateAction.Repair;
        return action;
    }
}
