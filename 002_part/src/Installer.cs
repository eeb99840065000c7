/*
 * Entry point of the installer. Main either uninstalls, uninstalls once the assistant has exited,
 * or installs, and it turns any exception into a report with exit code 3. Install resolves the
 * target folder and may hand over to a copy outside it. It then plans the action and extracts the
 * embedded zip, checked against the embedded SHA-256, into a staging folder beside the target.
 * Next it swaps the files in through Maintenance.ReplaceFiles, which also runs the registration
 * and shortcut step, and finally starts INK.exe.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

// The start of the installer and maintenance program: install or update from the embedded
// ink-package.zip, take over an update from the assistant, or uninstall.
internal static class Installer {
    // Where a first install goes when no earlier INK is registered or found (beside INK-test\open-beta).
    internal const string DefaultFolder = "INK-test\\INK";
    internal const string ShortcutName = "INK 电脑助手.lnk";

    /// <summary>
    /// WinForms message boxes and dialogs need a single-threaded apartment.
    /// </summary>
    [STAThread]
    private static int Main(string[] args) {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // ParseProcess fills these from the command line, and they are passed on to wait for that
        // exact process.
        int pid; long ticks;
        // Only this exact single argument uninstalls at once; "--uninstall-wait" needs exactly two
        // more.
        if (args.Length == 1 && args[0] == "--uninstall") return Maintenance.Uninstall();
        if (args.Length == 3 && args[0] == "--uninstall-wait") {
            try {
                InstallerHandoff.ParseProcess(args[1], args[2], out pid, out ticks);
                Maintenance.WaitForAssistant(pid, ticks);
            } catch (Exception error) { InstallReport.Show(error, "卸载未完成"); return 3; }
            // Uninstall runs only after the wait succeeded; a failed wait exits with 3 instead.
            return Maintenance.Uninstall();
        }
        try {
            // CompleteRelay may rewrite the arguments, so a relayed copy's arguments pass through
            // the same checks below.
            args = InstallerHandoff.CompleteRelay(args);
            // A pid of 0 tells Install not to wait.
            pid = 0; ticks = 0;
            if (args.Length == 3 && args[0] == "--update-wait") InstallerHandoff.ParseProcess(args[1], args[2], out pid, out ticks);
            else if (args.Length != 0) throw new IOException("安装参数无效：" + string.Join(" ", args));
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            string fallback = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), DefaultFolder);
            // Only KeepNewer and AlreadyInstalled show a message; Relayed and the actions that
            // copy files finish silently, and all of them exit with 0.
            UpdateAction action = Install(fallback, Path.Combine(desktop, ShortcutName), pid, ticks);
            if (action == UpdateAction.KeepNewer) MessageBox.Show("已安装的 INK 版本比此安装包更新，未覆盖。", "INK 电脑助手");
            else if (action == UpdateAction.AlreadyInstalled) MessageBox.Show("此版本的 INK 已安装且文件完整，无需重复安装。", "INK 电脑助手");
            return 0;
        } catch (Exception error) { InstallReport.Show(error, "安装未完成"); return 3; }
    }

    // Installs the embedded package over the existing INK (or into fallback), then starts the installed INK.exe.
    internal static UpdateAction Install(string fallback, string shortcut, int waitPid, long waitTicks) {
        DesktopRelease incoming = DesktopRelease.Incoming();
        InstallReport.Note("安装包版本：" + incoming.Version + "（" + incoming.Sequence + "）");
        InstallerHandoff.ReleaseWorkingDirectory();
        // FindExisting chooses between an earlier install and fallback before the path is
        // resolved.
        string target = InstallPaths.ResolveDirectory(Maintenance.FindExisting(fallback, shortcut), true);
        string executable = Path.Combine(target, "INK.exe");
        // Waits up to 45000 ms for the process to end.
        if (waitPid != 0) InstallerHandoff.WaitExact(waitPid, waitTicks, executable, null, 45000);
        // A relay returns before any file is touched.
        if (InstallerHandoff.RelayIfInside(target)) return UpdateAction.Relayed;
        InstallGameGuard.CheckStopped();
        UpdateAction action = DesktopRelease.Plan(target);
        InstallReport.Note("安装方式：" + action);
        // These two actions return before extraction, so nothing is written.
        if (action == UpdateAction.KeepNewer || action == UpdateAction.AlreadyInstalled) return action;
        string parent = Path.GetDirectoryName(target);
        // The staging folder sits in the target's parent, named with 12 hex digits of a new GUID,
        // for example INK-Staging-3f2a9c0b7d41.
        string staging = Path.Combine(parent, "INK-Staging-" + Guid.NewGuid().ToString("N").Substring(0, 12));
        Assembly self = Assembly.GetExecutingAssembly();
        string hash;
        using (StreamReader reader = new StreamReader(self.GetManifestResourceStream("ink-package.sha256"))) hash = reader.ReadToEnd().Trim();
        using (Stream package = self.GetManifestResourceStream("ink-package.zip")) Package.Extract(package, staging, hash);
        // A restore is offered only before a new install or a migration.
        if (action == UpdateAction.NewInstall || action == UpdateAction.Migrate) Maintenance.OfferRestore(parent, staging);
        // The installed release is read before ReplaceFiles overwrites the target; its sequence is
        // needed for the release notes afterwards.
        DesktopRelease installed = action == UpdateAction.Upgrade ? LegacyInstallation.ReadInstalled(target) : null;
        // Registration and the shortcut run inside ReplaceFiles; the last argument is true only
        // for Migrate.
        Maintenance.ReplaceFiles(parent, target, staging, delegate {
            Maintenance.Register(target, shortcut);
            InkShellLink.Write(shortcut, PhysicalFile(executable));
        }, action == UpdateAction.Migrate);
        if (installed != null) InkReleaseNotes.RecordUpgrade(target, incoming.Product, incoming.Channel, installed.Sequence, incoming.Sequence, incoming.Version);
        DesktopCleanup.AfterSuccess(target, shortcut);
        // Dispose only releases the process handle; INK.exe keeps running from the target folder.
        Process.Start(new ProcessStartInfo(executable) { UseShellExecute = false, WorkingDirectory = target }).Dispose();
        return action;
    }

    // The full path of a file with the links of its folders resolved.
    internal static string PhysicalFile(string path) {
        // For example, "a\..\b\INK.exe" is made absolute, its folder is resolved, and "INK.exe" is
        // appended again.
        string full = Path.GetFullPath(path);
        return Path.Combine(InstallPaths.ResolveDirectory(Path.GetDirectoryName(full), false), Path.GetFileName(full));
    }
}
