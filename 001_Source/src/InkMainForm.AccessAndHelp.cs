/*
 * Gates the paid features (head tracking, VR box, AC and drone) behind a short entitlement lease
 * taken from an online reply. When no lease is active, it swaps the main form onto an "access"
 * page and restores the previous page afterwards. The same partial class also builds the first-use
 * guidance card, the author, help and tutorial entry points, and the support-report capture.
 * ObserveEntryLease records a monotonic lease window, and HeadEntryState combines that window with
 * the online error and status fields. RequireFeatureEntry, UpdateAccessNotice and HeadAccessAction
 * then gate, render and act on that state, while the support methods share throttling and a single
 * in-flight detector task.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed partial class InkMainForm : Form
{
    /// <summary>
    /// Clears the lease first, so any reply that is rejected leaves no usable lease. The window
    /// uses Stopwatch ticks, so changes to the wall clock cannot stretch it. For example, 120
    /// seconds at a frequency of 10,000,000 gives an end of start + 1,200,000,000 ticks.
    /// </summary>
    private void ObserveEntryLease(Dictionary<string, object> reply)
    {
        entryLeaseStart = entryLeaseEnd = 0;
        if (InkOnlineClient.Text(reply, "status") != "active") return;
        object value; double seconds;
        // The status must be "active" and the remaining seconds must parse invariantly as finite
        // and fall in (0, 600]. A value outside that range discards the lease entirely rather than
        // clamping it.
        if (!reply.TryGetValue("lease_seconds_remaining", out value) || !double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out seconds) || double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds <= 0 || seconds > 600) return;
        entryLeaseStart = Stopwatch.GetTimestamp();
        entryLeaseEnd = entryLeaseStart + (long)(seconds * Stopwatch.Frequency);
    }
    internal string HeadEntryState()
    {
        long now = Stopwatch.GetTimestamp();
        // The lease counts only while now lies in [start, end). Checking end > start excludes the
        // cleared state, where both fields are zero.
        if (entryLeaseEnd > entryLeaseStart && now >= entryLeaseStart && now < entryLeaseEnd) return "ready";
        // Once no lease is valid, an online error takes priority over any known status.
        if (onlineErrorCode != null) return "error";
        // Only these four statuses pass through as they are; any other status, including null, is
        // reported as pending.
        if (onlineKnownStatus == "free" || onlineKnownStatus == "expired" || onlineKnownStatus == "released" || onlineKnownStatus == "revoked") return onlineKnownStatus;
        return "pending";
    }
    internal bool RequireHeadEntry()
    {
        // Choosing ETS2 without AC skips the entitlement check entirely.
        return (InkETS2Development.Selected && !InkACDevelopment.Selected) || RequireFeatureEntry(false);
    }
    internal bool RequireACEntry(bool head)
    {
        return RequireFeatureEntry(false, true, head);
    }
    internal bool RequireDroneEntry()
    {
        return RequireFeatureEntry(false, false, false, true);
    }
    /// <summary>
    /// Returns true at once when the lease is ready. Otherwise it records which feature asked,
    /// switches to the access page and returns false, so the caller must stop and not connect.
    /// </summary>
    private bool RequireFeatureEntry(bool box, bool ac = false, bool head = false, bool drone = false)
    {
        if (HeadEntryState() == "ready") return true;
        accessForBox = box; accessForDrone = drone; accessForAC = ac; accessACHead = head;
        // The return state is saved only on the first entry. A second gated request made while
        // already on the access page would otherwise save the access page itself as the place to
        // return to.
        if (page != "access") {
            accessReturnPage = page;
            accessReturnStatus = status.Text;
            accessReturnDetail = detail.Text;
            accessReturnColor = status.ForeColor;
        }
        // The workspace is forced to "game" so the access page appears in the game workspace.
        page = "access"; workspace = "game"; UpdateControls();
        return false;
    }
    private void RestoreAccessPage()
    {
        // This guard keeps the saved return fields from being applied unless the access page is
        // actually showing.
        if (page != "access") return;
        page = accessReturnPage;
        // Falls back to the default prompt when nothing was saved.
        SetStatus(accessReturnStatus ?? "选择玩法，连接手机", accessReturnColor);
        detail.Text = accessReturnDetail ?? "";
        UpdateControls();
    }
    private async Task LeaveAccessNotice()
    {
        RestoreAccessPage();
        // Only when no connection is requested, prepared or streaming does leaving fall back to a
        // free mode. For AC it first switches back off the AC game.
        if (!requested && !engine.Prepared && !engine.HasStream) { if (accessForAC) SelectGame(false, false); await SelectWorkspaceMode(false, false); }
    }
    private void UpdateAccessNotice()
    {
        if (page != "access") return;
        string state = HeadEntryState();
        // The label's precedence is drone, then AC (head or photo), then the VR box, then plain
        // head tracking.
        string kind = accessForDrone ? "无人机" : (accessForAC ? (accessACHead ? "AC 头瞄" : "AC 手机摄影") : (accessForBox ? "VR 双眼" : "头瞄"));
        // Revoked is excluded here because it gets its own body text and button text.
        bool unavailable = state == "free" || state == "expired" || state == "released";
        string title = state == "ready" ? "头瞄权益已就绪" :
            (state == "free" ? "头瞄需要高级权益" :
            (state == "expired" ? "头瞄权益已到期" :
            (state == "revoked" ? "高级权益已停用" :
            (state == "released" ? "本机高级权益已解除" :
            (state == "error" ? "暂时无法确认头瞄权益" : "正在确认头瞄权益")))));
        // Only the ready state shows green; every other state, including pending and error, shows
        // yellow.
        SetStatus(title, state == "ready" ? ReadyGreen : Yellow);
        string body = state == "ready" ? "可以继续连接头瞄；连接和镜头状态会另外检查。" :
            (unavailable ? "头瞄属于高级功能。可查看权益并开通；免费手机摄影和横屏桌面仍可使用。" :
            (state == "revoked" ? "请在权益页面查看状态或联系作者核实；免费功能仍可使用。" :
            (state == "error" ? InkOnlineFailure.Describe(onlineErrorCode) + " 已开通无需重复购买。" :
            "尚未取得本次可用的运行权限，请稍候或重新核验。已开通无需重复购买。")));
        if (accessForDrone && unavailable) body = "无人机包含在 ¥9.9 / 30天高级权益中，已有有效高级权益无需重复购买。\n可查看权益并开通；免费手机摄影和横屏桌面仍可使用。";
        // The second line depends on whether a connection already exists, so the user knows
        // whether leaving will disturb it.
        detail.Text = body + "\n" + ((requested || engine.Prepared || engine.HasStream) ? "未切换玩法，原连接保持不变。" : "本次尚未启动头瞄连接，不影响使用免费功能。");
        connect.Text = state == "ready" ? "连接头瞄" : (unavailable ? "查看 / 开通权益" : (state == "revoked" ? "查看权益状态" : "重新核验权益"));
        // Replaces the head-tracking word with the feature name. It runs after every text is set,
        // so the title, body and button all get the substitution.
        if (accessForBox || accessForAC || accessForDrone) { status.Text = status.Text.Replace("头瞄", kind); detail.Text = detail.Text.Replace("头瞄", kind); connect.Text = connect.Text.Replace("头瞄", kind); }
        // When drone mode is already active the button connects directly; otherwise it first
        // selects drone mode.
        if (accessForDrone && state == "ready") connect.Text = droneMode ? "连接无人机" : "选择无人机";
        // Runs after the generic substitution so the free-feature wording names FH6 for AC
        // requests.
        if (accessForAC) detail.Text = detail.Text.Replace("免费手机摄影", "FH6 免费手机摄影").Replace("免费功能", "FH6 免费摄影和横屏桌面");
        accessBack.Text = (requested || engine.Prepared || engine.HasStream) ? "返回当前连接" : (accessForAC ? "使用 FH6 免费摄影" : "使用免费手机摄影");
    }
    private async Task HeadAccessAction()
    {
        // In any state other than ready or unavailable (pending or error), the button asks the
        // coordinator to refresh, except in preview, and then redraws the notice.
        string state = HeadEntryState();
        if (state == "ready") {
            // For AC, p takes the saved head flag; otherwise head tracking is chosen unless the VR
            // box was requested. The flags are copied before the restore because the connect calls
            // that follow are awaited.
            bool drone = accessForDrone, box = accessForBox, p = accessForAC ? accessACHead : !box;
            // The previous page is restored before connecting, so connection progress shows there
            // rather than on the access page.
            RestoreAccessPage();
            if (drone) { if (droneMode) await Connect(false); else await SelectWorkspaceModeTarget(false, false, false, true); }
            else await StartModeTarget(false, p, box, false);
        } else if (state == "free" || state == "expired" || state == "released" || state == "revoked") {
            // For unavailable or revoked entitlements, the button opens the entitlement screen
            // instead of retrying.
            ShowAccess();
        } else { if (!preview) OnlineCoordinator().RetryRefresh(); UpdateAccessNotice(); }
    }
    private static void StyleAuthorButton(Button button)
    {
        button.BackColor = Color.FromArgb(180, 48, 58);
        button.ForeColor = Color.White;
        button.Font = new Font(button.Font, FontStyle.Bold);
    }

    private void BuildGuidance()
    {
        // Preview mode ignores the stored "never remind" preference.
        guidanceDismissed = !preview && InkGuidancePreferences.Disabled(Paths.Root);
        guidanceCard.SetBounds(0, 172, 792, 204);
        guidanceCard.BackColor = Color.FromArgb(35, 44, 58);
        workPage.Controls.Add(guidanceCard);
        guidanceArrows.SetBounds(0, 146, 390, 26);
        guidanceArrows.BackColor = BackColor;
        workPage.Controls.Add(guidanceArrows);

        guidanceTitle.SetBounds(22, 14, 630, 32);
        guidanceTitle.ForeColor = Yellow;
        guidanceTitle.Font = new Font(Font.FontFamily, 13f, FontStyle.Bold);
        guidanceBody.SetBounds(22, 55, 744, 85);
        guidanceBody.ForeColor = ForeColor;
        guidanceBody.Font = new Font(Font.FontFamily, 12f);
        guidanceClose.Text = "×";
        guidanceClose.SetBounds(730, 10, 40, 36);
        guidanceClose.AccessibleName = "关闭本次指引";
        guidanceClose.FlatStyle = FlatStyle.Flat;
        guidanceClose.FlatAppearance.BorderSize = 0;
        guidanceClose.BackColor = guidanceCard.BackColor;
        guidanceClose.ForeColor = ForeColor;
        // Closing reads the checkbox at that moment, so ticking it alone saves nothing until × is
        // pressed.
        guidanceClose.Click += delegate { DismissGuidance(guidanceNever.Checked); };
        guidanceBack.Text = "上一条";
        guidanceBack.SetBounds(22, 151, 100, 36);
        guidanceBack.Font = new Font(Font.FontFamily, 10f);
        guidanceNext.Text = "下一条";
        guidanceNext.SetBounds(134, 151, 100, 36);
        guidanceNext.Font = guidanceBack.Font;
        // Back stops at the first page, where the button is also disabled.
        guidanceBack.Click += delegate { guidanceStep = Math.Max(0, guidanceStep - 1); UpdateGuidance(); };
        // Next wraps to the first page after the last one; for example, with 4 pages, step 3
        // becomes 0.
        guidanceNext.Click += delegate { guidanceStep = (guidanceStep + 1) % GuidancePages.Length; UpdateGuidance(); };
        guidanceNever.Text = "以后不再提醒";
        guidanceNever.SetBounds(552, 151, 214, 36);
        guidanceNever.Font = new Font(Font.FontFamily, 10f);
        guidanceNever.ForeColor = ForeColor;
        guidanceCard.Controls.AddRange(new Control[] { guidanceTitle, guidanceBody, guidanceClose, guidanceBack, guidanceNext, guidanceNever });
        hints.SetToolTip(guidanceNever, "勾选后，点击 × 保存选择；使用方法也可在帮助与诊断的教程中查看。");
        hints.SetToolTip(diagnose, "自动整理问题报告，不要求重开游戏；当前可导出后私下交给作者。");
        hints.SetToolTip(reconnect, "重新执行连接准备，可能中断连接；请先保存录像。");
    }
    private void UpdateGuidance()
    {
        // The card shows only in the game workspace, while not dismissed, and never when ETS2 is
        // selected.
        guidanceCard.Visible = workspace == "game" && !guidanceDismissed && !InkETS2Development.Selected;
        // The arrows appear only on the first page and point at the horizontal centres of the head
        // and photo views. They are recomputed on each update in case the layout has moved.
        guidanceArrows.Visible = guidanceCard.Visible && guidanceStep == 0;
        guidanceArrows.First = headView.Left + headView.Width / 2;
        guidanceArrows.Second = photoView.Left + photoView.Width / 2;
        guidanceArrows.Invalidate();
        guidanceArrows.BringToFront();
        // The card is brought to the front after the arrows so it stays above them.
        guidanceCard.BringToFront();
        guidanceTitle.Text = "使用指引 " + (guidanceStep + 1) + " / " + GuidancePages.Length;
        guidanceBody.Text = GuidancePages[guidanceStep];
        guidanceBack.Enabled = guidanceStep > 0;
        UpdatePhotoScopeNotice();
    }
    private void DismissGuidance(bool forever)
    {
        // Never persist a UI choice unless it has been durably committed.
        // If preferences cannot be written, keep the guide open.
        if (forever && !preview) {
            try { InkGuidancePreferences.Save(Paths.Root, true); }
            catch { guidanceBody.Text = "偏好未能保存。取消勾选可仅关闭本次指引；使用方法也可查看教程。"; return; }
        }
        // This is reached only after a successful save, or when nothing needed saving.
        guidanceDismissed = true;
        UpdateGuidance();
    }
    internal Form CreateAuthorDialog()
    {
        Form dialog = Dialog("联系作者", 560, 290);
        dialog.Controls.Add(new Label { Text = "抖音：示例作者.\n抖音号：" + AuthorDouyin + "\nQQ邮箱：" + AuthorEmail + "\n\n在抖音搜索以上抖音号，核对昵称后联系。\n反馈时说明最后一步操作、电脑和手机版本；\n诊断报告请私下提供，不要发到公开评论区。", Bounds = new Rectangle(24, 25, 508, 184) });
        InkButton copy = new InkButton { Text = "复制抖音号", Bounds = new Rectangle(24, 226, 150, 40) };
        // Clipboard access can throw, for example when another process holds the clipboard. The
        // button text then asks the user to copy by hand.
        copy.Click += delegate { try { Clipboard.SetText(AuthorDouyin); copy.Text = "已复制"; } catch { copy.Text = "请手动复制上方抖音号"; } };
        InkButton email = new InkButton { Text = "复制邮箱", Bounds = new Rectangle(190, 226, 166, 40) };
        email.Click += delegate { try { Clipboard.SetText(AuthorEmail); email.Text = "已复制"; } catch { email.Text = "请手动复制上方邮箱"; } };
        InkButton close = new InkButton { Text = "关闭", Bounds = new Rectangle(372, 226, 164, 40), DialogResult = DialogResult.Cancel };
        dialog.Controls.AddRange(new Control[] { copy, email, close });
        dialog.CancelButton = close;
        ThemeDialog(dialog);
        return dialog;
    }
    private void ShowAuthor()
    {
        using (Form dialog = CreateAuthorDialog()) dialog.ShowDialog(this);
    }
    internal static ProcessStartInfo TutorialStartInfo(string root)
    {
        string path = Path.GetFullPath(Path.Combine(root, "INK使用教程.html"));
        // Rejects a missing file and any reparse point such as a symbolic link or junction. The
        // IOException message is what OpenTutorial shows to the user.
        if (!File.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("图文教程文件缺失；请用本版完整安装包修复，配对和设置会保留。");
        // Opening the file URI through the shell hands it to the system's default handler for
        // HTML.
        return new ProcessStartInfo(new Uri(path).AbsoluteUri) { UseShellExecute = true };
    }
    private void OpenTutorial()
    {
        // The installed HTML file can be opened even when no connection succeeds.
        try { Process.Start(TutorialStartInfo(Paths.Root)); }
        catch (Exception ex) { ShowHelpText("教程暂时无法打开", ex.Message); }
    }
    private void ShowHelpText(string title, string text)
    {
        using (Form dialog = Dialog(title, 650, 310)) {
            dialog.Controls.Add(new TextBox { Text = text, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Bounds = new Rectangle(24, 24, 602, 262) });
            ThemeDialog(dialog);
            dialog.ShowDialog(this);
        }
    }
    private byte[] CaptureSupportSummary()
    {
        // An active problem supplies the title and details; otherwise the current status and
        // detail texts are used.
        Dictionary<string, object> report = InkPcSupport.Capture(Paths.Root, page, problem == null ? status.Text : problem.Title, problem == null ? detail.Text : problem.Details);
        var computer = (Dictionary<string, object>)report["computer"];
        // Only facts already obtained locally. No hidden probing or detail task.
        computer["selected_mode"] = droneMode ? "drone" : (headTracking ? "head" : (desktopOnly ? "desktop" : "photography"));
        // Desktop-only overrides the selected game.
        computer["selected_game"] = desktopOnly ? "desktop" : (InkETS2Development.Selected ? "ets2" : (InkACDevelopment.Selected ? "ac" : "fh6"));
        computer["connection_requested"] = requested;
        computer["head_phone_observation"] = HeadObservationText(headTracking);
        // Retain only already-collected AC facts in the automatic summary.
        if (InkACDevelopment.Selected && !desktopOnly) {
            computer["ac_installed_capabilities"] = InkACCompatibility.Last == null ? "本次未完成 AC 安装检查。" : InkACCompatibility.Last.Summary;
            computer["ac_runtime_observation"] = InkACDevelopment.DiagnosticSummary;
        }
        return InkOnlineClient.Encode(report);
    }
    private void RememberSupportFailure(string key)
    {
        if (preview) return;
        // Every failure is swallowed so that recording a support snapshot can never disturb the
        // operation that failed.
        try {
            long now = Stopwatch.GetTimestamp();
            // Throttles repeats of the same key to one per 30 seconds; a different key records
            // immediately. For example, the same key seen again after 12 s is ignored, but after
            // 31 s it is captured again.
            if (key == supportFailureKey && (now - supportFailureTick) / (double)Stopwatch.Frequency < 30) return;
            supportFailureKey = key; supportFailureTick = now;
            supportFailure = CaptureSupportSummary();
            if (supportRecorder == null)
                supportRecorder = new InkSupportRecorder(delegate(byte[] data) { InkSupportLocal.Write(Paths.Root, data); });
            supportRecorder.Remember(supportFailure);
        } catch { }
    }
    private byte[] CaptureSupportWithFailure()
    {
        // When no failure has been captured in this session, the last one persisted locally is
        // used. This does not happen in preview.
        if (!preview && supportFailure == null) supportFailure = InkSupportLocal.Read(Paths.Root);
        return InkSupportLocal.Combine(CaptureSupportSummary(), supportFailure);
    }
    private async Task<byte[]> CompleteSupportReport(byte[] summary)
    {
        var report = InkOnlineClient.Decode(summary);
        var computer = (Dictionary<string, object>)report["computer"];
        if (supportDetailTask != null && !supportDetailTask.IsCompleted) {
            // One slow detector must not start a second hidden collector. Use
            // UI/summary-only data and tell support that the earlier detector
            // has not returned.
            computer["diagnostic_text"] = "上一项详细检查仍未返回；未再次启动检查。此报告保留界面及已收到的状态。";
        } else {
            // The detector task has a capped wait and can finish in the
            // background after the UI responds.
            computer["diagnostic_checked_at"] = DateTime.UtcNow.ToString("o");
            // The flags are read on the UI thread before Task.Run, so the background work does not
            // read form state.
            bool acReport = InkACDevelopment.Selected && !desktopOnly;
            bool ets2Report = InkETS2Development.Selected && !desktopOnly;
            supportDetailTask = Task.Run(delegate {
                try {
                    // The detector output is redacted and limited to 24000.
                    return InkPcSupport.Redact(ets2Report ? "ETS2 免费头瞄；采用游戏原生头部追踪接口。\n桥接头瞄状态：" + PortableRuntime.HeadState.ToString() + "\n" + HeadObservationText(true)
                        : (acReport ? InkACCompatibility.BuildReport() : PortableRuntime.BuildConnectionReport()), 24000);
                }
                catch (Exception ex) { return "详细检查未完成：" + ex.GetType().Name + "；不能据此认定连接正常。"; }
            });
            // A local copy lets the await below refer to this task even if the field is replaced
            // later.
            var scan = supportDetailTask;
            // Waits at most 8000 ms. On timeout the task stays in supportDetailTask, so the next
            // report sees it unfinished and does not start another.
            computer["diagnostic_text"] = await Task.WhenAny(scan, Task.Delay(8000)) == scan ? await scan : "详细检查尚未返回（已等候8秒）；可先提交本次摘要。后台只读查询未被强行终止，不会重复启动。";
        }
        return InkOnlineClient.Encode(report);
    }
    internal static string HeadObservationText(bool head)
    {
        if (!head) return "当前非头瞄模式；不使用上次头瞄观察。";
        // The 64-bit tick is read with Interlocked because another thread writes it.
        long tick = Interlocked.Read(ref PortableRuntime.HeadHealthTick);
        int code = PortableRuntime.HeadHealth;
        double age = (Stopwatch.GetTimestamp() - tick) / (double)Stopwatch.Frequency;
        // An observation is fresh for 8 seconds when code is 4 or higher, and for 2 seconds
        // otherwise. A tick of zero means nothing was received, and a negative age is rejected.
        // For example, code 2 at 3.0 s is reported as stale.
        if (tick == 0 || age < 0 || age > (code >= 4 ? 8 : 2)) return "未收到当前有效手机头瞄观察；不能判定手机正常。";
        // Code 2 gets a fixed message warning that face detection does not prove the game camera
        // is linked. Other codes use the runtime's advice or a generic fallback.
        return "手机来源；code=" + code + "；距电脑收到约 " + age.ToString("F1") + " 秒；" + (code == 2 ? "手机报告已识别人脸，不等于游戏镜头已接入。" : (PortableRuntime.HeadHealthAdvice ?? "观察已变化，请重新检查。"));
    }

    internal Form CreateHelpCenterDialog()
    {
        Form dialog = Dialog("帮助与诊断", 700, 408);
        Label heading = new Label { Text = "遇到问题？从这里处理", Bounds = new Rectangle(24, 22, 650, 40), Font = new Font(Font.FontFamily, 18f, FontStyle.Bold) };
        Label advice = new Label { Text = "先按电脑当前提示处理；仍无法解决，就提交问题报告。\n不用重新开游戏，也不用先检查、再保存、再找发送。", Bounds = new Rectangle(24, 77, 650, 55) };
        InkButton submit = new InkButton { Text = "提交问题报告", Bounds = new Rectangle(24, 146, 650, 54) };
        Label action = new Label { Text = "自动整理本机状态和已收到的手机信息，不收集画面、声音。\n发送服务尚未开通：本次可导出报告，私下交给作者。", Bounds = new Rectangle(24, 214, 650, 60), ForeColor = Muted };
        InkButton gpu = new InkButton { Text = "显存报错 / 显卡兼容", Bounds = new Rectangle(24, 287, 318, 42) };
        InkButton tutorial = new InkButton { Name = "HtmlTutorial", Text = "图文教程 · 连接与无人机", Bounds = new Rectangle(356, 287, 318, 42) };
        InkButton phoneUpdate = new InkButton { Name = "PhoneUpdateHelp", Text = "手机版本与更新", Bounds = new Rectangle(24, 352, 318, 36) };
        phoneUpdate.Click += delegate { ShowPhoneUpdate(); };
        InkButton close = new InkButton { Text = "关闭", Bounds = new Rectangle(550, 352, 124, 36), DialogResult = DialogResult.Cancel };
        // The help dialog is closed before the support window opens, so the two are not stacked.
        submit.Click += delegate { dialog.Close(); ShowOnlineSupport(); };
        // In preview, the button only closes the dialog.
        gpu.Click += delegate { dialog.Close(); if (!preview) ShowGpuCompatibility(); };
        tutorial.Click += delegate { if (!preview) OpenTutorial(); };
        dialog.Controls.AddRange(new Control[] { heading, advice, submit, action, gpu, tutorial, phoneUpdate, close });
        dialog.CancelButton = close;
        ThemeDialog(dialog);
        // The highlight is applied after ThemeDialog so theming does not overwrite it.
        submit.BackColor = Yellow; submit.ForeColor = Color.FromArgb(23, 27, 34);
        return dialog;
    }
    private void ShowHelpCenter()
    {
        using (Form dialog = CreateHelpCenterDialog()) dialog.ShowDialog(this);
    }
    private bool SaveSupportSnapshot(byte[] snapshot, IWin32Window owner)
    {
        // A null snapshot returns false without showing a save dialog.
        if (snapshot == null) return false;
        // The default file name uses local time to the second.
        using (SaveFileDialog save = new SaveFileDialog { Title = "保存诊断报告（请私下提供给作者）", FileName = "INK-诊断报告-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt", Filter = "文本报告 (*.txt)|*.txt" }) {
            if (save.ShowDialog(owner) != DialogResult.OK) return false;
            // The report is written as UTF-8 with a byte-order mark. On a write failure, only the
            // exception type is shown, and the method returns false.
            try { File.WriteAllText(save.FileName, InkPcSupport.RenderReport(snapshot), new System.Text.UTF8Encoding(true)); return true; }
            catch (Exception ex) { ShowHelpText("报告未保存", "请换一个可写位置再试。\n" + ex.GetType().Name); return false; }
        }
    }
}
