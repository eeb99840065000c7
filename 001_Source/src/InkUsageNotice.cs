/*
 * InkUsageNotice records whether the usage notice is suppressed for the current Revision in
 * state/usage-notice.txt. Suppressed returns true only when that small, non-link file holds
 * exactly the revision text. Save writes the revision or "show" through a temporary file that
 * replaces the target. InkUsbPeerWatch filters phone status rows for one session: Begin resets
 * everything, then each Observe call accepts only newer rows from a live attempt and recomputes
 * Confirmed and Failure from the time elapsed.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

static class InkUsageNotice
{
    /// <summary>
    /// Saved files hold this text; changing it makes every existing file stop matching, so the
    /// notice shows again.
    /// </summary>
    internal const string Revision = "usage-v1";

    internal const string Body =
        "INK 是基于第三方 MOD 技术的游戏摄影与运镜辅助工具，用于学习、交流及个人影像创作，并非游戏官方产品。\n\n" +
        "建议在单人模式下使用，请勿将本工具用于线上竞技、排行榜或影响其他玩家公平体验的行为。使用前，请了解并遵守游戏及所属平台的相关规则。\n\n" +
        "第三方 MOD 可能带来兼容性、游戏运行及账号方面的风险；单人模式也不代表风险为零。请在了解相关风险后，自行决定是否使用。\n\n" +
        "在法律允许的范围内，因用户违反游戏规则或不当使用造成的损失，由用户承担相应责任。本声明不排除依法不得免除的责任。";
    internal const string DroneBody =
        "无人机功能需要读取游戏中的玩家与车辆数据，并加载专用控制模块。使用此类 MOD 可能存在游戏异常、账号限制或封禁等风险，无法保证风险为零。\n\n" +
        "请先切换至单人模式，不要用于线上竞技或影响其他玩家。确认继续后，INK 才会开始准备无人机功能。";

    internal static bool Suppressed(string root)
    {
        try
        {
            var path = Path.Combine(root, "state", "usage-notice.txt");
            // Files over 64 bytes or marked as reparse points count as not suppressed, as does any
            // exception.
            if (!File.Exists(path) || new FileInfo(path).Length > 64 ||
                (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) return false;
            return File.ReadAllText(path) == Revision;
        }
        catch { return false; }
    }

    internal static void Save(string root, bool suppress)
    {
        var state = Path.Combine(root, "state");
        InkOnlineClient.SafeDirectory(state);
        var target = Path.Combine(state, "usage-notice.txt");
        var temporary = Path.Combine(state, ".usage-" + Guid.NewGuid().ToString("N"));
        if (File.Exists(target) && (File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("使用声明设置不是普通文件。");
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // "show" never equals Revision, so Suppressed reads it as false.
                var bytes = Encoding.UTF8.GetBytes(suppress ? Revision : "show");
                stream.Write(bytes, 0, bytes.Length);
                // Flush(true) pushes the bytes to disk before the temporary file replaces the
                // target.
                stream.Flush(true);
            }
            if (File.Exists(target)) File.Replace(temporary, target, null);
            else File.Move(temporary, target);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}

/// <summary>Accepts only USB reports from the phone's authenticated current attempt.</summary>
sealed class InkUsbPeerWatch
{
    /// <summary>
    /// Seconds, on the same clock as the now argument to Observe.
    /// </summary>
    internal const double ReplyTimeout = 75;
    /// <summary>
    /// Attempts replaced by a newer one; their late rows are rejected, and the queue keeps at most
    /// 32 so the set stays bounded.
    /// </summary>
    readonly System.Collections.Generic.HashSet<string> retired =
        new System.Collections.Generic.HashSet<string>();
    readonly System.Collections.Generic.Queue<string> retiredOrder =
        new System.Collections.Generic.Queue<string>();

    DateTime started;
    DateTime received;
    string attempt;
    int sequence;
    bool ready;
    /// <summary>
    /// The now-clock time the latest accepted row was received, back-dated by its age.
    /// </summary>
    double advanced;

    internal bool Closed { get; private set; }
    internal bool Confirmed { get; private set; }
    internal InkJointConnection.Observation Observation { get; private set; }
    internal bool VideoReady { get { return Confirmed && Observation != null && Observation.Phase == "ready" && Observation.Video; } }
    internal string Failure { get; private set; }

    internal void Begin(DateTime utc, double now)
    {
        started = utc;
        received = DateTime.MinValue;
        attempt = null;
        sequence = 0;
        ready = false;
        advanced = now;
        Closed = false;
        Confirmed = false;
        Observation = null;
        Failure = null;
        retired.Clear();
        retiredOrder.Clear();
    }

    internal void Observe(InkJointConnection.Observation row, DateTime utc, double now, bool expectPhotography)
    {
        // A row counts only if it is fresh, arrived after Begin and after the previous row, and
        // either starts a non-retired attempt or has a higher sequence in the current one.
        if (row != null && row.Fresh(utc) && row.Received >= started && row.Received > received &&
            !retired.Contains(row.Attempt) && (row.Attempt != attempt || row.Sequence > sequence))
        {
            if (row.Attempt != attempt)
            {
                if (attempt != null)
                {
                    retired.Add(attempt);
                    retiredOrder.Enqueue(attempt);
                    // Adding the 33rd retired attempt drops the oldest, which could then be
                    // accepted again.
                    if (retiredOrder.Count > 32) retired.Remove(retiredOrder.Dequeue());
                }
                attempt = row.Attempt;
                sequence = 0;
                ready = false;
                Closed = false;
            }
            // Once an attempt is closed, only another "closed" row updates it.
            if (!Closed || row.Phase == "closed")
            {
                received = row.Received;
                sequence = row.Sequence;
                Observation = row;
                // Example: a row received 2 s before utc with now = 100 gives advanced = 98; a row
                // dated in the future clamps to advanced = now.
                advanced = now - Math.Max(0, (utc - row.Received).TotalSeconds);
                Closed = row.Phase == "closed";
                ready = ready || row.Phase == "ready";
                // Only Begin clears Failure, so a failure persists across later attempts.
                if (row.Phase == "failed") Failure = "手机报告本次取景失败。尚不能判断是 USB、视频还是控制环节的问题。";
            }
        }
        // Example: advanced = 98 confirms until now = 106; the lower bound rejects a now earlier
        // than advanced.
        Confirmed = attempt != null && !Closed && Failure == null && now - advanced >= 0 && now - advanced <= 8.0;
        // The 75-second timeout applies only after this attempt reported "ready" and while the
        // caller expects photography.
        if (expectPhotography && ready && !Closed && now - advanced >= ReplyTimeout)
            Failure = "已连续 75 秒没有收到手机新的认证状态，本轮取景已停止。手机可能退出、切到后台或连接失去响应；尚不能认定 USB 硬件损坏。";
    }
}
