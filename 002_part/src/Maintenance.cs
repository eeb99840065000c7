/*
 * Installs, upgrades and uninstalls a desktop program recorded under a per-user uninstall registry
 * key, working by moving whole directories between a staging folder, the install folder and
 * backups. Before copying, moving or deleting, CheckTree requires each folder to be a direct child
 * of its parent with no reparse points inside, and CheckStopped refuses to go on while a recorded
 * maintenance process or any process running from the folder is alive. ReplaceFiles carries the
 * user data subfolders into staging, swaps the directories and rolls back on failure. Uninstall
 * builds a cleanup plan through an unelevated script run, asks the user, runs the elevated cleanup
 * bound to that plan's hash, saves the data subfolders, then deletes the install, shortcut and
 * registry key. Child processes record their pid and start time in a marker file that CheckStopped
 * reads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using System.Windows.Forms;

internal static class Maintenance {
  /// <summary>
  /// Per-user uninstall entry: FindExisting and Uninstall read it, Register writes it and
  /// CompleteUninstall deletes the whole subtree.
  /// </summary>
  internal const string Key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\INKDesktop";
  /// <summary>
  /// Relative subfolders treated as user data; CopyData copies only these, on upgrade, restore and
  /// uninstall alike.
  /// </summary>
  static readonly string[] Data = new[] { "local-admin", "config", "state", "logs", @"stream\config" };
  /// <summary>
  /// True when the path equals an entry or lies beneath one, ignoring case: "logs\a.txt" matches
  /// "logs" through the "logs\" prefix, while "logs2" matches nothing.
  /// </summary>
  internal static bool IsData(string relative) {
    return Data.Any(x => relative.Equals(x, StringComparison.OrdinalIgnoreCase) ||
                         relative.StartsWith(x + "\\", StringComparison.OrdinalIgnoreCase));
  }
  /// <summary>
  /// Both paths are made absolute and lose one trailing separator, so target must be an immediate
  /// child of parent: with parent C:\Apps, C:\Apps\X passes and C:\Apps\X\Y throws. A target that
  /// does not exist yet passes without its contents being walked.
  /// </summary>
  internal static void CheckTree(string parent, string target) {
    parent = Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar);
    target = Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar);
    if (!String.Equals(Path.GetDirectoryName(target), parent, StringComparison.OrdinalIgnoreCase)) throw new IOException("安装目录边界不匹配");
    InstallPaths.CheckPlainAncestors(target);
    if (Directory.Exists(target)) CheckChildren(target);
  }
  /// <summary>
  /// Depth-first walk that throws at the first reparse point; the check comes before recursion, so
  /// a linked directory is never entered.
  /// </summary>
  static void CheckChildren(string path) {
    foreach (FileSystemInfo item in new DirectoryInfo(path).GetFileSystemInfos()) {
      if ((item.Attributes & FileAttributes.ReparsePoint) != 0) throw InstallPaths.Failure("INSTALL_INTERNAL_LINK", "INK 安装文件夹内部含链接，未自动复制或删除它。请保存安装报告。", item.FullName, 0);
      if (item is DirectoryInfo) CheckChildren(item.FullName);
    }
  }
  /// <summary>
  /// Validation runs again inside the lease, immediately before the recursive delete, so the tree
  /// is checked as it stands at deletion time.
  /// </summary>
  internal static void RemoveTree(string parent, string target) {
    using (new InstallPaths.Lease(parent)) { CheckTree(parent, target); Directory.Delete(target, true); }
  }
  internal static void MoveDirectory(string source, string destination) {
    for (int attempt = 0; ; attempt++) {
      try {
        Directory.Move(source, destination);
        return;
      } catch (Exception error) when (error is IOException || error is UnauthorizedAccessException) {
        // The low 16 bits of HResult carry the Win32 code; 5, 32 and 33 (access denied, sharing
        // and lock violations) are the ones retried.
        int code = error.HResult & 0xffff;
        bool transient = code == 5 || code == 32 || code == 33;
        // Gives up on any other code, after attempt 20 (about two seconds of 100 ms waits), or
        // once the source is gone or the destination exists, since a retry could not then succeed.
        if (!transient || attempt >= 20 || !Directory.Exists(source) || Directory.Exists(destination)) {
          InstallReport.Note("目录切换失败：" + source + " -> " + destination + "；系统代码：" + code + "；安装器工作目录：" + Environment.CurrentDirectory);
          throw;
        }
        if (attempt == 0) InstallReport.Note("目录暂时无法切换，正在有限重试；系统代码：" + code);
        System.Threading.Thread.Sleep(100);
        // Both trees are validated again after each wait because their contents may have changed
        // while the move was blocked.
        CheckTree(Path.GetDirectoryName(source), source);
        CheckTree(Path.GetDirectoryName(destination), destination);
      }
    }
  }
  /// <summary>
  /// Swaps staging in as target with rollback; finalize runs after promotion and any exception from
  /// it restores the previous install. preserveLegacy keeps the old directory instead of deleting
  /// it.
  /// </summary>
  internal static void ReplaceFiles(string parent, string target, string staging, Action finalize, bool preserveLegacy = false) {
    using (new InstallPaths.Lease(parent)) {
      InstallGameGuard.CheckStopped();
      CheckTree(parent, target); CheckTree(parent, staging); CheckStopped(target);
      // The backup sits in the same parent, so the move is a rename; the prefix shows which mode
      // created it and 12 hex characters of a Guid keep the name distinct.
      string backup = Path.Combine(parent, (preserveLegacy ? "INK-LegacyBackup-" : "upgrade-") + Guid.NewGuid().ToString("N").Substring(0, 12));
      // These flags record which steps have completed, so the rollback undoes only what actually
      // happened.
      bool existing = Directory.Exists(target), moved = false, promoted = false;
      try {
        // User data from the old install goes into staging first, so the new version starts with
        // it.
        if (existing) CopyData(target, staging);
        // The stop checks are repeated because copying can take a while and a process may have
        // started from the target meanwhile.
        CheckStopped(target);
        InstallGameGuard.CheckStopped();
        if (existing) { MoveDirectory(target, backup); moved = true; }
        try {
          MoveDirectory(staging, target); promoted = true; finalize();
        } catch {
          // Rollback order matters: the promoted tree must be deleted before the backup can be
          // moved back under the target name.
          if (promoted && Directory.Exists(target)) RemoveTree(parent, target);
          if (moved) { MoveDirectory(backup, target); moved = false; }
          throw;
        }
        if (moved) {
          if (preserveLegacy) InstallReport.Note("旧版已由新版替换；原目录（含未识别文件）保留供恢复：" + backup);
          else RemoveTree(parent, backup);
        }
      } finally { if (Directory.Exists(staging)) RemoveTree(parent, staging); }
    }
  }
  /// <summary>
  /// The marker written by CompleteUninstall holds the path of a saved data folder; if the user
  /// agrees, its data subfolders are copied into staging.
  /// </summary>
  internal static void OfferRestore(string parent, string staging) {
    string marker = Path.Combine(parent, "INK-last-saved-data.txt");
    if (!File.Exists(marker)) return;
    if (!DesktopCleanup.PlainPath(marker)) throw InstallPaths.Failure("INSTALL_RESTORE_LINK", "配置恢复记录含链接，未读取。", marker, 0);
    string value = File.ReadAllText(marker).Trim();
    // The recorded path must be a direct child of parent with no links, otherwise this throws
    // instead of silently skipping.
    CheckTree(parent, value);
    // A folder with the wrong name prefix or one that no longer exists is ignored, leaving a fresh
    // configuration.
    if (!Path.GetFileName(value).StartsWith("INK-SavedData-", StringComparison.Ordinal) || !Directory.Exists(value)) return;
    if (MessageBox.Show("发现上次卸载保留的配对与配置：\n" + value + "\n是否恢复？选择否将使用全新配置，旧资料仍会保留。", "恢复 INK 配置", MessageBoxButtons.YesNo) == DialogResult.Yes) CopyData(value, staging);
  }
  /// <summary>
  /// Copies only the Data subfolders that exist under source; everything else in source is left
  /// behind.
  /// </summary>
  internal static void CopyData(string source, string target) {
    CheckTree(Path.GetDirectoryName(source), source); CheckTree(Path.GetDirectoryName(target), target);
    foreach (string relative in Data) {
      string from = Path.Combine(source, relative);
      if (Directory.Exists(from)) CopyDirectory(from, Path.Combine(target, relative));
    }
  }
  /// <summary>
  /// Builds a comparable text form of an ACL: the protection flag plus every explicit and inherited
  /// rule keyed by SID, sorted so rule order does not affect the comparison.
  /// </summary>
  internal static string AccessSignature(FileSystemSecurity acl) {
    return acl.AreAccessRulesProtected + ":" + String.Join(";", acl.GetAccessRules(true, true, typeof(SecurityIdentifier)).Cast<FileSystemAccessRule>().Select(r =>
      r.IdentityReference + ":" + r.AccessControlType + ":" + r.FileSystemRights + ":" + r.InheritanceFlags + ":" + r.PropagationFlags + ":" + r.IsInherited).OrderBy(s => s));
  }
  /// <summary>
  /// Recreates the tree one directory at a time, copying each item's access rules and checking
  /// them, and comparing every file's SHA-256 with its copy; any mismatch aborts the whole
  /// operation.
  /// </summary>
  static void CopyDirectory(string source, string target) {
    Directory.CreateDirectory(target);
    DirectorySecurity sourceAcl = new DirectorySecurity();
    // Only the Access section is transferred, so owner, group and audit settings of the copy are
    // not taken from the source.
    sourceAcl.SetSecurityDescriptorBinaryForm(Directory.GetAccessControl(source).GetSecurityDescriptorBinaryForm(), AccessControlSections.Access);
    Directory.SetAccessControl(target, sourceAcl);
    // The signature includes inherited rules, so any difference between source and copy, including
    // rules inherited at the new location, throws.
    if (AccessSignature(Directory.GetAccessControl(source)) != AccessSignature(Directory.GetAccessControl(target))) throw new IOException("保留目录权限校验失败，未完成操作。");
    foreach (string file in Directory.GetFiles(source)) {
      string destination = Path.Combine(target, Path.GetFileName(file));
      File.Copy(file, destination, true);
      FileSecurity acl = new FileSecurity();
      acl.SetSecurityDescriptorBinaryForm(File.GetAccessControl(file).GetSecurityDescriptorBinaryForm(), AccessControlSections.Access);
      File.SetAccessControl(destination, acl);
      if (AccessSignature(File.GetAccessControl(file)) != AccessSignature(File.GetAccessControl(destination))) throw new IOException("保留凭据权限校验失败，未完成操作。");
      // One SHA256 instance serves both files; ComputeHash starts fresh on each call.
      using (SHA256 sha256 = SHA256.Create())
      using (FileStream sourceStream = File.OpenRead(file))
      using (FileStream destinationStream = File.OpenRead(destination))
        if (!sha256.ComputeHash(sourceStream).SequenceEqual(sha256.ComputeHash(destinationStream))) throw new IOException("保留数据校验失败，未完成操作。");
    }
    foreach (string child in Directory.GetDirectories(source)) CopyDirectory(child, Path.Combine(target, Path.GetFileName(child)));
  }
  /// <summary>
  /// Two gates: a live process recorded in the marker file, then any running process whose image
  /// lies inside target.
  /// </summary>
  internal static void CheckStopped(string target) {
    string marker = Path.Combine(target, @"state\connection-operation.json");
    if (File.Exists(marker)) {
      try {
        // Oversized markers are refused before parsing; InvalidDataException is not an
        // IOException, so it ends up in the "cannot confirm" wrapper below.
        if (new FileInfo(marker).Length > 8192) throw new InvalidDataException();
        Dictionary<string, object> value = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(marker));
        Process owner = null;
        // ArgumentException means no process has that id, which counts as finished.
        try { owner = Process.GetProcessById(Convert.ToInt32(value["pid"])); } catch (ArgumentException) { }
        using (owner)
          if (owner != null && !owner.HasExited && owner.StartTime.ToUniversalTime().Ticks == Convert.ToInt64(value["start"]))
            throw new IOException("INK 上一项系统操作尚未结束，请先完成或取消原权限/安装窗口。未在操作中更新程序。");
      } catch (IOException) {
        // IOExceptions, including the "still running" one above, pass through unchanged; parse
        // errors, missing keys and other failures become the generic refusal.
        throw;
      } catch (Exception error) { throw new IOException("无法确认上一次系统操作已结束。请保留连接操作记录并反馈，未强行更新。", error); }
    }
    // The trailing backslash keeps C:\Apps\X from matching an image under C:\Apps\X2.
    string prefix = Path.GetFullPath(target).TrimEnd('\\') + "\\";
    foreach (Process process in Process.GetProcesses()) {
      using (process) {
        string image = null;
        // Processes whose image path cannot be read are skipped rather than blocking the update.
        try { image = InstallerHandoff.RunningImage(process.Id); } catch { continue; }
        if (image == null) continue;
        if (image.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) throw new IOException("INK 组件仍在退出：" + Path.GetFileName(image) + "（进程 " + process.Id + "）。完成后会自动继续；不会强制关闭其他程序。");
      }
    }
  }
  /// <summary>
  /// Search order: the registered InstallLocation if that directory exists, then the desktop
  /// shortcut, then legacy discovery from the fallback. A shortcut that exists but does not point
  /// at INK.exe in an existing folder throws rather than being overwritten.
  /// </summary>
  internal static string FindExisting(string fallback, string shortcut) {
    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Key)) {
      string value = key == null ? null : key.GetValue("InstallLocation") as string;
      if (!String.IsNullOrEmpty(value)) InstallReport.Note("已登记的安装位置：" + value);
      if (!String.IsNullOrEmpty(value) && Directory.Exists(value)) return ValidateExisting(value);
    }
    if (File.Exists(shortcut)) {
      string target = InkShellLink.Read(shortcut).Target;
      if (Directory.Exists(Path.GetDirectoryName(target)) && String.Equals(Path.GetFileName(target), "INK.exe", StringComparison.OrdinalIgnoreCase)) return ValidateExisting(Path.GetDirectoryName(target));
      throw new IOException("桌面同名入口不指向可识别的 INK 安装，未覆盖。");
    }
    return LegacyInstallation.Discover(InstallPaths.ResolveDirectory(fallback, true), shortcut);
  }
  /// <summary>
  /// Returns the resolved path only after it passes the boundary check and the installed data can
  /// be read.
  /// </summary>
  static string ValidateExisting(string path) {
    path = InstallPaths.ResolveDirectory(path, false); CheckTree(Path.GetDirectoryName(path), path); LegacyInstallation.ReadInstalled(path);
    return path;
  }
  internal static void Register(string target, string shortcut) {
    // Root is the folder of the physical executable, which can differ from target; the helper goes
    // into root's parent so it survives deletion of root.
    string root = Path.GetDirectoryName(Installer.PhysicalFile(Path.Combine(target, "INK.exe")));
    string helper = Path.Combine(Path.GetDirectoryName(root), "INK-Maintenance.exe");
    // An existing helper is overwritten only when its path contains no link.
    if (File.Exists(helper) && !DesktopCleanup.PlainPath(helper)) throw InstallPaths.Failure("INSTALL_HELPER_LINK", "卸载入口含链接，未覆盖。", helper, 0);
    File.Copy(Path.Combine(root, @"maintenance\INK-Maintenance.exe"), helper, true);
    using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Key)) {
      DesktopRelease release = DesktopRelease.Read(File.ReadAllBytes(Path.Combine(target, "manifest.json")), false);
      // DesktopSequence is stored as a 64-bit value.
      key.SetValue("DisplayName", "INK 电脑助手"); key.SetValue("DisplayVersion", release.Version); key.SetValue("DesktopSequence", release.Sequence, RegistryValueKind.QWord);
      key.SetValue("ProductId", release.Product); key.SetValue("InstallLocation", root); key.SetValue("DesktopShortcut", shortcut);
      key.SetValue("UninstallString", "\"" + helper + "\" --uninstall"); key.SetValue("DisplayIcon", Path.Combine(root, "INK.exe")); key.SetValue("NoModify", 1); key.SetValue("NoRepair", 1);
      // A repair installer path and hash are recorded only when the running executable carries the
      // embedded package resource.
      if (System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceNames().Contains("ink-package.zip")) { key.SetValue("RepairInstaller", Application.ExecutablePath); key.SetValue("RepairInstallerHash", DesktopCleanup.Hash(Application.ExecutablePath)); }
    }
  }
  internal static void RemoveLanRules(string target) {
    string script = Path.Combine(target, @"scripts\remove_ink_lan.ps1");
    if (!File.Exists(script)) throw new IOException("缺少卸载网络清理文件，请先运行完整新版安装包修复。");
    // Both paths are wrapped in double quotes on the command line, so a path containing a quote is
    // refused.
    if (target.Contains("\"") || script.Contains("\"")) throw new IOException("安装路径无效。");
    ProcessStartInfo info = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\powershell.exe"), "-NoProfile -ExecutionPolicy Bypass -File \"" + script + "\" -InstallRoot \"" + target + "\"") {
      // The runas verb requests elevation and only works with UseShellExecute set to true.
      UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden
    };
    // A nonzero exit throws before anything has been deleted.
    using (Process process = Process.Start(info)) { WaitMaintenanceOperation(target, process, "清理 INK 网络规则"); if (process.ExitCode != 0) throw new IOException("INK 网络规则清理未完成，程序尚未删除。请完成管理员授权后重试。"); }
  }
  /// <summary>
  /// Returns at once when the pid no longer exists or belongs to a process with another start time;
  /// otherwise waits up to 30 seconds and throws on timeout without killing the process.
  /// </summary>
  internal static void WaitForAssistant(int pid, long start) {
    Process process; try { process = Process.GetProcessById(pid); } catch (ArgumentException) { return; }
    using (process) { if (process.StartTime.ToUniversalTime().Ticks != start) return; if (!process.WaitForExit(30000)) throw new IOException("INK 尚未完成退出。未强行关闭程序，请稍后重试卸载。"); }
  }
  /// <summary>
  /// Publishes the child's pid, start ticks and operation name so a concurrent CheckStopped sees
  /// it, then waits up to 120 seconds.
  /// </summary>
  internal static void WaitMaintenanceOperation(string target, Process process, string operation) {
    string state = Path.Combine(target, "state"); Directory.CreateDirectory(state);
    string marker = Path.Combine(state, "connection-operation.json");
    var serializer = new JavaScriptSerializer();
    var markerValue = new { pid = process.Id, start = process.StartTime.ToUniversalTime().Ticks, operation = operation };
    string expected = serializer.Serialize(markerValue);
    File.WriteAllText(marker, expected, Encoding.UTF8);
    // On timeout the marker stays, so later CheckStopped calls keep refusing while that child
    // lives.
    if (!process.WaitForExit(120000)) throw new IOException(operation + "仍在等待系统处理。程序保留；请完成原窗口后重试，未强行结束正在执行的操作。");
    // The marker is deleted only if its content is unchanged, leaving one rewritten by another
    // operation in place.
    if (File.Exists(marker) && File.ReadAllText(marker) == expected) File.Delete(marker);
  }
  static void CameraScript(string target, string arguments, bool elevated) {
    string script = Path.Combine(target, @"scripts\uninstall_camera.ps1");
    if (!File.Exists(script)) throw new IOException("缺少镜头卸载组件，请运行完整新版安装包修复。");
    ProcessStartInfo info = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\powershell.exe"), "-NoProfile -ExecutionPolicy Bypass -File \"" + script + "\" " + arguments) { UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden };
    // Inspection runs unelevated; only the cleanup pass asks for elevation.
    if (elevated) info.Verb = "runas";
    using (Process process = Process.Start(info)) {
      WaitMaintenanceOperation(target, process, "清理 INK 镜头模块");
      // On failure the script's own message is shown when its report is under 128 KB and has a
      // "message" key; any read or parse error falls back to the generic text.
      if (process.ExitCode != 0) { string report = Path.Combine(target, elevated ? @"state\uninstall-result.json" : @"state\uninstall-plan.json"); string message = "请查看卸载报告。"; try { if (new FileInfo(report).Length < 131072) { var result = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(report)); if (result.ContainsKey("message")) message = Convert.ToString(result["message"]); } } catch {} throw new IOException("镜头清理未完成：" + message + "\n请先正常退出游戏；若仍拒绝访问，核对报告中的文件占用和系统权限/策略。已清理文件可安全重试，其余安装文件保留。\n报告：" + report); }
    }
  }
  /// <summary>
  /// Runs the script in inspect mode, then returns a readable summary for the confirmation dialog.
  /// The plan path and its hash go out through the out parameters, so the elevated cleanup can be
  /// tied to this exact plan.
  /// </summary>
  internal static string CameraPlan(string target, out string plan, out string hash) {
    string state = Path.Combine(target, "state"); Directory.CreateDirectory(state);
    plan = Path.Combine(state, "uninstall-plan.json");
    CameraScript(target, "-Inspect -Report \"" + plan + "\"", false);
    // The size limit matches the 128 KB report limit used for failure messages.
    byte[] data = File.ReadAllBytes(plan); if (data.Length > 128 * 1024) throw new IOException("镜头卸载清单过大。");
    hash = DesktopCleanup.Hash(plan);
    // A leading UTF-8 byte order mark is removed before the JSON is parsed.
    Dictionary<string, object> value = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(data).TrimStart('\uFEFF'));
    StringBuilder text = new StringBuilder();
    int removed = 0;
    // Items with any other action are left out of the summary; removed counts only "remove-ink"
    // entries.
    foreach (Dictionary<string, object> item in (IEnumerable)value["items"]) {
      string action = Convert.ToString(item["Action"]);
      if (action == "remove-ink") { text.AppendLine("清理 INK 模块：" + item["Path"]); removed++; }
      else if (action == "preserve-unknown") text.AppendLine("保留其他/未知文件：" + item["Path"]);
    }
    if (removed == 0) text.AppendLine("在已找到的游戏目录中，没有需要清理的已识别 INK 模块。");
    foreach (object warning in (IEnumerable)value["warnings"]) text.AppendLine("需核对：" + warning);
    return text.ToString();
  }
  internal static string HelperRemovalCommand(string path, string hash, int processId) {
    // Makes a PowerShell single-quoted literal by doubling quotes: C:\O'x\h.exe becomes
    // 'C:\O''x\h.exe'.
    string literal = "'" + path.Replace("'", "''") + "'";
    // The hash is pasted straight into the script, so only exactly 64 hex characters are accepted.
    if (hash.Length != 64 || hash.Any(c => !Uri.IsHexDigit(c))) throw new ArgumentException("Invalid helper hash");
    // The script waits for the given process to exit, then deletes the file only if it is not a
    // reparse point and its SHA-256 still matches.
    return "$ErrorActionPreference='Stop'; Wait-Process -Id " + processId + " -ErrorAction SilentlyContinue; $p=" + literal + "; if([IO.File]::Exists($p) -and (([IO.File]::GetAttributes($p) -band [IO.FileAttributes]::ReparsePoint) -eq 0)) { $h=[Security.Cryptography.SHA256]::Create(); $f=[IO.File]::OpenRead($p); try { $actual=[BitConverter]::ToString($h.ComputeHash($f)).Replace('-','') } finally { $f.Dispose(); $h.Dispose() }; if($actual -eq '" + hash + "') { [IO.File]::Delete($p) } }";
  }
  internal static void ScheduleHelperRemoval(string parent) {
    string current = Application.ExecutablePath;
    string expected = Path.Combine(parent, "INK-Maintenance.exe");
    // Does nothing unless the running executable is the helper copy in parent.
    if (!String.Equals(Path.GetFullPath(current), Path.GetFullPath(expected), StringComparison.OrdinalIgnoreCase)) return;
    string hash;
    using (SHA256 sha256 = SHA256.Create())
    using (FileStream stream = File.OpenRead(expected)) hash = BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", "");
    string command = HelperRemovalCommand(expected, hash, Process.GetCurrentProcess().Id);
    // -EncodedCommand expects base64 of UTF-16LE text, which is what Encoding.Unicode produces.
    string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(command));
    Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\powershell.exe"), "-NoProfile -NonInteractive -EncodedCommand " + encoded) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden });
  }
  internal static void CompleteUninstall(string target, string shortcut, string launcher, string launcherHash, string saved) {
    // Data is saved and the marker written before the install is removed, so OfferRestore can find
    // the saved copy later.
    string parent = Path.GetDirectoryName(target); CheckStopped(target); CheckTree(parent, target); CheckTree(parent, saved);
    CopyData(target, saved); File.WriteAllText(Path.Combine(parent, "INK-last-saved-data.txt"), saved);
    RemoveTree(parent, target);
    if (!String.IsNullOrEmpty(shortcut) && File.Exists(shortcut)) {
      string shortcutTarget = InkShellLink.Read(shortcut).Target;
      // The shortcut is deleted only when it points at this install's INK.exe or at the recorded
      // launcher.
      if (String.Equals(shortcutTarget, Path.Combine(target, "INK.exe"), StringComparison.OrdinalIgnoreCase) || (!String.IsNullOrEmpty(launcher) && String.Equals(shortcutTarget, launcher, StringComparison.OrdinalIgnoreCase))) File.Delete(shortcut);
    }
    // The launcher is deleted only when it sits directly on the desktop, has no links and still
    // matches the recorded hash.
    if (!String.IsNullOrEmpty(launcher) && File.Exists(launcher) && String.Equals(Path.GetDirectoryName(Path.GetFullPath(launcher)), Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), StringComparison.OrdinalIgnoreCase) && DesktopCleanup.PlainPath(launcher) && String.Equals(DesktopCleanup.Hash(launcher), launcherHash, StringComparison.OrdinalIgnoreCase)) File.Delete(launcher);
    // Passing false means an entry that is already missing does not throw.
    Registry.CurrentUser.DeleteSubKeyTree(Key, false);
  }
  /// <summary>
  /// Returns 0 when finished, 2 when the user declines and 3 after any failure, which has already
  /// been reported.
  /// </summary>
  internal static int Uninstall() {
    try {
      string target, shortcut, launcher, launcherHash, saved;
      using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Key)) {
        if (key == null) throw new IOException("没有找到 INK 安装登记。");
        target = ValidateExisting((string)key.GetValue("InstallLocation"));
        shortcut = key.GetValue("DesktopShortcut") as string;
        launcher = key.GetValue("DesktopLauncher") as string;
        launcherHash = key.GetValue("DesktopLauncherSHA256") as string;
      }
      string parent = Path.GetDirectoryName(target);
      saved = Path.Combine(parent, "INK-SavedData-" + DateTime.Now.ToString("yyyyMMdd-HHmmss")); CheckStopped(target); CheckTree(parent, target);
      // The plan is built before the dialog so the user sees exactly what will be removed.
      string cameraPlanPath, cameraPlanHash, cameraText = CameraPlan(target, out cameraPlanPath, out cameraPlanHash);
      if (MessageBox.Show("卸载 INK 电脑助手及下列已识别镜头模块？\n" + cameraText + "\n配对、配置和报告保留到：" + saved + "\nReShade / d3d12.dll 和未知文件保留；不会关闭游戏。\n请先移走自行放入 INK 安装目录的其他文件。", "确认卸载 INK", MessageBoxButtons.YesNo) != DialogResult.Yes) return 2;
      using (new InstallPaths.Lease(parent)) {
        // Checks are repeated under the lease because the dialog may have stayed open a long time.
        CheckStopped(target); CheckTree(parent, target); CheckTree(parent, saved);
        CameraScript(target, "-CleanupNetwork -Plan \"" + cameraPlanPath + "\" -PlanHash \"" + cameraPlanHash + "\" -Report \"" + Path.Combine(target, @"state\uninstall-result.json") + "\"", true);
        CompleteUninstall(target, shortcut, launcher, launcherHash, saved);
        MessageBox.Show("电脑助手和清单中确认的 INK 镜头模块已卸载。\n" + cameraText + "\n保留的配对、配置和报告：\n" + saved + "\n未知文件和未找到的旧游戏目录没有删除；网盘下载的安装包可自行删除。", "卸载完成");
        // A failure to schedule helper removal only shows a notice; the uninstall still returns 0.
        try { ScheduleHelperRemoval(parent); } catch { MessageBox.Show("卸载已完成，维护文件暂未清理：" + Path.Combine(parent, "INK-Maintenance.exe"), "清理提示"); }
      }
      return 0;
    } catch (Exception error) { InstallReport.Show(error, "卸载未完成"); return 3; }
  }
}
