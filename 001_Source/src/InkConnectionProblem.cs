/*
 * Supports the connection setup flow with several independent helpers. They turn exceptions into
 * user-facing problem cards, track remaining entitlement time from a server-issued clock, and
 * locate and register a head-tracking client for the eurotrucks2.exe game. They also run external
 * helper processes guarded by an on-disk marker, draw guidance arrows, and persist whether
 * workspace guidance is off. Many failures are IOExceptions whose messages carry bracketed codes
 * such as [ETS2_PATH] or [HELPER_PENDING], and InkConnectionProblem.From matches those codes by
 * substring to choose the card. The helper marker and the tracker receipt both live under
 * Paths.Root state and are read back later to decide whether earlier work is still running or must
 * be undone.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Web.Script.Serialization;
using System.Threading.Tasks;
using System.Windows.Forms;
using INK.GameSetup;
/// <summary>
/// Wording for one problem card; Action is one of the keywords assigned in From: retry, report,
/// choose, details, repair or authorize.
/// </summary>
internal sealed class InkConnectionProblem {
    internal string Title, Explanation, Button, Action, Details;
    /// <summary>
    /// Builds a card by testing the error against an ordered chain of conditions where the first
    /// match wins, starting from a generic retry card that is kept when nothing matches.
    /// </summary>
    internal static InkConnectionProblem From(Exception error) {
        var game = error as InkGameCheckException; string raw = error.Message ?? "";
        // For errors that are not InkGameCheckException, code is the whole message, so a bracketed
        // tag inside the text like "[ETS2_PATH] ..." still matches the Contains tests below;
        // native comes from the game error, from a Win32Exception, or is 0.
        string code = game == null ? raw : game.Code; int native = game == null ? error is Win32Exception ? ((Win32Exception)error).NativeErrorCode : 0 : game.NativeCode;
        var p = new InkConnectionProblem { Title = "这一步没有完成", Explanation = "INK 已停止本次准备。可以重新检查；如果仍然失败，保存检查详情即可，不需要重装手机。", Button = "重新检查并继续", Action = "retry", Details = raw };
        // Game-check errors get their stage, target and Windows code prepended so saved details
        // identify where the check stopped.
        if (game != null) p.Details = "检查阶段：" + game.Code + "\n目标：" + game.Target + "\nWindows 代码：" + native + "\n" + raw;
        // Branch order matters: account exceptions are matched by type before any code;
        // MODULE_RESHADE_DESTINATION_BUSY is tested before the shorter MODULE_RESHADE_CONFLICT;
        // GAME_PROCESS_ACCESS comes before cancellation and the native 1223, 5, 32 and 33
        // branches, so a coded game error is never relabelled by its Windows code.
        if (error is LocalManagement.ExistingAccountException || error is LocalManagement.AccountRecoveryException) { p.Title = "本机连接记录需要修复"; p.Explanation = "INK 已检查本机可用备份，但没有找到能通过连接验证的记录。请保存检查报告交给作者处理；在手机忘记电脑不能修复这份记录，已有配对保留。只有你曾手动设置过连接账号时，才需要在设置的“本机连接账号”中验证原账号。"; p.Button = "保存检查报告"; p.Action = "report"; }
        else if (code.Contains("ETS2_RESTART")) { p.Title = "请先退出欧卡 2，再准备头瞄"; p.Explanation = "欧卡在启动时读取头部追踪接口。请正常退出游戏，连接 INK 后再进入第一人称驾驶舱。"; p.Button = "我已退出欧卡，继续"; }
        else if (code.Contains("ETS2_PATH")) { p.Title = "请选择欧卡 2 游戏文件"; p.Explanation = "选择 bin\\win_x64\\eurotrucks2.exe，或改用自动查找 Steam 游戏库。"; p.Button = "选择欧卡游戏"; p.Action = "choose"; }
        else if (code.Contains("ETS2_TRACKER")) { p.Title = "已有头部追踪接口正在使用"; p.Explanation = "请先在原 TrackIR / OpenTrack 软件中停用接口，再连接 INK。已有设置保持不变。"; p.Button = "重新检查接口"; }
        else if (code.Contains("ETS2_MODULE")) { p.Title = "欧卡头瞄接口文件不完整"; p.Explanation = "请重新运行完整 INK 安装包以恢复欧卡头瞄文件。无需重装游戏或手机。"; p.Button = "查看检查详情"; p.Action = "details"; }
        else if (code.Contains("DRONE_COLD_START") || raw.Contains("[DRONE_COLD_START]")) { p.Title = "请先退出游戏，再准备无人机"; p.Explanation = "无人机需要独立准备。请正常退出 FH6，再点击下面的按钮。准备完成后，由你重新打开游戏并进入单人模式。"; p.Button = "我已退出游戏，继续"; }
        else if (code.Contains("DRONE_PLATFORM") || raw.Contains("[DRONE_PLATFORM]")) { p.Title = "当前游戏暂不支持无人机"; p.Explanation = "无人机目前仅支持已适配的 Steam 游戏版本。当前游戏渠道或版本尚未适配，请保存检查报告以便核对；重复连接不能解决适配问题。"; p.Button = "保存检查报告"; p.Action = "report"; }
        else if (code.Contains("GAME_PROCESS_ACCESS") || code.Contains("XBOX_PROCESS_ACCESS")) { p.Title = "Windows 不允许检查当前游戏进程"; p.Explanation = "请正常退出 FH6，再从游戏平台以普通权限打开。仅给安装脚本提权，不能改变正在运行游戏的权限；INK 不会反复弹同一授权。若仍失败，请在检查详情中核对系统代码，并查看安全软件记录或联系电脑管理员检查策略。"; p.Button = "查看处理详情"; p.Action = "details"; }
        else if (code.Contains("HELPER_PENDING")) { p.Title = "上一步仍在由 Windows 处理"; p.Explanation = "INK 已停止等待，未启动重复任务，也未强行中止可能正在写入的操作。请完成或取消已有的权限/安装窗口，再点重新检查；若窗口已无响应，保存报告后由电脑管理员检查系统策略或重新登录。"; p.Button = "检查是否已结束"; p.Action = "retry"; }
        else if (code.Contains("MODULE_RESHADE_DESTINATION_BUSY")) { p.Title = "识别到 ReShade，但共存位置也被占用"; p.Explanation = "ReShade 正占用 INK 所需的 dxgi.dll，d3d12.dll 又是另一份未知文件。INK 已保留全部文件。请查看具体路径，在原画质工具中确认加载设置；不要直接覆盖或删除。"; p.Button = "查看共存处理步骤"; p.Action = "details"; }
        else if (code.Contains("MODULE_RESHADE_CONFLICT")) { p.Title = "ReShade 与 INK 使用了同一个文件名"; p.Explanation = "已识别这份 ReShade。可以尝试让 ReShade 使用 d3d12.dll、INK 使用 dxgi.dll。请按详情在原画质工具里改加载名称并同步安装记录，再回 INK 重新检查；单独改名可能被画质工具下次更新覆盖。"; p.Button = "查看共存处理步骤"; p.Action = "details"; }
        else if (code.Contains("MODULE_PLUGIN_CONFLICT")) { p.Title = "现有画质或镜头插件需要确认共存"; p.Explanation = "发现与本版 INK 不匹配的 dxgi.dll，未自动覆盖。请先在原插件安装工具中停用它，或保存报告确认兼容安装方式。不要把系统 DLL 拿来替换，也不要随意改未知文件名。"; p.Button = "查看冲突文件与建议"; p.Action = "details"; }
        else if (code.Contains("FAR_MODULE_CONFLICT") || (code.Contains("FAR_MODULE_CHECK") && raw.Contains("version.dll"))) { p.Title = "发现尚未支持共存的镜头插件"; p.Explanation = "游戏目录已有其他 version.dll，INK 已停止覆盖。请先在该插件原安装工具中停用它，或把检查报告交给支持人员确认共存方法。不要改系统 DLL，也不要删除不认识的文件。"; p.Button = "查看插件位置与详情"; p.Action = "details"; }
        else if (code.Contains("ROLLBACK_INCOMPLETE")) { p.Title = "镜头安装失败，部分文件尚未恢复"; p.Explanation = "请暂时不要启动游戏。检查详情列出安装和恢复结果；保留现场与报告，先解除文件占用或写入限制，再让 INK 重新检查。无法核对的文件没有强行覆盖。"; p.Button = "查看恢复详情"; p.Action = "details"; }
        else if (error is OperationCanceledException) { p.Title = "本轮准备已停止"; p.Explanation = "没有继续执行后续连接步骤。需要时可以重新开始，已有配对会保留。"; p.Button = "重新开始"; }
        else if (native == 1223) { p.Title = "你取消了 Windows 权限确认"; p.Explanation = "没有继续执行需要授权的操作。准备好后再次点击，INK 会重新检查并继续。"; }
        else if (code.Contains("GAME_RUNNING") || code.Contains("GAME_RESTART_REQUIRED")) { p.Title = "先退出游戏，INK 才能安装镜头"; p.Explanation = "FH6 仍在运行，镜头文件正在使用。请正常退出 FH6，再点下面的按钮；INK 不会替你强行结束游戏。"; p.Button = "我已退出游戏，继续"; }
        else if (code.Contains("VERSION_UNSUPPORTED") || raw.Contains("当前游戏版本") || raw.Contains("当前已验证版本")) { p.Title = "这个游戏版本需要核对适配"; p.Explanation = "当前游戏版本不在已验证范围，INK 没有继续修改文件。保存报告后可据此检查适配；反复重装或改权限不能解决版本问题。"; p.Button = "保存报告"; p.Action = "report"; }
        else if (code.Contains("MODULE_SOURCE") || raw.Contains("摄影模块校验失败") || raw.Contains("缺少文件")) { p.Title = "INK 的镜头文件缺失或不完整"; p.Explanation = "请先查看 Windows 安全中心的保护记录，确认是否隔离了 INK 文件，再重新运行完整安装包。仅凭缺文件不能认定是杀毒拦截。"; p.Button = "修复 INK 程序文件"; p.Action = "repair"; }
        else if (native == 5 || error is UnauthorizedAccessException) { p.Title = "Windows 拒绝了这次文件访问"; p.Explanation = "当前权限没有完成所需操作。可以重新请求管理员授权并继续检查。如果授权后仍失败，请查看检查详情；目前不能确认是哪款安全软件或哪条策略阻止了它。"; p.Button = "授权检查并继续"; p.Action = "authorize"; }
        else if (native == 32 || native == 33) { p.Title = "镜头文件正被其他程序占用"; p.Explanation = "Windows 返回文件占用。请先退出 FH6 和正在修改此游戏的插件工具，再继续。当前证据尚未识别具体占用程序，INK 不会猜测或强制结束未知程序。"; p.Button = "已关闭占用，继续"; }
        else if (code.Contains("GAME_FILE_CHANGED")) { p.Title = "游戏文件在准备期间发生变化"; p.Explanation = "请等待游戏平台完成更新，再让 INK 重新检查。此次检查停止在写入镜头文件之前，不需要重装手机。"; p.Button = "重新检查并继续"; }
        else if (code.Contains("GAME_SELECTION_CHANGED")) { p.Title = "当前游戏与之前选择不同"; p.Explanation = "请确认这次要连接哪一份游戏；INK 不会在重试时悄悄改装另一个目录。"; p.Button = "重新选择游戏"; p.Action = "choose"; }
        else if (code.Contains("STORE_DISCOVERY") || code.Contains("GAME_NOT_FOUND") || code == "GAME_PATH") { p.Title = "还没找到这台电脑上的 FH6"; p.Explanation = "请确认游戏已经下载完成。可以手动选择游戏；微软商店版应使用安装它的 Windows 账户，云游戏无法安装本地镜头。"; p.Button = "选择游戏文件"; p.Action = "choose"; }
        else if (code.Contains("PORT_SCAN_SECURITY") || (code.Contains("GAME_CHECK_FAILED") && (raw.Contains("策略") || raw.Contains("PSSecurityException") || raw.Contains("SecurityError")))) { p.Title = "系统策略阻止了连接检查"; p.Explanation = "请在 Windows 安全中心或所用安全软件中核对本次拦截记录。若为工作/学校管理的电脑，把检查详情交给管理员允许 INK 的检查脚本。INK 不会关闭全局防护、修改企业策略或反复请求同一授权。"; p.Button = "查看策略与处理详情"; p.Action = "details"; }
        else if (code.Contains("LAN_") || code.Contains("PORT_SCAN")) { p.Title = "Windows 尚未完成网络准备"; p.Explanation = "这不等于网络被其他软件占用。INK 可以重新检查自己的网络规则；系统权限或查询失败的具体信息放在检查详情中。"; p.Button = "重新检查网络并继续"; }
        else if (code.Contains("PORT_SYSTEM_OWNER") || code.Contains("STREAM_IDENTITY_UNKNOWN")) { p.Title = "连接端口被占用，尚不能自动处理"; p.Explanation = "无法安全确认或关闭这个占用者。请查看检查详情中的进程信息；INK 不会结束系统进程，也不会关闭整张网卡。"; p.Button = "查看检查详情"; p.Action = "details"; }
        else if (code.Contains("GAME_CHECK_TIMEOUT")) { p.Title = "游戏检查超时了"; p.Explanation = "尚未开始安装镜头。请确认游戏平台没有正在更新游戏，再重新检查。"; }
        else if (raw.Contains("OBS")) { p.Title = "OBS 需要先结束捕获"; p.Explanation = "OBS 正在运行，可能争用游戏捕获。点继续后 INK 会请求你确认是否正常退出 OBS；不会直接强杀录制进程。"; p.Button = "处理占用并继续"; }
        else if (code.Contains("LOCAL_START_TIMEOUT") || raw.Contains("串流程序已退出") || raw.Contains("桥接")) { p.Title = "电脑连接服务没有准备好"; p.Explanation = "可以让 INK 重启自己的连接服务后继续。不会清除手机配对，也不会替你关闭游戏。"; p.Button = "修复连接并继续"; }
        // Whatever branch won, the chosen explanation is put at the top of the details so a saved
        // report starts with what the user saw.
        p.Details = p.Explanation + "\n\n" + p.Details; return p;
    }
}
/// <summary>
/// Estimates server time from one verified (expiry, issued) pair plus local monotonic elapsed time,
/// so changing the wall clock does not extend or shorten the remaining time.
/// </summary>
internal sealed class InkEntitlementClock {
    internal long Expiry, Issued;
    long observed;
    /// <summary>
    /// Rejects a negative issue time or an expiry before issue; on success it restarts the local
    /// stopwatch reference used by ServerNow.
    /// </summary>
    internal void Observe(long expiry, long issued) {
        if (issued < 0 || expiry < issued) throw new ArgumentException("Invalid verified entitlement time");
        Expiry = expiry; Issued = issued; observed = Stopwatch.GetTimestamp();
    }
    /// <summary>
    /// Elapsed time is truncated to whole seconds, e.g. Issued 1000 and 2.7 s elapsed gives 1002;
    /// the Max keeps it from going below Issued.
    /// </summary>
    internal long ServerNow { get { return Issued + (long)Math.Max(0, (Stopwatch.GetTimestamp() - observed) / (double)Stopwatch.Frequency); } }
    /// <summary>
    /// Never negative: once ServerNow passes Expiry the result stays 0.
    /// </summary>
    internal long Remaining { get { return Math.Max(0, Expiry - ServerNow); } }
    /// <summary>
    /// Shows days and hours when at least one day remains, otherwise hours and minutes; e.g. 90061
    /// s gives 1 day 1 hour, 7260 s gives 2 hours 1 minute, and 3599 s falls into the
    /// under-one-hour text.
    /// </summary>
    internal static string RemainingText(long seconds) {
        if (seconds <= 0) return "已到期";
        long days = seconds / 86400, hours = seconds % 86400 / 3600, minutes = seconds % 3600 / 60;
        if (days <= 0) { if (hours <= 0) return "还剩不足1小时"; return "还剩 " + hours + "小时 " + minutes + "分钟"; }
        return "还剩 " + days + "天 " + hours + "小时";
    }
    /// <summary>
    /// True only while time remains and is at most 259200 s (3 days), and never when Expiry is
    /// unset (0) or equals the one fixed value excluded here.
    /// </summary>
    internal bool ReminderDue { get { return Expiry > 0 && Expiry != 253402300799L && Remaining > 0 && Remaining <= 259200; } }
}
internal static class InkETS2Development {
    internal static bool Selected;
    /// <summary>
    /// Per-user registry key whose Path value the game reads to find the tracking client; Validate,
    /// Register and RestoreRegistration all act on it.
    /// </summary>
    internal const string RegistryPath = "Software\\NaturalPoint\\NATURALPOINT\\NPClient Location";
    /// <summary>
    /// Uppercase hex SHA-256 expected for NPClient64.dll, compared against BitConverter output with
    /// its dashes removed.
    /// </summary>
    internal const string ClientSHA256 = "95C34CBFF3D189D50EBF69737303209D698AE946C7B9570A5AA68C44061C0F34";
    internal static string GamePathSetting { get { return Path.Combine(Paths.Root, "config", "ets2-game-path.txt"); } }
    internal static string ClientDirectory { get { return Path.Combine(Paths.Root, "ets2"); } }
    /// <summary>
    /// Receipt written by Register; its presence is what marks the registry Path value as this
    /// program's own.
    /// </summary>
    static string ReceiptPath { get { return Path.Combine(Paths.Root, "state", "ets2-trackir-registration.json"); } }
    /// <summary>
    /// Accepts the exe path, the game root, or the win_x64 folder, optionally quoted, and
    /// normalises all three to the win_x64 directory; e.g. D:\G with bin\win_x64\eurotrucks2.exe
    /// yields D:\G\bin\win_x64. Returns null on bad input or on filesystem errors.
    /// </summary>
    internal static string GameDirectory(string value) {
        if (string.IsNullOrWhiteSpace(value)) return null;
        try {
            string full = Path.GetFullPath(value.Trim().Trim('"'));
            if (string.Equals(Path.GetFileName(full), "eurotrucks2.exe", StringComparison.OrdinalIgnoreCase)) full = Path.GetDirectoryName(full);
            // A Steam game root and its runtime binary directory are distinct valid user selections.
            if (File.Exists(Path.Combine(full, "bin", "win_x64", "eurotrucks2.exe"))) full = Path.Combine(full, "bin", "win_x64");
            // Only a folder literally named win_x64 that contains the exe is accepted, so a copy
            // of the exe placed elsewhere is rejected.
            return File.Exists(Path.Combine(full, "eurotrucks2.exe")) && string.Equals(Path.GetFileName(full), "win_x64", StringComparison.OrdinalIgnoreCase) ? full : null;
        } catch (Exception error) when (error is IOException || error is ArgumentException || error is NotSupportedException || error is UnauthorizedAccessException) { return null; }
    }
    /// <summary>
    /// Stores the normalised directory, not the raw selection, so FindGame re-validates the same
    /// form it saved.
    /// </summary>
    internal static void SaveGamePath(string value) {
        string game = GameDirectory(value); if (game == null) throw new IOException("请选择欧卡 2 的 bin\\win_x64\\eurotrucks2.exe。");
        Directory.CreateDirectory(Path.GetDirectoryName(GamePathSetting)); File.WriteAllText(GamePathSetting, game);
    }
    /// <summary>
    /// A saved choice takes precedence and, if it no longer validates, fails with ETS2_PATH instead
    /// of silently falling back to discovery.
    /// </summary>
    internal static string FindGame() {
        if (File.Exists(GamePathSetting)) {
            string selected = GameDirectory(File.ReadAllText(GamePathSetting));
            if (selected == null) throw new IOException("[ETS2_PATH] 已保存的欧卡 2 目录不可用，请在设置与工具 → 游戏接入中重新选择。");
            return selected;
        }
        // The set ignores case so the same install found through several registry views counts
        // once.
        var roots = new List<string>(); var games = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Both hives and both registry views are probed; keys that cannot be read are skipped
        // rather than failing discovery.
        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
            foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
                try {
                    using (var key = RegistryKey.OpenBaseKey(hive, view)) {
                        // SteamPath is preferred and InstallPath used when it is absent; a null
                        // result is filtered out later.
                        using (var steam = key.OpenSubKey("SOFTWARE\\Valve\\Steam")) if (steam != null) roots.Add((steam.GetValue("SteamPath") ?? steam.GetValue("InstallPath")) as string);
                        using (var app = key.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Steam App 227300")) if (app != null) { string game = GameDirectory(app.GetValue("InstallLocation") as string); if (game != null) games.Add(game); }
                    }
                } catch (System.Security.SecurityException) {} catch (UnauthorizedAccessException) {}
        // The default install folder is always tried as a root even when no registry entry exists.
        roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam"));
        foreach (string root in roots.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase)) {
            string[] libraries;
            // When libraries cannot be listed, the root itself is searched as the only library.
            try { libraries = SteamGame.Libraries(root); } catch (IOException) { libraries = new[] { root }; }
            foreach (string library in libraries) { string game = GameDirectory(Path.Combine(library, "steamapps", "common", "Euro Truck Simulator 2")); if (game != null) games.Add(game); }
        }
        // Exactly one install must be found; zero or several both throw ETS2_PATH so the user
        // picks one explicitly.
        if (games.Count != 1) throw new IOException(games.Count == 0 ? "[ETS2_PATH] 未找到欧卡 2，请在设置与工具 → 游戏接入中选择 eurotrucks2.exe。" : "[ETS2_PATH] 找到多个欧卡 2，请在设置与工具 → 游戏接入中选择本次安装。");
        return games.Single();
    }
    /// <summary>
    /// Only head tracking is offered; requesting anything else throws before any check runs. The
    /// returned task is already completed with true.
    /// </summary>
    internal static Task<bool> Prepare(Action<string> detail, bool head) {
        if (!head) throw new IOException("欧卡 2 当前只提供免费头瞄。");
        Validate();
        detail("欧卡 2 头瞄文件检查通过。正在准备手机连接；准备完成后再启动游戏。头瞄免费开放。");
        return Task.FromResult(true);
    }
    /// <summary>
    /// Fails with a coded IOException on the first problem: no game found, game running, client
    /// file missing or wrong hash, or a tracker registration not owned by this program.
    /// </summary>
    static void Validate() {
        FindGame();
        // The game reads the tracking interface at startup, so a running instance would not pick
        // up the registration; the process handles are disposed whether or not it throws.
        var running = Process.GetProcessesByName("eurotrucks2"); try { if (running.Length > 0) throw new IOException("[ETS2_RESTART] 请先正常退出欧卡 2，再连接 INK；连接准备完成后重新进入游戏驾驶舱，让游戏读取头瞄接口。"); } finally { foreach (var item in running) item.Dispose(); }
        string module = Path.Combine(ClientDirectory, "NPClient64.dll");
        if (!File.Exists(module)) throw new IOException("[ETS2_MODULE] 欧卡头瞄接口文件缺失，请重新安装完整开发包。");
        using (var sha = SHA256.Create()) using (var stream = File.OpenRead(module)) if (BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "") != ClientSHA256) throw new IOException("[ETS2_MODULE] 欧卡头瞄接口文件校验失败，请重新安装完整开发包。");
        // A Path value counts as foreign if there is no receipt, or if it differs from
        // ClientDirectory plus a trailing separator.
        using (var key = Registry.CurrentUser.OpenSubKey(RegistryPath)) if (key != null && key.GetValue("Path") != null && (!File.Exists(ReceiptPath) || !string.Equals(key.GetValue("Path") as string, ClientDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))) throw new IOException("[ETS2_TRACKER] 检测到已有 TrackIR / OpenTrack 接口。请先在原软件中停用其接口，再连接 INK；原设置未改动。");
    }
    internal static void Register() {
        // Clears any earlier registration of its own first, so what remains afterwards can only
        // belong to other software.
        Validate(); RestoreRegistration();
        using (var key = Registry.CurrentUser.OpenSubKey(RegistryPath)) if (key != null && key.GetValue("Path") != null) throw new IOException("[ETS2_TRACKER] 检测到已有 TrackIR / OpenTrack 接口。请先在原软件中停用其接口，再连接 INK；原设置未改动。");
        Directory.CreateDirectory(Path.GetDirectoryName(ReceiptPath));
        // The trailing separator is part of the stored path and must match exactly in Validate and
        // RestoreRegistration.
        var data = new Dictionary<string, object> { { "schema", 1 }, { "path", ClientDirectory + Path.DirectorySeparatorChar } };
        // The receipt is written before the registry value so the value is never present without
        // the record that identifies it as removable.
        File.WriteAllText(ReceiptPath, new JavaScriptSerializer().Serialize(data));
        using (var key = Registry.CurrentUser.CreateSubKey(RegistryPath)) key.SetValue("Path", data["path"], RegistryValueKind.String);
    }
    /// <summary>
    /// Undoes Register: removes the registry value only if it still equals the recorded path,
    /// leaving a value changed by other software untouched, then deletes the receipt.
    /// </summary>
    internal static void RestoreRegistration() {
        if (!File.Exists(ReceiptPath)) return;
        var data = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(ReceiptPath));
        // A receipt with another schema or path aborts before anything is changed, and the receipt
        // is kept.
        if (Convert.ToInt32(data["schema"]) != 1 || !string.Equals(Convert.ToString(data["path"]), ClientDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("欧卡接口恢复记录不一致，未修改已有追踪设置。");
        using (var key = Registry.CurrentUser.OpenSubKey(RegistryPath, true)) if (key != null && string.Equals(key.GetValue("Path") as string, Convert.ToString(data["path"]), StringComparison.OrdinalIgnoreCase)) key.DeleteValue("Path", false);
        File.Delete(ReceiptPath);
    }
}
/// <summary>
/// Runs external helper processes one at a time, recording each in a marker file so a later call or
/// a restarted program will not start a second operation while an earlier one may still be writing.
/// </summary>
internal static class InkHelper {
    /// <summary>
    /// Volatile so a value set from another thread is seen by Run's polling loop.
    /// </summary>
    internal static volatile bool CancelRequested;
    /// <summary>
    /// Returns when there is no marker or its process has ended; throws HELPER_PENDING while it
    /// still runs; any unreadable record also becomes HELPER_PENDING instead of being ignored.
    /// </summary>
    internal static void CheckPending() {
        if (!File.Exists(Marker)) return;
        try {
            if (new FileInfo(Marker).Length > 8192) throw new IOException("操作记录过大");
            var operation = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Marker));
            Process process = null;
            // An id with no live process raises ArgumentException, which is treated as the
            // operation having ended.
            try { process = Process.GetProcessById(Convert.ToInt32(operation["pid"])); } catch (ArgumentException) { }
            // Start time must match as well as the id, so a new process that reused the id is not
            // mistaken for the recorded one.
            using (process) if (process != null && !process.HasExited && process.StartTime.ToUniversalTime().Ticks == Convert.ToInt64(operation["start"])) throw new IOException("[HELPER_PENDING] 上一步仍在处理：" + Convert.ToString(operation["operation"]) + "；进程编号：" + process.Id);
            File.Delete(Marker);
        } catch (IOException) { throw; } catch (Exception error) { throw new IOException("[HELPER_PENDING] 无法确认上一步是否结束。请保存报告；未启动重复操作。", error); }
    }
    static readonly string Marker = System.IO.Path.Combine(Paths.Root, @"state\connection-operation.json");
    /// <summary>
    /// Returns the helper's exit code; the default timeout is 120000 ms (two minutes).
    /// </summary>
    internal static async Task<int> Run(ProcessStartInfo info, string operation, int timeoutMs = 120000) {
        CheckPending();
        if (CancelRequested) throw new OperationCanceledException("本轮准备已停止，未发起下一项系统操作。");
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Marker));
        // Writing and deleting a scratch file beside the marker makes an unwritable state folder
        // fail before any process is started.
        string temporary = Marker + ".tmp"; File.WriteAllText(temporary, "{}"); File.Delete(temporary);
        var process = await Task.Run(() => Process.Start(info));
        using (process) {
            // Stored as UTC ticks so CheckPending can compare it exactly against the same
            // conversion.
            var start = process.StartTime.ToUniversalTime().Ticks;
            var owner = new { pid = process.Id, start, operation };
            // If the marker cannot be saved, the call waits up to the timeout for the process so
            // it is less likely to be left running unrecorded, then throws.
            try { File.WriteAllText(Marker, new JavaScriptSerializer().Serialize(owner)); } catch (Exception error) { await Task.Run(() => process.WaitForExit(timeoutMs)); throw new IOException("[HELPER_PENDING] 操作记录无法保存。请确认系统中的授权操作已结束，再重新打开 INK。", error); }
            var watch = Stopwatch.StartNew();
            while (!process.HasExited) {
                // On cancel or timeout the process is neither killed nor unrecorded; the marker
                // stays, so the next CheckPending blocks until it exits.
                if (CancelRequested || watch.ElapsedMilliseconds >= timeoutMs) throw new IOException("[HELPER_PENDING] " + operation + "尚未结束。已停止本轮准备，操作进程仍保留；不会自动重复或强行中止写入。");
                await Task.Delay(150);
            }
            // The marker is removed only after a normal exit.
            int exit = process.ExitCode; File.Delete(Marker); return exit;
        }
    }
}
/// <summary>
/// Panel drawing two upward yellow arrows at the x positions First and Second, each spanning the
/// panel's full height.
/// </summary>
internal sealed class InkGuidanceArrows : Panel {
    internal int First;
    internal int Second;
    /// <summary>
    /// Double buffering avoids flicker when the arrows are repainted.
    /// </summary>
    internal InkGuidanceArrows() { DoubleBuffered = true; }
    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using (var pen = new Pen(Color.FromArgb(255, 211, 77), 3F))
        using (var brush = new SolidBrush(Color.FromArgb(255, 211, 77))) {
            // Each shaft runs from the bottom edge up to y 7, and the head is a triangle with its
            // tip at y 1 and a base 14 px wide at y 9, overlapping the shaft end.
            foreach (int x in new[] { First, Second }) {
                e.Graphics.DrawLine(pen, x, Height - 1, x, 7);
                e.Graphics.FillPolygon(brush, new[] { new Point(x, 1), new Point(x - 7, 9), new Point(x + 7, 9) });
            }
        }
    }
}
internal static class InkGuidancePreferences {
    /// <summary>
    /// Returns true only for a regular file of at most 32 bytes whose entire content is
    /// disabled-v1; a missing, oversized or reparse-point file, or any error, means guidance stays
    /// on.
    /// </summary>
    internal static bool Disabled(string root) {
        try {
            string file = Path.Combine(root, "state", "workspace-guidance.txt");
            if (!File.Exists(file) || new FileInfo(file).Length > 32 || (File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) return false;
            return File.ReadAllText(file) == "disabled-v1";
        } catch { return false; }
    }
    /// <summary>
    /// Refuses to write through a reparse point, writes the new value to a uniquely named temporary
    /// file, then swaps it into place so readers see the old or new content and never a partial
    /// one.
    /// </summary>
    internal static void Save(string root, bool disabled) {
        string directory = Path.Combine(root, "state"); InkOnlineClient.SafeDirectory(directory);
        string file = Path.Combine(directory, "workspace-guidance.txt");
        if (File.Exists(file) && (File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) throw new IOException("指引设置不是普通文件。");
        string temporary = Path.Combine(directory, ".guidance-" + Guid.NewGuid().ToString("N"));
        try {
            // CreateNew fails rather than reusing an existing file, and Flush(true) pushes the
            // bytes to disk before the swap.
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                byte[] bytes = Encoding.UTF8.GetBytes(disabled ? "disabled-v1" : "enabled-v1"); stream.Write(bytes, 0, bytes.Length); stream.Flush(true);
            }
            // Replace needs an existing target, so a first save moves the file instead; the
            // finally removes the temporary file if either step fails.
            if (File.Exists(file)) File.Replace(temporary, file, null); else File.Move(temporary, file);
        } finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
