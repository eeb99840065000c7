/*
 * Reads phone and computer observation documents from the state folder, validates them strictly
 * and writes a support report. Parse takes a {schema:1, latest:{...}} document, and
 * ParseObservation requires the phone and computer sections to agree on attempt id and sequence.
 * Recent reads the "recent" list from the support file, and AppendReport combines the current
 * observation, the last failure and the recent list. The readers return null or an empty list
 * instead of throwing. InkAudioDiagnostic also reuses Parse to check its samples.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

internal static class InkJointConnection
{
    /// <summary>
    /// Applied to the file length, to the UTF-8 byte count of the text and to the serializer's
    /// MaxJsonLength.
    /// </summary>
    private const int MaximumDocumentBytes = 64 * 1024;
    internal sealed class Observation
    {
        /// <summary>
        /// Json is a rebuilt document holding only validated fields, not the raw input.
        /// </summary>
        internal string Attempt, Phase, Code, Stage, Json;
        internal int State, Sequence, Error;
        internal bool Video, Camera, Tracking, Pose, Game, Origin;
        internal DateTime Received;
        internal Dictionary<string, int> Health;
        /// <summary>
        /// Fresh means 0 to 8 s old inclusive; a Received time after now counts as not fresh.
        /// </summary>
        internal bool Fresh(DateTime now) { double age = (now - Received).TotalSeconds; return age >= 0 && age <= 8; }
        /// <summary>
        /// Checks run in order and the first match wins: closed or failed phase, drone mode,
        /// preparation states, tracking, game codes, then the remaining flags. For example, phase
        /// ready, state 0, Tracking and Game true with Pose false gives the pose message.
        /// </summary>
        internal string Advice()
        {
            if (Phase == "closed") return "手机已退出本次取景。可在手机重新开始，无需删除配对。";
            if (Phase == "failed") {
                if (Error == -444) return "手机报告精细颜色未能启用。请在手机画质设置选择标准颜色后重新取景。";
                if (Stage == "video") return "手机的视频连接阶段失败。点“重新检查”核对电脑捕获与编码服务，再在手机重新取景；尚不能确认是网络阻拦。";
                if (Stage == "audio") return "手机的声音连接阶段失败。检查电脑声音设备，再点“重新检查”并在手机重新取景。";
                if (Stage == "control") return "手机的安全控制确认失败。点“重新检查”核对服务与配套版本，保留原配对；INK 不会跳过认证。";
                return "手机报告本次取景已中断。点“重新检查”检查电脑服务，再在手机重新取景。两端观察已保存在本机，具体中断原因仍需核对。";
            }
            if (Code == "DRONE_OBSERVATION") {
                if (!Video) return "正在等待手机确认无人机画面。";
                return "手机已回报无人机画面；遥控状态和拍摄流畅度请查看本次无人机报告。此模式不使用手机空间追踪。";
            }
            if (State == 8) return "手机未获得相机权限。请在手机提示中点“打开相机权限设置”，允许 INK 使用相机后重试。电脑不需要重装。";
            if (State == 7) return "手机报告不支持所需空间追踪，当前无法移动运镜。请换用支持该功能的设备；重装电脑助手不能解决此项。";
            if (State == 11) return "手机系统报告空间追踪失败。手机会有限次数地恢复；若仍失败，请在手机点“重启手机追踪”。这不能证明传感器损坏。";
            if (State >= 12 && State <= 17) return "手机追踪暂时不可用。请保持 INK 在前台，让后摄看到光线充足、有纹理的环境；追踪恢复后会继续确认镜头。";
            if (!Tracking) return "手机最近没有回报新鲜追踪帧。请保持 INK 在前台、后摄无遮挡；尚不能判定手机硬件或网络故障。";
            if (Code == "GAME_ACCESS_DENIED") return "电脑暂时无法读取游戏状态。点“重新检查”查看权限检查结果；若需授权，INK 会提示。";
            if (Code == "GAME_MODULE_UNRECOGNIZED") return "电脑尚未识别可用镜头入口。点“重新检查”核对游戏版本与模块；需要退出游戏安装时会明确提示。";
            if (!Game) return "手机追踪已回报，电脑还没有有效镜头数据。请进入 FH6 单人驾驶的受支持机位；已经进入时点“重新检查”。";
            if (!Pose) return "电脑能读到游戏镜头，但未收到近期姿态。手机正在有限重试控制确认；仍不恢复时在手机点“重新检查并恢复”。";
            if (!Video) return "电脑镜头与姿态已有回报，手机尚未确认画面。点“重新检查”核对捕获与传输状态。";
            if (!Camera || !Origin) return "两端正在完成镜头接管确认。请继续保持手机前台；尚未宣称实际运镜已成功。";
            return "手机最近确认画面与镜头就绪，电脑也收到近期姿态。是否流畅、实际移动是否正确仍以取景效果为准。";
        }
    }
    private static bool Flag(Dictionary<string, object> d, string k) { object v; if (!d.TryGetValue(k, out v) || !(v is bool)) throw new FormatException(); return (bool)v; }
    private static int Number(Dictionary<string, object> d, string k) { object v; if (!d.TryGetValue(k, out v) || !(v is int)) throw new FormatException(); return (int)v; }
    /// <summary>
    /// The pattern sits in a non-capturing group inside \A...\z, so an alternation such as a|b must
    /// match the whole value.
    /// </summary>
    private static string Word(Dictionary<string, object> d, string k, string pattern) { object v; if (!d.TryGetValue(k, out v) || !(v is string) || !Regex.IsMatch((string)v, "\\A(?:" + pattern + ")\\z")) throw new FormatException(); return (string)v; }
    private static Dictionary<string, object> Map(object v) { Dictionary<string, object> m = v as Dictionary<string, object>; if (m == null) throw new FormatException(); return m; }
    private static Observation ParseObservation(object value)
    {
        // A missing phone or computer section throws from the indexer; callers catch it.
        Dictionary<string, object> root = Map(value), health = Map(root["phone"]), game = Map(root["computer"]);
        Observation o = new Observation { Attempt = Word(root, "attemptID", "[0-9a-f]{32}"), Sequence = Number(root, "sequence"), Phase = Word(health, "phase", "preparing|ready|failed|closed"), State = Number(health, "preparationState"), Stage = Word(health, "failureStage", "none|stream|launch|video|audio|negotiation|control|other"), Error = Number(health, "errorCode"), Code = Word(game, "code", "DRONE_OBSERVATION|CAMERA_READY|GAME_NOT_UNIQUE|GAME_MODULE_UNRECOGNIZED|GAME_ACCESS_DENIED|GAME_WAIT|GAME_CAMERA_UNCONFIRMED"), Video = Flag(health, "videoSeen"), Camera = Flag(health, "cameraReady"), Tracking = Flag(health, "trackingFresh"), Pose = Flag(game, "poseRecent"), Game = Flag(game, "cameraReadingFresh"), Origin = Flag(game, "originEstablished") };
        // Sequence must be positive and State 0 to 18, and the attempt id and sequence must be
        // identical in the root and both sections.
        if (o.Sequence <= 0 || o.State < 0 || o.State > 18 || Number(health, "schema") != 1 || Number(game, "jointSupport") != 1 || !Flag(game, "authenticatedRequest") ||
            Word(health, "platform", "ios") != "ios" || Word(health, "attemptID", "[0-9a-f]{32}") != o.Attempt || Word(game, "attemptID", "[0-9a-f]{32}") != o.Attempt || Number(health, "sequence") != o.Sequence || Number(game, "sequence") != o.Sequence) throw new FormatException();
        // These are the numeric types the serializer can produce for a JSON number; a string or
        // other type is rejected.
        object received = root["receivedAt"]; if (!(received is double || received is decimal || received is int || received is long)) throw new FormatException();
        double t = Convert.ToDouble(received); if (double.IsNaN(t) || double.IsInfinity(t) || t <= 0 || t > 253402300799.0) throw new FormatException();
        o.Received = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(t);
        // The health section is optional; only the listed keys are kept, each limited to 0 to
        // 3,600,000, and any other keys are dropped.
        o.Health = new Dictionary<string, int>(); object rawHealth; if (health.TryGetValue("health", out rawHealth)) { Dictionary<string, object> d = Map(rawHealth); foreach (string k in new[] { "audioGapMs", "audioSkips", "audioErrors", "audioWaitMs", "audioPendingMs", "audioQueuedPackets", "videoFPS", "videoMissing", "audioAgeMs" }) if (d.ContainsKey(k)) { int v = Number(d, k); if (v < 0 || v > 3600000) throw new FormatException(); o.Health[k] = v; } }
        // build and appVersion are validated only here, so a bad value still rejects the whole
        // observation.
        o.Json = new JavaScriptSerializer().Serialize(new { attemptID = o.Attempt, sequence = o.Sequence, receivedAt = o.Received.ToString("o"), phone = new { platform = "ios", phase = o.Phase, preparationState = o.State, videoSeen = o.Video, cameraReady = o.Camera, trackingFresh = o.Tracking, failureStage = o.Stage, errorCode = o.Error, build = Word(health, "build", "[0-9A-Za-z._-]{1,32}"), appVersion = Word(health, "appVersion", "[0-9A-Za-z._-]{1,32}"), health = o.Health }, computer = new { code = o.Code, cameraReadingFresh = o.Game, poseRecent = o.Pose, originEstablished = o.Origin, authenticatedRequest = true } });
        return o;
    }
    internal static Observation Parse(string raw)
    {
        // Returns null for empty or oversized input, a schema other than 1, or any parse error.
        if (string.IsNullOrEmpty(raw) || Encoding.UTF8.GetByteCount(raw) > MaximumDocumentBytes) return null;
        try {
            JavaScriptSerializer s = new JavaScriptSerializer { MaxJsonLength = MaximumDocumentBytes, RecursionLimit = 12 };
            Dictionary<string, object> root = Map(s.DeserializeObject(raw)); if (Number(root, "schema") != 1) return null;
            return ParseObservation(root["latest"]);
        } catch { return null; }
    }
    private static string ReadRaw(string root, bool failure)
    {
        try {
            // File.Exists runs first, so reading the attributes only fails on a race, which the
            // catch turns into null.
            string state = Path.Combine(root, "state"), path = Path.Combine(state, failure ? "ink-connection-failure.json" : "ink-connection-support.json"); if (!File.Exists(path) || (File.GetAttributes(state) & FileAttributes.ReparsePoint) != 0 || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) return null;
        // The file length is checked before reading and the UTF-8 byte count of the decoded text
        // after reading.
        if (new FileInfo(path).Length > MaximumDocumentBytes) return null; string raw = File.ReadAllText(path); return Encoding.UTF8.GetByteCount(raw) <= MaximumDocumentBytes ? raw : null;
        } catch { return null; }
    }
    internal static Observation Read(string root, bool failure) { return Parse(ReadRaw(root, failure)); }
    private static List<Observation> Recent(string root)
    {
        List<Observation> result = new List<Observation>();
        try {
            string raw = ReadRaw(root, false); if (string.IsNullOrEmpty(raw)) return result;
            JavaScriptSerializer s = new JavaScriptSerializer { MaxJsonLength = MaximumDocumentBytes, RecursionLimit = 12 };
            Dictionary<string, object> document = Map(s.DeserializeObject(raw)); object rawList; if (Number(document, "schema") != 1 || !document.TryGetValue("recent", out rawList)) return result;
            object[] list = rawList as object[]; if (list == null) return result;
            // Only the last 24 entries are parsed; for example a 30-entry list uses indices 6 to
            // 29.
            for (int i = Math.Max(0, list.Length - 24); i < list.Length; i++) {
                try
                {
                    // A malformed entry is skipped on its own, so the result can hold fewer than
                    // 24.
                    result.Add(ParseObservation(list[i]));
                } catch {}
            }
        } catch {}
        return result;
    }
    internal static void AppendReport(StringBuilder report, string root, DateTime now)
    {
        Observation current = Read(root, false), failure = Read(root, true);
        report.AppendLine("两端协作检查（手机自报与电脑现场读取分开；同编号仅证明属于同次尝试）：");
        if (current == null) {
            report.AppendLine("未收到可用手机观察。可能是旧手机版本、认证/连接尚未完成或报告未送达；不能据此认定手机追踪/网络正常或故障。此时可另导出手机本地报告。");
        } else {
            report.AppendLine(current.Fresh(now) ? "最近8秒收到的观察，非持续健康证明：" : "历史观察，不作为当前连接结论：");
            report.AppendLine(current.Advice()); report.AppendLine(current.Json);
        }
        // A failure is printed only when it is not the same attempt and sequence as the current
        // observation, so the same record is not listed twice.
        if (failure != null && failure.Phase == "failed" && (current == null || current.Attempt != failure.Attempt || current.Sequence != failure.Sequence)) { report.AppendLine("最近一次收到的失败（可能属于上一次连接；重连成功不抹去失败证据）："); report.AppendLine(failure.Json); }
        List<Observation> recent = Recent(root); if (recent.Count > 0) { report.AppendLine("近期连接状态（最多24次，可能跨连接；不包含日常声音统计）："); foreach (Observation o in recent) report.AppendLine(o.Json); }
        report.AppendLine("仅自动汇总到本机；未发送邮件或上传互联网。电脑未收到的手机故障不能自动补成已知根因。");
    }
}
