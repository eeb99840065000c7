/*
 * Finds an Assetto Corsa install, copies the INK AC camera plugin into it, and turns the plugin's
 * live status into user-facing text. Prepare runs setup: FindGame resolves the game folder from a
 * saved path or from Steam registry data, plugin files are copied only when they differ, and
 * PrepareCleanView turns on the CSP OBS direct pass unless head tracking is requested. At runtime
 * CameraState reads a versioned shared-memory status block, and the title and detail methods map
 * its integer state to messages. CleanViewReady separately scans CSP's shared texture table for a
 * slot titled Clean view.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using INK.GameSetup;
using Microsoft.Win32;

internal static class InkACDevelopment {
  internal static bool Selected; internal static string GameRoot;
  /// <summary>
  /// Holds the chosen game folder as plain UTF-8 text without a BOM; when this file exists and is
  /// not blank, it overrides automatic search.
  /// </summary>
  internal static string GamePathSetting { get { return Path.Combine(Paths.Root, "config", "ac-game-path.txt"); } }
  internal static string AppListPath { get { return Path.Combine(Paths.Root, "config", "ink-ac.json"); } }
  /// <summary>
  /// Falls back to the warning unless CameraState recorded a diagnostic less than 0.3 s ago, so a
  /// stale message is never shown as current.
  /// </summary>
  internal static string DiagnosticSummary { get { return diagnosticTick != 0 && (Stopwatch.GetTimestamp() - diagnosticTick) / (double)Stopwatch.Frequency < 0.3 ? diagnosticMessage : "未收到新鲜、完整的 AC 插件诊断回执；不能用历史版本判定当前就绪。"; } }
  /// <summary>
  /// lastStatus and lastStatusTick remember the last sequence value seen and when it changed, which
  /// drives the freshness check in CameraState; diagnosticTick is reset to 0 on every CameraState
  /// call.
  /// </summary>
  static uint lastStatus; static long lastStatusTick; static string diagnosticMessage; static long diagnosticTick;

  internal static bool CleanView {
    // Clean view is the default: only a setting file whose trimmed text is exactly "desktop" turns
    // it off.
    get { string setting = Path.Combine(Paths.Root, "config", "ac-clean-view.txt"); return !File.Exists(setting) || File.ReadAllText(setting).Trim() != "desktop"; }
    set { Directory.CreateDirectory(Path.Combine(Paths.Root, "config")); File.WriteAllText(Path.Combine(Paths.Root, "config", "ac-clean-view.txt"), value ? "clean" : "desktop"); }
  }

  internal static bool CleanViewReady() {
    try {
      using (MemoryMappedFile mapping = MemoryMappedFile.OpenExisting(@"Local\AcTools.CSP.OBSTextures.v0", MemoryMappedFileRights.ReadWrite))
      using (MemoryMappedViewAccessor view = mapping.CreateViewAccessor(0, 20168, MemoryMappedFileAccess.ReadWrite)) {
        // The slot count is at offset 4, and each slot is 320 bytes starting at offset 8, so the
        // largest accepted count of 63 ends at 8 + 63*320 = 20168, exactly the mapped view size.
        int count = view.ReadInt32(4);
        if (count < 0 || count > 63) return false;
        // This write happens before the empty-table check, so it is made even when no slot exists.
        view.Write(0, 60u);
        if (count == 0) return false;
        for (int slot = 0; slot < count; ++slot) {
          // For example, slot 2 starts at 8 + 2*320 = 648, and its name field is read from 664.
          long offset = 8 + slot * 320;
          byte[] name = new byte[48];
          view.ReadArray(offset + 16, name, 0, 48);
          // A name with no zero terminator inside its 48 bytes is skipped rather than read past.
          int length = Array.IndexOf(name, (byte)0);
          if (length < 0) continue;
          string title = Encoding.UTF8.GetString(name, 0, length);
          if (title != "Clean view" && !title.EndsWith(": Clean view", StringComparison.Ordinal)) continue;
          // Slots with bit 0 of the flags word at +14 set are passed over.
          if ((view.ReadUInt16(offset + 14) & 1) != 0) continue;
          view.Write(0, 60u);
          view.Write(offset + 12, (ushort)3);
          // Only the first unflagged Clean view slot is used: it counts as ready when the word at
          // +0 is nonzero and both 16-bit values at +8 and +10 are positive.
          return view.ReadUInt32(offset) != 0 && view.ReadUInt16(offset + 8) > 0 && view.ReadUInt16(offset + 10) > 0;
        }
      }
    } catch (FileNotFoundException) {} catch (IOException) {} catch (UnauthorizedAccessException) {}
    return false;
  }

  static void PrepareCleanView() {
    if (!CleanView) return;
    string cspConfig = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), @"Assetto Corsa\cfg\extension\small_tweaks.ini");
    string text = File.Exists(cspConfig) ? File.ReadAllText(cspConfig) : "";
    // Captures the body of the [OBS] section, up to the next line starting with '[' or the end of
    // the file.
    Match section = Regex.Match(text, @"(?ms)^\[OBS\]\s*\r?\n(.*?)(?=^\[|\z)");
    string body = section.Success ? section.Groups[1].Value : "";
    // If DIRECT_PASS=1 is already set, nothing is written, so AC may keep running.
    if (Regex.IsMatch(body, @"(?m)^\s*DIRECT_PASS\s*=\s*1(?:\s|;|$)")) return;
    Process[] acs = Process.GetProcessesByName("acs"); bool running = acs.Length > 0; foreach (Process p in acs) p.Dispose();
    // The edit is refused while acs is running, because the file is only rewritten with the game
    // closed.
    if (running) throw new IOException("干净取景需要启用 CSP 的画面输出。请退出 AC 后重新点连接，INK 会完成配置。电脑回放条会保留。");
    string backup = Path.Combine(Paths.Root, "config", "ac-csp-backup"); Directory.CreateDirectory(backup);
    // The backup is made once and never overwritten, so it keeps the first file INK saw.
    if (File.Exists(cspConfig) && !File.Exists(Path.Combine(backup, "small_tweaks.ini"))) File.Copy(cspConfig, Path.Combine(backup, "small_tweaks.ini"));
    if (section.Success) {
      // Existing DIRECT_PASS lines are rewritten in place; otherwise the key is appended, e.g. a
      // body of "A=2\r\n" becomes "A=2\r\n\r\nDIRECT_PASS=1\r\n".
      string updated = Regex.IsMatch(body, @"(?m)^\s*DIRECT_PASS\s*=") ? Regex.Replace(body, @"(?m)^\s*DIRECT_PASS\s*=.*$", "DIRECT_PASS=1") : body + "\r\nDIRECT_PASS=1\r\n";
      // Splices the new body in at the captured group's index, keeping the text before and after
      // the section unchanged.
      text = text.Substring(0, section.Groups[1].Index) + updated + text.Substring(section.Groups[1].Index + body.Length);
    } else text += "\r\n[OBS]\r\nDIRECT_PASS=1\r\n";
    Directory.CreateDirectory(Path.GetDirectoryName(cspConfig));
    File.WriteAllText(cspConfig, text, new UTF8Encoding(false));
  }
  internal static string GameDirectory(string value) {
    if (string.IsNullOrWhiteSpace(value)) return null;
    try {
      // Accepts either a folder or a path to acs.exe, with surrounding quotes removed; anything
      // that resolves without acs.exe beside it gives null.
      string path = Path.GetFullPath(value.Trim().Trim('"'));
      if (string.Equals(Path.GetFileName(path), "acs.exe", StringComparison.OrdinalIgnoreCase)) path = Path.GetDirectoryName(path);
      return File.Exists(Path.Combine(path, "acs.exe")) ? path.TrimEnd('\\', '/') : null;
    } catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is ArgumentException || exception is NotSupportedException) { return null; }
  }
  internal static void SaveGamePath(string value) {
    string path = GameDirectory(value);
    if (path == null) throw new IOException("请选择老款 Assetto Corsa 的 acs.exe，不能选择启动器或 acs_x86.exe。");
    Directory.CreateDirectory(Path.GetDirectoryName(GamePathSetting)); File.WriteAllText(GamePathSetting, path, new UTF8Encoding(false));
  }
  internal static string FindGameFromRoots(string configured, IEnumerable<string> roots, IEnumerable<string> installs) {
    // A saved path is authoritative: if it is no longer valid this throws instead of falling back
    // to search.
    if (!string.IsNullOrWhiteSpace(configured)) { string saved = GameDirectory(configured); if (saved != null) return saved; throw new IOException("已保存的 AC 游戏目录不可用。请打开 设置与工具 → 游戏接入，重新选择 acs.exe，或改用自动查找。"); }
    // The case-insensitive set, combined with the trailing-slash trim in GameDirectory, makes the
    // same folder found through several sources count once.
    HashSet<string> directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach (string value in installs) { string directory = GameDirectory(value); if (directory != null) directories.Add(directory); }
    foreach (string root in roots.Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase)) {
      // When SteamGame.Libraries fails with one of these exceptions, the root itself is treated as
      // the only library.
      string[] steamRoots; try { steamRoots = SteamGame.Libraries(root); } catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is ArgumentException) { steamRoots = new[] { root }; }
      foreach (string steamRoot in steamRoots) { string directory = GameDirectory(Path.Combine(steamRoot, "steamapps", "common", "assettocorsa")); if (directory != null) directories.Add(directory); }
    }
    // Only an unambiguous single match is returned; zero or several matches throw with different
    // guidance.
    if (directories.Count == 1) return directories.Single();
    throw new IOException(directories.Count > 1 ? "找到多个 AC 安装目录。请打开 设置与工具 → 游戏接入，选择这次要使用的 acs.exe。" : "没有找到老款 AC。请打开 设置与工具 → 游戏接入，手动选择游戏目录里的 acs.exe。");
  }
  internal static string FindGame() {
    string configured = File.Exists(GamePathSetting) ? File.ReadAllText(GamePathSetting) : null;
    if (!string.IsNullOrWhiteSpace(configured)) return FindGameFromRoots(configured, new string[0], new string[0]);
    List<string> roots = new List<string>(), uninstalls = new List<string>();
    // Checks all four hive and view combinations; missing values add null entries, which later
    // filtering and GameDirectory discard.
    foreach (RegistryHive hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
      foreach (RegistryView view in new[] { RegistryView.Registry32, RegistryView.Registry64 }) {
        try { using (RegistryKey root = RegistryKey.OpenBaseKey(hive, view)) { using (RegistryKey steam = root.OpenSubKey(@"SOFTWARE\Valve\Steam")) if (steam != null) roots.Add((steam.GetValue("SteamPath") ?? steam.GetValue("InstallPath")) as string); using (RegistryKey game = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Steam App 244210")) if (game != null) uninstalls.Add(game.GetValue("InstallLocation") as string); } }
        catch (System.Security.SecurityException) {} catch (UnauthorizedAccessException) {}
      }
    // The default Steam folder is always tried as well, even when the registry gave nothing.
    roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam"));
    return FindGameFromRoots(null, roots, uninstalls);
  }

  internal static void WriteAppList() {
    Directory.CreateDirectory(Path.GetDirectoryName(AppListPath));
    // Writes a fixed list with a single Desktop entry, replacing any earlier content.
    File.WriteAllText(AppListPath, "{\"env\":{},\"apps\":[{\"name\":\"Desktop\",\"image-path\":\"desktop.png\"}]}", new UTF8Encoding(false));
  }

  internal static Task<bool> Prepare(Action<string> detail, bool headTracking = false) {
    // Clears Last before the checks so a failed run does not leave the previous inspection result
    // in place.
    GameRoot = FindGame(); InkACCompatibility.Last = null; InkACCompatibility.CheckRunning(GameRoot); InkACCompatibility.Last = InkACCompatibility.Inspect(GameRoot);
    // The clean-view flag goes to Gate only for camera mode; a non-empty refusal aborts setup
    // before any file is copied.
    string refusal = InkACCompatibility.Last.Gate(headTracking, !headTracking && CleanView); if (refusal.Length > 0) throw new IOException(refusal);
    string sourceRoot = Path.Combine(Paths.Root, "plugins", "InkACCamera");
    string targetRoot = Path.Combine(GameRoot, "apps", "lua", "InkACCamera");
    foreach (string source in Directory.GetFiles(sourceRoot, "*", SearchOption.AllDirectories)) {
      string relative = source.Substring(sourceRoot.Length + 1), target = Path.Combine(targetRoot, relative);
      byte[] bytes = File.ReadAllBytes(source);
      // Files are compared byte for byte, so an up-to-date install is left alone even while AC is
      // running.
      if (!File.Exists(target) || !bytes.SequenceEqual(File.ReadAllBytes(target))) {
        Process[] running = Process.GetProcessesByName("acs"); bool active = running.Length > 0; foreach (Process p in running) p.Dispose();
        // The running-game check happens only when a file actually has to be written.
        if (active) throw new IOException("需要准备 INK AC 插件。请先自行退出 AC，再点连接；不会关闭游戏。");
        Directory.CreateDirectory(Path.GetDirectoryName(target)); File.WriteAllBytes(target, bytes);
      }
    }
    if (!headTracking) PrepareCleanView();
    detail(headTracking ? "AC 头瞄插件已就绪。进入第一人称驾驶位，手机固定在显示器旁并连接。"
      : "AC 插件已就绪。进入游戏或回放并启用 INK AC Camera，再连接手机。\n" + (CleanView ? "手机使用 CSP 干净画面，电脑保留回放条。" : "当前为桌面取景，回放条也会传到手机。"));
    // All work is synchronous; failures surface as exceptions thrown before the task is returned.
    return Task.FromResult(true);
  }

  internal static string CameraTitle(int state) {
    switch (state) {
      case -2: return "AC · 无法读取镜头状态";
      case -1: return "AC · 等待插件回应";
      case 1: return "AC · 手机运镜中";
      case 2: return "AC · 镜头被占用";
      case 3: return "AC · 等待新动作";
      case 4: return "AC · 相机插件出错";
      case 5: return "AC · 头瞄需要驾驶位";
      case 6: return "AC · 镜头已手动释放";
      case 7: return "AC · CSP 接口不兼容";
      case 8: return "AC · 游戏插件需要更新";
      case 9: return "AC · 等待电脑控制输入";
      default: return "AC · 等待手机与插件";
    }
  }
  internal static string CameraDetail(int state) {
    return CameraDetail(state, CleanView);
  }

  /// <summary>
  /// The null case, when the running service's view mode is unknown, only changes the text for
  /// state 1.
  /// </summary>
  internal static string CameraDetail(int state, bool? cleanViewForService) {
    switch (state) {
      case -2: return "Windows 拒绝读取 AC 镜头状态。请让 AC 和 INK 在同一 Windows 用户下、以普通权限运行，再重新连接。\n若仍失败，请导出问题报告；无需删除手机配对。";
      case -1: return "没有收到持续更新的 INK AC Camera 回执。请进入 AC 驾驶画面或回放，并确认 CSP 和 INK AC Camera 已启用。\n若刚更新过插件，请退出并重开游戏；文件已安装不代表游戏已加载。";
      // true selects clean-view text, false selects desktop text, and null asks the user to
      // reconnect the helper so the saved setting applies.
      case 1: return "游戏插件已回报接管。切换 AC 原生视角后可继续手机六轴；左滑可调转向、移动与高度。\n" + (cleanViewForService != true ? (cleanViewForService == false ? "当前为桌面取景，回放条会出现在手机。" : "本次运行的取景方式尚未确认；在电脑助手断开并重新连接后应用已保存设置。") : "当前为 CSP 干净取景，电脑可保留回放条。");
      case 2: return "请在另一摄影工具中释放镜头，再重试；INK 不抢占其他工具。";
      case 3: return "相机接管已暂停。请让手机 INK 保持前台；若其他工具切换了镜头，请重新连接。";
      case 4: return "AC 相机插件执行出错，尚未完成接管。\n请打开游戏右侧 INK AC Camera 查看具体错误；错误已写入 CSP 日志。";
      case 5: return "请切回 AC 第一人称驾驶位，头瞄会自动继续；其他原生视角会暂停头瞄，不需要重新配对。";
      case 6: return "游戏内 INK AC Camera 已手动释放镜头。请打开右侧 INK AC Camera，点击“允许手机接管”，再继续取景。无需重装 CSP 或重新配对。";
      case 7: return InkACCompatibility.RuntimeUnsupportedAdvice();
      case 8: return "游戏回报的 INK 插件与当前电脑助手不配套。请退出 AC，在电脑助手断开后重新连接，让 INK 准备插件，再打开游戏。原手机配对会保留。";
      case 9: return "AC 插件已经加载，但还没有收到电脑助手的控制通道。请先在电脑助手完成连接，再连接手机；持续等待时在电脑助手断开并重连，无需删除配对。";
      default: return "请打开 AC 游戏或回放，启用 INK AC Camera，然后在手机连接本电脑。\n仅文件安装完成不代表镜头已接管。";
    }
  }
  /// <summary>
  /// Groups the states that have their own error advice: 2, 4, -2 and 6 through 9. States 0, 1, 3
  /// and 5 are not problems.
  /// </summary>
  internal static bool CameraProblem(int state) { return state == 2 || state == 4 || state == -2 || state >= 6 && state <= 9; }
  /// <summary>
  /// The two waiting titles listed here are the ones PhotoTitle produces before the picture
  /// arrives.
  /// </summary>
  internal static bool HasSpecificCameraAdvice(string title) { return title == CameraTitle(2) || title == CameraTitle(4) || title == CameraTitle(-2) || title == CameraTitle(-1) || title == CameraTitle(6) || title == CameraTitle(7) || title == CameraTitle(8) || title == CameraTitle(9) || title == "AC · 连接已就绪，等待游戏画面" || title == "AC · 镜头已接通，等待游戏画面"; }
  internal static string PhotoTitle(int state, bool pictureReady) {
    if (CameraProblem(state)) return CameraTitle(state);
    // Until the picture is ready, a non-problem state is shown as waiting for the game picture,
    // worded by whether state 1 was reached.
    if (pictureReady) return CameraTitle(state);
    return state == 1 ? "AC · 镜头已接通，等待游戏画面" : "AC · 连接已就绪，等待游戏画面";
  }
  internal static string PhotoDetail(int state, bool pictureReady, bool? cleanViewForService) {
    if (CameraProblem(state) || pictureReady) return CameraDetail(state, cleanViewForService);
    return (state == 1 ? "游戏镜头已经回应，但 CSP 干净画面尚未输出。请保持游戏驾驶画面或回放可见。" : "电脑连接服务已启动。请进入 AC 驾驶画面或回放，并确认 CSP 和 INK AC Camera 已启用。") + "\n若持续等待，请检查 CSP 干净画面输出，或取消干净取景后试用桌面取景。\n取景设置保存后需在电脑助手断开并重连；只重连手机不会应用。";
  }
  internal static string HeadCameraTitle(int state) {
    if (state == 1) return "AC · 等待本次头瞄确认";
    // In head-tracking mode, states 1, 0 and 3 get their own wording; every other state falls back
    // to the shared camera text.
    if (state == 0 || state == 3) return "AC · 等待头瞄输入";
    return CameraTitle(state);
  }
  internal static string HeadCameraDetail(int state) {
    if (state == 1) return "手机追踪已到达电脑，仍在等待本次头瞄的游戏回执。请保持第一人称驾驶位；若持续等待，在手机退出头瞄后重新连接。";
    if (state == 0 || state == 3) return "AC 插件已回应，尚未确认本次头瞄输入。请将手机 INK 保持前台、坐正并点回正；若持续不恢复，在手机退出头瞄后重新连接。";
    // Passes null because the clean-view choice does not apply to head tracking.
    return CameraDetail(state, null);
  }

  internal static int CameraState(string mappingName = "Local\\InkAC.Camera.Status.v5") {
    diagnosticTick = 0;
    try {
      using (MemoryMappedFile mapping = MemoryMappedFile.OpenExisting(mappingName, MemoryMappedFileRights.Read))
      using (MemoryMappedViewAccessor view = mapping.CreateViewAccessor(0, 128, MemoryMappedFileAccess.Read)) {
        uint sequence = view.ReadUInt32(0), magic = view.ReadUInt32(4), version = view.ReadUInt32(8), value = view.ReadUInt32(12);
        uint diagnosticMagic = view.ReadUInt32(104), diagnosticRevision = view.ReadUInt32(108), csp = view.ReadUInt32(112), waitReason = view.ReadUInt32(116), missingApi = view.ReadUInt32(120);
        // The sequence is read before and after the fields; an odd or changed value means the
        // writer was mid-update, so the snapshot is rejected as -1.
        if (sequence % 2 != 0 || sequence != view.ReadUInt32(0) || magic != 0x49414331u || version != 5) return -1;
        long now = Stopwatch.GetTimestamp(); if (sequence != lastStatus) { lastStatus = sequence; lastStatusTick = now; }
        // The plugin must keep changing the sequence: if the value has not changed for 0.3 s, or
        // has never been seen changing from 0, the state is -1.
        if (lastStatusTick == 0 || (now - lastStatusTick) / (double)Stopwatch.Frequency >= 0.3) return -1;
        diagnosticMessage = "运行插件修订=" + diagnosticRevision + "；运行 CSP build=" + csp + "；镜头状态=" + value + "；等待原因=" + waitReason + "；缺失接口编号=" + missingApi + "。仅表示当前插件回报，不代替手机取景确认。";
        diagnosticTick = now;
        // A fresh block with a different diagnostic revision is reported as 8, meaning the plugin
        // needs updating, whatever the camera value.
        if (diagnosticMagic != 0x41434431u || diagnosticRevision != 20) { diagnosticMessage = "已收到游戏 v5 回执，但插件诊断修订与本版不符；不能确认当前插件配套。"; return 8; }
        // The wait reason overrides the raw value in specific pairs, e.g. reason 2 with value 0
        // becomes 6 and reason 3 with value 4 becomes 7.
        if (waitReason == 2 && value == 0) return 6;
        if (waitReason == 3 && value == 4) return 7;
        if (waitReason == 4) return 8;
        if (waitReason == 1 && value == 0) return 9;
        return (int)value;
      }
    } catch (FileNotFoundException) {
      return -1;
    } catch (IOException) {
      return -1;
    } catch (UnauthorizedAccessException) {
      // An access-denied error maps to -2 so the user is told about permissions rather than asked
      // to wait.
      return -2;
    }
  }
}
