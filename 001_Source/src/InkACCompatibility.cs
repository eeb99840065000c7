/*
 * Checks an AC folder on disk for a CSP that INK camera control can use, and builds the Chinese
 * messages and the diagnostic report shown to the user. Inspect reads the install log, the data
 * manifest and the dwrite.dll product version, and picks one version and build from them in a
 * fixed priority. It then records the evidence and scans the Lua SDK declaration file for every
 * required function and field. Gate turns the returned Result into a blocking message and Summary
 * turns it into a status line. CheckRunning separately compares running acs processes with the
 * chosen folder, and BuildReport chains all of these and appends camera and connection state from
 * other classes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

internal static class InkACCompatibility
{
    internal const uint DiagnosticMagic = 0x41434431U;
    internal const uint PluginRevision = 20;
    internal const string RecommendedCsp = "0.2.11";
    /// <summary>
    /// This text is appended to the install and capability failure messages, so each of them ends
    /// with the recommended-version steps.
    /// </summary>
    internal const string SelectionAdvice = "建议选用免费的 CSP 0.2.11 正式版。\n" +
        "在 CM：设置 → CUSTOM SHADERS PATCH → ABOUT & UPDATES，选择 0.2.11 安装，重开 AC 再连接。";
    /// <summary>
    /// Each name must appear as a `function ac.&lt;name&gt;(` line in lib.lua. A missing name is
    /// reported with an "ac." prefix.
    /// </summary>
    internal static readonly string[] Functions = "disposeMemoryMappedFile focusCar getCameraFOV getCameraForward getCameraPosition getCameraUp getCar getDeltaT getOnboardCameraParams getSim grabCamera log memoryBarrier onRelease readMemoryMappedFile setCameraDirection setCameraFOV setCameraPosition setCurrentCamera setCurrentCarCamera setCurrentDrivableCamera setCurrentTrackCamera writeMemoryMappedFile".Split(' ');
    internal static readonly string[] Fields = "firstPersonCameraFOV cameraMode driveableCameraMode carCameraIndex trackCamerasSet focusedCar bodyTransform aabbSize transformOriginal fovOriginal cameraRestoreThreshold ownShare".Split(' ');
    internal static Result Last;

    internal static string RuntimeUnsupportedAdvice()
    {
        return "游戏当前加载的 CSP 缺少 INK 运镜必需的镜头或通信功能，暂不支持本次连接，已停止接管。\n" + SelectionAdvice;
    }

    internal sealed class Result
    {
        internal string Version = "未知";
        internal int Build;
        internal bool SdkChecked;
        internal string Problem = "";
        internal string VersionSource = "未知";
        internal string VersionEvidence = "";
        internal string VersionNote = "";
        internal string[] Missing = new string[0];
        /// <summary>
        /// A build of 0 means unknown and never counts as too old. For example, build 2400 gives
        /// true and build 2503 gives false.
        /// </summary>
        internal bool CleanTooOld { get { return Build > 0 && Build < 2503; } }

        /// <summary>
        /// Returns the first blocking message in priority order: install problem, missing SDK
        /// entries, then the clean-output build limit. That last check applies only when head is
        /// false and clean is true. An empty string means the connection may go ahead.
        /// </summary>
        internal string Gate(bool head, bool clean)
        {
            if (Problem.Length > 0) return Problem;
            if (Missing.Length > 0) return "当前 CSP（" + Version + "）缺少 INK 运镜必需的镜头或通信功能，暂不支持本次连接。具体缺项已写入问题报告。\n" + SelectionAdvice;
            if (!head && clean && CleanTooOld) return "当前 CSP（" + Version + "）不支持所选的干净取景输出。\n" +
                "可在 设置与工具 → 游戏接入 中取消“干净取景”，改用桌面画面；头瞄不受此项限制。\n" + SelectionAdvice;
            return "";
        }
        /// <summary>
        /// Reports Missing as "not yet checked" while SdkChecked is false, because an empty array
        /// then only means the scan never ran.
        /// </summary>
        internal string Summary
        {
            get { return "CSP 安装版本：" + Version + "；build=" + Build + "；版本来源=" + VersionSource + "；接口声明检查=" + (SdkChecked ? "已检查" : "未完成") +
                    "；缺项=" + (SdkChecked ? (Missing.Length == 0 ? "无已知缺项" : string.Join(",", Missing)) : "尚未检查") +
                    "；干净画面版本条件=" + (Build == 0 ? "未知" : (CleanTooOld ? "未满足" : "满足")) + "。磁盘检查不代表游戏已加载或接管。" +
                    (VersionEvidence.Length > 0 ? "\r\n" + VersionEvidence : "") +
                    (VersionNote.Length > 0 ? "\r\n" + VersionNote : ""); }
        }
    }

    /// <summary>
    /// Compares the on-disk byte length with the limit before reading, so an oversized file throws
    /// IOException without being loaded into memory.
    /// </summary>
    private static string ReadBounded(string path, int maximum)
    {
        FileInfo file = new FileInfo(path);
        if (file.Length > maximum) throw new IOException("AC 检查文件大小异常，请修复 CSP 安装后重试。");
        return File.ReadAllText(path);
    }

    /// <summary>
    /// Accepts two to four dot-separated numeric parts of up to four digits each, an optional
    /// leading v and one -/+ suffix. It strips the v and rejects versions whose numeric parts are
    /// all zero. For example, "v0.2.11-preview1" gives "0.2.11-preview1", while "0.0.0" and "2"
    /// give null.
    /// </summary>
    private static string VersionText(string value)
    {
        value = (value ?? "").Trim();
        if (!Regex.IsMatch(value, "\\A[vV]?\\d{1,4}(?:\\.\\d{1,4}){1,3}(?:[-+][A-Za-z0-9._-]{1,40})?\\z")) return null;
        value = value.TrimStart('v', 'V');
        if (!Regex.Split(value, "[-+]")[0].Split('.').All(x => int.Parse(x) == 0)) return value;
        return null;
    }

    /// <summary>
    /// Formats a raw version for the evidence line: blank gives "无", an all-zero value such as
    /// "0.0" is kept and marked as a placeholder, and anything else is normalized or marked
    /// unrecognizable.
    /// </summary>
    private static string EvidenceText(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "无";
        if (Regex.IsMatch(value.Trim(), "\\A0(?:\\.0){0,3}\\z")) return value.Trim() + "（占位）";
        return VersionText(value) ?? "不可识别";
    }

    /// <summary>
    /// Yields 0 for missing, unparsable, zero or negative input; 0 is treated as an unknown build
    /// everywhere else.
    /// </summary>
    private static int BuildNumber(string value)
    {
        int parsed;
        return int.TryParse((value ?? "").Trim(), out parsed) && parsed > 0 ? parsed : 0;
    }

    /// <summary>
    /// Scans INI-style text and only reads keys inside the [VERSION] section, matching the key
    /// without regard to case. A trailing ";" comment is cut off the value. When a key repeats, the
    /// last line wins; when it is absent, the result is null.
    /// </summary>
    private static string ManifestValue(string text, string name)
    {
        bool versionSection = false;
        string result = null;
        foreach (string raw in text.Split('\n'))
        {
            string line = raw.Trim().TrimStart('\ufeff');
            if (line.StartsWith(";", StringComparison.Ordinal) || line.StartsWith("#", StringComparison.Ordinal) || line.Length == 0) continue;
            if (line.StartsWith("[", StringComparison.Ordinal))
            {
                // Any later section header switches the section off again, so keys after [VERSION]
                // are ignored.
                versionSection = string.Equals(line, "[VERSION]", StringComparison.OrdinalIgnoreCase);
                continue;
            }
            if (!versionSection) continue;
            int equals = line.IndexOf('=');
            if (equals <= 0 || !string.Equals(line.Substring(0, equals).Trim(), name, StringComparison.OrdinalIgnoreCase)) continue;
            result = line.Substring(equals + 1).Split(';')[0].Trim();
        }
        return result;
    }

    private static bool SameVersionFamily(string first, string second)
    {
        Regex separator = new Regex("[-+]");
        string[] left = separator.Split(first.ToLowerInvariant(), 2);
        string[] right = separator.Split(second.ToLowerInvariant(), 2);
        List<int> a = left[0].Split('.').Select(x => int.Parse(x)).ToList();
        List<int> b = right[0].Split('.').Select(x => int.Parse(x)).ToList();
        while (a.Count > 2 && a.Last() == 0) a.RemoveAt(a.Count - 1);
        while (b.Count > 2 && b.Last() == 0) b.RemoveAt(b.Count - 1);
        return a.SequenceEqual(b) && (left.Length == 1 || right.Length == 1 || left[1] == right[1]);
    }

    /// <summary>
    /// Each early return leaves SdkChecked false and Missing empty, with Problem explaining why the
    /// scan stopped.
    /// </summary>
    internal static Result Inspect(string root)
    {
        Result result = new Result();
        string dwrite = Path.Combine(root, "dwrite.dll");
        string declarations = Path.Combine(root, "extension\\internal\\lua-sdk\\ac_apps\\lib.lua");
        // Without dwrite.dll, no CSP counts as installed; Version stays "未知" and Build stays 0.
        if (!File.Exists(dwrite))
        {
            result.Problem = "这个 AC 目录没有检测到 CSP，暂时无法使用 INK 的 AC 运镜。\n" + SelectionAdvice;
            return result;
        }
        string installed = Path.Combine(root, "extension\\installed.log");
        string recordedVersion = null;
        int recordedBuild = 0;
        if (File.Exists(installed))
        {
            string log = ReadBounded(installed, 8 * 1024 * 1024);
            // Takes the first "version:" line in the log, with the captured text limited to 80
            // characters.
            Match version = Regex.Match(log, @"(?mi)^[\t ]*version:[\t ]*([^\r\n]{0,80})");
            if (version.Success) recordedVersion = version.Groups[1].Value.Trim();
            // The build line must hold only digits up to the end of the line, so a value such as
            // "3000 beta" is ignored.
            Match build = Regex.Match(log, @"(?mi)^[\t ]*build:[\t ]*(\d+)[\t ]*\r?$");
            if (build.Success) recordedBuild = BuildNumber(build.Groups[1].Value);
        }
        string manifest = Path.Combine(root, "extension\\config\\data_manifest.ini");
        string manifestVersion = null;
        int manifestBuild = 0;
        if (File.Exists(manifest))
        {
            string text = ReadBounded(manifest, 2 * 1024 * 1024);
            manifestVersion = ManifestValue(text, "SHADERS_PATCH");
            manifestBuild = BuildNumber(ManifestValue(text, "SHADERS_PATCH_BUILD"));
        }
        string assemblyVersion = FileVersionInfo.GetVersionInfo(dwrite).ProductVersion;
        string assemblyClean = VersionText(manifestVersion), assemblyRaw = VersionText(assemblyVersion), recordClean = VersionText(recordedVersion);
        // Uses the manifest version first, then the dwrite.dll product version, then the install
        // log.
        result.Version = assemblyClean ?? assemblyRaw ?? recordClean ?? "未知";
        result.VersionSource = assemblyClean != null ? "CSP版本清单（与CM一致）" :
                               assemblyRaw != null ? "CSP组件" :
                               recordClean != null ? "安装记录" : "未知，继续核对必要接口";
        // The manifest build is paired with the manifest version. When the dll version is used,
        // the log build is kept only if the log version is in the same family. For example, dll
        // 0.2.11 with a log entry of 0.2.11 build 3000 gives 3000, but a log entry of 0.2.10 gives
        // 0.
        result.Build = assemblyClean != null ? manifestBuild : assemblyRaw != null ? (recordClean != null && SameVersionFamily(assemblyRaw, recordClean) ? recordedBuild : 0) : recordedBuild;
        result.VersionEvidence = "CSP版本依据：清单=" + EvidenceText(manifestVersion) + " / build=" + manifestBuild + "；组件=" + EvidenceText(assemblyVersion) + "；安装记录=" + EvidenceText(recordedVersion) + " / build=" + recordedBuild + "。";
        // A manifest/dll family mismatch is a hard problem and stops the check before the SDK
        // scan.
        if (assemblyClean != null && assemblyRaw != null && !SameVersionFamily(assemblyClean, assemblyRaw))
        {
            result.Problem = "CSP 版本清单与实际组件版本不一致，请先在 CM 修复或重新安装当前 CSP。\n也可按以下建议选择版本，无需删除 INK 配对。\n" + SelectionAdvice;
            return result;
        }
        // Install-log discrepancies only add a note and never set Problem. This covers an
        // unreadable log version, a family mismatch with the manifest or dll, or a build differing
        // from a known manifest build.
        if (recordedVersion != null && (recordClean == null ||
            (assemblyClean != null && !SameVersionFamily(assemblyClean, recordClean)) ||
            (assemblyRaw != null && !SameVersionFamily(assemblyRaw, recordClean)) || (manifestBuild > 0 && recordedBuild > 0 && manifestBuild != recordedBuild)))
            result.VersionNote = "安装记录含占位或残留信息，未据此判定CSP损坏；仍需通过必要接口检查和游戏内插件回应。";
        if (!File.Exists(declarations))
        {
            result.Problem = "当前 CSP（" + result.Version + "）缺少 Lua 应用接口文件，无法确认支持 INK 运镜。请先在 CM 修复当前 CSP，或选择下方推荐版本。\n" + SelectionAdvice;
            return result;
        }
        string declarationText = ReadBounded(declarations, 16 * 1024 * 1024);
        // Function names must start a line; the \b after a field name stops a longer name such as
        // fovOriginalX from matching fovOriginal.
        result.Missing = Functions.Where(f => !Regex.IsMatch(declarationText, @"(?m)^\s*function\s+ac\." + f + @"\s*\("))
            .Select(f => "ac." + f).Concat(Fields.Where(f => !Regex.IsMatch(declarationText, "---@field\\s+" + f + "\\b"))).ToArray();
        // Set only after a complete scan, which is what lets Summary tell "none missing" apart
        // from "not checked".
        result.SdkChecked = true;
        return result;
    }

    /// <summary>
    /// Any 32-bit process blocks first. Each 64-bit path must then equal root\acs.exe after
    /// full-path normalization, ignoring case. A blank path also blocks, and no processes at all
    /// yields "".
    /// </summary>
    internal static string RunningIssue(string root, IEnumerable<string> executables, bool x86)
    {
        if (x86) return "当前运行的是 AC 32 位程序。请退出后在 CM 使用 64 位 AC，再重新连接。";
        string expected = Path.GetFullPath(Path.Combine(root, "acs.exe"));
        foreach (string live in executables)
        {
            if (string.IsNullOrWhiteSpace(live)) return "未能确认当前 AC 的运行目录。请让 AC 和 INK 以同一 Windows 用户的普通权限运行，或退出 AC 后再准备接入。";
            if (!string.Equals(Path.GetFullPath(live), expected, StringComparison.OrdinalIgnoreCase)) return "正在运行的 AC 与 INK 选择的游戏目录不同。请在 设置与工具 → 游戏接入 选择当前这份 acs.exe，或退出当前游戏后再连接。";
        }
        return "";
    }

    internal static void CheckRunning(string root)
    {
        List<string> executables = new List<string>();
        bool x86 = false;
        foreach (string name in new[] { "acs", "acs_x86" })
            foreach (Process process in Process.GetProcessesByName(name))
            using (process)
            {
                // The acs_x86 processes only raise the flag; their module path is never read.
                if (name == "acs_x86") { x86 = true; continue; }
                // Reading MainModule can throw for a process this user cannot open. Recording null
                // makes RunningIssue report the unconfirmed directory instead of silently skipping
                // that process.
                try { executables.Add(process.MainModule.FileName); } catch { executables.Add(null); }
            }
        string gate = RunningIssue(root, executables, x86);
        // Throwing IOException lets BuildReport, and callers, handle it like the other disk
        // errors.
        if (gate.Length > 0) throw new IOException(gate);
    }

    /// <summary>
    /// Only IO and access errors from the install scan are caught. The camera, diagnostic and
    /// connection sections are appended whether or not the scan succeeded.
    /// </summary>
    internal static string BuildReport()
    {
        StringBuilder report = new StringBuilder("INK · AC 连接检查\r\n");
        report.AppendLine("检查时间 UTC：" + DateTime.UtcNow.ToString("o"));
        try
        {
            string root = InkACDevelopment.FindGame();
            Result result = Inspect(root);
            report.AppendLine(result.Summary);
            // Passes head=false and clean=false, so only the install problem and missing-entry
            // checks can fire here.
            string gate = result.Gate(false, false);
            if (gate.Length > 0) report.AppendLine(gate);
            try { CheckRunning(root); report.AppendLine("运行目录检查：未发现其他目录或32位AC；没有进程不代表插件已加载。"); }
            catch (IOException running) { report.AppendLine(running.Message); }
        }
        catch (Exception scan) when (scan is IOException || scan is UnauthorizedAccessException) { report.AppendLine("AC 安装检查未完成：" + scan.Message); }
        // The camera status is read by InkACDevelopment from this named object and printed as a
        // title plus detail lines.
        int camera = InkACDevelopment.CameraState("Local\\InkAC.Camera.Status.v5");
        report.AppendLine(InkACDevelopment.CameraTitle(camera));
        report.AppendLine(InkACDevelopment.CameraDetail(camera));
        report.AppendLine(InkACDevelopment.DiagnosticSummary);
        InkJointConnection.AppendReport(report, Paths.Root, DateTime.UtcNow);
        return report.ToString();
    }
}
