/*
 * Keeps the latest validated failure summary in one file under the root's state folder and merges
 * it into later summaries. Write validates the bytes, refuses any path with a reparse point,
 * writes a temporary file through ProtectedStore and swaps it into place. Read reverses this and
 * returns null on any error. Combine copies the stored failure into the current summary's
 * "computer" object. InkSupportRecorder runs a save callback on a background task, writing only
 * the newest pending bytes.
 */
using System;
using System.IO;
using Ink.Security;
static class InkSupportLocal
{
    /// <summary>
    /// Read allows ProtectedStore this limit plus 4096 bytes, then Validate enforces this exact cap
    /// on the result.
    /// </summary>
    internal const int MaximumBytes = 262144;
    internal static bool DeliveryEnabled
    {
        get { return false; }
    }

    static string Folder(string root)
    {
        return Path.Combine(root, "state", "support-local");
    }

    static void CheckPath(string path)
    {
        // Walks from the full path up to the drive root; components that do not exist yet are
        // skipped, so a folder about to be created still passes.
        var directory = new DirectoryInfo(Path.GetFullPath(path));
        while (directory != null)
        {
            if ((File.Exists(directory.FullName) || Directory.Exists(directory.FullName)) &&
                (File.GetAttributes(directory.FullName) & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("诊断缓存路径包含链接。");
            }
            directory = directory.Parent;
        }
    }

    internal static void Validate(byte[] data)
    {
        // Accepted length is 1 to 262144 bytes inclusive; the payload must also carry source "pc",
        // the matching product, a "computer" entry and a parseable created_at.
        if (data == null || data.Length < 1 || data.Length > MaximumBytes)
        {
            throw new InvalidDataException("诊断摘要大小无效。");
        }
        var root = InkOnlineClient.Decode(data);
        if (InkOnlineClient.Text(root, "source") != "pc" ||
            InkOnlineClient.Text(root, "product") != InkOnlineClient.Product ||
            !root.ContainsKey("computer"))
        {
            throw new InvalidDataException("诊断摘要类型无效。");
        }
        DateTime created;
        if (!DateTime.TryParse(InkOnlineClient.Text(root, "created_at"), null,
            System.Globalization.DateTimeStyles.RoundtripKind, out created))
        {
            throw new InvalidDataException("诊断摘要时间无效。");
        }
    }

    internal static void Write(string root, byte[] data)
    {
        Validate(data);
        var folder = Folder(root);
        // Checked before and after creation, so a link found where the folder now exists stops the
        // write before the target is touched.
        CheckPath(folder);
        Directory.CreateDirectory(folder);
        CheckPath(folder);
        var target = Path.Combine(folder, "latest-failure.dpapi");
        CheckPath(target);
        // The temporary file sits in the same folder as the target, and its random name keeps
        // concurrent writes from colliding.
        var temporary = Path.Combine(folder, ".failure-" + Guid.NewGuid().ToString("N") + ".dpapi");
        try
        {
            ProtectedStore.Write(temporary, data, false);
            CheckPath(target);
            if (File.Exists(target))
            {
                // File.Replace needs an existing destination, so Move handles the first write; the
                // null backup name keeps no backup copy.
                File.Replace(temporary, target, null);
            }
            else
            {
                File.Move(temporary, target);
            }
        }
        finally
        {
            // Removes the temporary file if the swap did not consume it; any exception still
            // propagates to the caller.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    internal static byte[] Read(string root)
    {
        try
        {
            var target = Path.Combine(Folder(root), "latest-failure.dpapi");
            CheckPath(target);
            if (!File.Exists(target)) return null;
            var data = ProtectedStore.Read(target, MaximumBytes + 4096);
            Validate(data);
            return data;
        }
        catch
        {
            return null;
        }
    }

    internal static byte[] Combine(byte[] current, byte[] failure)
    {
        // The current summary must decode to a root whose "computer" entry is a Dictionary<string,
        // object>, or the cast throws; a null failure re-encodes current unchanged.
        var root = InkOnlineClient.Decode(current);
        var computer = (System.Collections.Generic.Dictionary<string, object>)root["computer"];
        if (failure != null)
        {
            Validate(failure);
            computer["last_detected_failure"] = InkOnlineClient.Decode(failure);
            computer["failure_scope"] = "最近一次检测到的故障摘要，可能已恢复；不是本次检查的实时结论。";
        }
        return InkOnlineClient.Encode(root);
    }
}

/// <summary>Serializes app-local diagnostic persistence off the Windows UI thread.</summary>
sealed class InkSupportRecorder
{
    readonly Action<byte[]> save;
    readonly object gate = new object();
    byte[] pending;
    bool writing;

    internal InkSupportRecorder(Action<byte[]> save)
    {
        this.save = save;
    }

    internal void Remember(byte[] data)
    {
        lock (gate)
        {
            // The clone lets the caller reuse its array; while a save runs, newer calls only
            // overwrite pending, so calls A, B, C during A's save write A then C.
            pending = (byte[])data.Clone();
            if (writing) return;
            writing = true;
        }
        System.Threading.Tasks.Task.Run(delegate
        {
            for (;;)
            {
                byte[] next;
                lock (gate)
                {
                    next = pending;
                    pending = null;
                    // Clearing writing inside the lock means a concurrent Remember either sees
                    // true and its data is picked up here, or starts a new task.
                    if (next == null) { writing = false; return; }
                }
                // Save errors are swallowed so later pending data is still written.
                try { save(next); } catch { }
            }
        });
    }
}
