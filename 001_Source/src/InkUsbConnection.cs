/*
 * Connects the program to a phone over the Windows USB network adapter created for an Apple
 * device, and then keeps checking that this link stays the one in use. PrepareAsync (or the
 * synchronous Prepare) polls InspectPreparation until exactly one usable adapter address paired
 * with a phone gateway appears, and saves that choice to disk. StartAsync then confirms the same
 * link again, together with the firewall rules from RulesReady, before BeginMonitoring switches
 * State to Ready. After that, the caller must keep calling Refresh, which runs CollectSnapshot on
 * a worker task and turns the results into Lost states. The generation counter, bumped by Stop and
 * BeginMonitoring, makes async work that started earlier discard its results.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

internal sealed class InkUsbConnection : IDisposable {
    /// <summary>
    /// State moves to Connecting in Prepare or PrepareAsync, to Ready only in BeginMonitoring, to
    /// NeedsRepair only through Lost, and back to Idle in Stop.
    /// </summary>
    internal static class Status { internal const int Idle = 0, Connecting = 1, Ready = 2, NeedsRepair = 3; }
    private readonly InkUsbPeerWatch peer = new InkUsbPeerWatch();
    /// <summary>
    /// The running snapshot task is cleared only when Refresh collects it, so it stays set after
    /// Stop and makes Prepare refuse to start while it is still running.
    /// </summary>
    private Task<Snapshot> check;
    /// <summary>
    /// Stays set when a bounded read times out or is cancelled before its worker finishes, so later
    /// reads refuse to start until that worker completes.
    /// </summary>
    private Task<Preparation> preparationCheck;
    private string monitorRoot;
    /// <summary>
    /// Async methods capture this value and compare it after each wait; any Stop or BeginMonitoring
    /// in between makes them cancel or drop their result.
    /// </summary>
    private int generation;
    /// <summary>
    /// The generation at the moment StartCheck ran; Refresh drops a completed snapshot without
    /// looking at it when this no longer matches generation.
    /// </summary>
    private int checkGeneration;
    /// <summary>
    /// Counts consecutive failed checks; Refresh resets it on a good snapshot and calls Lost when
    /// it reaches 2.
    /// </summary>
    private int checkFailures;
    private double checkStarted;
    /// <summary>
    /// Clock time at which Refresh may start the next snapshot; zero means the next Refresh starts
    /// one at once.
    /// </summary>
    private double nextCheck;
    private bool photography;
    /// <summary>
    /// These delegates and the timing values below can be swapped, for example in tests; the worker
    /// tasks capture the delegates at start, so replacing one affects only later checks.
    /// </summary>
    internal Func<Link, string, Snapshot> ReadSnapshot = CollectSnapshot;
    internal Func<Preparation> ReadPreparation = InspectPreparation;
    internal Func<int, Task> PreparationDelay = Task.Delay;
    /// <summary>
    /// PreparationWaitSeconds limits how long PrepareAsync keeps retrying; PreparationQuerySeconds
    /// limits one single read in ReadPreparationBounded.
    /// </summary>
    internal double PreparationWaitSeconds = 10;
    internal double PreparationQuerySeconds = 5;
    /// <summary>
    /// Monotonic seconds taken from Stopwatch ticks; checkStarted, nextCheck and
    /// Snapshot.CompletedAt all use this scale.
    /// </summary>
    internal Func<double> Clock = () => (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;
    internal Func<DateTime> UtcClock = () => DateTime.UtcNow;
    internal Link Selected { get; private set; }
    /// <summary>
    /// Gives an empty string rather than null when nothing is selected, so log lines and the saved
    /// JSON stay well formed.
    /// </summary>
    internal string Address { get => Selected == null ? "" : Selected.Local.ToString(); }
    internal int State { get; private set; }
    internal bool ConnectedOnce { get; private set; }
    internal string LostReason { get; private set; }
    internal string LostCode { get; private set; }
    internal bool PhoneConfirmed { get => peer.Confirmed; }
    internal bool PhoneClosed { get => peer.Closed; }
    internal bool PhoneVideoReady {
        // Reports video readiness only while monitoring is Ready and the latest check was not
        // late, whatever the peer watch says.
        get => State == Status.Ready && !CheckDelayed && peer.VideoReady;
    }
    internal InkJointConnection.Observation PhoneObservation { get => peer.Observation; }
    internal bool SessionPresent { get; private set; }
    internal bool CheckDelayed { get; private set; }

    internal sealed class Link {
        internal string Id;
        internal string Name;
        internal int Index;
        internal IPAddress Local;
        internal IPAddress Phone;
        internal IPAddress Mask;
        /// <summary>
        /// Compares only adapter id, interface index and both addresses; a renamed adapter or a
        /// changed mask still counts as the same link.
        /// </summary>
        internal bool Same(Link other) { return other != null && Id == other.Id && Index == other.Index && Local.Equals(other.Local) && Phone.Equals(other.Phone); }
    }
    internal sealed class Snapshot {
        internal Link Link;
        internal string DeviceFailure;
        internal string Error;
        internal TcpConnectionInformation[] Sessions;
        internal InkJointConnection.Observation Phone;
        /// <summary>
        /// Set on the worker thread by StartCheck right after the reader returns; Refresh uses it
        /// to spot snapshots that waited too long before being collected.
        /// </summary>
        internal double CompletedAt;
    }
    internal sealed class Preparation {
        internal Link Link;
        internal string Code;
        internal string Message;
        internal bool Retryable;
        /// <summary>
        /// Produces "[Code] Message", the same bracketed-code form that the literal IOException
        /// messages in this class use.
        /// </summary>
        internal IOException Error() { return new IOException("[" + Code + "] " + Message); }
    }
    internal sealed class AdapterSnapshot {
        internal bool Up;
        internal Link[] Links = new Link[0];
    }
    /// <summary>
    /// Managed layout of the IPv4 form of the native socket address union: family at offset 0 and
    /// the address at offset 4, padded to the union's full size.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 28)]
    private struct SockAddrInet {
        [FieldOffset(0)] public ushort Family;
        [FieldOffset(4)] public uint Address;
        /// <summary>
        /// The address bytes are reinterpreted in network order without any swap, and
        /// BestRouteMatches compares them against a value filled in with the same layout.
        /// </summary>
        internal static SockAddrInet From(IPAddress ip) { return new SockAddrInet { Family = 2, Address = BitConverter.ToUInt32(ip.GetAddressBytes(), 0) }; }
    }
    [StructLayout(LayoutKind.Explicit, Size = 104)]
    private struct RouteRow {
        /// <summary>
        /// Only the interface index of the native route row is read; the explicit size keeps the
        /// out buffer large enough for the whole native row.
        /// </summary>
        [FieldOffset(8)] public uint InterfaceIndex;
    }

    [DllImport("iphlpapi.dll")] private static extern uint GetBestRoute2(IntPtr luid, uint index, ref SockAddrInet source, ref SockAddrInet destination, uint options, out RouteRow route, out SockAddrInet bestSource);
    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)] private static extern uint CM_Locate_DevNodeW(out uint node, string id, uint flags);
    [DllImport("cfgmgr32.dll")] private static extern uint CM_Get_DevNode_Status(out uint status, out uint problem, uint node, uint flags);
    [DllImport("cfgmgr32.dll")] private static extern uint CM_Get_Parent(out uint parent, uint node, uint flags);
    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)] private static extern uint CM_Get_Device_ID_List_SizeW(out uint length, string filter, uint flags);
    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)] private static extern uint CM_Get_Device_ID_ListW(string filter, [Out] char[] buffer, uint length, uint flags);

    /// <summary>
    /// A node counts as started only when the call succeeded, the tested status bit is set and no
    /// problem code is reported.
    /// </summary>
    internal static bool NodeStarted(uint result, uint status, uint problem) { return result == 0 && (status & 0x00000008U) != 0 && problem == 0; }

    /// <summary>
    /// Returns null when the adapter's device node and its parent node are both started, or returns
    /// a message when either is missing or stopped; it throws when the check cannot be carried out
    /// at all. Callers treat the two cases differently, because a returned message leads straight
    /// to USB_DEVICE_UNAVAILABLE while a thrown error counts as a failed check.
    /// </summary>
    private static string DeviceFailure(Link link) {
        Guid id;
        if (!Guid.TryParse(link.Id, out id)) throw new IOException("苹果 USB 网卡标识无效。");
        string instance;
        // The adapter id is formatted in braces to find its registry Connection key; a missing key
        // leaves instance null and falls into the throw below.
        using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Network\{4D36E972-E325-11CE-BFC1-08002BE10318}\" + id.ToString("B") + @"\Connection")) instance = key == null ? null : key.GetValue("PnpInstanceID") as string;
        if (string.IsNullOrEmpty(instance) || !instance.StartsWith(@"USB\VID_05AC&", StringComparison.OrdinalIgnoreCase)) throw new IOException("无法核对苹果 USB 网卡对应的设备节点。");
        uint node; uint status; uint problem; uint parent;
        uint result = CM_Locate_DevNodeW(out node, instance, 0);
        // A lookup result of 13 is taken to mean the device is gone and is reported as a failure
        // message instead of an exception.
        if (result == 13) return "Windows 已无法找到本轮苹果 USB 网卡设备。";
        if (result != 0) throw new IOException("苹果 USB 设备枚举未成功（" + result + "）。");
        result = CM_Get_DevNode_Status(out status, out problem, node, 0);
        if (result != 0) throw new IOException("无法读取苹果 USB 网卡设备状态（" + result + "）。");
        if (!NodeStarted(result, status, problem)) return "Windows 中苹果 USB 网卡设备没有正常启动（设备状态码 " + problem + "）。";
        if (CM_Get_Parent(out parent, node, 0) != 0) throw new IOException("无法核对苹果 USB 主设备。");
        result = CM_Get_DevNode_Status(out status, out problem, parent, 0);
        if (result != 0) throw new IOException("无法读取苹果 USB 主设备状态（" + result + "）。");
        // The parent is checked as well because, according to this message, an adapter can keep a
        // leftover address while its parent device is stopped.
        if (!NodeStarted(result, status, problem)) return "Windows 中苹果 USB 主设备没有正常启动；残留的网卡地址不代表手机已接通（设备状态码 " + problem + "）。";
        return null;
    }

    /// <summary>
    /// Any exception in any step is folded into Error, and the fields after the failing step stay
    /// null. Refresh reads Error first, so it never uses those null fields.
    /// </summary>
    private static Snapshot CollectSnapshot(Link selected, string root) {
        var result = new Snapshot();
        try {
            result.Link = Detect();
            // Checks the selected link, not the link just detected, so a device failure on the
            // link in use is reported even when Detect would find the same address.
            result.DeviceFailure = DeviceFailure(selected);
            result.Phone = InkJointConnection.Read(root, false);
            result.Sessions = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections();
        } catch (Exception e) { result.Error = e.GetType().Name + ": " + e.Message; }
        return result;
    }

    internal static bool SameSubnet(IPAddress a, IPAddress b, IPAddress mask) {
        if (a == null || b == null || mask == null || a.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork || b.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) return false;
        byte[] x = a.GetAddressBytes(), y = b.GetAddressBytes(), m = mask.GetAddressBytes();
        return x.Select((v, i) => (v & m[i]) == (y[i] & m[i])).All(v => v);
    }

    /// <summary>
    /// Returns 0 when no Apple USB device is listed, 2 when some are listed but none has started, 1
    /// when at least one has started, and 3 when any of them reports problem code 28. Code 3 takes
    /// priority over the others.
    /// </summary>
    internal static int AppleDeviceState() {
        uint length;
        // Asks for the size first, then fills the buffer; a size above one million characters is
        // rejected before allocation.
        if (CM_Get_Device_ID_List_SizeW(out length, "USB", 0x00000101U) != 0 || length > 1_048_576) throw new IOException("无法读取 Windows 的 USB 设备列表。");
        // At least two characters, so the buffer can hold the double NUL that ends an empty list.
        char[] buffer = new char[Math.Max(2U, length)];
        if (CM_Get_Device_ID_ListW("USB", buffer, (uint)buffer.Length, 0x00000101U) != 0) throw new IOException("Windows 的 USB 设备列表正在变化，请重新检查。");
        bool apple = false;
        bool usable = false;
        bool driver = false;
        // The list is NUL-separated, so splitting leaves empty trailing entries; the prefix filter
        // drops those entries.
        foreach (string id in new string(buffer).Split('\0').Where(x => x.StartsWith(@"USB\VID_05AC&", StringComparison.OrdinalIgnoreCase))) {
            apple = true;
            uint node;
            if (CM_Locate_DevNodeW(out node, id, 0) == 0) {
                uint status; uint problem;
                uint result = CM_Get_DevNode_Status(out status, out problem, node, 0);
                if (NodeStarted(result, status, problem)) usable = true;
                // Kept separate from the started test, so one device can mark driver and another
                // can mark usable in the same pass.
                if (result == 0 && problem == 28) driver = true;
            }
        }
        if (driver) return 3;
        if (!usable) return apple ? 2 : 0;
        return 1;
    }

    /// <summary>
    /// Turns the adapter view into one outcome, checked in order: no adapter (then deviceState
    /// decides), no adapter up, no address, more than one address, or exactly one. Only the last
    /// outcome carries a Link, and it has no Code.
    /// </summary>
    internal static Preparation ClassifyPreparation(AdapterSnapshot[] adapters, int deviceState) {
        if (adapters.Length == 0) {
            if (deviceState == 3) return new Preparation { Code = "USB_DRIVER_REQUIRED", Message = "Windows 已看到苹果设备，但有设备未安装驱动。请先安装或修复 Apple 设备（或 iTunes）的设备支持，再重新连接。" };
            if (deviceState == 2) return new Preparation { Code = "USB_DEVICE_UNAVAILABLE", Retryable = true, Message = "Windows 的苹果 USB 设备尚未正常启动。请保持手机解锁并连接；若重新插线也没有反应，请重启电脑后再连接。" };
            if (deviceState == 1) return new Preparation { Code = "USB_HOTSPOT_REQUIRED", Retryable = true, Message = "已识别苹果设备，正在等待 USB 网络。请解锁手机，按提示信任电脑，并在设置 → 个人热点打开“允许其他人加入”。若仍没有网卡，请检查 Apple 设备软件的设备支持。" };
            return new Preparation { Code = "USB_DEVICE_WAIT", Retryable = true, Message = "正在等待识别手机或 iPad。请连接可传数据的数据线并解锁设备，出现信任提示时由你确认；若 Windows 对插拔一直没有反应，请重启电脑。" };
        }
        AdapterSnapshot[] up = adapters.Where(x => x.Up).ToArray();
        if (up.Length == 0) return new Preparation { Code = "USB_NETWORK_WAIT", Retryable = true, Message = "已发现苹果 USB 网卡，正在等待接通。请保持数据线连接，并在手机打开个人热点。" };
        Link[] links = up.SelectMany(x => x.Links).ToArray();
        if (links.Length == 0) return new Preparation { Code = "USB_ADDRESS_WAIT", Retryable = true, Message = "苹果 USB 网卡已接通，Windows 还没有取得可用地址。请保持个人热点开启；如果持续无地址，可重新插线后再检查。" };
        // Not retryable, so PrepareAsync stops at once instead of waiting for the extra address to
        // go away.
        if (links.Length != 1) return new Preparation { Code = "USB_SERVICE_ROUTE", Message = "检测到多个苹果 USB 网络地址，请先只连接这一部 iPhone，再检查连接。" };
        return new Preparation { Link = links[0], Message = "USB 地址已取得，正在准备电脑连接服务。" };
    }

    /// <summary>
    /// Never throws; any failure comes back as a retryable USB_CHECK_UNAVAILABLE result. This
    /// includes exceptions thrown from DeviceFailure and AppleDeviceState.
    /// </summary>
    internal static Preparation InspectPreparation() {
        try {
            var adapters = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.Description.IndexOf("Apple Mobile Device Ethernet", StringComparison.OrdinalIgnoreCase) >= 0)
                .Select(n => {
                    // An adapter that is not up counts toward the adapter total but adds no links.
                    if (n.OperationalStatus != OperationalStatus.Up) return new AdapterSnapshot();
                    IPInterfaceProperties properties = n.GetIPProperties();
                    // Each remaining IPv4 address is paired with every IPv4 gateway in its subnet,
                    // so two matching gateways on one adapter give two links and end in the
                    // multiple-address case.
                    Link[] links = properties.UnicastAddresses
                        .Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !a.Address.ToString().StartsWith("169.254.", StringComparison.Ordinal) && !IPAddress.IsLoopback(a.Address) && !a.Address.Equals(IPAddress.Any))
                        .SelectMany(a => properties.GatewayAddresses
                            .Where(g => g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && SameSubnet(a.Address, g.Address, a.IPv4Mask))
                            .Select(g => new Link { Id = n.Id, Name = n.Name, Index = properties.GetIPv4Properties().Index, Local = a.Address, Phone = g.Address, Mask = a.IPv4Mask }))
                        .ToArray();
                    return new AdapterSnapshot { Up = true, Links = links };
                }).ToArray();
            // The USB device list is read only when no adapter was found; otherwise the value 1
            // passed here is never looked at.
            Preparation preparation = ClassifyPreparation(adapters, adapters.Length == 0 ? AppleDeviceState() : 1);
            // Even with exactly one link, the system's best route to the phone must go out through
            // that interface and use that local address.
            if (preparation.Link != null && !BestRouteMatches(preparation.Link)) return new Preparation { Code = "USB_SERVICE_ROUTE", Message = "USB 地址已取得，但指定网卡无法到达手机。请检查个人热点后重连。" };
            if (preparation.Link != null) {
                string failure = DeviceFailure(preparation.Link);
                if (failure != null) return new Preparation { Code = "USB_DEVICE_UNAVAILABLE", Retryable = true, Message = failure + " 若重新插线也没有反应，请重启电脑后再连接。" };
            }
            return preparation;
        } catch (Exception e) {
            return new Preparation { Code = "USB_CHECK_UNAVAILABLE", Retryable = true, Message = "Windows 暂时未能完成 USB 状态检查。请保持手机连接后重试。详情：" + e.Message };
        }
    }

    /// <summary>
    /// Gives the single usable link or throws the classified preparation error, so every non-ready
    /// outcome becomes an IOException with its code.
    /// </summary>
    internal static Link Detect() {
        Preparation preparation = InspectPreparation();
        if (preparation.Link == null) throw preparation.Error();
        return preparation.Link;
    }

    /// <summary>
    /// Asks Windows for the best route from the link's local address to the phone on the link's
    /// interface. It is true only when the call succeeds, the route uses that interface and Windows
    /// picks that same local address as source.
    /// </summary>
    internal static bool BestRouteMatches(Link link) {
        if (link == null || link.Index <= 0 || link.Local.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork || link.Phone.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) return false;
        SockAddrInet source = SockAddrInet.From(link.Local);
        SockAddrInet destination = SockAddrInet.From(link.Phone);
        RouteRow route;
        SockAddrInet best;
        return GetBestRoute2(IntPtr.Zero, (uint)link.Index, ref source, ref destination, 0, out route, out best) == 0 && route.InterfaceIndex == (uint)link.Index && best.Address == source.Address;
    }

    /// <summary>
    /// Synchronous form of PrepareAsync: a single inspection with no retries, which throws on
    /// anything but a ready link.
    /// </summary>
    internal void Prepare(string root) {
        Stop();
        // Stop does not end running worker tasks, so an unfinished earlier check blocks a new
        // attempt.
        if (check != null && !check.IsCompleted || preparationCheck != null && !preparationCheck.IsCompleted) throw new IOException("[USB_SYSTEM_UNRESPONSIVE] 上一轮 Windows USB 检查仍未返回，请重启电脑后再连接。");
        Selected = Detect();
        State = Status.Connecting;
        SaveSelection(root);
    }

    /// <summary>
    /// Retries every 500 ms until a link is found, a result is not retryable, or
    /// PreparationWaitSeconds have passed. It reports each result's message through progress, and
    /// checks cancellation and generation after every await.
    /// </summary>
    internal async Task PrepareAsync(string root, Action<string> progress, Func<bool> cancelled) {
        Stop();
        if (check != null && !check.IsCompleted || preparationCheck != null && !preparationCheck.IsCompleted) throw new IOException("[USB_SYSTEM_UNRESPONSIVE] 上一次 Windows USB 检查仍未返回。请重启电脑后再连接，INK 不会继续叠加检查或重置驱动。");
        State = Status.Connecting;
        int current = generation;
        // The deadline is checked only after each read, so a read that starts just before the
        // deadline still gets its result reported.
        double deadline = Clock() + PreparationWaitSeconds;
        try {
            for (;;) {
                if (cancelled() || current != generation) throw new OperationCanceledException();
                Preparation preparation = await ReadPreparationBounded(current, cancelled, ReadPreparation);
                if (cancelled() || current != generation) throw new OperationCanceledException();
                progress(preparation.Message);
                if (cancelled() || current != generation) throw new OperationCanceledException();
                if (preparation.Link != null) {
                    Selected = preparation.Link;
                    SaveSelection(root);
                    return;
                }
                // With the default 10 seconds, a retryable USB_NETWORK_WAIT seen at about 10.2
                // seconds is thrown as "[USB_NETWORK_WAIT] …".
                if (!preparation.Retryable || Clock() >= deadline) throw preparation.Error();
                await PreparationDelay(500);
            }
        } catch {
            // Resets state only if nothing newer took over, so a failed or cancelled older attempt
            // cannot wipe out a later Prepare.
            if (current == generation) Stop();
            throw;
        }
    }

    /// <summary>
    /// Reading Exception marks a faulted task's error as observed, so an abandoned worker does not
    /// raise an unobserved task exception later.
    /// </summary>
    private static void ObserveFault(Task task) {
        task.ContinueWith(t => { var observed = t.Exception; }, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);
    }

    /// <summary>
    /// Runs one reader call on the thread pool and waits at most PreparationQuerySeconds, polling
    /// every 100 ms. When it times out or is cancelled, it leaves the worker recorded in
    /// preparationCheck.
    /// </summary>
    private async Task<Preparation> ReadPreparationBounded(int current, Func<bool> cancelled, Func<Preparation> reader) {
        // Refusing here, instead of starting a second worker, keeps at most one system query that
        // is not returning.
        if (preparationCheck != null && !preparationCheck.IsCompleted) throw new IOException("[USB_SYSTEM_UNRESPONSIVE] 上一次 Windows USB 检查仍未返回，请重启电脑后再连接。");
        if (cancelled() || current != generation) throw new OperationCanceledException();
        Task<Preparation> worker = Task.Run(reader);
        preparationCheck = worker;
        double queryStarted = Clock();
        ObserveFault(worker);
        while (!worker.IsCompleted) {
            if (cancelled() || current != generation) throw new OperationCanceledException();
            if (Clock() - queryStarted >= PreparationQuerySeconds) throw new IOException("[USB_SYSTEM_UNRESPONSIVE] Windows 的 USB 设备检查没有返回。请重启电脑后再连接；本轮已停止，不会重置驱动。");
            await PreparationDelay(100);
        }
        if (cancelled() || current != generation) throw new OperationCanceledException();
        // Clears the record only if no other call replaced it in the meantime.
        if (ReferenceEquals(preparationCheck, worker)) preparationCheck = null;
        return await worker;
    }

    /// <summary>
    /// Writes the chosen adapter id, interface index, both addresses and a UTC timestamp as JSON
    /// under root\state. The directory is created first so the write does not fail on a fresh root.
    /// </summary>
    private void SaveSelection(string root) {
        Directory.CreateDirectory(Path.Combine(root, "state"));
        var serializer = new JavaScriptSerializer();
        File.WriteAllText(Path.Combine(root, @"state\usb-network-selected.json"), serializer.Serialize(new { version = 1, kind = "apple-usb-network", adapterId = Selected.Id, interfaceIndex = Selected.Index, localIpv4 = Address, phoneIpv4 = Selected.Phone.ToString(), connectedAtUtc = DateTime.UtcNow.ToString("o") }));
    }

    internal static bool SingleAddress(string actual, IPAddress expected) {
        return actual == expected.ToString() || actual == expected + "/32" || actual == expected + "/255.255.255.255" || actual == expected + "-" + expected;
    }

    /// <summary>
    /// True only when the firewall is on for profiles 1, 2 and 4, no enabled rule starts with the
    /// test prefix, and each of the three named rules matches exactly. Any exception, including a
    /// missing rule, gives false.
    /// </summary>
    internal bool RulesReady(string root) {
        if (Selected == null) return false;
        try {
            dynamic policy = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
            foreach (int profile in new[] { 1, 2, 4 }) if (!(bool)policy.FirewallEnabled[profile]) return false;
            foreach (dynamic rule in policy.Rules) {
                string name = rule.Name;
                if (name.StartsWith("INK-USB-Test-LAN-", StringComparison.Ordinal) && (bool)rule.Enabled) return false;
            }
            string[] groupNames = { "INK-USB-Network-Stream-TCP", "INK-USB-Network-Stream-UDP", "INK-USB-Network-Pose-UDP" };
            string[] expectedPorts = { "47984,47989,48010", "47998,47999,48000,48002,48010", "9000" };
            for (int i = 0; i < groupNames.Length; i++) {
                dynamic rule = policy.Rules.Item(groupNames[i]);
                // The third rule must point at the bridge program; the two stream rules must point
                // at the stream server under root.
                string application = Path.Combine(root, i == 2 ? @"bridge\INKBridge.exe" : @"stream\sunshine.exe");
                // Both port lists are sorted as strings before comparing, so the order in the rule
                // does not matter, but spacing and duplicates do.
                string actualPorts = string.Join(",", ((string)rule.LocalPorts).Split(',').OrderBy(x => x));
                // Action 1, direction 1 and protocol 6 or 17 are allow, inbound and TCP or UDP;
                // profiles must be int.MaxValue, and both address ends must be the selected pair.
                if (!(bool)rule.Enabled || (int)rule.Action != 1 || (int)rule.Direction != 1 || (int)rule.Profiles != int.MaxValue || (int)rule.Protocol != (i == 0 ? 6 : 17) || !string.Equals((string)rule.ApplicationName, application, StringComparison.OrdinalIgnoreCase) || actualPorts != string.Join(",", expectedPorts[i].Split(',').OrderBy(x => x)) || !SingleAddress((string)rule.LocalAddresses, Selected.Local) || !SingleAddress((string)rule.RemoteAddresses, Selected.Phone)) return false;
                string[] items = ((System.Collections.IEnumerable)rule.Interfaces).Cast<object>().Select(x => Convert.ToString(x)).ToArray();
                // Each rule must be bound to exactly the selected adapter, matched by its name.
                if (items.Length != 1 || items[0] != Selected.Name) return false;
            }
            return true;
        } catch { return false; }
    }

    /// <summary>
    /// Checks the preparation state again, plus the firewall rules, on one bounded worker, and
    /// starts monitoring only if the result still names the selected link. The generation, link and
    /// reader are captured first, so that a Stop during the read cancels the call.
    /// </summary>
    internal async Task StartAsync(string root, bool expectPhotography, Func<bool> cancelled) {
        int current = generation;
        Link selected = Selected;
        Func<Preparation> reader = ReadPreparation;
        if (selected == null) throw new IOException("[USB_SERVICE_ROUTE] USB 地址尚未准备完成，请重新连接。");
        // The rule check runs inside the worker so it falls under the same time limit; a ready
        // link with wrong rules is turned into a USB_SERVICE_ROUTE result.
        Preparation ready = await ReadPreparationBounded(current, cancelled, () => { Preparation p = reader(); return p.Link != null && !RulesReady(root) ? new Preparation { Code = "USB_SERVICE_ROUTE", Message = "USB 专用规则发生变化，请检查并重连。" } : p; });
        if (cancelled() || current != generation) throw new OperationCanceledException();
        if (ready.Link == null) throw ready.Error();
        if (!selected.Same(ready.Link)) throw new IOException("[USB_SERVICE_ROUTE] USB 地址发生变化，请检查并重连。");
        BeginMonitoring(root, expectPhotography);
        Log.Write("USB_NETWORK_READY local=" + Address + " phone=" + Selected.Phone + " interface=" + Selected.Index + " relay=false");
    }

    /// <summary>
    /// Bumping generation here makes any snapshot still in flight be dropped, and setting nextCheck
    /// to zero makes the next Refresh start a fresh check.
    /// </summary>
    internal void BeginMonitoring(string root, bool expectPhotography) {
        monitorRoot = root;
        photography = expectPhotography;
        generation++;
        checkFailures = 0;
        nextCheck = 0;
        peer.Begin(UtcClock(), Clock());
        CheckDelayed = false;
        SessionPresent = false;
        State = Status.Ready;
    }
    /// <summary>
    /// Only the first loss while Ready is recorded; later calls leave the first code and reason in
    /// place.
    /// </summary>
    private void Lost(string code, string reason) {
        if (State != Status.Ready) return;
        State = Status.NeedsRepair;
        LostCode = code;
        LostReason = reason;
        Log.Write("USB_NETWORK_LOST local=" + Address + " reason=" + code + " " + reason);
    }
    /// <summary>
    /// Must be called repeatedly while Ready. It collects a finished snapshot, turns it into a loss
    /// or a healthy observation, and starts the next check at most every two seconds. It never
    /// blocks on the worker.
    /// </summary>
    internal void Refresh() {
        if (State != Status.Ready) return;
        double now = Clock();
        DateTime utcNow = UtcClock();
        if (check != null) {
            if (!check.IsCompleted) {
                // After 5 seconds without a reply the check counts as late, which turns
                // PhoneVideoReady off; after 10 seconds the connection is marked lost.
                CheckDelayed = now - checkStarted >= 5;
                peer.Observe(null, utcNow, now, false);
                if (now - checkStarted >= 10) Lost("USB_SYSTEM_UNRESPONSIVE", "Windows 的 USB 状态检查持续没有返回。本轮连接已停止，请重启电脑后再连接。");
                return;
            }
            Task<Snapshot> completed = check;
            check = null;
            // ReadSnapshot normally catches its own errors, so a fault here comes from a replaced
            // reader or from the clock; the fault is read so that it counts as observed.
            if (completed.IsFaulted) {
                var fault = completed.Exception;
                if (++checkFailures >= 2) Lost("USB_CHECK_UNAVAILABLE", "连续两次未能读取 USB 状态，本轮连接已停止。请检查并重连。");
            } else if (checkGeneration == generation) {
                Snapshot snapshot = completed.Result;
                // The snapshot finished more than 5 seconds before it was collected, so it is
                // thrown away and a new check is started at once instead of trusting old data.
                if (now - snapshot.CompletedAt > 5) {
                    CheckDelayed = true;
                    nextCheck = now;
                    peer.Observe(null, utcNow, now, false);
                    StartCheck(now);
                    return;
                }
                // Two errors in a row lose the connection; a single error only marks the check as
                // late.
                if (snapshot.Error != null) {
                    CheckDelayed = true;
                    if (++checkFailures >= 2) Lost("USB_CHECK_UNAVAILABLE", "连续两次无法核对 USB 状态。本轮连接已停止；" + snapshot.Error);
                } else {
                    CheckDelayed = false;
                    checkFailures = 0;
                    // A changed or missing link counts as a disconnect; a device failure on an
                    // unchanged link is reported with its own message.
                    if (Selected == null || !Selected.Same(snapshot.Link)) Lost("USB_DISCONNECTED", "USB 网卡或地址已经变化，请重新连接。");
                    else if (snapshot.DeviceFailure != null) Lost("USB_DEVICE_UNAVAILABLE", snapshot.DeviceFailure);
                    else {
                        // A phone session on port 48010 between other addresses throws, and that
                        // becomes USB_SERVICE_ROUTE.
                        try { ObserveSessions(snapshot.Sessions ?? new TcpConnectionInformation[0]); }
                        catch (IOException e) { Lost("USB_SERVICE_ROUTE", e.Message); }
                        peer.Observe(snapshot.Phone, utcNow, now, photography);
                        if (peer.Failure != null) Lost("USB_SESSION_UNRESPONSIVE", peer.Failure);
                    }
                }
            }
            // Also reached after a fault or a dropped result from an older generation, so the next
            // check waits two seconds in those cases too.
            nextCheck = now + 2;
        }
        // Runs on every Refresh that gets this far, so a peer failure can end the connection even
        // between snapshots.
        peer.Observe(null, utcNow, now, false);
        if (peer.Failure != null) Lost("USB_SESSION_UNRESPONSIVE", peer.Failure);
        else if (State == Status.Ready && check == null && now >= nextCheck) StartCheck(now);
    }
    /// <summary>
    /// Copies the link, root, reader and clock into locals, so the worker keeps using the values
    /// from the start of the check even if Stop clears Selected later.
    /// </summary>
    private void StartCheck(double now) {
        Link selected = Selected;
        string root = monitorRoot;
        Func<Link, string, Snapshot> reader = ReadSnapshot;
        Func<double> clock = Clock;
        checkGeneration = generation;
        checkStarted = now;
        check = Task.Run(() => { Snapshot s = reader(selected, root); s.CompletedAt = clock(); return s; });
    }
    /// <summary>
    /// Compares addresses only; ports are not checked here.
    /// </summary>
    internal bool SessionMatches(IPEndPoint local, IPEndPoint remote) { return Selected != null && local.Address.Equals(Selected.Local) && remote.Address.Equals(Selected.Phone); }
    /// <summary>
    /// Only established TCP rows with local port 48010 count. SessionPresent is recomputed on every
    /// call, and the first matching session is logged once per connection.
    /// </summary>
    internal void ObserveSessions(IEnumerable<TcpConnectionInformation> rows) {
        if (State != Status.Ready) return;
        SessionPresent = false;
        foreach (TcpConnectionInformation row in rows.Where(x => x.LocalEndPoint.Port == 48010 && x.State == TcpState.Established)) {
            if (!SessionMatches(row.LocalEndPoint, row.RemoteEndPoint)) throw new IOException("[USB_SERVICE_ROUTE] 手机会话没有使用指定 USB 地址，已停止本轮连接。");
            if (!ConnectedOnce) Log.Write("USB_NETWORK_SESSION local=" + row.LocalEndPoint + " phone=" + row.RemoteEndPoint + " interface=" + Selected.Index + " relay=false");
            ConnectedOnce = true;
            SessionPresent = true;
        }
    }
    /// <summary>
    /// Invalidates all async work through generation and clears the selection and loss details;
    /// worker tasks still running are not waited for.
    /// </summary>
    public void Stop() {
        generation++;
        State = Status.Idle;
        Selected = null;
        ConnectedOnce = false;
        LostReason = null;
        LostCode = null;
        SessionPresent = false;
        CheckDelayed = false;
        // Calls peer.Begin with the current clocks, as BeginMonitoring does, so the peer state
        // starts over from this point.
        peer.Begin(UtcClock(), Clock());
    }
    /// <summary>
    /// Disposing only stops; a worker task still running keeps going until its system call returns.
    /// </summary>
    public void Dispose() { Stop(); }
}
