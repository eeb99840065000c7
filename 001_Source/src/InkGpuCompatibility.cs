/*
 * Persists one GPU compatibility choice as a small JSON file in the root's state folder and turns
 * it into extra startup arguments. Read treats the setting as on only for a plain file of at most
 * 1024 bytes holding schema 1, enabled true and choice "user". Any other content or any exception
 * counts as off. Save swaps in a temp file, and Arguments appends one option when the setting is
 * enabled.
 */
using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

static class InkGpuCompatibility
{
    internal static bool Read(string root)
    {
        try
        {
            string directory = Path.Combine(root, "state"), file = Path.Combine(directory, "gpu-compatibility.json");
            if (!Directory.Exists(directory) || !File.Exists(file)) return false;
            // A reparse point (link or junction) on the folder or the file, or a file over 1024
            // bytes, makes the setting count as off before anything is parsed.
            if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0 || (File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0 || new FileInfo(file).Length > 1024L) return false;
            var value = new JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string, object>>(File.ReadAllText(file));
            object schema, enabled, choice;
            // JavaScriptSerializer yields JSON integers as int and true/false as bool, so the file
            // Save writes passes these checks; schema 2, enabled false or a missing key all give
            // false.
            return value != null && value.TryGetValue("schema", out schema) && schema is int && (int)schema == 1 && value.TryGetValue("enabled", out enabled) && enabled is bool && (bool)enabled && value.TryGetValue("choice", out choice) && object.Equals(choice, "user");
        }
        catch { return false; }
    }

    internal static void Save(string root, bool enabled)
    {
        string directory = Path.Combine(root, "state");
        Directory.CreateDirectory(directory);
        string file = Path.Combine(directory, "gpu-compatibility.json");
        if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0 || File.Exists(file) && (File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) throw new IOException("设置目录被重定向，未保存显卡兼容设置。");
        string temp = Path.Combine(directory, "gpu-compatibility-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            File.WriteAllText(temp, "{\"schema\":1,\"choice\":\"user\",\"enabled\":" + (enabled ? "true" : "false") + "}", new UTF8Encoding(false));
            // The JSON is written to a uniquely named temp file and then replaces or becomes the
            // target, so a reader sees either the old or the complete new content; finally removes
            // the temp only if the swap did not consume it.
            if (File.Exists(file)) File.Replace(temp, file, null); else File.Move(temp, file);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    internal static string Arguments(bool enabled)
    {
        return PortableRuntime.StreamStartupArguments + (enabled ? " nvenc_realtime_hags=disabled" : "");
    }
}
