/*
 * Gives the process a per-machine test number and guards the loading of a native gate module. The
 * number is built once from a device identity kept under the local application-data state folder.
 * A named mutex serializes its creation across processes, and the Sync lock does so across
 * threads. Require first ensures the identity, then compares the module file's SHA-256 with a
 * fixed value, loads it, resolves its InkGateCheck export and calls it once. The delegate is
 * cached only when that call returns nonzero.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using Ink.Security;

static class LicensedRuntime
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate ulong GateCheck();
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern IntPtr LoadLibraryEx(string path, IntPtr file, uint flags);
    [DllImport("kernel32.dll", CharSet = CharSet.Ansi, ExactSpelling = true)] static extern IntPtr GetProcAddress(IntPtr module, string name);
    static readonly object Sync = new object();
    static GateCheck check;
    static string number;
    internal static readonly string StateDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "INK-test\\open-beta");

    static void EnsureIdentity()
    {
        // number is set only after a successful load or create, so a failure leaves it null and
        // the next call retries; both callers hold Sync.
        if (number != null) return;
        using (Mutex gate = new Mutex(false, "Local\\INKOpenBetaIdentity"))
        {
            bool owned = false;
            // An abandoned mutex still grants ownership, so a crashed holder does not block later
            // callers; waiting more than 10 seconds ends in an IOException.
            try { try { owned = gate.WaitOne(10000); } catch (AbandonedMutexException) { owned = true; } if (!owned) throw new IOException("本机连接标识正在准备，请稍后重试。");
                if (!Directory.Exists(StateDirectory)) Ink.Security.ProtectedStore.CreateDirectory(StateDirectory);
                string identity = Path.Combine(StateDirectory, "device");
                using (WindowsDeviceIdentity device = Directory.Exists(identity) ? WindowsDeviceIdentity.Load(identity) : WindowsDeviceIdentity.Create(identity))
                    number = "INK-01-" + device.DeviceId.Substring(0, 16).ToUpperInvariant();
            }
            finally { if (owned) gate.ReleaseMutex(); }
        }
    }

    public static string TestNumber { get { lock (Sync) { EnsureIdentity(); return number; } } }
    public static void Require()
    {
        lock (Sync)
        {
            EnsureIdentity();
            // Once check is set, later calls only re-ensure the identity and skip the hash, load
            // and call.
            if (check != null) return;
            string path = Path.Combine(Paths.Root, "bridge\\INKGate.dll");
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
                if (BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "") != "8022F001F5785167C8EA067EF7C76EB136E6AC33A0D9D59B5E748EB9B0B8BD20")
                    throw new InvalidDataException("INK连接模块缺失或已改动，请重新安装完整测试包。");
            IntPtr module = LoadLibraryEx(path, IntPtr.Zero, 0x800 | 0x100);
            if (module == IntPtr.Zero) throw new InvalidDataException("INK连接模块无法加载。");
            IntPtr entry = GetProcAddress(module, "InkGateCheck");
            if (entry == IntPtr.Zero) throw new InvalidDataException("INK连接模块版本不匹配。");
            GateCheck candidate = (GateCheck)Marshal.GetDelegateForFunctionPointer(entry, typeof(GateCheck));
            // A zero result throws before check is assigned, so the whole verification runs again
            // on the next call.
            if (candidate() == 0) throw new InvalidDataException("本机安全连接标识无法读取，请查看诊断。");
            check = candidate;
        }
    }
}
