/*
 * Finds and deletes leftover copies of the installer and stray shortcuts on the desktop after a
 * successful install. AfterSuccess loads the embedded list of known installer hashes, and
 * CollectInstalled first checks that the canonical desktop shortcut targets the installed
 * executable. Collect then picks matching .exe and .lnk files, each recorded with its SHA-256 at
 * that moment. RemovalCommand turns the list into a hidden PowerShell script that waits for this
 * process to exit, re-checks each file's location and hash, and only then deletes it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;

internal static class DesktopCleanup {
    /// <summary>
    /// Returns the SHA-256 as 64 uppercase hex digits with the dashes stripped, the same format
    /// Get-InkHash produces in the PowerShell script, so the two can be compared directly.
    /// </summary>
    internal static string Hash(string path) {
        using (var sha = SHA256.Create()) using (var stream = File.OpenRead(path)) {
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
        }
    }
    /// <summary>
    /// Walks from the full path up through each parent until GetDirectoryName returns null at the
    /// root, and fails if any part is a reparse point. A missing path makes GetAttributes throw
    /// rather than return false.
    /// </summary>
    internal static bool PlainPath(string path) {
        for (var current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) return false;
        return true;
    }
    /// <summary>
    /// The history holds hashes, so comparisons ignore case. A lowercase history line still matches
    /// the uppercase output of Hash.
    /// </summary>
    internal static List<Entry> Collect(string desktop, string canonical, string target, string self,
                                        IEnumerable<string> history) {
        desktop = Path.GetFullPath(desktop); target = Path.GetFullPath(target);
        var known = new HashSet<string>(history, StringComparer.OrdinalIgnoreCase);
        var found = new List<Entry>();
        // If the desktop itself sits behind a reparse point, nothing is collected.
        if (!PlainPath(desktop)) return found;
        foreach (var file in Directory.GetFiles(desktop)) {
            try {
                // The canonical shortcut and this running installer are skipped here.
                // CollectInstalled adds this installer separately under its own conditions.
                if (string.Equals(file, canonical, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(file, self, StringComparison.OrdinalIgnoreCase) || !PlainPath(file)) continue;
                var ext = Path.GetExtension(file);
                string hash = null; bool matched = false;
                if (ext.Equals(".exe", StringComparison.OrdinalIgnoreCase)) {
                    // Executables larger than 134217728 bytes are never hashed or removed.
                    if (new FileInfo(file).Length > 134217728) continue;
                    hash = Hash(file); matched = known.Contains(hash);
                } else if (ext.Equals(".lnk", StringComparison.OrdinalIgnoreCase)) {
                    var shortcut = InkShellLink.Read(file);
                    // A shortcut with no arguments that points straight at the installed
                    // executable is treated as a duplicate of the canonical entry.
                    matched = string.IsNullOrEmpty(shortcut.Arguments) && string.Equals(shortcut.Target, target,
                              StringComparison.OrdinalIgnoreCase);
                    // Other argument-free shortcuts match only when they point at this installer
                    // or at an .exe directly on the desktop whose hash is known.
                    if (!matched && string.IsNullOrEmpty(shortcut.Arguments) && Path.IsPathRooted(shortcut.Target)) {
                        if (string.Equals(shortcut.Target, self, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(Path.GetDirectoryName(shortcut.Target), desktop, StringComparison.OrdinalIgnoreCase)) {
                            if (Path.GetExtension(shortcut.Target).Equals(".exe", StringComparison.OrdinalIgnoreCase) &&
                                File.Exists(shortcut.Target) && PlainPath(shortcut.Target) &&
                                new FileInfo(shortcut.Target).Length <= 134217728)
                                matched = known.Contains(Hash(shortcut.Target));
                        }
                    }
                }
                // For shortcuts, the recorded hash is the hash of the .lnk file itself, not of its
                // target, because the removal script re-hashes the file it deletes.
                if (matched) found.Add(new Entry { Path = file, Hash = hash ?? Hash(file) });
            } catch (IOException) {
            } catch (UnauthorizedAccessException) {
            } catch (System.Runtime.InteropServices.COMException) { }
        }
        return found;
    }
    /// <summary>
    /// Produces a PowerShell single-quoted literal, where only a quote needs escaping, by doubling
    /// it. For example, O'Neil becomes 'O''Neil'.
    /// </summary>
    private static string Quote(string text) { return "'" + text.Replace("'", "''") + "'"; }
    internal static string RemovalCommand(string desktop, IEnumerable<Entry> entries, int pid) {
        // Errors stop each step so the per-file catch blocks skip a file rather than carry on
        // half-done. Failing to load the shell notification helper only clears $inkCanNotify.
        var command = new StringBuilder("$ErrorActionPreference='Stop'; ");
        command.Append("$ProgressPreference='SilentlyContinue'; $inkCanNotify=$false; try { Import-Module (Join-Path $PSHOME 'Modules\\Microsoft.PowerShell.Utility\\Microsoft.PowerShell.Utility.psd1') -ErrorAction Stop; Add-Type -TypeDefinition 'using System; using System.Runtime.InteropServices; public static class InkCleanupShell { [DllImport(\"shell32.dll\", CharSet=CharSet.Unicode)] public static extern void SHChangeNotify(uint evt,uint flags,string path,IntPtr other); }' -ErrorAction Stop; $inkCanNotify=$true } catch { Write-Output $_.Exception.Message }; ");
        command.Append("function Get-InkHash($inkPath) { $inkHasher=[Security.Cryptography.SHA256]::Create(); $inkStream=[IO.File]::OpenRead($inkPath); try { [BitConverter]::ToString($inkHasher.ComputeHash($inkStream)).Replace('-','') } finally { $inkStream.Dispose(); $inkHasher.Dispose() } }; ");
        // Waiting for the given process lets the script delete this installer's own executable
        // once it has exited.
        if (pid > 0) command.Append("Wait-Process -Id ").Append(pid).Append(" -ErrorAction SilentlyContinue; ");
        command.Append("$inkDesktop=").Append(Quote(Path.GetFullPath(desktop))).Append("; ");
        foreach (var entry in entries) {
            // An entry outside the desktop aborts building the whole command, so no script runs.
            if (!string.Equals(Path.GetDirectoryName(Path.GetFullPath(entry.Path)), Path.GetFullPath(desktop), StringComparison.OrdinalIgnoreCase))
                throw new IOException("桌面清理路径越界。");
            // Walks the file and every parent directory, and refuses deletion if any of them is a
            // reparse point.
            command.Append("try { $inkFile=Get-Item -LiteralPath ").Append(Quote(entry.Path)).Append(" -Force; $inkPlain=$true; $inkPart=$inkFile; while($null -ne $inkPart) { if(($inkPart.Attributes -band [IO.FileAttributes]::ReparsePoint) -ne 0) {$inkPlain=$false; break}; if($inkPart -is [IO.DirectoryInfo]) {$inkPart=$inkPart.Parent} else {$inkPart=$inkPart.Directory} }; ");
            // The file must still be a regular file directly in the desktop, with the same hash as
            // when it was collected. Otherwise it is kept.
            command.Append("if($inkPlain -and ($inkFile -is [IO.FileInfo]) -and ($inkFile.DirectoryName -eq $inkDesktop) -and ((Get-InkHash $inkFile.FullName) -eq ").Append(Quote(entry.Hash)).Append(")) { Remove-Item -LiteralPath $inkFile.FullName -ErrorAction Stop; if($inkCanNotify){ [InkCleanupShell]::SHChangeNotify(4,0x1005,$inkFile.FullName,[IntPtr]::Zero) } } } catch { Write-Output $_.Exception.Message }; ");
        }
        // The final desktop-wide notification and the marker line are sent only when the helper
        // type loaded.
        command.Append("if($inkCanNotify){ [InkCleanupShell]::SHChangeNotify(0x1000,0x1005,$inkDesktop,[IntPtr]::Zero); Write-Output 'INK_DESKTOP_REFRESH_SENT' }; ");
        return command.ToString();
    }
    internal static void AfterSuccess(string target, string canonical) {
        // The desktop is resolved from the canonical shortcut's folder, and the shortcut path is
        // rebuilt inside it so the Collect comparisons use the same directory.
        var desktop = InstallPaths.ResolveDesktopDirectory(Path.GetDirectoryName(canonical));
        canonical = Path.Combine(desktop, Path.GetFileName(canonical));
        var history = new List<string>();
        using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("ink-installer-history.txt")) {
            // A missing resource leaves the history empty. Lines are trimmed so stray whitespace
            // doesn't defeat the hash match.
            if (stream != null) using (var reader = new StreamReader(stream))
                while (!reader.EndOfStream) history.Add(reader.ReadLine().Trim());
        }
        var executable = Installer.PhysicalFile(Path.Combine(target, "INK.exe"));
        var self = Installer.PhysicalFile(System.Windows.Forms.Application.ExecutablePath);
        // Throws, and deletes nothing, if the canonical shortcut is not yet in place.
        var entries = CollectInstalled(desktop, canonical, executable, self, history);
        if (entries.Count == 0) return;
        var command = RemovalCommand(desktop, entries, Process.GetCurrentProcess().Id);
        // -EncodedCommand expects Base64 of UTF-16LE text, which is what Encoding.Unicode yields.
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(command));
        Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
            "WindowsPowerShell\\v1.0\\powershell.exe"), "-NoProfile -NonInteractive -EncodedCommand " + encoded) {
            UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden
        });
    }
    internal static List<Entry> CollectInstalled(string desktop, string canonical, string executable,
                                                 string self, IEnumerable<string> history) {
        // This precondition keeps downloads in place until the desktop shortcut demonstrably leads
        // to the installed program.
        if (!File.Exists(canonical) || !File.Exists(executable) || !PlainPath(canonical) ||
            !string.Equals(InkShellLink.Read(canonical).Target, executable,
                           StringComparison.OrdinalIgnoreCase))
            throw new IOException("桌面入口尚未指向已安装程序，保留下载文件，未清理。");
        var known = new HashSet<string>(history, StringComparer.OrdinalIgnoreCase);
        // Adding this installer's own hash makes other copies of it on the desktop count as known.
        if (File.Exists(self) && PlainPath(self)) known.Add(Hash(self));
        var found = Collect(desktop, canonical, executable, self, known);
        // Collect skipped this installer by path, so it is added here only when it sits directly
        // on the desktop, is not the installed executable and has no reparse point on its path.
        if (string.Equals(Path.GetDirectoryName(Path.GetFullPath(self)), Path.GetFullPath(desktop), StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(self, executable, StringComparison.OrdinalIgnoreCase) && PlainPath(self))
            found.Add(new Entry { Path = self, Hash = Hash(self) });
        return found;
    }
    internal sealed class Entry { internal string Path; internal string Hash; }
}
