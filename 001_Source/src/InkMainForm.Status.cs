/*
 * Drives the assistant window's status and connection flow. Run and RunPoll push work onto the
 * thread pool under the shared busy and polling flags, so a user action waits for an in-flight
 * poll and a poll is skipped while an action runs. Any failure from either lands in ReportError,
 * which turns tagged exception messages into the problem page's title, explanation and button.
 * Poll refreshes USB state, ticks the engine and hands the enabled-client count and streaming
 * state to UpdateConnectionStatus, which picks the page and status text. AllowLan, DisconnectCore
 * and Pair do their blocking work through Run, and the two dialog builders assemble the
 * access/activation and tools windows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using INK.GameSetup;
using Microsoft.Win32;

internal sealed partial class InkMainForm : Form {
    /// <summary>
    /// Runs one user-triggered action off the UI thread. It does nothing when another action, the
    /// connection flow or the preview is active, so a second click while busy is silently dropped
    /// rather than queued.
    /// </summary>
    private async Task Run(Action action) {
        if (busy || connectionFlow.Active || preview) return;
        busy = true;
        UpdateControls();
        try {
            while (polling) await Task.Delay(25);
            // Exceptions thrown inside the action come back through the await, so ReportError runs
            // on the UI thread and can touch controls.
            await Task.Run(action);
        } catch (Exception failure) {
            ReportError(failure);
        } finally {
            // busy is cleared in finally so a thrown action cannot leave every button disabled.
            busy = false;
            UpdateControls();
        }
    }

    /// <summary>
    /// Builds the problem page from an exception. InkConnectionProblem.From supplies the defaults,
    /// the tag at the start of the message (such as "[USB_DISCONNECTED] ...") may overwrite them,
    /// and the authorize check then overrides again, so branch order decides the final text.
    /// </summary>
    private void ReportError(Exception ex) {
        // These two account exceptions set adoptionNeeded, which Poll and Pair check before doing
        // any work.
        if (ex is LocalManagement.ExistingAccountException || ex is LocalManagement.AccountRecoveryException) adoptionNeeded = true;
        problem = InkConnectionProblem.From(ex);
        page = "problem";
        if (ex.Message.StartsWith("[USB_SYSTEM_UNRESPONSIVE]", StringComparison.Ordinal)) {
            problem.Title = "Windows 的 USB 检查没有响应";
            problem.Explanation = "本轮连接已停止，请重启电脑后再连接。INK 不会重置驱动，也不会反复叠加恢复操作；原配对保留。";
            problem.Button = "查看检查详情";
            problem.Action = "details";
        } else if (new[] { "USB_DEVICE_WAIT", "USB_HOTSPOT_REQUIRED", "USB_NETWORK_WAIT", "USB_ADDRESS_WAIT", "USB_DRIVER_REQUIRED" }.Any(code => ex.Message.StartsWith("[" + code + "]", StringComparison.Ordinal))) {
            problem.Title = ex.Message.StartsWith("[USB_ADDRESS_WAIT]", StringComparison.Ordinal) ? "已识别 USB，尚未取得地址" : ex.Message.StartsWith("[USB_DRIVER_REQUIRED]", StringComparison.Ordinal) ? "苹果 USB 驱动需要准备" : ex.Message.StartsWith("[USB_HOTSPOT_REQUIRED]", StringComparison.Ordinal) ? "已识别苹果设备，等待 USB 网络" : ex.Message.StartsWith("[USB_NETWORK_WAIT]", StringComparison.Ordinal) ? "USB 网卡尚未接通" : "还没识别到手机或 iPad";
            // The message is known to start with "[", so a closing bracket exists. For
            // "[USB_ADDRESS_WAIT] waiting", Substring plus Trim yields "waiting" as the first
            // explanation line.
            int close = ex.Message.IndexOf(']');
            problem.Explanation = ex.Message.Substring(close + 1).Trim() + "\n准备好后点下面的按钮，程序会自动检查并继续；已有配对保留。";
            problem.Button = "检查并继续连接";
            problem.Action = "retry";
        } else if (ex.Message.StartsWith("[USB_NOT_CONNECTED]", StringComparison.Ordinal) || ex.Message.StartsWith("[USB_DISCONNECTED]", StringComparison.Ordinal)) {
            problem.Title = ex.Message.StartsWith("[USB_NOT_CONNECTED]", StringComparison.Ordinal) ? "手机 USB 尚未接通" : "USB 连接已中断";
            problem.Explanation = "请检查数据线、手机个人热点的 USB 连接，再点“检查并重连”。\n" + UsbInstructions;
            problem.Button = "检查并重连"; problem.Action = "retry";
        } else if (ex.Message.StartsWith("[USB_SERVICE_ROUTE]", StringComparison.Ordinal)) {
            problem.Title = "USB 专用通道没有准备好"; problem.Explanation = "请点检查并重连，重新准备 USB 服务；若仍失败，保存检查详情。"; problem.Button = "检查并重连"; problem.Action = "retry";
        } else if (ex.Message.StartsWith("[USB_SESSION_UNRESPONSIVE]", StringComparison.Ordinal) || ex.Message.StartsWith("[USB_CHECK_UNAVAILABLE]", StringComparison.Ordinal) || ex.Message.StartsWith("[USB_DEVICE_UNAVAILABLE]", StringComparison.Ordinal)) {
            problem.Title = ex.Message.StartsWith("[USB_DEVICE_UNAVAILABLE]", StringComparison.Ordinal) ? "Windows 的苹果 USB 设备不可用" : ex.Message.StartsWith("[USB_CHECK_UNAVAILABLE]", StringComparison.Ordinal) ? "USB 状态无法确认" : "手机取景会话没有回应";
            int close = ex.Message.IndexOf(']');
            problem.Explanation = ex.Message.Substring(close + 1).Trim() + "\n原配对仍保留。回到手机 INK 后，可点检查并重连；程序不会重置 USB 驱动或改走 Wi-Fi。";
            problem.Button = "检查并重连"; problem.Action = "retry";
        }
        // After an elevated game check, a problem that again asks for authorization is redirected
        // to the details action, so the user is not sent into another elevation prompt. The new
        // explanation is also prepended to the details.
        if (elevatedGameCheck && problem.Action == "authorize") {
            problem.Title = "授权后仍无法完成访问";
            problem.Action = "details";
            problem.Button = "查看处理建议";
            problem.Explanation = "管理员授权仍未解决这次访问限制。INK 已停止重复授权；请在安全软件保护记录中核对文件路径，或联系管理员检查目录权限/企业策略。没有证据时不会指定某款软件为原因。";
            problem.Details = problem.Explanation + "\n\n" + problem.Details;
        }
        // The status line, log, connection event and support record all use the final title after
        // every override above has run.
        SetStatus(problem.Title, Yellow); detail.Text = problem.Explanation;
        Log.Write("ONBOARDING_ERROR " + ex.GetType().Name);
        PortableRuntime.RecordConnectionEvent("ASSISTANT_ERROR", ex.GetType().Name + " " + ex.Message);
        RememberSupportFailure("assistant:" + problem.Title);
        UpdateControls();
    }

    /// <summary>
    /// Poll counterpart of Run. It returns false both when a guard blocks it and when the action
    /// throws, so callers treat "not ticked" and "failed" the same way and skip the status update.
    /// </summary>
    private async Task<bool> RunPoll(Action action) {
        if (busy || connectionFlow.Active || polling || preview || exiting) return false;
        polling = true;
        try {
            await Task.Run(action);
            return true;
        } catch (Exception failure) {
            ReportError(failure);
            return false;
        } finally {
            polling = false;
        }
    }

    /// <summary>
    /// Assigns only when the value differs, so repeated polls with unchanged text do not reassign
    /// the control.
    /// </summary>
    private static void TextIfChanged(Control control, string value) { if (control.Text != value) control.Text = value; }
    /// <summary>
    /// Same idea for the status label: text and colour are each written only when they change.
    /// </summary>
    private void SetStatus(string text, Color color) { TextIfChanged(status, text); if (status.ForeColor != color) status.ForeColor = color; }
    /// <summary>
    /// Shows the permission prompt text before Run. If Run is blocked by its guards, that text
    /// stays and lanAllowed keeps its previous value.
    /// </summary>
    private async Task AllowLan() {
        SetStatus("等待 Windows 权限确认", Yellow);
        detail.Text = "请在系统提示中允许 INK 配置局域网连接；取消不会关闭防火墙。";
        await Run(() => {
            // Clears any earlier cancel request before starting the helper process.
            InkHelper.CancelRequested = false;
            string changeScript = Path.Combine(Paths.Root, "scripts\\assistant_allow_lan.ps1");
            // The script runs through PowerShell with the "runas" verb, which needs
            // UseShellExecute, so Windows shows an elevation prompt. A nonzero result is treated
            // as not authorized.
            int result = InkHelper.Run(new ProcessStartInfo(Paths.PowerShell,
                "-NoProfile -ExecutionPolicy Bypass -File \"" + changeScript + "\" -Automatic") {
                UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden }, "修复 INK 网络规则", 120000).GetAwaiter().GetResult();
            // The LAN_SETUP_FAILED tag matches none of ReportError's special prefixes, so the
            // default problem text from InkConnectionProblem is used.
            if (result != 0)
                throw new IOException("[LAN_SETUP_FAILED] 局域网授权未完成，请查看检查详情。");
            // A zero exit code alone is not trusted: the rules are re-checked, and a missing rule
            // still raises an error.
            lanAllowed = PortableRuntime.CheckLan();
            if (!lanAllowed) throw new IOException("未检测到完整的 INK 局域网规则，请重试或查看诊断。");
        });
        // The ready message appears only outside an active connection request, so it does not
        // overwrite the status of a running session.
        if (lanAllowed && !requested) {
            SetStatus("网络已准备好", ReadyGreen);
            detail.Text = "现在点击“开始连接”，INK 将继续检查游戏接入、准备本机账号，并等待手机配对。";
        }
    }
    /// <summary>
    /// Asks for confirmation only while something is active (requested, prepared or streaming) and
    /// not in head tracking. The default button is No, so pressing Enter cancels.
    /// </summary>
    private async Task Disconnect() {
        if (busy || connectionFlow.Active || preview) return;
        if (requested || engine.Prepared || engine.HasStream) {
            if (!headTracking && MessageBox.Show(this, "请先在手机结束录像，确认保存完成。\n断开不会关闭游戏，也不会删除配对。\n\n已确认保存，断开连接？", "断开连接", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        }
        await DisconnectCore();
    }
    /// <summary>
    /// Stops the USB connection before the engine and resets the UI only if both calls completed.
    /// </summary>
    private async Task DisconnectCore() {
        if (busy || connectionFlow.Active || preview) return;
        // stopped stays false when Run is skipped by its guards or when a stop call throws. In
        // those cases the welcome reset is skipped and the UI keeps its current page, which after
        // a throw is the problem page from ReportError.
        bool stopped = false;
        await Run(() => {
            usbConnection.Stop();
            engine.Shutdown(false);
            stopped = true;
        });
        if (stopped) {
            requested = false;
            problem = null;
            page = "welcome";
            // The typed pairing code is cleared, while the saved pairing is not touched here.
            pin.Clear();
            SetStatus("已断开", Muted);
            detail.Text = droneMode ? "无人机连接已停止，不会自动重连。\n切换摄影或头瞄前，请先退出游戏，再选择模式并点击开始连接。" : "画面、捕获和姿态链路已停止，不会自动重连。\n游戏仍可继续；选择头瞄或手机摄影，再连接手机即可。";
            paired.Text = "链路已断开，保存的配对未删除。";
            UpdateControls();
        }
    }
    /// <summary>
    /// Periodic tick. USB status is refreshed before the guards, so the USB indicator keeps
    /// updating even while an action is running.
    /// </summary>
    private async Task Poll() {
        RefreshUsbStatus();
        if (busy || connectionFlow.Active || polling || preview || exiting) return;
        // Nothing is polled without an active request, while a problem is shown, or while a
        // question page is open.
        if (!requested || problem != null || page == "question") return;
        // USB loss is handled before the admin checks. The engine is shut down, and the loss is
        // turned into a tagged error so ReportError picks the matching USB branch.
        if (UsbSelected && usbConnection.State == InkUsbConnection.Status.NeedsRepair) {
            // With no LostCode the tag defaults to USB_DISCONNECTED. For example, reason "cable
            // removed" gives "[USB_DISCONNECTED] cable removed".
            string message = "[" + (usbConnection.LostCode ?? "USB_DISCONNECTED") + "] " + usbConnection.LostReason;
            // polling is set by hand here so a concurrent Run waits for this shutdown. requested
            // is cleared only if the shutdown succeeds; a failure is appended to the message
            // instead.
            polling = true;
            try {
                await Task.Run(() => engine.Shutdown(false));
                requested = false;
            } catch (Exception failure) {
                message = message + " 本机服务停止未完成：" + failure.Message;
            } finally {
                polling = false;
            }
            ReportError(new IOException(message));
            return;
        }
        if (!admin.Ready || adoptionNeeded) return;
        bool ticked = await RunPoll(() => {
            engine.Tick();
            // The client list is re-read from admin at most once every 5 seconds, while
            // engine.Tick runs on every poll.
            if ((DateTime.UtcNow - lastManagement).TotalSeconds >= 5) {
                clientList = admin.Clients();
                lastManagement = DateTime.UtcNow;
            }
        });
        // Status is recomputed only after a successful tick. busy is checked again because a user
        // action may have started during the await.
        if (!ticked || busy || exiting) return;
        int enabledCount = clientList.Count(x => x.Enabled);
        try {
            // Without USB, streaming means any established TCP connection on local port 48010. A
            // failure of that system query is reported as PORT_SCAN_QUERY_FAILED.
            bool streaming = UsbSelected ? usbConnection.PhoneVideoReady : IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections().Any(x => x.LocalEndPoint.Port == 48010 && x.State == TcpState.Established);
            UpdateConnectionStatus(enabledCount, streaming, engine.Status, engine.Detail);
        } catch (Exception failure) {
            ReportError(new IOException("[PORT_SCAN_QUERY_FAILED] Windows 未能读取当前连接状态；尚不能确认手机会话。", failure));
        }
    }
    /// <summary>
    /// Picks the page, status, detail, pairing and network text. Early returns end processing, and
    /// each later SetStatus overwrites an earlier one, so checks further down take precedence.
    /// </summary>
    private void UpdateConnectionStatus(int count, bool streaming, string captureStatus, string captureDetail) {
        if (page == "access") {
            UpdateAccessNotice();
            return;
        }
        // An open problem or pending choice owns the page, and polling must not replace it.
        if (problem != null || pendingChoice != null) return;
        if (UsbSelected) {
            usbConnection.Refresh();
            // Over USB the streaming value passed in is discarded. It is true only with at least
            // one enabled client, no manual re-pair in progress, and phone video ready.
            streaming = count > 0 && !manualPair && usbConnection.PhoneVideoReady;
        }
        // Until the USB connection reports Ready, only the waiting or repair text is shown and
        // every later check is skipped.
        if (UsbSelected && usbConnection.State != InkUsbConnection.Status.Ready) {
            page = "phone";
            SetStatus(usbConnection.State == InkUsbConnection.Status.NeedsRepair ? "USB 连接需检查" : "等待手机 USB 接通", Yellow);
            detail.Text = usbConnection.State == InkUsbConnection.Status.NeedsRepair ? usbConnection.LostReason : UsbInstructions;
            paired.Text = count > 0 ? "已保存的配对保留；USB通道仍在等待。" : "USB接通后再按提示完成配对。";
            network.Text = "本轮仅使用 USB 数据线。";
            UpdateControls();
            return;
        }
        jointAttention = false;
        network.Text = LocalAddresses();
        // Head tracking with a saved pairing bypasses the streaming checks. A positive HeadState
        // means connected, and green appears only when HeadState is 2.
        if (headTracking && count > 0 && !manualPair) {
            page = PortableRuntime.HeadState > 0 ? "connected" : "phone";
            SetStatus(captureStatus, PortableRuntime.HeadState == 2 ? ReadyGreen : Yellow);
            detail.Text = captureDetail + "\n在手机 INK 中选择“" + ComputerDisplayName() + "”。" + (InkETS2Development.Selected ? "欧卡 2 请进入第一人称驾驶舱；头瞄免费。" : InkACDevelopment.Selected ? "AC 请切到第一人称驾驶位。" : "将手机竖放在显示器旁，打开 FH6 驾驶舱或最远第三人称视角。");
            network.Text = "头瞄仅传头部姿态，不传相机视频。\n" + LocalAddresses();
            UpdateControls();
            return;
        }
        // The green "sending game view" wording is used only for the exact "游戏取景中" capture status.
        // The paused or not-ready capture states downgrade to yellow even while streaming.
        if (streaming) {
            page = "connected";
            SetStatus(captureStatus == "游戏取景中" ? "电脑正在发送游戏画面" : "手机会话已连接", ReadyGreen);
            detail.Text = captureStatus == "游戏取景中" ? "现在可以在手机上转动、移动和拍摄。\n游戏镜头是否跟随，以手机取景状态为准。" : "连接已经建立。\n" + captureDetail;
            if (captureStatus == "捕获未就绪" || captureStatus == "捕获已暂停") {
                SetStatus(captureStatus, Yellow);
                detail.Text = captureDetail + "\nINK 会继续观察恢复状态；这不是手机画面或镜头跟随成功的证明。";
            }
        } else if (count == 0 || manualPair) {
            page = "pair";
            SetStatus("现在打开手机上的 INK", ForeColor);
            detail.Text = "在手机中选择“" + ComputerDisplayName() + "”，会显示 4 位数字。\n把数字填到下面，就能完成首次配对。";
            if (UsbSelected) detail.Text = "在手机 INK 首页点 USB，填写下方电脑 USB 地址。\n手机显示 4 位数字后，在这里输入数字完成配对。";
            paired.Text = "只需首次配对，下次会记住这台手机。";
        } else {
            page = "phone";
            SetStatus("回到手机，开始取景", ReadyGreen);
            detail.Text = "这台电脑保存过手机配对。在手机 INK 中选择“" + ComputerDisplayName() + "”，开始取景。\n若手机显示了新数字，点下方“输入新配对码”。" + (desktopOnly ? "\n手机连接后自动进入横屏桌面，无需启动游戏。" : engine.ACMode ? "\n请先打开 AC 驾驶画面或回放。" : "\n请同时打开 FH6，进入单人驾驶。");
            // Drone mode keeps its session on the phone page and overrides the generic text with
            // yellow status and switching advice.
            if (droneMode) {
                SetStatus("无人机连接保留中 · 等待手机取景", Yellow);
                detail.Text = "手机暂未连接取景，电脑仍保留本轮无人机连接。回到手机 INK，重新选择这台电脑即可继续。\n若要切换其他模式，请先点击“断开连接”，再正常退出 FH6；之后选择所需模式。";
            }
        }
        // Outside streaming, a paused or not-ready capture overrides the pair or phone status
        // while leaving the page unchanged.
        if (!streaming && (captureStatus == "捕获未就绪" || captureStatus == "捕获已暂停")) {
            SetStatus(captureStatus, Yellow);
            detail.Text = captureDetail + "\n手机配对仍可进行。INK 会继续检查捕获状态。";
        }
        // AC-specific camera advice wins over everything below and returns before the phone
        // observation is read.
        if (engine.ACMode && InkACDevelopment.HasSpecificCameraAdvice(captureStatus)) {
            SetStatus(captureStatus, Yellow);
            detail.Text = captureDetail;
            paired.Text = count > 0 ? "已保存的手机配对仍在，无需忘记电脑。" : "可先完成手机配对，进入游戏后再开始取景。";
            network.Text = UsbSelected ? "USB 网络地址：" + usbConnection.Address : LocalAddresses();
            UpdateControls();
            return;
        }
        // The phone observation comes from the USB connection when USB is selected, otherwise from
        // InkJointConnection.Read under Paths.Root.
        InkJointConnection.Observation observation = UsbSelected ? usbConnection.PhoneObservation : InkJointConnection.Read(Paths.Root, false);
        bool captureWaiting = captureStatus == "捕获未就绪" || captureStatus == "捕获已暂停";
        // Finer USB waiting states apply only with a saved pairing, no streaming and no capture
        // wait. The first matching flag wins: closed, delayed check, confirmed, any observation,
        // then the plain waiting text.
        if (UsbSelected && !streaming && !manualPair && count > 0 && !captureWaiting) {
            if (usbConnection.PhoneClosed) {
                page = "phone";
                SetStatus("手机已退出本次取景", Yellow);
                detail.Text = "手机报告已结束取景，可能是返回首页或切到后台。原配对保留；回到手机重新取景即可。";
            } else if (usbConnection.CheckDelayed) {
                SetStatus("USB 状态待确认", Yellow);
                detail.Text = "电脑正在核对本轮 USB 状态，暂时不能确认手机取景。原配对保留，请稍候。";
            } else if (usbConnection.PhoneConfirmed) {
                SetStatus("手机正在准备取景", Yellow);
                detail.Text = "手机已经回应，正在确认画面与取景状态。请保持 INK 在前台；当前还不能确认手机已进入取景。";
            } else if (observation != null) {
                SetStatus("手机状态待确认", Yellow);
                detail.Text = "暂未收到手机新的取景确认，连接仍在保留。若刚切到后台或系统提示，请回到 INK；无需重新输入配对码。";
            } else {
                SetStatus("电脑 USB 已准备，等待手机连接", Yellow);
                detail.Text = UsbInstructions + "\n沿用原配对；若手机出现新数字，仍在电脑输入配对码。";
            }
        }
        // A phone report is used only when current (USB: PhoneConfirmed, otherwise
        // observation.Fresh), not closed, and with no capture wait.
        if (observation != null && (UsbSelected ? usbConnection.PhoneConfirmed : observation.Fresh(DateTime.UtcNow)) && observation.Phase != "closed" && !captureWaiting) {
            if (!UsbSelected || (!manualPair && count > 0)) {
                // "failed" always sets jointAttention, while "preparing" does so only when
                // streaming or on USB. USB preparing gets fixed text instead of
                // observation.Advice.
                if (observation.Phase == "failed" || ((streaming || UsbSelected) && observation.Phase == "preparing")) {
                    jointAttention = true;
                    SetStatus(observation.Phase == "failed" ? "收到手机的连接中断信息" : "手机正在确认取景", Yellow);
                    detail.Text = UsbSelected && observation.Phase == "preparing" ? "手机已经回应，正在完成取景准备，尚未确认进入取景。请保持 INK 在前台。" : observation.Advice();
                    // Phone failures are recorded with their code and stage for the support
                    // report.
                    if (observation.Phase == "failed") RememberSupportFailure("phone:" + observation.Code + ":" + observation.Stage);
                }
            }
        }
        // The network text is recomputed at the end because earlier branches may have changed it,
        // and it is visible only on the pair, phone and connected pages.
        network.Text = UsbSelected ? "USB 网络地址：" + usbConnection.Address : (desktopOnly ? "横屏桌面，无需游戏接入" : InkConnectionGame.LastReady) + "\n" + LocalAddresses();
        network.Visible = page == "pair" || page == "phone" || page == "connected";
        UpdateControls();
    }
    /// <summary>
    /// Submits the typed PIN. It needs an active request, a ready admin and no pending adoption,
    /// and ValidPin is checked before any work starts.
    /// </summary>
    private async Task Pair() {
        if (busy || connectionFlow.Active || exiting || !requested || !admin.Ready || adoptionNeeded) return;
        if (!LocalManagement.ValidPin(pin.Text)) {
            MessageBox.Show(this, "请输入手机当前显示的四位数字配对码。", "手机配对");
            return;
        }
        // The code is captured before Run so that later edits to the text box do not change what
        // is sent.
        string code = pin.Text;
        bool done = false;
        await Run(() => {
            done = admin.Pair(code);
            clientList = admin.Clients();
        });
        // The box is cleared only if it still holds the submitted code, so digits typed during the
        // request are kept.
        if (done && pin.Text == code) pin.Clear();
        if (done) {
            manualPair = false;
            problem = null;
            page = "phone";
            // A successful pairing triggers an immediate Poll so the page moves on without waiting
            // for the next tick.
            await Poll();
        } else if (problem == null) {
            paired.Text = "这组数字还没配对成功，请填写手机当前显示的新数字。";
        }
    }
    /// <summary>
    /// Builds the access dialog from the current access label text. The developer prefix returns a
    /// short information-only dialog with no activation controls.
    /// </summary>
    internal Form CreateAccessDialog() {
        if (access.Text.StartsWith("开发者")) {
            Form developerDialog = Dialog("开发者权益", 640, 304);
            Label heading = new Label { Text = "长期开发者权益已开通", Location = new Point(24, 22), Size = new Size(588, 32), Font = new Font(Font.FontFamily, 16, FontStyle.Bold), ForeColor = Yellow };
            Label body = new Label { Text = "本机已获得长期开发者权益，无需购买或输入激活码。\n包含头瞄全部视角、第三人称、八机位及高度调整。", Location = new Point(24, 76), Size = new Size(588, 66) };
            Label note = new Label { Text = "权益由服务器绑定本机；重新打开助手会自动联网核验。\n若手机仍提示未开通，请反馈问题，无需重新购买。", Location = new Point(24, 152), Size = new Size(588, 58), ForeColor = Muted };
            InkButton developerUnderstood = new InkButton { Text = "知道了", Location = new Point(480, 243), Size = new Size(132, 38), DialogResult = DialogResult.OK };
            developerDialog.Controls.AddRange(new Control[] { heading, body, note, developerUnderstood });
            developerDialog.CancelButton = developerUnderstood;
            ThemeDialog(developerDialog);
            return developerDialog;
        }
        Form dialog = Dialog("权限与激活", 640, 494);
        // The displayed level comes from the prefix of access.Text, with "权益待确认" when no known
        // prefix matches.
        string level = access.Text.StartsWith("开发者") ? "开发者权益" : access.Text.StartsWith("高级权限") ? "高级权限" : access.Text.StartsWith("免费权限") ? "免费权限" : "权益待确认";
        Label title = new Label { Text = "当前：" + level, Location = new Point(24, 22), Size = new Size(588, 32), Font = new Font(Font.FontFamily, 16, FontStyle.Bold), ForeColor = Yellow };
        Label current = new Label { Text = FeatureScope, Location = new Point(24, 72), Size = new Size(588, 66), Font = new Font(Font.FontFamily, 9) };
        Label terms = new Label { Text = "高级权限 ¥9.9 / 30天，服务器从首次激活起计时。\n限1台电脑，绑定本机；本助手用于 iOS，安卓需单独购买。", Location = new Point(24, 148), Size = new Size(588, 58), Font = new Font(Font.FontFamily, 9), ForeColor = Muted };
        InkButton buy = CreatePurchaseButton(new Rectangle(24, 216, 182, 38));
        Label buyNote = new Label { Text = "先免费连接测试，确认能用后再购买。", Location = new Point(221, 222), Size = new Size(391, 30), Font = new Font(Font.FontFamily, 9), ForeColor = Muted };
        Label codeLabel = new Label { Text = "激活码", Location = new Point(24, 280), Size = new Size(160, 30) };
        TextBox code = new TextBox { Location = new Point(24, 317), Size = new Size(438, 31), MaxLength = 96, ShortcutsEnabled = true, AccessibleName = "iOS配套激活码" };
        // Activation is possible only when an online service object exists. The notice text below
        // switches on the same condition.
        InkButton activate = new InkButton { Text = "激活 / 续期", Location = new Point(480, 315), Size = new Size(132, 38), Enabled = online != null };
        Label notice = new Label { Text = online == null ? "激活服务尚未开通，暂不能提交。开通后，在此粘贴收到的激活码。" : "粘贴本平台激活码，联网验证后生效；重复提交同一码不会重复扣除时间。", Location = new Point(24, 367), Size = new Size(588, 58), ForeColor = Muted };
        InkButton understood = new InkButton { Text = "知道了", Location = new Point(480, 435), Size = new Size(132, 38), DialogResult = DialogResult.OK };
        dialog.Controls.AddRange(new Control[] { title, current, terms, buy, buyNote, codeLabel, code, activate, notice, understood });
        // The linked token is cancelled when either the dialog closes or onlineLifetime is
        // cancelled, so an open request does not outlive either one.
        CancellationTokenSource onlineCancel = CancellationTokenSource.CreateLinkedTokenSource(onlineLifetime.Token);
        activate.Click += async (s, e) => {
            activate.Enabled = false;
            try {
                string value = code.Text.Trim();
                // The code is checked locally first. It must be exactly "INK-" followed by four
                // hyphen-separated groups of 8 hex digits, with nothing before or after.
                if (!Regex.IsMatch(value, "\\AINK-(?:[0-9a-fA-F]{8}-){3}[0-9a-fA-F]{8}\\z")) {
                    notice.Text = "请粘贴完整的 INK 激活码。";
                    return;
                }
                notice.Text = "正在验证激活码…";
                var result = await OnlineCoordinator().Activate(value, onlineCancel.Token);
                // The dialog may have closed during the await, so controls are touched only while
                // it is not disposed.
                if (!dialog.IsDisposed) {
                    notice.Text = ApplyOnlineAccess(result);
                    title.Text = access.Text;
                    code.Clear();
                }
            } catch {
                if (!dialog.IsDisposed) notice.Text = "联网验证未完成，请检查互联网连接后重试。重复提交同一码不会重复续期。";
            } finally {
                // Re-enables the button under the same online check used when it was created.
                if (!dialog.IsDisposed) activate.Enabled = online != null;
            }
        };
        // Closing the dialog cancels any pending activation and then disposes the token source.
        dialog.FormClosed += (s, e) => { onlineCancel.Cancel(); onlineCancel.Dispose(); };
        dialog.CancelButton = understood;
        // The typed activation code is wiped when the dialog closes.
        dialog.FormClosed += (s, e) => code.Clear();
        ThemeDialog(dialog);
        return dialog;
    }
    /// <summary>
    /// Builds the tools dialog as a 2×2 button grid, with a usage note below the grid.
    /// </summary>
    internal Form CreateMoreDialog() {
        Form dialog = Dialog("设置与工具", 540, 290);
        string[] labels = { "游戏接入", "已配对手机", "本机连接账号", "卸载助手" }; Action[] actions = { ShowSettings, ManageDevices, ShowCredentials, async () => { await UninstallAssistant(); } };
        for (int i = 0; i < labels.Length; i++) {
            // The loop variable is copied because a C# for loop shares one i across iterations.
            // Without the copy, every click handler would see 4 and index outside actions.
            int index = i;
            // Cells are 254 px apart horizontally and 72 px apart vertically, so i = 3 lands at
            // (278, 96). Paired devices need a ready admin, credentials need ready admin or a
            // pending adoption, and the other two buttons are always enabled.
            InkButton button = new InkButton { Text = labels[i], Location = new Point(24 + (i % 2) * 254, 24 + (i / 2) * 72), Size = new Size(238, 50), Enabled = i == 1 ? admin.Ready : i == 2 ? (admin.Ready || adoptionNeeded) : true };
            // The dialog is closed before the action runs, so a dialog opened by the action does
            // not stack on top of this one.
            button.Click += (sender, e) => { dialog.Close(); actions[index](); };
            dialog.Controls.Add(button);
        }
        dialog.Controls.Add(new Label { Text = "日常使用：游戏库 → 地平线6 → 选择玩法 → 连接手机。\n教程、检查连接、诊断报告和联系作者统一在“帮助与诊断”。", Location = new Point(24, 183), Size = new Size(490, 80) });
        ThemeDialog(dialog);
        return dialog;
    }
}
