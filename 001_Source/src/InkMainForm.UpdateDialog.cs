/*
 * Runs parts of the main form's connection and update flows. It starts the helper engine and waits
 * for its local listener, prepares USB or LAN networking (elevating a script when needed), shows
 * an expiry reminder, and drives the update dialog. UpdateDialogSession keeps the dialog's
 * controls and flags, and its methods are wired as event handlers. Each handler sets running,
 * calls present so enabled states and texts are recomputed from owner.UpdateRequired, and then
 * restores its flags in finally. An update is downloaded, checked against any newer offer,
 * verified, and installed by exiting through owner.Exit with LaunchInstaller as the exit action.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Ink.Security;

internal sealed partial class InkMainForm : Form
{
    delegate void ForegroundChanged(IntPtr hook, uint eventType, IntPtr window, int objectId, int childId, uint thread, uint time);

    async System.Threading.Tasks.Task<bool> StartHelperWorkAsync(bool restart, bool useUsb)
    {
        // The flags are set on the calling thread before the engine work moves to the thread pool.
        requested = true; adoptionNeeded = false; await System.Threading.Tasks.Task.Run(() =>
        {
            if (restart) engine.Shutdown(false);
            engine.SelectUsbTransport(useUsb);
            // The USB link is the selected connection only in USB mode, and null otherwise; Retry
            // then Prepare run only after the transport is chosen.
            engine.SelectUsbLink(useUsb ? usbConnection.Selected : null); engine.Retry(); engine.Prepare();
            // Polls every 250 ms for up to 35 seconds, about 140 checks, until a TCP listener on
            // port 47990 appears. It fails early if the stream process stops.
            var deadline = DateTime.UtcNow.AddSeconds(35);
            while (!System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(x => x.Port == 47990))
            {
                if (DateTime.UtcNow >= deadline || !Engine.Running(Paths.Stream))
                    throw new IOException("[LOCAL_START_TIMEOUT] 本机连接服务启动超时，请点检查并重连；仍失败时保存连接检查报告。");
                Thread.Sleep(250);
            }
            // The admin client is initialized only once the listener exists, and the client list
            // is refreshed from it.
            admin.Initialize(); clientList = admin.Clients();
            // In USB mode the active listeners are read again and matched against the selected
            // connection's local endpoint.
            if (useUsb && !Engine.UsbListenersReady(System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners(), usbConnection.Selected.Local))
                throw new IOException("[USB_SERVICE_ROUTE] 串流服务没有切换到USB专用通道，请检查并重连。");
        });
        // This runs after the background task. The second argument is true only when neither
        // desktopOnly nor headTracking is set, and the callback reports cancellation on exit or on
        // a helper cancel request.
        if (UsbSelected)
            await usbConnection.StartAsync(Paths.Root, !desktopOnly && !headTracking, () => exiting || InkHelper.CancelRequested);
        return true;
    }
    async System.Threading.Tasks.Task<bool> ConnectAsync()
    {
        // The USB path skips the LAN firewall check entirely.
        if (UsbSelected) return await PrepareUsbNetwork();
        lanAllowed = await System.Threading.Tasks.Task.Run(() => PortableRuntime.CheckLan());
        if (!lanAllowed)
        {
            TextIfChanged(detail, "请在 Windows 提示中允许 INK 配置局域网；确认后会自动继续。取消后可稍后重试。");
            // Verb runas needs UseShellExecute, so the script runs elevated with a 120000 ms
            // (two-minute) limit. Any non-zero result throws with text from ReadNetworkSetupError.
            int configured = await InkHelper.Run(new ProcessStartInfo(Paths.PowerShell,
                "-NoProfile -ExecutionPolicy Bypass -File \"" + Path.Combine(Paths.Root, "scripts\\assistant_allow_lan.ps1") + "\" -Automatic")
            { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden }, "准备 INK 局域网规则", 120000);
            if (configured != 0)
                throw new IOException("[LAN_SETUP_FAILED] 局域网配置未完成。\n" + ReadNetworkSetupError());
            // Success depends on a fresh rule check, not on the script's exit code alone.
            lanAllowed = await System.Threading.Tasks.Task.Run(() => PortableRuntime.CheckLan());
            if (!lanAllowed) throw new IOException("[LAN_VERIFY_FAILED] 网络规则没有通过复查。请保存连接检查报告；助手没有把失败当成成功。");
        }
        return true;
    }

    void ShowConnectStep(string stage)
    {
        SetStatus(stage, Yellow);
        TextIfChanged(detail, "正在自动准备，请稍候。需要你确认的步骤会在这里提示。");
        UpdateControls();
        PortableRuntime.RecordConnectionEvent("CONNECT_STEP", stage);
    }

    /// <summary>
    /// The file is verified again just before launch. The arguments look like "--update-wait 1234
    /// &lt;ticks&gt;": the process id plus its UTC start ticks, so the installer can identify this
    /// exact process even if the id is reused.
    /// </summary>
    static void LaunchInstaller(InkOnlineUpdate selected, string file)
    {
        InkOnlineClient.VerifyDownload(selected, file);
        using (Process current = Process.GetCurrentProcess())
        {
            string arguments = "--update-wait " + current.Id.ToString() + " " + current.StartTime.ToUniversalTime().Ticks.ToString();
            var start = new ProcessStartInfo(file, arguments) { UseShellExecute = true };
            using (Process installer = Process.Start(start))
            {
                // A null result means no process was started, which is reported as a failure.
                if (installer == null) throw new IOException("安装器未能启动。");
            }
        }
    }

    /// <summary>
    /// Returns without a dialog while disposing, exiting, after an online error, or when the
    /// reminder is not due. The finally block clears expiryReminderShowing on every path.
    /// </summary>
    void ShowExpiryReminder(string date, string path, string key)
    {
        try
        {
            if (IsDisposed || Disposing || exiting || onlineErrorCode != null || !entitlementClock.ReminderDue) return;
            bool open = false;
            using (Form dialog = Dialog("高级权益即将到期", 540, 246))
            {
                var message = new Label
                {
                    Text = "高级权益" + InkEntitlementClock.RemainingText(entitlementClock.Remaining) + "。\n有效至 " + date + "。\n\n需要继续使用高级功能时，可输入新的 iOS 激活码续期；剩余时间会累计保留。免费功能仍可使用。",
                    Location = new Point(24, 22),
                    Size = new Size(492, 138),
                    ForeColor = ForeColor
                };
                var renew = new InkButton { Text = "查看 / 续期", Location = new Point(24, 181), Size = new Size(158, 40) };
                // Renew only records the choice and closes; ShowAccess opens after this dialog has
                // returned.
                renew.Click += (s, e) => { open = true; dialog.Close(); };
                var dismiss = new InkButton { Text = "知道了", Location = new Point(374, 181), Size = new Size(142, 40), DialogResult = DialogResult.OK };
                dialog.Controls.AddRange(new Control[] { message, renew, dismiss });
                dialog.AcceptButton = dismiss;
                dialog.CancelButton = dismiss;
                ThemeDialog(dialog);
                dialog.ShowDialog(this);
                // The key is written whichever button closed the dialog, and write failures are
                // ignored.
                try { ProtectedStore.Write(path, Encoding.UTF8.GetBytes(key), File.Exists(path)); } catch { }
                if (open && !IsDisposed) ShowAccess();
            }
        }
        finally
        {
            expiryReminderShowing = false;
        }
    }

    /// <summary>
    /// Holds one update dialog's controls and flags. running blocks overlapping checks or
    /// downloads, installing locks the close button, and closed makes cleanup run once.
    /// </summary>
    sealed class UpdateDialogSession
    {
        public Form dialog;
        public InkMainForm owner;
        public RichTextBox notesContent;
        public InkButton close;
        public bool installing;
        public InkButton check;
        public bool canCheck;
        public bool running;
        public InkButton action;
        public Label hint;
        public Label state;
        public string downloadError;
        public Action present;
        public CancellationTokenSource cancel;
        public ProgressBar bar;
        public bool closed;

        internal void Present()
        {
            if (dialog.IsDisposed) return;
            owner.PresentReleaseNotes(dialog, notesContent);
            bool required = owner.UpdateRequired;
            // A required update hides the window's close box and turns the close button into an
            // exit action.
            dialog.ControlBox = !required;
            close.Text = required ? "退出 INK" : "关闭";
            close.Enabled = !installing;
            check.Enabled = canCheck && !running && !required;
            // Install is enabled only for a required update, with no operation running and no busy
            // session.
            action.Enabled = required && !running && !owner.UpdateSessionBusy;
            hint.Text = required ? "请先在手机停止录像并确认保存。\n点击后自动下载、校验、退出 INK 并升级；游戏仍在运行时会等待你退出游戏。\n配对、设置及权益保留。此次更新完成后才能继续使用。" : "没有发现新版本时，可以关闭此窗口继续使用。";
            // Size is shown in MB, so 52428800 bytes appears as 50.0.
            if (required && !running)
                state.Text = "发现新版：" + owner.offeredUpdate.Version + " / 电脑 " + owner.offeredUpdate.Sequence.ToString()
                    + "\n大小：" + (owner.offeredUpdate.Size / 1024d / 1024d).ToString("F1") + " MB。点击确定开始更新。"
                    + (owner.updateStateError == null ? "" : "\n" + owner.updateStateError);
            // A stored download error replaces the offer text until the next attempt starts.
            if (downloadError != null && !running) state.Text = downloadError;
        }

        /// <summary>
        /// Because this is async void, every failure is caught here. Cancellation stays silent, and
        /// other errors show a retry message.
        /// </summary>
        internal async void CheckClicked(object s, EventArgs e)
        {
            if (running || !canCheck) return;
            running = true;
            present();
            state.Text = "正在检查更新…";
            try
            {
                InkOnlineUpdateQuery query = await owner.QueryPublicUpdate(cancel.Token);
                // The dialog may have closed during the query, so nothing is touched if it was
                // disposed.
                if (dialog.IsDisposed) return;
                owner.SetOfferedUpdate(query.Update);
                if (!owner.UpdateRequired)
                    state.Text = query.Status == "unpublished" ? "更新服务尚未发布可下载版本，当前无法判断是否有新版。现有使用不受影响。" : "当前已是服务器上发布的最新版本。";
                if (!owner.UpdateRequired && query.Status == "unpublished")
                    owner.SetUpdateNotice("更新暂未发布 · 查看");
            }
            catch (OperationCanceledException) { }
            catch
            {
                if (!dialog.IsDisposed) state.Text = "更新检查未完成。网络恢复后会自动重试，也可以手动检查。";
            }
            finally
            {
                running = false;
                present();
            }
        }

        internal async void ActionClicked(object s, EventArgs e)
        {
            if (running || !owner.UpdateRequired || owner.UpdateSessionBusy) return;
            running = true;
            downloadError = null;
            present();
            // Captures the offer at the start so that a newer offer arriving during the download
            // can be detected.
            InkOnlineUpdate selected = owner.offeredUpdate;
            try
            {
                state.Text = "正在下载更新；完成校验后会自动升级…";
                var progress = new Progress<InkUpdateProgress>(ShowProgress);
                string file = await owner.online.DownloadWithStatusAsync(selected, Path.Combine(LicensedRuntime.StateDirectory, "updates"), progress, cancel.Token);
                if (dialog.IsDisposed) return;
                // A higher sequence offered meanwhile aborts the install rather than installing an
                // outdated package.
                if (owner.offeredUpdate.Sequence > selected.Sequence) throw new IOException("发现更新的版本，请重试更新。");
                InkOnlineClient.VerifyDownload(selected, file);
                if (owner.UpdateSessionBusy) throw new IOException("请先完成当前连接，再更新。");
                state.Text = "校验通过，正在准备安装更新…";
                installing = true;
                present();
                // Exit runs LaunchInstaller as its exit action. owner.quit then tells whether the
                // exit completed; if not, the error below sends the user to retry.
                await owner.Exit(() => LaunchInstaller(selected, file));
                if (owner.quit)
                {
                    if (!dialog.IsDisposed) dialog.Close();
                    return;
                }
                throw new IOException("助手尚未安全退出，请重试更新。");
            }
            catch (OperationCanceledException) { }
            catch (Exception error)
            {
                if (!dialog.IsDisposed)
                {
                    var failure = error as InkUpdateDownloadFailure;
                    // Download failures carry their own user message; any other error gets a
                    // generic retry notice.
                    downloadError = failure != null ? failure.UserMessage : "更新尚未完成，请完成当前操作后重试；更新包只有校验通过后才会安装。";
                    action.Text = "重试更新";
                }
            }
            finally
            {
                running = false;
                installing = false;
                if (!dialog.IsDisposed) present();
            }
        }

        internal void ShowProgress(InkUpdateProgress p)
        {
            // Progress reports are dropped once installing starts or after the run ends.
            if (!dialog.IsDisposed && running && !installing) { bar.Value = p.Percent; state.Text = p.Description; }
        }

        internal async void CloseClicked(object s, EventArgs e)
        {
            if (installing) return;
            if (!owner.UpdateRequired)
            {
                dialog.Close();
                return;
            }
            // Exiting for a required update first cancels any running query or download.
            cancel.Cancel();
            state.Text = "正在退出 INK…";
            await owner.Exit(null);
            // If the exit did not complete, a fresh linked token replaces the cancelled one so
            // that later checks can run.
            if (owner.quit && !dialog.IsDisposed) dialog.Close();
            else if (!dialog.IsDisposed) { cancel = CancellationTokenSource.CreateLinkedTokenSource(owner.onlineLifetime.Token); present(); }
        }

        internal void DialogClosing(object s, FormClosingEventArgs e)
        {
            // While an update is required, user attempts to close are blocked until the form quits
            // or the online lifetime ends.
            if (owner.UpdateRequired && !owner.quit && !owner.onlineLifetime.IsCancellationRequested && e.CloseReason == CloseReason.UserClosing) e.Cancel = true;
        }

        internal void DialogClosed(object s, FormClosedEventArgs e)
        {
            if (closed) return;
            closed = true;
            cancel.Cancel();
            cancel.Dispose();
            // Owner references are cleared only if they still point at this dialog, so a newer
            // dialog is left registered.
            if (ReferenceEquals(owner.onlineUpdateDialog, dialog))
            {
                owner.onlineUpdateDialog = null;
                owner.refreshUpdateDialog = null;
            }
        }

        internal void DialogShown(object s, EventArgs e)
        {
            present();
            // An automatic check runs on show only outside preview and when no update is already
            // required.
            if (canCheck && !owner.preview && !owner.UpdateRequired) check.PerformClick();
        }
    }
}
