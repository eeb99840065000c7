/*
 * Coordinates online entitlement calls and builds diagnostic support reports. InkOnlineCoordinator
 * sends activate and refresh calls one at a time through a single-permit semaphore. It trades
 * small JSON files with a local runtime in an "online-runtime" folder: request, intent, response,
 * ack and stop. Activate cancels any running passive refresh before it queues, and a token from an
 * active reply enables periodic status polling. InkPcSupport captures redacted computer and phone
 * state, renders it as text, and keeps at most 20 pending reports through ProtectedStore.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Ink.Security;

/// <summary>Runs one physical online operation at a time and keeps passive work away from lifecycle operations.</summary>
internal sealed class InkOnlineCoordinator
{
	/// <summary>
	/// Activate and RefreshIfDue each hold this single permit around Call, so their entitlement
	/// calls never overlap. StatusIfDue does not take it and is guarded by checkingStatus instead.
	/// </summary>
	private readonly SemaphoreSlim serial = new SemaphoreSlim(1, 1);
	private readonly InkOnlineClient client;
	private readonly string state;
	private readonly string folder;
	/// <summary>
	/// Guards activeToken, nextStatus and checkingStatus, which Call and StatusIfDue both read and
	/// write.
	/// </summary>
	private readonly object statusLock = new object();
	/// <summary>
	/// Linked source of the refresh currently inside Call, or null, so that Activate can cancel it.
	/// </summary>
	private CancellationTokenSource passive;
	private bool activating, checkingStatus;
	/// <summary>
	/// Both are GetTickCount64 deadlines in milliseconds: next gates RefreshIfDue and nextStatus
	/// gates StatusIfDue.
	/// </summary>
	private ulong next, nextStatus;
	/// <summary>
	/// handled is the request id last passed to Call; activeToken is the token from the latest
	/// active reply.
	/// </summary>
	private string handled, activeToken;
	/// <summary>
	/// Monotonic millisecond clock; the "tick" values read from and written to the runtime files
	/// use this same clock.
	/// </summary>
	[DllImport("kernel32.dll")] private static extern ulong GetTickCount64();
	internal InkOnlineCoordinator(InkOnlineClient client, string state)
	{
		this.client = client; this.state = state;
		folder = Path.Combine(state, "online-runtime");
	}
	/// <summary>
	/// With next at 0, the deadline test in RefreshIfDue is false, so the next call refreshes.
	/// </summary>
	internal void RetryRefresh() { next = 0; }
	/// <summary>
	/// True only for exactly length characters, all digits or lowercase a-f; null or uppercase
	/// fails.
	/// </summary>
	internal static bool Id(string s, int length = 32) { return s != null && s.Length == length && s.All(c => c >= 48 && c <= 57 || c >= 97 && c <= 102); }
	/// <summary>
	/// Any failure (missing file, oversize, bad JSON) yields null. The size check repeats during
	/// the copy because the other side may grow the file mid-read.
	/// </summary>
	private Dictionary<string, object> Read(string name, int limit)
	{
		try
		{
			using (FileStream input = new FileStream(Path.Combine(folder, name), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
			{
				if (input.Length > limit) return null;
				using (MemoryStream all = new MemoryStream()) { byte[] b = new byte[4096]; int n; while ((n = input.Read(b, 0, b.Length)) > 0) { if (all.Length + n > limit) return null; all.Write(b, 0, n); } return InkOnlineClient.Decode(all.ToArray()); }
			}
		}
		catch { return null; }
	}
	private bool Fresh(Dictionary<string, object> row, ulong age)
	{ if (row == null) return false; try { long at = InkOnlineClient.Integer(row, "tick"), now = unchecked((long)GetTickCount64()); return at >= 0 && now >= at && unchecked((ulong)(now - at)) < age; } catch { return false; } }
	internal Dictionary<string, object> Request()
	{
		// Only a request.json under 4096 bytes written within the last 3 s counts.
		Dictionary<string, object> row = Read("request.json", 4096); if (!Fresh(row, 3000)) return null;
		string id = InkOnlineClient.Text(row, "id"), device = InkOnlineClient.Text(row, "device"), bridge = InkOnlineClient.Text(row, "bridge"), native = InkOnlineClient.Text(row, "native"); object required;
		// Needs a 32-hex id, 64-hex device, 32-hex bridge, a native that is empty or 32-hex and
		// differs from bridge, and a boolean native_required; otherwise null.
		if (!Id(id) || !Id(device, 64) || !Id(bridge) || native != "" && !Id(native) || native == bridge || !row.TryGetValue("native_required", out required) || !(required is bool)) return null;
		return row;
	}
	private void Write(string name, object value)
	{
		// Writes a unique dot-prefixed temp file and then replaces or moves it onto the
		// destination, so readers see the old or the new content. A leftover temp is deleted in
		// finally. Payloads over 64 KiB throw before anything is written.
		InkOnlineClient.SafeDirectory(folder);
		byte[] data = InkOnlineClient.Encode(value);
		if (data.Length > 65536) throw new InvalidDataException("授权响应过大。");
		string destination = Path.Combine(folder, name), temp = Path.Combine(folder, "." + Guid.NewGuid().ToString("N") + ".tmp");
		try
		{
			using (FileStream output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { output.Write(data, 0, data.Length); output.Flush(); }
			if (File.Exists(destination)) File.Replace(temp, destination, null); else File.Move(temp, destination);
		}
		finally { if (File.Exists(temp)) File.Delete(temp); }
	}
	private async Task<Dictionary<string, object>> Call(string action, string code, CancellationToken cancel)
	{
		using (WindowsDeviceIdentity identity = WindowsDeviceIdentity.Load(Path.Combine(state, "device")))
		{
			// A fresh request is used only when its device matches this machine's identity; its
			// bridge and non-empty native ids are sent as apps.
			Dictionary<string, object> request = Request(); if (request != null && InkOnlineClient.Text(request, "device") != identity.DeviceId) request = null;
			string id = request == null ? null : InkOnlineClient.Text(request, "id");
			string[] apps = request == null ? new string[0] : new[] { InkOnlineClient.Text(request, "bridge"), InkOnlineClient.Text(request, "native") }.Where(x => x != "").ToArray();
			// Set before the network call so that a thrown call still defers the next refresh by
			// 30 s; after a reply, next moves to 240 s.
			handled = id; next = GetTickCount64() + 30000UL;
			Dictionary<string, object> reply = await client.EntitlementAsync(identity, action, code, Guid.NewGuid().ToString("N"), cancel, apps);
			lock (statusLock)
			{
				// An active reply stores its token and schedules a status check 30 s later.
				// Otherwise, a stop_token is checked against the signed current token, written to
				// stop.json, and the token is cleared.
				if (InkOnlineClient.Text(reply, "status") == "active") { activeToken = InkOnlineClient.Text(reply, "token"); nextStatus = GetTickCount64() + 30000UL; }
				else if (activeToken != null && InkOnlineClient.Text(reply, "stop_token") != null)
				{
					client.ValidateStop(InkOnlineClient.Text(reply, "stop_token"), client.Signed(activeToken)); Write("stop.json", reply); activeToken = null;
				}
			}
			next = GetTickCount64() + 240000UL;
			if (request != null)
			{
				// The answer is a copy of the reply tagged with the request id so the runtime can
				// match it; the returned reply itself carries no id.
				Dictionary<string, object> answer = new Dictionary<string, object>(reply); answer["id"] = id; Write("response.json", answer);
			}
			if (action == "activate" && InkOnlineClient.Text(reply, "status") == "active")
			{
				// Without a request this is ready at once. Otherwise it polls ack.json every 50 ms
				// for up to 2 s for a fresh ack with the same id and both bridge and native true.
				bool ready = request == null; ulong until = GetTickCount64() + 2000UL;
				while (!ready && GetTickCount64() < until)
				{
					Dictionary<string, object> ack = Read("ack.json", 4096); object bridge, native;
					ready = Fresh(ack, 3000UL) && InkOnlineClient.Text(ack, "id") == id && ack.TryGetValue("bridge", out bridge) && bridge is bool && (bool)bridge && ack.TryGetValue("native", out native) && native is bool && (bool)native;
					if (!ready) await Task.Delay(50, cancel);
				}
				reply["runtime_ready"] = ready;
			}
			return reply;
		}
	}
	internal async Task<Dictionary<string, object>> Activate(string code, CancellationToken cancel)
	{
		// Set before cancelling and waiting so that RefreshIfDue calls arriving meanwhile return
		// null instead of queueing; it is checked again after the semaphore.
		activating = true;
		try
		{
			// Cancelling the passive refresh makes its Call end sooner and release serial.
			if (passive != null) passive.Cancel();
			await serial.WaitAsync(cancel);
			try
			{
				if (Request() != null)
				{
					// Announces an intent, then waits up to 1.5 s for a request echoing it. That
					// request must need no native, already name one, or report native_ready true.
					// A vanished or stale request ends the wait early, and on timeout activation
					// proceeds anyway.
					string intent = Guid.NewGuid().ToString("N"); Write("intent.json", new { intent, tick = GetTickCount64() });
					ulong until = GetTickCount64() + 1500UL;
					while (GetTickCount64() < until)
					{
						Dictionary<string, object> candidate = Request(); object native;
						// The cast is sound because Request only returns rows whose
						// native_required is a bool.
						if (candidate == null || InkOnlineClient.Text(candidate, "intent") == intent && (!(bool)candidate["native_required"] || InkOnlineClient.Text(candidate, "native") != "" || candidate.TryGetValue("native_ready", out native) && native is bool && (bool)native)) break;
						await Task.Delay(50, cancel);
					}
				}
				return await Call("activate", code, cancel);
			}
			finally { serial.Release(); }
		}
		finally { activating = false; }
	}
	internal async Task<Dictionary<string, object>> RefreshIfDue(CancellationToken cancel)
	{
		if (activating) return null;
		await serial.WaitAsync(cancel);
		try
		{
			if (activating) return null;
			Dictionary<string, object> request = Request(); string id = request == null ? null : InkOnlineClient.Text(request, "id");
			// Skips until the deadline passes unless a request with a not-yet-handled id appears,
			// which forces an early refresh.
			if (GetTickCount64() < next && (request == null || id == handled)) return null;
			using (CancellationTokenSource token = CancellationTokenSource.CreateLinkedTokenSource(cancel))
			{
				// Published so Activate can cancel this refresh, and cleared before the source is
				// disposed.
				passive = token;
				try { return await Call("refresh", null, token.Token); } finally { passive = null; }
			}
		}
		finally { serial.Release(); }
	}
	internal async Task<Dictionary<string, object>> StatusIfDue(CancellationToken cancel)
	{
		string token;
		lock (statusLock)
		{ if (checkingStatus || activeToken == null || GetTickCount64() < nextStatus) return null; token = activeToken; checkingStatus = true; nextStatus = GetTickCount64() + 30000UL; }
		try
		{
			Dictionary<string, object> stop = await client.StatusAsync(token, cancel);
			// A null reply from StatusAsync means no stop was issued.
			if (stop == null) return null;
			lock (statusLock)
			{
				// If a Call cleared the token while the status request ran, this result is
				// dropped.
				if (activeToken == null) return null;
				client.ValidateStop(InkOnlineClient.Text(stop, "stop_token"), client.Signed(activeToken));
				Write("stop.json", stop);
				activeToken = null;
			}
			return stop;
		}
		finally { lock (statusLock) checkingStatus = false; }
	}
}

static class InkPcSupport
{
	/// <summary>
	/// Prints a header, the Preview summary, any last detected failure, then mode, observation and
	/// diagnostic text (with a fallback), and finally the raw UTF-8 bytes, so the saved and sent
	/// record appears verbatim.
	/// </summary>
	internal static string RenderReport(byte[] data)
	{
		Dictionary<string, object> report = InkOnlineClient.Decode(data);
		StringBuilder text = new StringBuilder("INK 诊断报告（请私下提供给作者）\r\n");
		text.AppendLine("采集时间：" + InkOnlineClient.Text(report, "created_at"));
		text.AppendLine(Preview(data));
		Dictionary<string, object> computer = report.ContainsKey("computer") ? report["computer"] as Dictionary<string, object> : null;
		if (computer != null)
		{
			object raw;
			if (computer.TryGetValue("last_detected_failure", out raw) && raw is Dictionary<string, object>)
			{
				Dictionary<string, object> failure = (Dictionary<string, object>)raw;
				text.AppendLine("最近一次检测到的故障（可能已恢复，不是当前状态）：" + InkOnlineClient.Text(failure, "created_at"));
				text.AppendLine(Preview(InkOnlineClient.Encode(failure)));
				text.AppendLine("以下是生成报告时的检查：");
			}
			text.AppendLine("玩法：" + InkOnlineClient.Text(computer, "selected_mode"));
			text.AppendLine("头瞄手机观察：" + InkOnlineClient.Text(computer, "head_phone_observation"));
			text.AppendLine(InkOnlineClient.Text(computer, "diagnostic_text") ?? "尚未执行详细检查；这份报告只包含界面与已收到的状态。");
		}
		text.AppendLine("\r\n结构化记录（保存与发送同源）：");
		text.AppendLine(Encoding.UTF8.GetString(data));
		return text.ToString();
	}
	/// <summary>
	/// Same 32 lowercase hex rule as Id; null becomes "" and is rejected, which keeps id + ".dpapi"
	/// a plain file name.
	/// </summary>
	private static void CheckId(string id) { if (!System.Text.RegularExpressions.Regex.IsMatch(id ?? "", "\\A[0-9a-f]{32}\\z")) throw new InvalidDataException("报告编号不正确。"); }
	internal static string Preview(byte[] data)
	{
		Dictionary<string, object> report = InkOnlineClient.Decode(data); StringBuilder text = new StringBuilder();
		Dictionary<string, object> computer = report.ContainsKey("computer") ? report["computer"] as Dictionary<string, object> : null;
		text.AppendLine("收集范围：本次电脑状态、已收到的手机状态及错误摘要。");
		if (computer != null)
		{
			string problem = InkOnlineClient.Text(computer, "problem"), details = InkOnlineClient.Text(computer, "details");
			text.AppendLine("电脑提示：" + (string.IsNullOrWhiteSpace(problem) ? "当前没有弹出的故障提示" : problem));
			if (!string.IsNullOrWhiteSpace(details)) text.AppendLine("错误摘要：" + details);
			object gpu;
			// The GPU line appears only when the stored value is a real bool.
			if (computer.TryGetValue("gpu_compatibility", out gpu) && gpu is bool) text.AppendLine("显卡兼容：" + ((bool)gpu ? "开启" : "关闭"));
		}
		text.AppendLine(report.ContainsKey("phone") ? "手机状态：附上电脑已经收到的状态；记录时间和是否过期也会注明。" : "手机状态：电脑没有收到可用记录，无法判断手机端原因。");
		string note = InkOnlineClient.Text(report, "user_note"); if (!string.IsNullOrWhiteSpace(note)) text.AppendLine("你补充的现象：" + note);
		text.AppendLine("附带电脑版本及记录时间。本机路径和敏感标识已在错误摘要中隐藏。"); return text.ToString();
	}
	internal static string Redact(string text, int maximum = 4000)
	{
		if (text == null) return "";
		// Whole lines holding a sensitive keyword go first. Then drive and UNC paths run to line
		// end or '|', so "C:\data\a.log | ok" becomes "[本机路径]| ok". Then emails and dotted
		// IPv4-like numbers, then INK ids and hex runs of 32+ characters, and finally truncation
		// to maximum characters.
		text = System.Text.RegularExpressions.Regex.Replace(text, @"(?im)^.*(?:password|passwd|authorization|cookie|activation.?code|pairing.?code|token|secret|密码|激活码|配对码).*$", "[已移除敏感字段]");
		text = System.Text.RegularExpressions.Regex.Replace(text, @"(?i)\b[A-Z]:[\\/][^\r\n|]+|\\\\[^\r\n|]+", "[本机路径]");
		text = System.Text.RegularExpressions.Regex.Replace(text, @"[\w.+-]+@[\w.-]+\.[A-Za-z]{2,}|\b(?:\d{1,3}\.){3}\d{1,3}\b", "[地址]");
		text = System.Text.RegularExpressions.Regex.Replace(text, @"(?i)\bINK-(?:[0-9A-F]{8}-){3}[0-9A-F]{8}\b|\b[0-9a-f]{32,}\b", "[标识已隐藏]");
		return text.Length <= maximum ? text : text.Substring(0, maximum) + "\n[后续内容已截断]";
	}
	internal static Dictionary<string, object> Capture(string root, string phase, string title, string details)
	{
		Dictionary<string, object> computer = new Dictionary<string, object>
		{ { "phase", phase }, { "problem", Redact(title) }, { "details", Redact(details) }, { "gpu_compatibility", InkGpuCompatibility.Read(root) }, { "os_version", Environment.OSVersion.Version.ToString() } };
		Dictionary<string, object> report = new Dictionary<string, object> { { "schema", 1 }, { "source", "pc" }, { "product", InkOnlineClient.Product }, { "created_at", DateTime.UtcNow.ToString("o") }, { "versions", new { pc = InkOnlineUiVersion() } }, { "computer", computer } };
		// Copies six build keys from a manifest no larger than 1 MiB, each redacted to 96
		// characters; any failure leaves desktop_build out.
		try { string mf = Path.Combine(root, "manifest.json"); if (new FileInfo(mf).Length <= 1048576) { Dictionary<string, object> m = InkOnlineClient.Decode(File.ReadAllBytes(mf)); Dictionary<string, object> build = new Dictionary<string, object>(); foreach (string k in new[] { "channel", "desktopSequence", "desktopRevision", "ownerBuild", "featureBaseline", "builtAt" }) { object v; if (m.TryGetValue(k, out v)) build[k] = Redact(Convert.ToString(v), 96); } computer["desktop_build"] = build; } } catch { }
		// Tries Read with false first and falls back to true.
		InkJointConnection.Observation observation = InkJointConnection.Read(root, false) ?? InkJointConnection.Read(root, true);
		if (observation != null) report["phone"] = new { phase = observation.Phase, stage = observation.Stage, state = observation.State, error = observation.Error, code = observation.Code, video = observation.Video, camera = observation.Camera, tracking = observation.Tracking, received_at = observation.Received.ToString("o"), fresh = observation.Fresh(DateTime.UtcNow), health = observation.Health };
		report["availability"] = new { pc = "present", phone = observation == null ? "not_received" : "received_by_pc" };
		return report;
	}
	private static string InkOnlineUiVersion()
	{
		return InkProduct.ReleaseLabel;
	}
	internal static void SavePending(string id, byte[] data)
	{
		CheckId(id);
		if (data == null || data.Length > 256 * 1024) throw new InvalidDataException("报告过大。");
		string folder = Path.Combine(LicensedRuntime.StateDirectory, "support-pending"); InkOnlineClient.SafeDirectory(folder);
		// Enforces the 20-report cap, except that re-saving an id already present is allowed.
		if (Directory.GetFiles(folder, "*.dpapi").Length >= 20 && !File.Exists(Path.Combine(folder, id + ".dpapi"))) throw new IOException("待发送报告已达到上限，请先处理已保存的报告。");
		string path = Path.Combine(folder, id + ".dpapi");
		// An existing file with identical content makes the save a no-op; different content or a
		// reparse point throws.
		if (File.Exists(path)) { if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("报告缓存是文件链接。"); if (!ProtectedStore.Read(path, 400000).SequenceEqual(data)) throw new IOException("已有报告内容不一致。"); return; }
		ProtectedStore.Write(path, data, false);
	}
	internal static void ClearPending(string id, byte[] expected)
	{
		CheckId(id);
		string folder = Path.Combine(LicensedRuntime.StateDirectory, "support-pending"); InkOnlineClient.SafeDirectory(folder);
		string path = Path.Combine(folder, id + ".dpapi");
		// Deletes only a regular file whose decrypted bytes equal expected; otherwise it does
		// nothing.
		if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0 && ProtectedStore.Read(path, 400000).SequenceEqual(expected)) File.Delete(path);
	}
	internal static bool ReadPending(out string id, out byte[] data)
	{
		id = null; data = null;
		// A missing folder returns false without creating it.
		string folder = Path.Combine(LicensedRuntime.StateDirectory, "support-pending"); if (!Directory.Exists(folder)) return false;
		InkOnlineClient.SafeDirectory(folder);
		// Takes the 20 oldest by creation time, skips bad names and reparse points, and returns
		// the first whose source is "pc" with a matching product.
		foreach (FileInfo item in new DirectoryInfo(folder).GetFiles("*.dpapi").OrderBy(x => x.CreationTimeUtc).Take(20))
		{
			string candidate = Path.GetFileNameWithoutExtension(item.Name);
			if (!System.Text.RegularExpressions.Regex.IsMatch(candidate, "\\A[0-9a-f]{32}\\z") || (item.Attributes & FileAttributes.ReparsePoint) != 0) continue;
			byte[] value = ProtectedStore.Read(item.FullName, 400000); Dictionary<string, object> report = InkOnlineClient.Decode(value);
			if (InkOnlineClient.Text(report, "source") == "pc" && InkOnlineClient.Text(report, "product") == InkOnlineClient.Product) { id = candidate; data = value; return true; }
		}
		return false;
	}
}
