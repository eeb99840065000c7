/*
 * Guards and coordinates an installer update in which the running installer lives inside the
 * install directory. CheckStopped refuses to proceed while the game processes run. RelayIfInside
 * copies the installer to a staging folder outside the target, verifies the copy and starts it
 * with this process's id, start time and hash. In the new process, CompleteRelay checks those
 * arguments and its own hash, then WaitExact waits for that exact earlier process to exit. Process
 * identity is pinned by creation time and image hash, so a reused process id is not mistaken for
 * the old installer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

internal sealed class GameRunningInstallException : IOException {
    /// <summary>
    /// Carries a user-facing message naming the running game. The default name covers both games.
    /// </summary>
    internal GameRunningInstallException(string name = "FH6 / AC")
        : base("请先退出游戏，再安装或更新 INK。\r\n\r\n检测到 " + name + " 仍在运行。退出游戏后可继续安装，完成后再重新打开游戏。") { }
}

internal static class InstallGameGuard {
    internal static void CheckStopped() {
        foreach (var name in new[] { "forzahorizon6", "acs", "acs_x86" }) {
            var processes = Process.GetProcessesByName(name);
            try {
                foreach (var process in processes) {
                    bool running;
                    try { running = !process.HasExited; }
                    catch (InvalidOperationException) { continue; }
                    // Any live instance aborts the check. The finally block still disposes every
                    // Process object fetched for that name.
                    if (running) throw new GameRunningInstallException(name == "forzahorizon6" ? "FH6" : "AC");
                }
            } finally { foreach (var process in processes) process.Dispose(); }
        }
    }
}

internal static class InstallerHandoff {
    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const uint Synchronize = 0x00100000;
    private const uint Wait = 0x00000000;
    private const uint Timeout = 0x00000102;
    private const int NotFound = 87;
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern Microsoft.Win32.SafeHandles.SafeWaitHandle OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProcessTimes(Microsoft.Win32.SafeHandles.SafeWaitHandle process,
                                               out long creation, out long exit, out long kernel, out long user);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageName(Microsoft.Win32.SafeHandles.SafeWaitHandle process, uint flags,
                                                         StringBuilder path, ref uint length);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint WaitForSingleObject(Microsoft.Win32.SafeHandles.SafeWaitHandle process, uint timeout);
    /// <summary>
    /// Moves the current directory to the System folder so the process no longer holds the
    /// directory it was started from, and logs both paths.
    /// </summary>
    internal static void ReleaseWorkingDirectory() {
        var previous = Environment.CurrentDirectory;
        var stable = Environment.GetFolderPath(Environment.SpecialFolder.System);
        if (string.IsNullOrWhiteSpace(stable) || !Directory.Exists(stable))
            throw new IOException("无法准备安装工作目录，未替换程序。请保存安装报告。");
        Directory.SetCurrentDirectory(stable);
        InstallReport.Note("释放安装器继承的工作目录：" + previous + "；当前：" + Environment.CurrentDirectory);
    }
    private static Microsoft.Win32.SafeHandles.SafeWaitHandle OpenExact(int pid) {
        var handle = OpenProcess(ProcessQueryLimitedInformation | Synchronize, false, pid);
        // The error is read immediately, before Dispose can overwrite it. NotFound means no such
        // process, reported as null rather than an exception.
        int error = Marshal.GetLastWin32Error();
        if (!handle.IsInvalid) return handle;
        handle.Dispose();
        if (error == NotFound) return null;
        throw new Win32Exception(error);
    }
    private static bool Ended(Microsoft.Win32.SafeHandles.SafeWaitHandle handle, uint timeout) {
        // A zero result means the process has exited. A timeout means it is still running. Any
        // other result, such as a failed wait, throws.
        uint result = WaitForSingleObject(handle, timeout);
        if (result == Wait) return true;
        if (result == Timeout) return false;
        throw new Win32Exception(Marshal.GetLastWin32Error());
    }
    private static string Image(Microsoft.Win32.SafeHandles.SafeWaitHandle handle) {
        // The buffer holds 32768 characters. The error is saved first because the Ended call below
        // may reset it.
        var path = new StringBuilder(32768);
        uint length = (uint)path.Capacity;
        if (QueryFullProcessImageName(handle, 0, path, ref length)) return path.ToString();
        int error = Marshal.GetLastWin32Error();
        // A query that fails because the process just exited gives null instead of an exception.
        if (Ended(handle, 0)) return null;
        throw new Win32Exception(error);
    }
    internal static string RunningImage(int pid) {
        // Null when the process id is unknown or the process has already exited.
        using (var handle = OpenExact(pid)) return handle == null || Ended(handle, 0) ? null : Image(handle);
    }
    internal static bool Inside(string path, string directory) {
        // The appended backslash stops sibling prefixes from matching. "C:\App2\x" is not inside
        // "C:\App". A path equal to the directory itself also returns false.
        return Path.GetFullPath(path).StartsWith(Path.GetFullPath(directory).TrimEnd('\\') + "\\",
                                                 StringComparison.OrdinalIgnoreCase);
    }
    internal static void ParseProcess(string pidText, string ticksText, out int pid, out long ticks) {
        if (!int.TryParse(pidText, out pid) || pid <= 0 || !long.TryParse(ticksText, out ticks) || ticks <= 0)
            throw new IOException("更新交接信息无效，未修改已安装程序。");
        // Waiting on its own id would never finish, so it is rejected.
        if (pid == Process.GetCurrentProcess().Id) throw new IOException("更新交接不能等待自身。");
    }
    internal static void WaitExact(int pid, long ticks, string expectedPath, string expectedHash, int timeout) {
        using (var handle = OpenExact(pid)) {
            if (handle == null || Ended(handle, 0)) return;
            long createdRaw, exitedRaw, kernelRaw, userRaw;
            if (!GetProcessTimes(handle, out createdRaw, out exitedRaw, out kernelRaw, out userRaw)) {
                int error = Marshal.GetLastWin32Error();
                if (Ended(handle, 0)) return;
                throw new Win32Exception(error);
            }
            // A different creation time means the id now belongs to another process. The process
            // that was meant has already gone, so there is nothing to wait for. The value is
            // compared with the UTC start ticks sent by RelayIfInside.
            if (DateTime.FromFileTimeUtc(createdRaw).Ticks != ticks) return;
            var image = Image(handle);
            if (image == null) return;
            var physical = Installer.PhysicalFile(image);
            if (expectedPath != null && !string.Equals(physical, Installer.PhysicalFile(expectedPath),
                                                       StringComparison.OrdinalIgnoreCase))
                throw new IOException("更新交接的旧助手位置不匹配，未关闭任何其他程序。");
            if (expectedHash != null && !string.Equals(DesktopCleanup.Hash(physical), expectedHash,
                                                       StringComparison.OrdinalIgnoreCase))
                throw new IOException("更新安装器交接校验失败，未修改已安装程序。");
            // Waits up to timeout milliseconds for exit. A still-running process aborts the
            // update.
            if (!Ended(handle, (uint)timeout))
                throw new IOException("旧 INK 的退出操作尚未完成，本次未替换程序。请稍后重试更新；若仍失败，请保存安装检查详情。");
        }
    }
    internal static string[] CompleteRelay(string[] args) {
        // Arguments without the relay marker pass through unchanged.
        if (args.Length == 0 || args[0] != "--update-relay") return args;
        if (args.Length != 4) throw new IOException("更新安装器接续参数无效。");
        int oldPid; long oldTicks;
        ParseProcess(args[1], args[2], out oldPid, out oldTicks);
        // The hash must be exactly 64 hex digits and equal this executable's own hash, proving
        // this is the staged copy.
        if (!Regex.IsMatch(args[3], @"\A[0-9a-fA-F]{64}\z") || !string.Equals(
                DesktopCleanup.Hash(Application.ExecutablePath), args[3], StringComparison.OrdinalIgnoreCase))
            throw new IOException("更新安装器接续校验失败。");
        // No path check applies here because only the hash of the old process's image is known.
        WaitExact(oldPid, oldTicks, null, args[3], 45000);
        // An empty array is returned so later argument handling sees no relay arguments.
        return new string[0];
    }
    internal static string Stage(string source, string target, string cache) {
        source = Installer.PhysicalFile(source);
        cache = InstallPaths.ResolveDirectory(cache, true);
        // A cache inside or equal to the install directory is rejected.
        if (Inside(cache, target) || string.Equals(cache, Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
            throw new IOException("更新暂存目录必须位于安装目录之外。");
        Directory.CreateDirectory(cache);
        using (new InstallPaths.Lease(cache)) {
            // Each staging run gets a fresh subfolder named by a dashless GUID. CreateNew then
            // fails instead of overwriting an existing file.
            var staging = Path.Combine(cache, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(staging);
            var staged = Path.Combine(staging, "INK-Update.exe");
            using (var from = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var to = new FileStream(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                // Flush(true) writes the copy through to disk before its hash is compared with the
                // source.
                from.CopyTo(to); to.Flush(true);
            }
            if (DesktopCleanup.Hash(staged) != DesktopCleanup.Hash(source))
                throw new IOException("更新安装器副本校验失败。");
            return staged;
        }
    }
    internal static bool RelayIfInside(string target) {
        var self = Installer.PhysicalFile(Application.ExecutablePath);
        // False means this installer already runs outside the install directory and no relay is
        // needed.
        if (!Inside(self, target)) return false;
        var cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                 "INK-test\\installer-handoff");
        var handoff = Stage(self, target, cache);
        var expected = DesktopCleanup.Hash(self);
        using (var current = Process.GetCurrentProcess())
        using (new FileStream(handoff, FileMode.Open, FileAccess.Read, FileShare.Read)) {
            if (DesktopCleanup.Hash(handoff) != expected)
                throw new IOException("更新安装器在启动前发生变化。");
            // The argument order (pid, UTC start ticks, hash) is what CompleteRelay and
            // ParseProcess expect.
            var arguments = "--update-relay " + current.Id + " " +
                current.StartTime.ToUniversalTime().Ticks + " " + expected;
            var start = new ProcessStartInfo(handoff, arguments) {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(handoff)
            };
            using (var process = Process.Start(start)) {
                if (process == null) throw new IOException("无法接续更新安装器，请重试。");
            }
        }
        return true;
    }
}
