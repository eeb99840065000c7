/*
 * Builds and refreshes the main window's workspace: the left navigation, the game library tiles,
 * the game work page with its mode strip and connection panel, and the Wi-Fi/USB transport picker.
 * BuildWorkspace runs once, moves existing controls into libraryPage, workPage and the passed
 * session panel, and sets workspaceBuilt. UpdateWorkspace does nothing before that; afterwards it
 * re-derives visibility, text, highlight colours and layout from the shared fields workspace,
 * page, desktopOnly, headTracking, boxMode, droneMode and the selected game. Game and mode
 * selection change those fields directly only while no connection is requested, prepared or
 * streaming; otherwise they refuse or hand over to StartModeTarget. USB preparation runs the
 * connection's own preparation, then an elevated PowerShell script if its rules are still not
 * ready.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed partial class InkMainForm : Form
{
    /// <summary>
    /// Returns whether a mode change may go ahead. If drone mode is being left or entered while a
    /// connection is requested, prepared or streaming, a modal dialog is shown and the change is
    /// refused. Otherwise, entering drone still needs ConfirmDroneSelection, and any other target
    /// passes straight through.
    /// </summary>
    private bool AllowDroneModeChange(bool desktop, bool head, bool box, bool targetDrone)
    {
        if ((droneMode || targetDrone) && (requested || engine.Prepared || engine.HasStream))
        {
            // The using block disposes the dialog once ShowDialog returns, because a modal form is
            // not disposed on close.
            using (Form dialog = CreateDroneModeSwitchDialog(desktop, head, box, targetDrone)) dialog.ShowDialog(this);
            return false;
        }
        return !targetDrone || ConfirmDroneSelection();
    }

    /// <summary>
    /// Index 1 is the second item added in BuildUsbControls, the USB network entry; index 0 is
    /// Wi-Fi / LAN.
    /// </summary>
    private bool UsbSelected { get { return usbTransportChoice.SelectedIndex == 1; } }
    /// <summary>
    /// Gives an address only when the connection is Ready and not waiting on a delayed check;
    /// otherwise an empty string, which callers test with Length &gt; 0.
    /// </summary>
    private string CurrentUsbAddress { get { return usbConnection.State == InkUsbConnection.Status.Ready && !usbConnection.CheckDelayed ? usbConnection.Address : ""; } }
    /// <summary>
    /// Three-line phone instructions: the middle line shows the confirmed address, or asks for the
    /// PC-side USB setup to be finished first when the address is empty.
    /// </summary>
    private string UsbInstructions { get { return "手机开启个人热点的 USB 连接，保持数据线连接。\n" + (CurrentUsbAddress.Length > 0 ? "手机 INK 首页点 USB，填写电脑 USB 地址：" + CurrentUsbAddress : "尚未确认当前 USB 地址，请先完成电脑 USB 连接准备。") + "\n连接后按手机提示开始取景。"; } }

    /// <summary>
    /// Index 0 is set before the SelectedIndexChanged handler is attached, so this setup does not
    /// trigger a refresh; the one explicit RefreshUsbStatus call at the end then matches the status
    /// label to the initial Wi-Fi choice.
    /// </summary>
    private void BuildUsbControls()
    {
        usbTransportChoice.DropDownStyle = ComboBoxStyle.DropDownList;
        usbTransportChoice.Items.AddRange(new object[] { "Wi-Fi / 局域网", "USB 网络（备用）" });
        usbTransportChoice.SelectedIndex = 0;
        usbTransportChoice.SetBounds(808, 76, 206, 30);
        usbTransportChoice.AccessibleName = "连接方式";
        Controls.Add(usbTransportChoice);
        usbTransportStatus.SetBounds(810, 108, 220, 20);
        usbTransportStatus.ForeColor = Muted;
        usbTransportStatus.Font = new Font(Font.FontFamily, 8F);
        Controls.Add(usbTransportStatus);
        accessSummary.Width = 300;
        usbTransportChoice.SelectedIndexChanged += delegate { RefreshUsbStatus(); };
        // The USB connection lives as long as the form and is disposed when the form closes.
        FormClosed += delegate { usbConnection.Dispose(); };
        RefreshUsbStatus();
    }

    /// <summary>
    /// Progress text from the connection goes into the detail label, and preparation is told to
    /// stop when the app is exiting or the helper reports cancellation. If the rules are still not
    /// ready, the helper script runs elevated; the runas verb needs UseShellExecute. In the shown
    /// code this method either returns true or throws; it never returns false.
    /// </summary>
    private async Task<bool> PrepareUsbNetwork()
    {
        SetStatus("正在准备 USB 连接", Yellow);
        await usbConnection.PrepareAsync(Paths.Root, delegate(string text) { TextIfChanged(detail, text); }, delegate { return exiting || InkHelper.CancelRequested; });
        if (!usbConnection.RulesReady(Paths.Root))
        {
            TextIfChanged(detail, "请允许 Windows 为这部 iPhone 准备 USB 连接规则。电脑上网优先保留原宽带，画面只允许从 USB 地址连接。");
            // Each value passes through QuoteArgument, so an empty value leaves its switch without
            // an argument.
            string args="-NoProfile -ExecutionPolicy Bypass -File \""+Path.Combine(Paths.Root,"scripts\\assistant_allow_usb_network.ps1")+"\" -AdapterId "+QuoteArgument(usbConnection.Selected.Id)+" -LocalAddress "+QuoteArgument(usbConnection.Address)+" -PhoneAddress "+QuoteArgument(usbConnection.Selected.Phone);
            // Success requires both a zero exit code and a second RulesReady check; a script that
            // exits 0 without creating the rules still fails.
            if (await InkHelper.Run(new ProcessStartInfo(Paths.PowerShell,args){UseShellExecute=true,Verb="runas",WindowStyle=ProcessWindowStyle.Hidden},"准备 INK USB 网络",120000)!=0 || !usbConnection.RulesReady(Paths.Root))
            {
                throw new IOException("[USB_SERVICE_ROUTE] USB 网络规则未准备完成，请查看 state/usb-network-setup.json 后重试。");
            }
        }
        return true;
    }

    /// <summary>
    /// Convert.ToString turns null into an empty string, which gives "". Embedded double quotes are
    /// removed, not escaped: ab"c becomes "abc".
    /// </summary>
    private static string QuoteArgument(object value)
    {
        string text = Convert.ToString(value);
        return string.IsNullOrEmpty(text) ? "" : "\"" + text.Replace("\"", "") + "\"";
    }

    /// <summary>
    /// Refresh runs first so every state read below is current. The picker is locked while busy,
    /// while a connection flow is active, while a connection is requested or while exiting, so the
    /// transport cannot change mid-connection.
    /// </summary>
    private void RefreshUsbStatus()
    {
        usbConnection.Refresh();
        accessSummary.Text = UsbSelected ? "USB取景 · 体感运镜 · 拍照与录像" : "局域网取景 · 体感运镜 · 拍照与录像";
        usbTransportChoice.Enabled = !busy && !connectionFlow.Active && !requested && !exiting;
        // The Ready branch checks its states in a fixed order: delayed check, phone closed, video
        // ready, phone confirmed, any observation, then waiting. A closed phone therefore reports
        // as closed even if video had been ready.
        if (!UsbSelected)
            usbTransportStatus.Text = "沿用原局域网画质设置";
        else if (usbConnection.State == InkUsbConnection.Status.Ready)
            usbTransportStatus.Text = usbConnection.CheckDelayed ? "USB 状态待确认" : usbConnection.PhoneClosed ? "手机已退出 · 等待重新取景":usbConnection.PhoneVideoReady ? "USB 手机取景已连接" : usbConnection.PhoneConfirmed ? "USB 手机已响应 · 正在准备" : usbConnection.PhoneObservation != null ? "USB 手机状态待确认" : "电脑 USB 已准备 · 等待手机";
        else usbTransportStatus.Text = usbConnection.State == InkUsbConnection.Status.Connecting ? "正在准备 USB 网络" : usbConnection.State == InkUsbConnection.Status.NeedsRepair ? "USB连接需检查 · 请重连" : "USB摄影 · 首测1440p / 150";
    }

    /// <summary>
    /// Adding the child to the new parent's Controls takes it away from its previous parent; the
    /// bounds are then relative to the new parent.
    /// </summary>
    private void MoveTo(Control child, Control parent, int x, int y, int w, int h) { parent.Controls.Add(child); child.SetBounds(x, y, w, h); }

    /// <summary>
    /// Removes and disposes every top-level label except the five that are reused, then lays out
    /// the side navigation, the library page and the work page. The given session panel becomes the
    /// connection area inside workPage.
    /// </summary>
    private void BuildWorkspace(Panel oldSession)
    {
        // ToArray takes a snapshot so labels can be removed without changing the collection being
        // enumerated.
        foreach (Label label in Controls.OfType<Label>().Where(l => l != accessSummary && l != steps && l != gpuHint && l != number && l != updateLink).ToArray()) { Controls.Remove(label); label.Dispose(); }
        steps.Visible = false;
        AddLabel("INK", 26, 22, 148, 55, 31, Yellow, true);
        AddLabel("电脑助手", 27, 77, 144, 30, 12, Muted);
        ButtonAt(libraryNav, "游戏库", 20, 153, 152, 48, delegate { ShowLibrary(); return Task.FromResult(0); });
        MoveTo(desktopView, this, 20, 213, 152, 48);
        desktopView.Text = "横屏桌面"; hints.SetToolTip(desktopView, "独立免费功能 · 不需要启动或选择游戏");
        AddLabel("无需游戏 · 免费", 29, 266, 150, 25, 9, Muted);
        ButtonAt(supportNav, "帮助与诊断", 20, 531, 152, 42, delegate { ShowHelpCenter(); return Task.FromResult(0); });
        MoveTo(more, this, 20, 583, 152, 40); more.Text = "设置与工具";
        ButtonAt(authorNav, "联系作者", 20, 635, 152, 42, delegate { ShowAuthor(); return Task.FromResult(0); });
        StyleAuthorButton(authorNav);
        BuildPurchaseEntry();
        BuildUsageNoticeEntry();
        MoveTo(access, this, 534, 26, 248, 40);
        MoveTo(updateLink, this, 803, 25, 214, 48);
        MoveTo(accessSummary, this, 220, 79, 300, 44); accessSummary.Font=new Font(Font.FontFamily,9F);
        BuildEntitlementTime();
        MoveTo(number, this, 220, 670, 792, 22);
        libraryPage.SetBounds(220, 132, 792, 516); libraryPage.BackColor = BackColor; Controls.Add(libraryPage);
        Label libraryTitle = new Label { Text = "你的游戏", Font=new Font(Font.FontFamily,26F,FontStyle.Bold), ForeColor=ForeColor, Bounds=new Rectangle(0,0,760,51) };
        // ButtonAt first places each tile on the form; the following MoveTo moves it into
        // libraryPage.
        ButtonAt(gameTile, "地平线6", 0, 100, 386, 290, delegate { SelectGame(false,false); return Task.FromResult(0); });
        MoveTo(gameTile, libraryPage, 0, 100, 386, 290); gameTile.Font = new Font(Font.FontFamily, 18F, FontStyle.Bold); gameTile.ForeColor = ForeColor; gameTile.BackColor = Card;
        ButtonAt(acTile, "Assetto Corsa · 神力科莎", 406, 100, 386, 290, delegate { SelectGame(true,false); return Task.FromResult(0); });
        MoveTo(acTile, libraryPage, 406, 100, 386, 290); acTile.Font = new Font(Font.FontFamily, 16F, FontStyle.Bold); acTile.ForeColor = ForeColor; acTile.BackColor = Card;
        gameTile.GameArtwork = LoadGameArtwork("fh6"); gameTile.GameCaption = "手机摄影 · 无人机 · 头瞄 · VR";
        acTile.GameArtwork = LoadGameArtwork("ac"); acTile.GameCaption = "手机摄影 · 第一人称头瞄";
        ButtonAt(ets2Tile, "欧洲卡车模拟 2", 538, 100, 254, 290, delegate { SelectGame(false,true); return Task.FromResult(0); });
        MoveTo(ets2Tile, libraryPage, 538, 100, 254, 290); ets2Tile.Font = new Font(Font.FontFamily, 14F, FontStyle.Bold); ets2Tile.ForeColor = ForeColor; ets2Tile.BackColor = Card;
        ets2Tile.GameArtwork = LoadGameArtwork("ets2"); ets2Tile.GameCaption = "头瞄 · 免费";
        // The FH6 and AC tiles are narrowed to the ETS2 width so that three tiles fit: x = 0, 269
        // and 538 at width 254 with 15 px gaps, and 538 + 254 = 792, the page width.
        gameTile.SetBounds(0, 100, 254, 290); gameTile.Font = ets2Tile.Font; acTile.SetBounds(269, 100, 254, 290); acTile.Text = "神力科莎 · AC";
        acTile.Font = ets2Tile.Font; gameTile.GameCaption = "摄影 · 无人机 · 头瞄 · VR";
        libraryPage.Controls.Add(libraryTitle);

        workPage.SetBounds(220, 132, 792, 516); workPage.BackColor = BackColor; Controls.Add(workPage);
        MoveTo(workspaceTitle, workPage, 0, 0, 792, 48); workspaceTitle.Font = new Font(Font.FontFamily, 25F, FontStyle.Bold); workspaceTitle.ForeColor = ForeColor;
        MoveTo(workspaceSubtitle, workPage, 2, 50, 786, 44); workspaceSubtitle.ForeColor = Muted; workspaceSubtitle.Font = new Font(Font.FontFamily, 9F);
        // The button positions set in this strip are only initial values; UpdateWorkspace re-lays
        // them out for each game.
        MoveTo(modeStrip, workPage, 0, 98, 592, 52); modeStrip.BackColor = Color.FromArgb(26,33,43);
        MoveTo(headView, modeStrip, 202, 4, 188, 44); headView.Font=new Font(Font.FontFamily,12F,FontStyle.Bold);
        ButtonAt(photoView, "手机摄影", 4, 102, 188, 44, delegate { return SelectWorkspaceMode(false, false); });
        MoveTo(photoView, modeStrip, 4, 4, 188, 44); photoView.Font = headView.Font;
        ButtonAt(boxView, "VR · 测试阶段", 404, 100, 188, 46, delegate { return SelectWorkspaceModeTarget(false,false,true); }); MoveTo(boxView, modeStrip, 400, 4, 188, 44); boxView.Font = headView.Font;
        ButtonAt(droneView, "无人机", 0, 0, 138, 44, delegate { return SelectWorkspaceModeTarget(false,false,false,true); }); MoveTo(droneView, modeStrip, 300, 4, 138, 44); droneView.Font=headView.Font;
        MoveTo(modeDescription, workPage, 606, 100, 186, 53); modeDescription.Font = new Font(Font.FontFamily, 10F); modeDescription.ForeColor = Muted;
        MoveTo(oldSession, workPage, 0, 169, 792, 277);
        MoveTo(status, oldSession, 23, 20, 744, 39); status.Font = new Font(Font.FontFamily, 20F, FontStyle.Bold);
        MoveTo(detail, oldSession, 24, 69, 741, 94); detail.Font = new Font(Font.FontFamily, 11F);
        MoveTo(photoScopeNotice, workPage, 2, 50, 786, 44); photoScopeNotice.Font=new Font(Font.FontFamily,11F); photoScopeNotice.ForeColor=Yellow;
        MoveTo(network, oldSession, 24, 166, 739, 32); network.Font=new Font(Font.FontFamily,9F);
        // Copies only a non-empty address. If the clipboard throws ExternalException, for example
        // when it is held by another process, the button text asks for a retry; UpdateWorkspace
        // sets it back to the normal label.
        ButtonAt(copyUsbAddress,"复制地址",649,149,116,30,delegate{string address=CurrentUsbAddress;if(address.Length>0)try{Clipboard.SetText(address);}catch(ExternalException){copyUsbAddress.Text="请重试";}return Task.FromResult(0);});
        MoveTo(copyUsbAddress, oldSession, 649, 149, 116, 30);
        MoveTo(pin, oldSession, 24, 161, 140, 40); MoveTo(pair, oldSession, 178, 161, 214, 42); MoveTo(paired, oldSession, 24, 215, 440, 36);
        MoveTo(connect, oldSession, 24, 212, 256, 44); MoveTo(disconnect, oldSession, 24, 212, 168, 44); MoveTo(reconnect, oldSession, 296, 212, 174, 44);
        ButtonAt(accessBack,"使用免费手机摄影",296,212,225,44,new Func<Task>(LeaveAccessNotice));MoveTo(accessBack,oldSession,296,212,225,44);
        MoveTo(addPhone,oldSession,210,212,220,44);
        // These three buttons share one rectangle.
        foreach (Button button in new Button[] { diagnose, help, cancel }) MoveTo(button, oldSession, 489, 212, 276, 44);
        MoveTo(gpuCompatibility, this, 220, 602, 226, 38); MoveTo(gpuHint, this, 464, 600, 548, 49);
        // workspaceBuilt is set last, so UpdateWorkspace stays inert until every control above
        // exists.
        BuildGuidance(); BuildBoxControls(); workspaceBuilt = true;
    }

    /// <summary>
    /// Loads the embedded resource Ink.Games.&lt;game&gt;.jpg and returns null if it is not found.
    /// The image is copied into a new Bitmap because an image made by Image.FromStream needs its
    /// stream kept open; the copy lets the stream and the source image be disposed here.
    /// </summary>
    private static Image LoadGameArtwork(string game)
    {
        using (Stream stream = typeof(InkMainForm).Assembly.GetManifestResourceStream("Ink.Games." + game + ".jpg"))
        {
            if (stream == null) return null;
            using (Image resource = Image.FromStream(stream)) return new Bitmap(resource);
        }
    }

    private void ShowLibrary() { workspace = "library"; UpdateControls(); }
    /// <summary>
    /// With both flags false this selects the FH6 tile. A game change is refused while a connection
    /// exists, but selecting the same game again is allowed. When idle, it resets to the welcome
    /// page and sets fixed defaults: ETS2 forces head tracking, AC forces photo mode. The flags
    /// must be set before OpenGameWorkspace, which reads InkETS2Development.Selected.
    /// </summary>
    private void SelectGame(bool ac, bool ets2=false)
    {
        if ((requested || engine.Prepared || engine.HasStream) && (InkACDevelopment.Selected != ac || InkETS2Development.Selected != ets2))
        { MessageBox.Show(this, "请先断开当前连接，再选择另一个游戏。", "切换游戏"); return; }
        InkACDevelopment.Selected = ac; InkETS2Development.Selected = ets2;
        if(ets2) DismissGuidance(false);
        if(!requested){RestoreAccessPage();problem=null;page="welcome";}
        if(ets2 && !requested){headTracking=true;boxMode=false;desktopOnly=false;droneMode=false;}
        if(ac) DismissGuidance(false);
        if(ac && !requested){headTracking=false;boxMode=false;desktopOnly=false;droneMode=false;}
        OpenGameWorkspace();
    }
    /// <summary>
    /// If a desktop-only connection is live, only the view switches to the game and desktop mode is
    /// kept. Otherwise desktop mode is dropped, with head tracking on only for ETS2.
    /// </summary>
    internal void OpenGameWorkspace()
    {
        if (desktopOnly && (requested || engine.Prepared || engine.HasStream)) { workspace = "game"; UpdateControls(); return; }
        if (desktopOnly) { desktopOnly=false;headTracking=InkETS2Development.Selected;boxMode=false;droneMode=false;SetWorkspaceWelcome(); }
        // Welcome text is rewritten only while idle on the welcome page, so status text from an
        // active flow is kept.
        if (!requested && page == "welcome") SetWorkspaceWelcome();
        workspace = "game"; UpdateControls();
    }


    private Task SelectWorkspaceMode(bool desktop, bool head) { return SelectWorkspaceModeTarget(desktop, head, false); }
    /// <summary>
    /// Text is chosen in this order: ETS2, then AC, then drone, then the generic mode text.
    /// Desktop-only mode skips both game-specific branches.
    /// </summary>
    private void SetWorkspaceWelcome()
    {
        if(InkETS2Development.Selected && !desktopOnly)
        {
            SetStatus("欧卡 2 · 免费头瞄", ForeColor); detail.Text="先连接 INK，再启动欧卡 2，进入单人模式的第一人称驾驶舱。\n手机竖放在显示器旁，前置摄像头朝向你；连接后坐正并回正。\nCtrl+Alt+C 回正，Ctrl+Alt+P 暂停 / 继续。";
            return;
        }
        if(InkACDevelopment.Selected && !desktopOnly)
        {
            SetStatus(headTracking?"AC · 第一人称头瞄":"AC · 手机摄影",ForeColor);
            detail.Text=headTracking?"手机固定在显示器旁，前置摄像头朝向你。\nAC 切到第一人称驾驶位，在手机连接后坐正并点回正。\nCtrl+Alt+C 回正，Ctrl+Alt+P 暂停 / 继续。":"打开 AC 游戏或回放，启用 INK AC Camera。\n手机连接后可六轴运镜、拍照和录像，暂停回放也可运镜。";
            return;
        }
        if (droneMode) { SetStatus("无人机 · 横屏追车", ForeColor); detail.Text = "请先退出游戏，点击“开始连接”准备无人机，再进入单人模式。\n切换摄影或头瞄前，请先断开连接并退出游戏。"; return; }
        // For the generic text: box first, then desktop-only, then head tracking, and photo as the
        // fallback.
        SetStatus(boxMode ? "进入真实双眼驾驶视野" : desktopOnly ? "把桌面带到手机上" : headTracking ? "抬头就是驾驶视野" : "用手机寻找你的镜头", ForeColor);
        detail.Text = boxMode ? "先在“VR 设置与回正”选显示方式，再连接手机。\n手机扫码匹配盒子后进入；游戏使用单人驾驶舱。" : desktopOnly ? "连接后，手机横屏显示这台电脑的桌面。\n不需要打开游戏，也不需要高级权益。" : headTracking ? "将手机放在显示器旁，前置摄像头朝向你。\n连接后在手机回正，即可开始；仅传姿态，不传相机视频。" : "在手机查看游戏画面，用六轴移动镜头、拍照与录制。\n进入 FH6 单人驾驶，再连接手机。";
    }

    /// <summary>
    /// Recomputes the whole workspace from shared state, so it can be called after any field
    /// change.
    /// </summary>
    private void UpdateWorkspace(bool available)
    {
        if (!workspaceBuilt) return;
        bool game = workspace != "library";
        libraryPage.Visible = !game; workPage.Visible = game;
        // Navigation and tiles are disabled while preparing or while a question is pending.
        bool enabled = available && page != "preparing" && page != "question";
        desktopView.Visible = true; desktopView.Enabled = enabled; libraryNav.Enabled = enabled;
        gameTile.Enabled = enabled; supportNav.Enabled = authorNav.Enabled = available;
        headView.Visible = photoView.Visible = boxView.Visible = droneView.Visible = workspace == "game";
        if (InkACDevelopment.Selected) boxView.Visible = droneView.Visible = false;
        // FH6 layout in the 592 px strip: photo at 4 and head at 152, each 142 wide; drone at 300,
        // 138 wide; box at 444, 144 wide. 444 + 144 = 588 leaves a 4 px margin. AC shows only the
        // two 188 px buttons at 4 and 202.
        photoView.SetBounds(4, 4, InkACDevelopment.Selected ? 188 : 142, 44);
        headView.SetBounds(InkACDevelopment.Selected ? 202 : 152, 4, InkACDevelopment.Selected ? 188 : 142, 44);
        boxView.SetBounds(444, 4, 144, 44);
        modeStrip.Visible = workspace == "game";
        // For AC the strip is 202 + 188 + 4 = 394 wide; for ETS2 below it is 4 + 188 + 4 = 196
        // with the single head button.
        modeStrip.Width = InkACDevelopment.Selected ? 394 : 592;
        modeDescription.SetBounds(InkACDevelopment.Selected ? 416 : 606, 100, InkACDevelopment.Selected ? 376 : 186, 53);
        acTile.Enabled=ets2Tile.Enabled=enabled;
        headView.Text = InkETS2Development.Selected ? "头瞄 · 免费" : "头瞄";
        if (InkETS2Development.Selected) { photoView.Visible = boxView.Visible = droneView.Visible = false; headView.SetBounds(4, 4, 188, 44); modeStrip.Width = 196; modeDescription.SetBounds(220, 100, 572, 53); }
        headView.Enabled = boxView.Enabled = droneView.Enabled = available && page != "preparing" && page != "question";
        photoView.Enabled = enabled;
        workspaceTitle.Text = workspace == "desktop" ? "横屏桌面" : InkETS2Development.Selected ? "欧洲卡车模拟 2" : InkACDevelopment.Selected ? "Assetto Corsa · AC" : "地平线6";
        workspaceSubtitle.Text = workspace == "desktop" ? "独立桌面取景 · 免费 · 无需游戏" : InkETS2Development.Selected ? "免费开放 · 第一人称驾驶舱 · 建议单人模式" : "选择玩法，连接手机";
        modeDescription.Text = InkETS2Development.Selected && !desktopOnly ? "固定手机，用头部控制驾驶视角\n无需高级权益" : droneMode ? "横屏双摇杆追车\n手机相册保存照片和录像" : InkACDevelopment.Selected && !desktopOnly ? (headTracking ? "固定手机，用头部控制视角\nAC 第一人称驾驶位" : "手持手机，六轴运镜\n游戏 / 回放 · 拍照与录像") : boxMode ? "左右眼独立渲染\nVR 盒子 · 实验功能" : workspace == "desktop" ? "在手机查看电脑显示器" : headTracking ? "固定手机，用头部控制视角\n驾驶舱与最远第三人称" : desktopOnly ? "横屏桌面正在连接\n选择头瞄或摄影可切换" : "手持手机，六轴运镜\n第一 / 第三人称 · 拍照与录制";
        // A mode button is highlighted when its flag is set. Photo is highlighted only when no
        // other mode flag or desktop-only is set; the library and desktop buttons follow
        // workspace. Active buttons get the yellow background and dark text.
        foreach (InkButton item in new[] { headView, photoView, boxView, droneView, libraryNav, desktopView })
        { bool active = item == headView ? headTracking && !desktopOnly : item == photoView ? !headTracking && !desktopOnly && !boxMode && !droneMode : item == droneView ? droneMode : item == boxView ? boxMode : item == libraryNav ? workspace == "library" : workspace == "desktop"; item.BackColor = active ? Yellow : Color.FromArgb(35,44,58); item.ForeColor = active ? Color.FromArgb(23,27,34) : ForeColor; }
        accessBack.Visible = page == "access"; accessBack.Enabled = available; UpdateAccessNotice();
        // The USB layout applies only in a game or desktop view with USB chosen and not on the
        // access page.
        if(page == "welcome") connect.Text = "连接手机"; bool usb = game && UsbSelected && page != "access";
        string usbAddress = CurrentUsbAddress;
        network.Visible = usb; copyUsbAddress.Visible = usb; copyUsbAddress.Enabled = usbAddress.Length > 0; copyUsbAddress.Text = "复制地址";
        if (usb) network.Text = usbAddress.Length > 0 ? "电脑 USB 地址：" + usbAddress : usbConnection.CheckDelayed ? "USB 地址待确认，请稍候" : usbConnection.State == InkUsbConnection.Status.NeedsRepair ? "USB 已断开或地址已变化，请重新连接" : "尚未获取 USB 地址";
        // USB adds a network line at y 149. The panel grows from 277 to 299, detail shrinks from
        // 94 to 78, pin and pair move from 161 to 184, and the action buttons move from 212 to
        // 241.
        status.Parent.Height = usb ? 299 : 277;
        detail.Height = usb ? 78 : 94;
        network.SetBounds(24, 149, 610, 30);
        pin.Top = pair.Top = usb ? 184 : 161;
        foreach (Control button in new Control[] { connect, disconnect, reconnect, accessBack, addPhone, diagnose, help, cancel }) button.Top = usb ? 241 : 212;
        paired.SetBounds(usb ? 411 : 24, usb ? 187 : 215, usb ? 354 : 440, 36);
        if (page == "pair") help.Visible = true;
        // GPU hints are hidden in the library, in VR box mode and for ETS2.
        gpuCompatibility.Visible = gpuHint.Visible = game && !boxMode && !InkETS2Development.Selected;
        UpdateBoxControls(); UpdateGuidance();
    }

    /// <summary>
    /// Combinations a game does not support are ignored silently: AC has no box or drone mode, and
    /// ETS2 allows only head tracking, with desktop allowed for both. It also ignores clicks while
    /// busy, during a connection flow, while exiting or while a choice is pending.
    /// </summary>
    private async Task SelectWorkspaceModeTarget(bool desktop, bool head, bool box, bool drone=false)
    {
        if((InkACDevelopment.Selected && !desktop && (box||drone))||(InkETS2Development.Selected && !desktop && (!head||box||drone))) return;
        if (busy || connectionFlow.Active || exiting || pendingChoice != null) return;
        if (!RequireCurrentVersion()) return;
        if (drone && !RequireDroneEntry()) return;
        // Choosing the current mode again only refreshes the view. For drone this also needs
        // earlier consent, so an unconfirmed drone state still goes through confirmation.
        if (desktopOnly == desktop && headTracking == head && boxMode == box && droneMode == drone && (!drone || droneConsent))
        {
            DismissGuidance(false); RestoreAccessPage();
            workspace = desktop ? "desktop" : "game"; UpdateControls();
            if (box && !preview) ShowBoxSettings();
            return;
        }
        if (box && !RequireBoxEntry()) return;
        if (!AllowDroneModeChange(desktop, head, box, drone)) return;
        DismissGuidance(false); RestoreAccessPage();
        // With a live connection, the fields are left to StartModeTarget; otherwise they are set
        // here. droneConsent becomes true only after AllowDroneModeChange has confirmed the drone
        // choice.
        if (requested || engine.Prepared || engine.HasStream) { await StartModeTarget(desktop, head, box, drone); return; }
        droneConsent = drone; desktopOnly = desktop; headTracking = head; boxMode = box; droneMode = drone;
        workspace = desktop ? "desktop" : "game"; problem = null; page = "welcome";
        SetWorkspaceWelcome(); UpdateControls();
        if (box && !preview) ShowBoxSettings();
    }

    /// <summary>
    /// Four pages of guidance text; each starts with its title line, followed by body lines.
    /// </summary>
    private static readonly string[] GuidancePages = new string[]
    {
        "选择玩法\n头瞄：固定手机，用头控制视角。\n手机摄影：手持手机看游戏、运镜、拍照录像。",
        "连接手机\n选好玩法，点击“连接手机”，再到手机选这台电脑。\n首次连接可看“帮助与诊断 → 图文教程”，按 Wi-Fi 或 USB 步骤操作。",
        "检查与排障\n遇到问题可点“提交问题报告”，自动整理当前信息。\n“重新检查”可能中断连接，录像请先保存。",
        "切换玩法\n先保存录像，再断开旧连接。\nFH6 无人机与手机摄影互换，需要退出游戏重新准备；其他切换按电脑提示操作。"
    };
    /// <summary>
    /// Yellow serves as both the status accent and the active-button background.
    /// </summary>
    private static readonly Color Yellow = Color.FromArgb(255, 211, 77);
    private static readonly Color ReadyGreen = Color.FromArgb(99, 218, 167);
    private static readonly Color Muted = Color.FromArgb(169, 183, 202);
    private static readonly Color Card = Color.FromArgb(23, 29, 39);
}
