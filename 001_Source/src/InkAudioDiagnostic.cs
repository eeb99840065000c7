/*
 * Runs a timed audio diagnostic by exchanging JSON files in the root's state folder. Command
 * writes a start, stop or clear request through a temporary file and then swaps it in. Read loads
 * the status file and checks its schema, its 120-second window and its 24-hour expiry. It then
 * re-validates each sample through InkJointConnection.Parse. Export needs at least one sample,
 * writes the report outside the state folder, checks what it wrote, and then sends clear.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

internal static class InkAudioDiagnostic
{
    internal sealed class Snapshot
    {
        internal string Id;
        internal DateTime Started, StopAt, Expires;
        internal bool Active;
        internal readonly List<InkJointConnection.Observation> Samples = new List<InkJointConnection.Observation>();
        /// <summary>
        /// The countdown is shown only while Active and before StopAt; seconds are truncated and
        /// clamped at zero, and the last stored sample is treated as the most recent.
        /// </summary>
        internal string Description(DateTime now)
        {
            string state = Active && now < StopAt ? "正在诊断，还剩 " + Math.Max(0, (int)(StopAt - now).TotalSeconds).ToString() + " 秒" : "诊断已停止";
            if (Samples.Count == 0) return state + "\r\n尚未收到手机声音统计。请让手机保持普通取景；未收到不等于声音正常。";
            InkJointConnection.Observation o = Samples[Samples.Count - 1];
            return state + "\r\n已收到 " + Samples.Count.ToString() + " 次手机统计；最近一次距今 " + Math.Max(0, (int)(now - o.Received).TotalSeconds).ToString() + " 秒。\r\n可在断音后停止并保存，无需手机另开诊断。";
        }
    }
    /// <summary>
    /// Creates the state folder if needed and rejects it if it is a reparse point; a file is
    /// checked only if it already exists.
    /// </summary>
    private static string FilePath(string root, string name) { string state = Path.Combine(root, "state"); Directory.CreateDirectory(state); if ((File.GetAttributes(state) & FileAttributes.ReparsePoint) != 0) throw new IOException("诊断目录被重定向，请保存连接检查报告。"); string path = Path.Combine(state, name); if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("诊断文件被重定向。"); return path; }
    internal static Snapshot Read(string root, DateTime now)
    {
        // Returns null when the file is missing, expired (which also deletes it) or started more
        // than 1 ms after now; any validation error becomes an IOException.
        string path = FilePath(root, "ink-audio-diagnostic.json"); if (!File.Exists(path)) return null;
        if (new FileInfo(path).Length > 64 * 1024) throw new IOException("诊断文件超出容量限制，未读取。");
        try {
            JavaScriptSerializer s = new JavaScriptSerializer { MaxJsonLength = 64 * 1024, RecursionLimit = 16 };
            Dictionary<string, object> d = s.Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
            // A missing key throws from the indexer and is wrapped below; the schema must
            // deserialize as an integer equal to 1.
            if (!(d["schema"] is int) || (int)d["schema"] != 1 || !(d["active"] is bool)) throw new FormatException();
            string id = d["diagnosticID"] as string; if (id == null || !Regex.IsMatch(id, "\\A[0-9a-f]{32}\\z")) throw new FormatException();
            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            Snapshot result = new Snapshot { Id = id, Active = (bool)d["active"], Started = epoch.AddSeconds(Convert.ToDouble(d["startedAt"])), StopAt = epoch.AddSeconds(Convert.ToDouble(d["stopAt"])), Expires = epoch.AddSeconds(Convert.ToDouble(d["expiresAt"])) };
            // StopAt must be 120 s and Expires 86400 s after Started, each within 0.01 s.
            if (Math.Abs((result.StopAt - result.Started).TotalSeconds - 120) > 0.01 || Math.Abs((result.Expires - result.Started).TotalSeconds - 86400) > 0.01) throw new FormatException();
            if (now >= result.Expires) { File.Delete(path); return null; }
            if ((result.Started - now).TotalMilliseconds > 1) return null;
            System.Collections.IList samples = d["samples"] as System.Collections.IList;
            if (samples == null || samples.Count > 24) throw new FormatException();
            foreach (object raw in samples) {
                // Each sample is wrapped as {schema:1, latest:raw}, so it passes the same checks
                // as a live observation document.
                InkJointConnection.Observation o = InkJointConnection.Parse(s.Serialize(new { schema = 1, latest = raw }));
                if (o == null) throw new FormatException();
                result.Samples.Add(o);
            }
            return result;
        } catch (Exception ex) { throw new IOException("诊断资料未通过校验，未当作有效记录。", ex); }
    }
    internal static string Command(string root, string action, string id, DateTime now)
    {
        if (action != "start" && action != "stop" && action != "clear") throw new ArgumentException();
        if (id == null) id = Guid.NewGuid().ToString("N");
        if (!Regex.IsMatch(id, "\\A[0-9a-f]{32}\\z")) throw new ArgumentException();
        // `at` is fractional seconds since the epoch; DateTime subtraction ignores Kind, so now is
        // expected in UTC.
        string raw = new JavaScriptSerializer().Serialize(new { schema = 1, requestID = Guid.NewGuid().ToString("N"), diagnosticID = id, action = action, at = (now - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds });
        string path = FilePath(root, "ink-audio-diagnostic-command.json"), temporary = FilePath(root, "ink-audio-diagnostic-command.tmp");
        File.WriteAllText(temporary, raw, new UTF8Encoding(false));
        // The full text is written to the temporary file first, so the command file is replaced
        // whole rather than written in place.
        if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
        // The id is returned so later stop and clear commands can reuse it.
        return id;
    }
    internal static void Export(string root, string destination, DateTime now)
    {
        Snapshot snapshot = Read(root, now); if (snapshot == null || snapshot.Samples.Count == 0) throw new IOException("还没有收到本次声音统计，不能生成空报告冒充成功。");
        string state = Path.GetFullPath(Path.Combine(root, "state")) + Path.DirectorySeparatorChar;
        // Full paths are compared with a trailing separator, so a sibling folder such as state2 is
        // not treated as inside state.
        if (Path.GetFullPath(destination).StartsWith(state, StringComparison.OrdinalIgnoreCase)) throw new IOException("请选择诊断缓存以外的保存位置。");
        JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 128 * 1024 };
        string raw = serializer.Serialize(new { schema = 1, diagnosticID = snapshot.Id, exportedAt = now.ToString("o"), sampleSeconds = 37, includesAudioContent = false, note = "手动限时声音统计；不含声音内容。回调等待或跳过不直接等同网络故障。保存成功后清理内部缓存，导出的文件由用户保留。", startedAt = snapshot.Started.ToString("o"), samples = snapshot.Samples.Select(x => serializer.DeserializeObject(x.Json)).ToArray() });
        File.WriteAllText(destination, raw, new UTF8Encoding(false));
        // The clear command runs only after the read-back matches, so a failed write leaves the
        // diagnostic data in place.
        if (File.ReadAllText(destination) != raw) throw new IOException("报告写入后核对失败，内部记录已保留。");
        Command(root, "clear", snapshot.Id, now);
    }
}
