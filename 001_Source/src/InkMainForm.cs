/*
 * Builds the main window and the handlers behind connecting and mode switching. The constructor
 * places every control at fixed pixel positions on the form, then GroupIntoPanel moves the ones
 * whose bounds lie inside the card into that panel. It also sets up a tray icon and a 1.5-second
 * timer. Clicks pass through ButtonAt's guard, which checks busy, connectionFlow.Active, exiting
 * and pendingChoice. UpdateControls recomputes visibility and enabled state from the current page
 * and those flags, and it is called after most state changes. AskToContinue pauses a connection
 * flow until the primary or reconnect button resolves pendingChoice.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

internal sealed partial class InkMainForm : System.Windows.Forms.Form
{
    private readonly InkButton boxSettingsButton = new InkButton();
    private readonly Label boxSummary = new Label();
    private readonly System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>> boxSamples = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>();
    private int boxSentMode = -1;
    private int boxKey = 119; private string boxInstance = "";
    private string boxHotkeyMessage = "快捷键仅在 VR 已连接且 FH6 位于前台时生效。";
    private readonly Label entitlementTime = new Label();
    private readonly InkEntitlementClock entitlementClock = new InkEntitlementClock();
    private readonly Label photoScopeNotice = new Label();
    private readonly InkButton accessBack = new InkButton();
    private string accessReturnPage = "welcome";
    private readonly Panel guidanceCard = new InkCard();
    private readonly InkGuidanceArrows guidanceArrows = new InkGuidanceArrows();
    private readonly Label guidanceTitle = new Label(), guidanceBody = new Label();
    private readonly CheckBox guidanceNever = new CheckBox();
    private readonly Button guidanceClose = new Button();
    private readonly InkButton guidanceBack = new InkButton(), guidanceNext = new InkButton();

    /// <summary>
    /// admin is built once with the install root and a fixed number, and shared with the credential
    /// and device dialogs.
    /// </summary>
    private readonly Engine engine = new Engine();
    private readonly InkConnectionFlow connectionFlow = new InkConnectionFlow();
    private readonly LocalManagement admin = new LocalManagement(Paths.Root, 47990);
    private readonly Label status = new Label(), detail = new Label(), paired = new Label(), account = new Label(), network = new Label(), number = new Label();
    private readonly TextBox pin = new TextBox();
    private readonly InkButton desktopView = new InkButton();
    private readonly InkButton headView = new InkButton();
    private readonly Button connect = new InkButton(), reconnect = new InkButton(), disconnect = new InkButton(), diagnose = new InkButton(), lan = new InkButton(), pair = new InkButton();
    private readonly Button devices = new InkButton(), credentials = new InkButton(), settings = new InkButton(), uninstall = new InkButton(), more = new InkButton(), gpuCompatibility = new InkButton(), help = new InkButton(), addPhone = new InkButton(), cancel = new InkButton();
    private readonly Label gpuHint = new Label();
    private readonly InkButton access = new InkButton();
    private readonly Label accessSummary = new Label();
    private readonly Label steps = new Label();
    /// <summary>
    /// UpdateControls keys visibility on the page values welcome, pair, phone, connected, problem,
    /// question, preparing and access.
    /// </summary>
    private string page = "welcome";
    private readonly ToolTip hints = new ToolTip { AutoPopDelay = 20000 };
    private readonly NotifyIcon tray = new NotifyIcon();
    /// <summary>
    /// Starts only after the Shown startup work finishes. Each tick awaits Poll, and
    /// UninstallAssistant stops the timer while it waits for a running poll to end.
    /// </summary>
    private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
    private DateTime lastManagement = DateTime.MinValue;
    /// <summary>
    /// This list is replaced wholesale after adoption or removal, not edited in place. The
    /// add-phone button counts its enabled clients.
    /// </summary>
    private System.Collections.Generic.List<LocalManagement.Client> clientList = new System.Collections.Generic.List<LocalManagement.Client>();
    private readonly InkOnlineClient online = InkOnlineTrust.Create();
    /// <summary>
    /// Cancelled when the form closes.
    /// </summary>
    private readonly System.Threading.CancellationTokenSource onlineLifetime = new System.Threading.CancellationTokenSource();
    private readonly InkButton purchaseLink = new InkButton();
    /// <summary>
    /// Initial and maximum count of 1, so at most one holder at a time.
    /// </summary>
    private readonly System.Threading.SemaphoreSlim updateChecks = new System.Threading.SemaphoreSlim(1, 1);
    private readonly LinkLabel usageNoticeLink = new LinkLabel();
    private readonly InkUsbConnection usbConnection = new InkUsbConnection();
    private readonly ComboBox usbTransportChoice = new ComboBox();
    private readonly Label usbTransportStatus = new Label();
    private readonly InkButton boxView = new InkButton();
    private readonly InkButton droneView = new InkButton();
    private readonly InkButton acTile = new InkButton();
    private readonly InkButton ets2Tile = new InkButton();
    private readonly InkButton libraryNav = new InkButton();
    private readonly InkButton photoView = new InkButton();
    private readonly InkButton gameTile = new InkButton();
    private readonly InkButton supportNav = new InkButton();
    private readonly InkButton authorNav = new InkButton();
    private readonly Panel libraryPage = new Panel();
    private readonly Panel workPage = new Panel();
    private readonly InkCard modeStrip = new InkCard();
    private readonly Label workspaceTitle = new Label();
    private readonly Label workspaceSubtitle = new Label();
    private readonly Label modeDescription = new Label();
    private string workspace = "library";
    private readonly InkButton copyUsbAddress = new InkButton();
    /// <summary>
    /// signal lets another process ask this window to appear, and the timer tests it without
    /// blocking. renderOnly sets preview, which hides the tray icon, lets the window close
    /// normally, skips the Shown startup work and makes every ButtonAt click do nothing.
    /// </summary>
    public InkMainForm(System.Threading.EventWaitHandle signal, bool renderOnly = false)
    {
        showEvent = signal;
        preview = renderOnly;
        Text = "INK 电脑助手";
        ClientSize = new Size(1040, 700);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        // The minimum scroll size equals the client size, so the layout scrolls instead of
        // clipping when the visible area is smaller.
        AutoScroll = true; AutoScrollMinSize = ClientSize;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(15, 18, 24);
        ForeColor = Color.FromArgb(232, 239, 249);
        Font = new Font("Microsoft YaHei UI", 10);
        AutoScaleMode = AutoScaleMode.Dpi;
        DoubleBuffered = true;
        AddLabel("INK", 28, 18, 100, 48, 30, Yellow, true);
        AddLabel("电脑助手", 132, 25, 220, 30, 16, ForeColor, true);
        ButtonAt(access, "权限状态 · 查看 / 激活", 356, 20, 228, 38, async delegate { ShowAccess(); });
        access.ForeColor = Yellow;
        access.AccessibleDescription = "查看免费与高级权限的区别，输入激活码";
        updateLink = new LinkLabel { Text = InkProduct.ReleaseLabel + "\n检查更新", Location = new Point(598, 20), Size = new Size(242, 45), LinkColor = Muted, ActiveLinkColor = Yellow, AccessibleName = "检查 INK 更新" };
        updateLink.LinkClicked += delegate { ShowOnlineUpdate(); };
        Controls.Add(updateLink);
        LabelAt(accessSummary, 32, 69, 800, 22, 10, Muted, false); accessSummary.Text = "局域网取景 · 体感运镜 · 拍照与录像";
        LabelAt(steps, 32, 94, 800, 26, 10, Muted, false); steps.Text = "1  准备电脑     →     2  连接手机     →     3  开始取景";
        InkCard panel = new InkCard();
        panel.Location = new Point(28, 132); panel.Size = new Size(804, 338); panel.BackColor = Card;
        Controls.Add(panel);
        LabelAt(status, 50, 153, 760, 42, 22, ForeColor, true); status.Text = "让手机连上这台电脑";
        LabelAt(detail, 51, 213, 755, 96, 12, Muted); detail.Text = "先让 INK 准备好电脑，再按提示打开手机上的 INK。\n游戏、网络和连接服务会自动检查。";
        LabelAt(network, 51, 308, 754, 37, 10, Muted);
        // Max length 4 matches the four-digit pairing code.
        pin.SetBounds(51, 354, 145, 43); pin.MaxLength = 4;
        pin.Font = new Font("Consolas", 20);
        pin.TextAlign = HorizontalAlignment.Center;
        pin.AccessibleName = "手机上显示的四位配对码";
        pin.BackColor = BackColor; pin.ForeColor = ForeColor;
        pin.BorderStyle = BorderStyle.FixedSingle;
        // Enter pairs only when the pair button is enabled. SuppressKeyPress keeps the Enter key
        // from also reaching the text box.
        pin.KeyDown += async delegate(object sender, KeyEventArgs e) {
            if (e.KeyCode == Keys.Enter && pair.Enabled) { e.SuppressKeyPress = true; await Pair(); }
        };
        Controls.Add(pin);
        ButtonAt(pair, "确认配对并继续", 211, 354, 220, 43, Pair);
        pair.BackColor = Yellow; pair.ForeColor = Color.FromArgb(23, 27, 34);
        LabelAt(paired, 51, 409, 510, 32, 10, Muted);
        ButtonAt(connect, "一键连接", 51, 398, 270, 46, Primary);
        connect.BackColor = Yellow; connect.ForeColor = Color.FromArgb(23, 27, 34); connect.Font = new Font(Font, FontStyle.Bold);
        // While a question is pending, this button answers No instead of rechecking.
        ButtonAt(reconnect, "重新检查", 337, 398, 172, 46, async delegate { if (pendingChoice != null) { pendingChoice.TrySetResult(false); } else { await Connect(true); } });
        ButtonAt(disconnect, "断开连接", 51, 398, 210, 46, Disconnect);
        // Several buttons share the position at 536,398 and some share 51,398, so UpdateControls
        // has to toggle their visibility by page.
        ButtonAt(diagnose, "提交问题报告", 536, 398, 230, 46, async delegate { ShowOnlineSupport(); });
        ButtonAt(help, "手机找不到电脑？", 536, 398, 230, 46, async delegate { ShowPhoneHelp(); });
        ButtonAt(addPhone, "输入新配对码", 275, 398, 230, 46, async delegate {
            // Clearing problem and setting manualPair before rendering makes the status go back to
            // the pairing view from the current engine state.
            manualPair = true; problem = null;
            UpdateConnectionStatus(clientList.Count(x => x.Enabled), false, engine.Status, engine.Detail);
        });
        ButtonAt(cancel, "停止本轮准备", 536, 398, 230, 46, async delegate {
            // Only a flag is set and any pending question is answered No. System operations
            // already running are left to finish.
            InkHelper.CancelRequested = true;
            if (pendingChoice != null) { pendingChoice.TrySetResult(false); }
            detail.Text = "已请求停止。正在执行的系统操作会保留到结束，不强行中止写入。";
        });
        ButtonAt(desktopView, "横屏桌面", 536, 398, 112, 46, delegate { return SelectWorkspaceMode(true, false); });
        hints.SetToolTip(desktopView, "查看电脑桌面；手机连接后自动进入横屏。无需启动游戏。");
        ButtonAt(headView, "头瞄", 654, 398, 112, 46, delegate { return SelectWorkspaceMode(false, true); });
        hints.SetToolTip(headView, "把手机放在显示器旁，前置相机跟随头部。仅传姿态，不传视频。");
        // Must run after every control inside the card has been added and before the controls
        // below it, because it only moves controls whose bounds lie inside the panel at this
        // moment.
        GroupIntoPanel(panel);
        ButtonAt(more, "更多", 28, 490, 92, 34, async delegate { ShowMore(); });
        ButtonAt(gpuCompatibility, "显卡兼容 · 关闭", 132, 490, 222, 34, async delegate { ShowGpuCompatibility(); });
        LabelAt(gpuHint, 370, 485, 462, 44, 9, Muted, false);
        
        LabelAt(number, 32, 533, 800, 22, 8, Muted);
        number.Text = preview ? "界面预览 · 非真实设备状态 · 仅限单人 / 离线摄影" : "仅限单人 / 离线摄影。关闭窗口后留在托盘。";
        
        BuildWorkspace(panel);
        BuildUsbControls();
        string icon = System.IO.Path.Combine(Paths.Root, "ink.ico");
        if (System.IO.File.Exists(icon)) {
            // The icon loaded from the file is cloned so the using block can dispose the original.
            // Without the file, the executable's own icon is used, or the default application icon
            // if that is null.
            using (var branded = new Icon(icon, new Size(32, 32))) { Icon = (Icon)branded.Clone(); }
        } else {
            Icon = Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath) ?? SystemIcons.Application;
        }
        ShowIcon = true;
        ShowInTaskbar = true;
        tray.Icon = Icon;
        tray.Text = "INK 电脑助手";
        tray.Visible = !preview;
        ContextMenuStrip menu = new ContextMenuStrip();
        menu.Items.Add("显示 INK 电脑助手", null, delegate { ShowMe(); });
        menu.Items.Add("断开连接", null, async delegate { if (!exiting) { await Disconnect(); } });
        menu.Items.Add("退出 INK 电脑助手", null, async delegate { await Exit(null); });
        tray.ContextMenuStrip = menu;
        tray.DoubleClick += delegate { ShowMe(); };
        // A close by the user hides the window to the tray unless quit is set or the form is a
        // preview. Other close reasons, such as shutdown, go through.
        FormClosing += delegate(object sender, FormClosingEventArgs e) { if (!quit && !preview && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); } };
        FormClosed += delegate { tray.Visible = false; tray.Dispose(); hints.Dispose(); };
        FormClosed += delegate { onlineLifetime.Cancel(); };
        timer.Interval = 1500;
        // Each tick checks the show signal without waiting, refreshes the entitlement time, queues
        // update and release-note checks, then awaits Poll.
        timer.Tick += async delegate
        {
            if (showEvent != null && showEvent.WaitOne(0)) { ShowMe(); }
            UpdateEntitlementTime();
            QueueRequiredUpdate();
            QueueInstalledReleaseNotes();
            await Poll();
        };
        Activated += delegate { QueueRequiredUpdate(); QueueInstalledReleaseNotes(); };
        // Startup work runs only outside preview, and the timer starts only after it finishes.
        // Failures in the audio read and in game discovery are swallowed so they never stop the
        // timer from starting; the audio read's result is discarded.
        Shown += async delegate
        {
            if (!preview) {
                ShowUsageNotice(true);
                StartOnlineChecks();
                releaseNotesStarted = true;
                BeginInvoke((Action)QueueInstalledReleaseNotes);
                try { await System.Threading.Tasks.Task.Run(delegate { return InkAudioDiagnostic.Read(Paths.Root, DateTime.UtcNow); }); }
                catch { }
                number.Text = await System.Threading.Tasks.Task.Run(delegate { return SafeNumber(); }) + " · 仅限单人 / 离线摄影。关闭窗口后留在托盘。";
                try
                {
                    var games = await System.Threading.Tasks.Task.Run(delegate { return InkConnectionGame.Discover(); });
                    // The welcome text is replaced only if the page is still welcome and
                    // desktop-only mode is off when discovery returns.
                    if (page == "welcome" && !desktopOnly && games.Count > 0) { detail.Text = "已找到地平线6。点击下面的按钮，INK 会准备好连接。\n之后只需要在手机上打开 INK，按提示配对。"; }
                }
                catch { }
                timer.Start();
            }
        };
        UpdateControls();
    }

    private static string SafeNumber()
    {
        // Reading TestNumber may throw, and the fallback text keeps the label filled either way.
        try { return "测试编号：" + LicensedRuntime.TestNumber; } catch { return "测试编号：暂不可用，请查看诊断"; }
    }

    /// <summary>
    /// Moves every top-level control whose bounds lie fully inside the panel into it, converting
    /// form coordinates to panel coordinates. Example: pin at (51,354) with the panel at (28,132)
    /// ends up at (23,222). ToArray takes a snapshot first, because adding a control to the panel
    /// removes it from the form's collection during the loop.
    /// </summary>
    private void GroupIntoPanel(Panel panel)
    {
        foreach (Control child in Controls.Cast<Control>().Where(c => c != panel && panel.Bounds.Contains(c.Bounds)).ToArray())
        {
            Point p = new Point(child.Left - panel.Left, child.Top - panel.Top);
            panel.Controls.Add(child); child.Location = p;
        }
    }

    /// <summary>
    /// Labels are always added to the form itself; GroupIntoPanel moves them into the card later.
    /// The font reuses the form's family with the given size.
    /// </summary>
    private void LabelAt(Label l, int x, int y, int w, int h, float size, Color color, bool bold = false)
    {
        l.SetBounds(x, y, w, h);
        l.Font = new Font(Font.FontFamily, size, bold ? FontStyle.Bold : FontStyle.Regular);
        l.ForeColor = color; Controls.Add(l);
    }

    private void AddLabel(string text, int x, int y, int w, int h, float size, Color color, bool bold = false)
    {
        Label l = new Label { Text = text };
        LabelAt(l, x, y, w, h, size, color, bold);
    }
    /// <summary>
    /// Every button gets the same flat style and click guard. Nothing runs in preview or while
    /// exiting. Otherwise a click runs when nothing is busy and no flow is active, when it is
    /// cancel during an active flow, or when it is connect or reconnect while a question is
    /// pending.
    /// </summary>
    private void ButtonAt(Button b, string text, int x, int y, int w, int h, Func<System.Threading.Tasks.Task> action)
    {
        b.Text = text; b.AccessibleName = text; b.SetBounds(x, y, w, h); b.FlatStyle = FlatStyle.Flat;
        b.FlatAppearance.BorderSize = 0; b.BackColor = Color.FromArgb(35, 44, 58); b.ForeColor = ForeColor; b.Cursor = Cursors.Hand;
        b.Click += async delegate
        {
            if (!preview && !exiting && (((b == cancel) && connectionFlow.Active) || (pendingChoice != null && (b == connect || b == reconnect)) || (!busy && !connectionFlow.Active))) { await action(); }
        };
        Controls.Add(b);
    }

    private void UpdateControls()
    {
        RefreshUsbStatus();
        bool waiting = pendingChoice != null;
        // idle requires no pending question, no busy work, no active flow, no exit in progress,
        // and either no required update or an update session in progress. Example: UpdateRequired
        // true with UpdateSessionBusy false makes idle false.
        bool idle = !waiting && !busy && !connectionFlow.Active && !exiting && (!UpdateRequired || UpdateSessionBusy);
        desktopView.Visible = page != "question" && page != "preparing"; desktopView.Enabled = idle;
        headView.Visible = page != "question" && page != "preparing"; headView.Enabled = idle;
        pin.Visible = pair.Visible = page == "pair";
        paired.Visible = page == "pair";
        pin.Enabled = !exiting;
        // Pairing also needs a connection to have been requested, a ready admin and no pending
        // account adoption.
        pair.Enabled = idle && requested && admin.Ready && !adoptionNeeded;
        // With a required update, connect stays enabled only to answer a pending question. On the
        // preparing page it is disabled unless a question is waiting.
        connect.Visible = page == "welcome" || page == "problem" || page == "question" || page == "preparing" || page == "access"; connect.Enabled = (!UpdateRequired || waiting) && (waiting || (idle && page != "preparing"));
        reconnect.Visible = page == "problem" || page == "question" || (jointAttention && (page == "phone" || page == "connected")); reconnect.Enabled = (!UpdateRequired || waiting) && (waiting || idle);
        disconnect.Visible = page == "phone" || page == "connected"; disconnect.Enabled = idle && requested;
        help.Visible = page == "pair" || (page == "phone" && !jointAttention); help.Enabled = idle;
        diagnose.Visible = page == "problem" || (jointAttention && (page == "phone" || page == "connected")); diagnose.Enabled = idle;
        diagnose.Text = "提交问题报告";
        addPhone.Visible = page == "phone" && !jointAttention; addPhone.Enabled = idle && admin.Ready;
        cancel.Visible = page == "preparing" && connectionFlow.Active; cancel.Enabled = true;
        // The GPU label is re-read from disk on every refresh.
        more.Enabled = idle; gpuCompatibility.Enabled = idle; PresentGpuCompatibility(InkGpuCompatibility.Read(Paths.Root), engine.HasStream, engine.GpuCompatibilityForService);
        lan.Enabled = idle; settings.Enabled = idle; uninstall.Enabled = idle;
        
        credentials.Enabled = idle && requested && (admin.Ready || adoptionNeeded);
        devices.Enabled = idle && admin.Ready;
        network.Visible = page == "pair" || page == "phone" || page == "connected";
        // Connect text is set here only for three pages. On other pages it keeps whatever was set
        // last, such as AskToContinue's text on the question page.
        if (page == "welcome") { connect.Text = "一键连接"; }
        else if (page == "preparing") { connect.Text = "正在准备，请稍候…"; }
        else if (page == "problem" && problem != null) { connect.Text = problem.Button; }
        reconnect.Text = (waiting) ? "暂不处理" : "重新检查";
        UpdateWorkspace(idle);
    }

    /// <summary>
    /// A pending question is answered Yes first. Otherwise, after the version check, it runs the
    /// access action, a plain start in the current mode, or the action named by the current
    /// problem. Unknown actions reconnect with a recheck, as authorize does after setting
    /// elevatedGameCheck.
    /// </summary>
    private async System.Threading.Tasks.Task Primary()
    {
        if (pendingChoice != null) { pendingChoice.TrySetResult(true); return; }
        if (!RequireCurrentVersion()) { return; }
        if (page == "access") { await HeadAccessAction(); return; }
        if (problem == null)
        {
            if (droneMode) { await Connect(false); }
            else { await StartModeTarget(desktopOnly, headTracking, boxMode, false); }
            return;
        }
        switch (problem.Action)
        {
            case "account":
                // ShowCredentials is modal, so the check after it sees the result of any adoption
                // done in the dialog.
                ShowCredentials(); if (admin.Ready && !adoptionNeeded) { problem = null; await Connect(false); }
                break;
            case "repair":
                await RepairProgram(); break;
            case "security":
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("windowsdefender:") { UseShellExecute = true }); break;
            case "report":
                OpenDiagnostics(); break;
            case "details":
                ShowProblemDetails(); break;
            case "choose":
                // The settings dialog runs first, then a fresh connect uses whatever game choice
                // it saved.
                ShowSettings(); await Connect(false); break;
            case "authorize":
                elevatedGameCheck = true; await Connect(true); break;
            default:
                await Connect(true); break;
        }
    }
    internal static string ModeSwitchMessage(bool desktop)
    {
        return "切换到" + (desktop ? "横屏桌面" : "手机摄影") + "需要重新连接手机。\n\n如正在录像，请先在手机结束录像，确认保存完成后再继续。\n配对会保留，游戏不会关闭。手机需返回电脑列表，重新选择这台电脑。\n\n已确认录像保存，断开并切换？";
    }

    private System.Threading.Tasks.Task StartMode(bool desktop, bool head = false) { return StartModeTarget(desktop, head, false, false); }
    /// <summary>
    /// Refuses drone while AC is selected, and with ETS2 selected it refuses anything that is not
    /// desktop and not plain head tracking. Drone requests, or any request while drone mode is on,
    /// go to SelectWorkspaceModeTarget. If something is already requested, prepared or streaming,
    /// the same mode only gets an info box; a different mode asks, disconnects, and continues only
    /// if nothing remains requested, prepared or streaming and no problem was recorded.
    /// </summary>
    private async System.Threading.Tasks.Task StartModeTarget(bool desktop, bool head, bool box, bool drone = false)
    {
        if ((drone && InkACDevelopment.Selected) || (InkETS2Development.Selected && !desktop && (!head || box || drone))) { return; }
        if (drone || droneMode) { await SelectWorkspaceModeTarget(desktop, head, box, drone); return; }
        if (busy || connectionFlow.Active || preview || exiting) { return; }
        if (!RequireCurrentVersion()) { return; }
        if (!desktop && InkACDevelopment.Selected) { if (!RequireACEntry(head)) { return; } }
        else if (head && !RequireHeadEntry()) { return; }
        if (box && !RequireBoxEntry()) { return; }
        if (requested || engine.Prepared || engine.HasStream)
        {
            if (desktopOnly == desktop && headTracking == head && boxMode == box && droneMode == drone) { MessageBox.Show(this, "电脑已在" + (drone ? "无人机" : box ? "VR 双眼" : head ? "头瞄" : desktop ? "横屏桌面" : "竖屏运镜") + "模式。在手机连接这台电脑即可。", "INK"); return; }
            // The drone, VR and head prompts reuse the photography message and swap in the mode
            // name by string replacement. The replaced phrase must therefore stay in
            // ModeSwitchMessage's text, or those prompts will name the wrong mode.
            string prompt = drone
                ? ModeSwitchMessage(false).Replace("切换到手机摄影", "切换到无人机")
                : box ? ModeSwitchMessage(false).Replace("切换到手机摄影", "切换到 VR 双眼")
                : head ? ModeSwitchMessage(false).Replace("切换到手机摄影", "切换到头瞄")
                : ModeSwitchMessage(desktop);
            if (MessageBox.Show(this, prompt, "切换连接方式", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) { return; }
            await DisconnectCore();
            if (requested || engine.Prepared || engine.HasStream || problem != null) { return; }
        }
        // The new mode flags are committed only after every check and any disconnect have passed,
        // then Connect(false) starts.
        desktopOnly = desktop; headTracking = head; boxMode = box; droneMode = drone; problem = null; page = "welcome"; workspace = desktop ? "desktop" : "game";
        await Connect(false);
    }
    /// <summary>
    /// Only one question may be open at a time; a second call throws. The caller waits until the
    /// primary button sets true or reconnect or cancel sets false. The finally always clears
    /// pendingChoice and moves to the preparing page, even if the wait faulted.
    /// </summary>
    internal async System.Threading.Tasks.Task<bool> AskToContinue(string title, string explanation)
    {
        if (pendingChoice != null) { throw new InvalidOperationException("已有待处理的确认。"); }
        System.Threading.Tasks.TaskCompletionSource<bool> source = new System.Threading.Tasks.TaskCompletionSource<bool>();
        pendingChoice = source;
        page = "question"; status.Text = title; detail.Text = explanation; connect.Text = "暂时关闭并继续";
        UpdateControls();
        try { return await source.Task; }
        finally { pendingChoice = null; page = "preparing"; UpdateControls(); }
    }

    private void ShowProblemDetails()
    {
        ShowHelpCenter();
    }

    private void ShowPhoneHelp()
    {
        // With USB selected, only the USB instructions are shown.
        if (UsbSelected) { MessageBox.Show(this, UsbInstructions, "USB网络连接"); return; }
        Form dialog = Dialog("让手机找到这台电脑", 700, 345);
        using (dialog)
        {
            dialog.Controls.Add(new Label { Text = "1. 手机连接家里的 Wi-Fi，电脑接同一路由器的 Wi-Fi 或网线。\n2. 手机上允许 INK 访问“本地网络”。\n3. 手机列表找不到时，点添加电脑，填写下方 IP。\n\n" + LocalAddresses() + "\n\n若使用 VPN / 组网软件，请先在该软件中允许局域网访问。\n发现软件存在，不等于已证明它在拦截，INK 不会随意关闭网卡。", Location = new Point(24, 24), Size = new Size(650, 242) });
            Button troubleshoot = new Button { Text = "让 INK 重新检查连接", Location = new Point(24, 279), Size = new Size(245, 42) };
            // The dialog is closed before Connect(true) is awaited, so the recheck runs with the
            // modal dialog gone.
            troubleshoot.Click += async delegate { dialog.Close(); await Connect(true); };
            dialog.Controls.Add(troubleshoot);
            ThemeDialog(dialog);
            dialog.ShowDialog(this);
        }
    }

    private void ShowMore()
    {
        using (Form dialog = CreateMoreDialog())
        {
            dialog.ShowDialog(this);
        }
    }

    private void ShowAccess()
    {
        using (Form dialog = CreateAccessDialog())
        {
            dialog.ShowDialog(this);
        }
    }
}
