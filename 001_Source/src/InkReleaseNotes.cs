using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

// The notes of a release (release-notes.json beside INK.exe) and the record that shows them once after an upgrade:
// the installer records the upgrade (INK-Maintenance and INK-Setup compile this file too), the assistant shows them.
sealed class InkReleaseNote
{
	internal string Product, Channel, Version, Date, Phone, Raw;
	internal int Sequence;
	internal string[] Items;
	internal string Text { get { return string.Join("\r\n\r\n", Items.Select((x, i) => (i + 1) + ". " + x).ToArray()) + "\r\n\r\n" + Phone; } }
}
static class InkReleaseNotes
{
	private const int Limit = 32768;
	private static System.Web.Script.Serialization.JavaScriptSerializer Json() { return new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = Limit, RecursionLimit = 12 }; }
	private static string Value(Dictionary<string, object> d, string key, int max) { object v; if (!d.TryGetValue(key, out v) || !(v is string)) throw new InvalidDataException(); string s = (string)v; if (s.Length == 0 || s.Length > max || s.Any(c => char.IsControl(c) && c != '\n' && c != '\r' && c != '\t')) throw new InvalidDataException(); return s; }
	internal static InkReleaseNote Parse(string raw, string product, string channel, int sequence, string version)
	{
		if (raw == null || Encoding.UTF8.GetByteCount(raw) > Limit) throw new InvalidDataException();
		Dictionary<string, object> d = Json().Deserialize<Dictionary<string, object>>(raw.TrimStart('\uFEFF'));
		if (d == null || Convert.ToInt32(d["v"]) != 1 || Value(d, "product", 80) != product || Value(d, "channel", 30) != channel || Convert.ToInt32(d["desktopSequence"]) != sequence || sequence <= 0 || Value(d, "version", 30) != version) throw new InvalidDataException();
		var list = d["items"] as System.Collections.ArrayList; if (list == null || list.Count < 1 || list.Count > 12) throw new InvalidDataException();
		string[] items = list.Cast<object>().Select(x => x as string).ToArray(); if (items.Any(x => string.IsNullOrWhiteSpace(x) || x.Length > 1400 || x.Any(c => char.IsControl(c) && c != '\n' && c != '\r' && c != '\t'))) throw new InvalidDataException();
		return new InkReleaseNote { Product = product, Channel = channel, Sequence = sequence, Version = version, Date = Value(d, "date", 32), Phone = Value(d, "phone", 800), Items = items, Raw = raw };
	}
	private static string Read(string path)
	{
		if (!File.Exists(path) || new FileInfo(path).Length > Limit) throw new InvalidDataException();
		return File.ReadAllText(path, Encoding.UTF8);
	}
	internal static InkReleaseNote Bundled(string root, string product, string channel, int sequence, string version)
	{
		try { return Parse(Read(Path.Combine(root, "release-notes.json")), product, channel, sequence, version); }
		catch { return null; }
	}
	private static string Key(string product, string channel, int sequence)
	{
		if (product != "INK.Desktop.Windows" && product != "INK.Android.Desktop.Windows" || (channel != "release" && channel != "owner-private") || sequence <= 0) throw new InvalidDataException();
		return (product == "INK.Desktop.Windows" ? "ios" : "android") + "-" + channel + "-" + sequence;
	}
	private static string Folder(string root) { return Path.Combine(root, "state", "release-notes"); }
	private static string PathFor(string root, InkReleaseNote n, string suffix) { return Path.Combine(Folder(root), Key(n.Product, n.Channel, n.Sequence) + suffix); }
	private static void Plain(string path) { for (DirectoryInfo parent = new DirectoryInfo(Path.GetDirectoryName(Path.GetFullPath(path))); parent != null; parent = parent.Parent) if (parent.Exists && (parent.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException(); if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException(); }
	private static void Write(string path, string data)
	{
		Plain(path);
		Directory.CreateDirectory(Path.GetDirectoryName(path));
		string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
		try
		{
			File.WriteAllText(temp, data, new UTF8Encoding(false));
			if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
		}
		finally { if (File.Exists(temp)) File.Delete(temp); }
	}
	private static readonly HashSet<string> SeenThisProcess = new HashSet<string>();
	internal static bool Seen(string root, InkReleaseNote n)
	{
		string path = PathFor(root, n, ".seen");
		lock (SeenThisProcess) { if (SeenThisProcess.Contains(path)) return true; }
		try { return File.ReadAllText(path) == Key(n.Product, n.Channel, n.Sequence); } catch { return false; }
	}
	internal static bool CanRecord(string root, InkReleaseNote n)
	{
		string t = PathFor(root, n, ".probe-" + Guid.NewGuid().ToString("N"));
		try { Write(t, "ok"); File.Delete(t); return true; } catch { return false; }
	}
	internal static bool MarkSeen(string root, InkReleaseNote n)
	{ string path = PathFor(root, n, ".seen"); lock (SeenThisProcess) SeenThisProcess.Add(path); try { Write(path, Key(n.Product, n.Channel, n.Sequence)); return true; } catch { return false; } }
	internal static void RecordUpgrade(string root, string product, string channel, long before, long after, string version)
	{
		try
		{
			if (before <= 0 || after <= before || after > int.MaxValue) return;
			InkReleaseNote n = Bundled(root, product, channel, (int)after, version); if (n == null || Seen(root, n)) return;
			Write(PathFor(root, n, ".pending.json"), Json().Serialize(new { v = 1, product, channel, from = before, to = after }));
		}
		catch { }
	}
	internal static bool Pending(string root, InkReleaseNote n)
	{ if (n == null || Seen(root, n)) return false; try { var d = Json().Deserialize<Dictionary<string, object>>(Read(PathFor(root, n, ".pending.json"))); return Convert.ToInt32(d["v"]) == 1 && Convert.ToString(d["product"]) == n.Product && Convert.ToString(d["channel"]) == n.Channel && Convert.ToInt64(d["from"]) > 0 && Convert.ToInt64(d["from"]) < n.Sequence && Convert.ToInt64(d["to"]) == n.Sequence; } catch { return false; } }
	internal static InkReleaseNote Cached(string root, string product, string channel, int sequence, string version, string installerHash)
	{ try { return NetworkNote(Read(Path.Combine(Folder(root), Key(product, channel, sequence) + ".cache.json")), product, channel, sequence, version, installerHash); } catch { return null; } }
	internal static InkReleaseNote NetworkNote(string raw, string product, string channel, int sequence, string version, string installerHash)
	{ if (raw == null || Encoding.UTF8.GetByteCount(raw) > Limit) throw new InvalidDataException(); var d = Json().Deserialize<Dictionary<string, object>>(raw.TrimStart('\uFEFF')); if (Convert.ToInt32(d["v"]) != 1 || !string.Equals(Value(d, "sha256", 64), installerHash, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException(); return Parse(Value(d, "notes", Limit), product, channel, sequence, version); }
	internal static void Cache(string root, InkReleaseNote n, string installerHash)
	{ try { Write(PathFor(root, n, ".cache.json"), Json().Serialize(new { v = 1, sha256 = installerHash, notes = n.Raw })); } catch { } }
}
