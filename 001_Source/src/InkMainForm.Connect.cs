using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal sealed partial class InkMainForm : Form
{
    // Runs the four connection steps (game, network, conflicts, service) and leaves the pages to Poll or ReportError.
    private async Task Connect(bool restart)
    {
        // Ignore a second start while a connection, a busy action, preview or exit is already
        // under way, so the flow never runs twice at once.
        if (busy || connectionFlow.Active || preview || exiting) return;
        if (!RequireCurrentVersion()) return;
        if (!InkUsageNotice.Suppressed(Paths.Root) && !ShowUsageNotice(false)) return;
        // Ask for drone consent at most once. The answer is stored in droneConsent, so a refusal
        // stops here and the next attempt asks again.
        if (droneMode && !droneConsent && !(droneConsent = ConfirmDroneSelection())) return;
        // Clear any cancel left over from an earlier attempt, or the new run would stop at its
        // first cancel check. The finally block clears it again for the next run.
        InkHelper.CancelRequested = false;
        problem = null; manualPair = false; page = "preparing";
        UpdateControls();
        try
        {
            bool ready = await connectionFlow.Run(
                delegate { return GameStep(); },
                ConnectAsync,
                async delegate { return await PortableRuntime.ResolveStreamConflict(AskToContinue) && await PortableRuntime.ResolveCaptureConflict(AskToContinue); },
                delegate { return StartHelperWorkAsync(restart, UsbSelected); },
                ShowConnectStep,
                delegate { return exiting || InkHelper.CancelRequested; },
                desktopOnly);
            // A run that ends without being ready goes through ReportError as a cancellation, not
            // as a silent return.
            if (!ready) throw new OperationCanceledException();
            page = "pair";
            SetStatus(connectionFlow.Stage, ReadyGreen);
        }
        catch (Exception error) { ReportError(error); return; }
        finally { InkHelper.CancelRequested = false; UpdateControls(); }
        // Reached only when the steps succeeded; the catch returns before polling.
        await Poll();
    }

    private Task<bool> GameStep()
    {
        Action<string> report = delegate (string text) { TextIfChanged(detail, text); };
        if (InkACDevelopment.Selected) return InkACDevelopment.Prepare(report, headTracking);
        if (InkETS2Development.Selected) return InkETS2Development.Prepare(report, headTracking);
        // FH6 preparation runs on the thread pool, so its progress text is passed back to the UI
        // thread with BeginInvoke. The AC and ETS2 tasks are given report directly.
        return Task.Run(delegate { return InkConnectionGame.Prepare(delegate (string text) { BeginInvoke(report, text); }, droneMode); });
    }

    internal Form CreateDroneModeSwitchDialog(bool desktop, bool head, bool box, bool targetDrone)
    {
        Form dialog = Dialog(targetDrone ? "切换到无人机" : "退出无人机", 560, 236);
        string target = targetDrone ? "无人机" : desktop ? "横屏桌面" : box ? "VR 双眼" : head ? "头瞄" : "手机摄影";
        Label text = new Label { Text = "无人机需要独立准备，不能在连接中直接切换到" + target + "。\n\n请先在手机结束录像并确认保存，点首页“断开连接”，\n再退出游戏，然后选择" + target + "并重新连接。", Location = new Point(24, 22), Size = new Size(512, 136) };
        InkButton close = new InkButton { Text = "知道了", Location = new Point(384, 176), Size = new Size(152, 40), DialogResult = DialogResult.OK };
        dialog.Controls.AddRange(new Control[] { text, close }); dialog.AcceptButton = close; dialog.CancelButton = close;
        ThemeDialog(dialog); return dialog;
    }

    // The drone consent (InkUsageNotice.DroneBody); true only when the user agrees.
    internal bool ConfirmDroneSelection()
    {
        if (droneConsent) return true;
        using (Form dialog = NoticeDialog("无人机功能说明", InkUsageNotice.DroneBody, "确认并继续", null))
            return dialog.ShowDialog(this) == DialogResult.OK;
    }

    private void BuildPurchaseEntry()
    {
        ButtonAt(purchaseLink, "购买高级权益", 20, 440, 152, 38, delegate { OpenPurchase(); return Task.FromResult(0); });
        purchaseLink.ForeColor = Yellow;
        purchaseLink.AccessibleDescription = "选择购买通道，获取 iOS 激活码";
    }

    internal InkButton CreatePurchaseButton(Rectangle bounds)
    {
        InkButton buy = new InkButton { Text = "购买激活码", Name = "purchaseOpen", Bounds = bounds, AccessibleName = "选择购买通道" };
        buy.Click += delegate { OpenPurchase(); };
        return buy;
    }

    private void BuildUsageNoticeEntry()
    {
        usageNoticeLink.Text = "使用声明"; usageNoticeLink.AutoSize = true; usageNoticeLink.Location = new Point(28, 488);
        usageNoticeLink.LinkColor = Muted; usageNoticeLink.ActiveLinkColor = Yellow; usageNoticeLink.AccessibleName = "查看使用声明";
        usageNoticeLink.LinkClicked += delegate { ShowUsageNotice(false); };
        Controls.Add(usageNoticeLink);
    }

    // Shows the usage notice (on start only while not suppressed); true when the user agreed.
    internal bool ShowUsageNotice(bool startup)
    {
        // Guards against opening a second notice from the link while one is open. On start, a
        // suppressed notice counts as agreed without being shown.
        if (usageNoticeOpen || (startup && InkUsageNotice.Suppressed(Paths.Root))) return true;
        usageNoticeOpen = true;
        try
        {
            CheckBox never = new CheckBox { Text = "我已了解，下次启动不再提示", Checked = InkUsageNotice.Suppressed(Paths.Root), AutoSize = true };
            using (Form dialog = NoticeDialog("INK 使用声明", InkUsageNotice.Body, "我已了解", never))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return false;
                // Failing to save the "don't show again" choice does not undo the agreement; the
                // user still gets true.
                try { InkUsageNotice.Save(Paths.Root, never.Checked); }
                catch (Exception error) { MessageBox.Show(this, error.Message, "设置未保存"); }
                return true;
            }
        }
        finally { usageNoticeOpen = false; }
    }

    private Form NoticeDialog(string title, string body, string accept, CheckBox option)
    {
        Form dialog = Dialog(title, 640, 470);
        // A multiline TextBox only breaks lines on CRLF, so bare LF from the body is converted.
        TextBox text = new TextBox { Text = body.Replace("\n", "\r\n"), ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None, BackColor = Card, ForeColor = ForeColor, Location = new Point(24, 22), Size = new Size(592, 330) };
        InkButton ok = new InkButton { Text = accept, Location = new Point(300, 410), Size = new Size(170, 40), DialogResult = DialogResult.OK };
        InkButton cancel = new InkButton { Text = "取消", Location = new Point(486, 410), Size = new Size(130, 40), DialogResult = DialogResult.Cancel };
        dialog.Controls.AddRange(new Control[] { text, ok, cancel });
        if (option != null) { option.Location = new Point(24, 368); dialog.Controls.Add(option); }
        dialog.AcceptButton = ok; dialog.CancelButton = cancel;
        ThemeDialog(dialog); ok.BackColor = Yellow; ok.ForeColor = Color.FromArgb(23, 27, 34);
        return dialog;
    }
}

// A failed game check, read by InkConnectionProblem.From.
internal sealed class InkGameCheckException : IOException
{
    internal string Code { get; private set; }
    internal string Target { get; private set; }
    internal int NativeCode { get; private set; }
    /// <summary>
    /// The message starts with "[code] ", the same shape Prepare parses out of other exceptions.
    /// </summary>
    internal InkGameCheckException(string code, string target, int nativeCode, string message, Exception inner = null) : base("[" + code + "] " + message, inner)
    {
        Code = code; Target = target; NativeCode = nativeCode;
    }
}

// FH6's game step: find the selected installation (Steam or store), check the mode's cold start and the camera module.
internal static class InkConnectionGame
{
    private static string selected;
    internal static string LastReady { get; private set; } = "游戏接入尚未检查";

    internal static List<string> Discover()
    {
        List<string> games = INK.GameSetup.SteamGame.Discover().Games.Select(x => x.Executable).ToList();
        // Store discovery is optional: an IOException there still leaves the Steam results. Steam
        // discovery errors are not caught.
        try { games.AddRange(INK.GameSetup.StoreGame.Discover().Select(x => x.Executable)); } catch (IOException) { }
        // The same executable found by both sources counts once, so it does not look like two
        // copies that need a choice.
        return games.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    internal static void ForgetSelection() { selected = null; }

    // The copy last chosen in game setup, as setup_game.ps1 records it in state\camera-install.json.
    private static string SetupChoice()
    {
        try { return Convert.ToString(new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(Paths.Root, "state\\camera-install.json")))["game"]); }
        catch { return null; }
    }

    internal static bool Prepare(Action<string> detail, bool drone)
    {
        List<string> games = Discover();
        // A remembered copy that is no longer found fails, instead of quietly switching to another
        // copy.
        if (selected != null && !games.Contains(selected, StringComparer.OrdinalIgnoreCase))
            throw new InkGameCheckException("GAME_SELECTION_CHANGED", selected, 0, "之前选择的 FH6 已不在原位置，请重新选择这次要接入的游戏。");
        if (selected == null)
        {
            if (games.Count == 0) throw new InkGameCheckException("GAME_NOT_FOUND", "forzahorizon6.exe", 0, "没有在 Steam 游戏库或微软商店中找到 FH6。");
            string chosen = games.Count == 1 ? games[0] : SetupChoice();
            selected = games.FirstOrDefault(x => string.Equals(x, chosen, StringComparison.OrdinalIgnoreCase));
            if (selected == null) throw new InkGameCheckException("GAME_SELECTION_CHANGED", string.Join("；", games), 0, "找到多份 FH6，请在游戏接入中选择这次要使用的一份。");
        }
        Process[] running = Process.GetProcessesByName("forzahorizon6");
        try
        {
            if (drone && running.Length > 0) throw new InkGameCheckException("DRONE_COLD_START", selected, 0, "无人机需要在游戏启动前准备，请先正常退出 FH6。");
            // A process id is passed only when exactly one game process runs; with none or several
            // it is 0.
            try { PortableRuntime.ValidateGame(selected, running.Length == 1 ? running[0].Id : 0); }
            catch (Exception error) when (!(error is InkGameCheckException))
            {
                string message = error.Message;
                // "[X] text" gives code "X" and message "text". An empty "[]" falls back to
                // GAME_CHECK_FAILED.
                string code = message.StartsWith("[") && message.IndexOf(']') > 1 ? message.Substring(1, message.IndexOf(']') - 1) : "GAME_CHECK_FAILED";
                throw new InkGameCheckException(code, selected, error is System.ComponentModel.Win32Exception ? ((System.ComponentModel.Win32Exception)error).NativeErrorCode : 0, message.StartsWith("[") ? message.Substring(message.IndexOf(']') + 1).Trim() : message, error);
            }
        }
        finally { foreach (Process process in running) process.Dispose(); }
        LastReady = "游戏接入已就绪：" + selected;
        detail("FH6 摄影模块检查通过。正在准备手机连接。");
        return true;
    }
}

// Uninstalling removes the camera module from the game folders, so the games must not be running.
internal static class CameraRemoval
{
    internal static void RequireGameStopped()
    {
        // FH6 plus both AC executables; every process handle is disposed even when the check
        // throws.
        foreach (string name in new[] { "forzahorizon6", "acs", "acs_x86" })
        {
            Process[] running = Process.GetProcessesByName(name);
            try
            {
                if (running.Length > 0) throw new IOException("请先退出游戏，再卸载 INK。\n检测到 " + (name == "forzahorizon6" ? "FH6" : "AC") + " 仍在运行；卸载需要清理游戏目录中的 INK 镜头模块。");
            }
            finally { foreach (Process process in running) process.Dispose(); }
        }
    }
}
