using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed partial class InkMainForm : Form
{
    // Any published version newer than this one must be installed before the next connection.
    internal bool UpdateRequired { get { return offeredUpdate != null && offeredUpdate.Sequence > DesktopSequence(); } }
    /// <summary>
    /// True while any update-related or connection work is in progress or a choice is still
    /// pending.
    /// </summary>
    internal bool UpdateSessionBusy { get { return busy || connectionFlow.Active || requested || pendingChoice != null; } }

    /// <summary>
    /// Any failure to read or decode the manifest yields null, so a missing file and a missing
    /// field look the same to callers.
    /// </summary>
    private static string ManifestText(string name)
    {
        try { return InkOnlineClient.Text(InkOnlineClient.Decode(File.ReadAllBytes(Path.Combine(Paths.Root, "manifest.json"))), name); }
        catch { return null; }
    }

    internal async Task<InkOnlineUpdateQuery> QueryPublicUpdate(CancellationToken cancel)
    {
        // Queries run one at a time. The release sits inside the try, so it only runs after
        // WaitAsync has actually acquired the slot.
        await updateChecks.WaitAsync(cancel);
        try { return await online.QueryUpdateAsync(DesktopSequence(), cancel); }
        finally { updateChecks.Release(); }
    }

    internal void SetOfferedUpdate(InkOnlineUpdate update)
    {
        // Keeps the highest sequence seen. A null result or an older offer never replaces the
        // current one; an equal sequence does.
        if (update != null && (offeredUpdate == null || update.Sequence >= offeredUpdate.Sequence)) offeredUpdate = update;
        updateStateError = null;
        // offeredUpdate is non-null here whenever UpdateRequired is true.
        SetUpdateNotice(UpdateRequired ? "发现新版 " + offeredUpdate.Version + "\n需要更新 · 查看" : InkProduct.ReleaseLabel + "\n检查更新");
        if (refreshUpdateDialog != null) refreshUpdateDialog();
        UpdateControls();
    }

    internal void SetUpdateNotice(string text)
    {
        if (updateLink != null && !updateLink.IsDisposed && updateLink.Text != text) updateLink.Text = text;
    }

    private async void WatchOnlineUpdates()
    {
        // A check that failed offline is retried once the network is back.
        NetworkAvailabilityChangedEventHandler networkBack = delegate (object sender, NetworkAvailabilityEventArgs e) { if (e.IsAvailable) updateWake?.TrySetResult(true); };
        NetworkChange.NetworkAvailabilityChanged += networkBack;
        try
        {
            while (!onlineLifetime.IsCancellationRequested)
            {
                // A fresh wake source each round, so a network event from an earlier round cannot
                // cut the next wait short.
                updateWake = new TaskCompletionSource<bool>();
                try
                {
                    InkOnlineUpdateQuery query = await QueryPublicUpdate(onlineLifetime.Token);
                    // The form may have been disposed while the query was awaited.
                    if (IsDisposed) return;
                    SetOfferedUpdate(query.Update);
                    QueueRequiredUpdate();
                }
                catch (OperationCanceledException) { if (onlineLifetime.IsCancellationRequested) return; }
                catch (Exception error) { updateStateError = InkOnlineFailure.Describe(InkOnlineFailure.Classify(error)); if (refreshUpdateDialog != null) refreshUpdateDialog(); }
                // Waits an hour, or less if the network comes back, even after a successful check.
                // On shutdown the cancelled delay completes WhenAny without throwing, and the loop
                // condition ends the loop.
                await Task.WhenAny(Task.Delay(TimeSpan.FromHours(1), onlineLifetime.Token), updateWake.Task);
            }
        }
        catch (OperationCanceledException) { }
        finally { NetworkChange.NetworkAvailabilityChanged -= networkBack; }
    }

    // Shows the required-update dialog once while the window is usable.
    internal void QueueRequiredUpdate()
    {
        // Skips if the dialog already exists, a show is already queued, or the window is
        // previewing, exiting or hidden.
        if (!UpdateRequired || requiredUpdateQueued || onlineUpdateDialog != null || preview || exiting || !Visible) return;
        requiredUpdateQueued = true;
        // The flag is cleared before showing so a later call can queue again. UpdateRequired is
        // re-checked because the offer may have changed before this runs.
        BeginInvoke(new Action(delegate { requiredUpdateQueued = false; if (!IsDisposed && UpdateRequired) ShowOnlineUpdate(); }));
    }

    /// <summary>
    /// Returns false after opening the dialog, so callers abort the step that needed the current
    /// version.
    /// </summary>
    internal bool RequireCurrentVersion()
    {
        if (!UpdateRequired) return true;
        ShowOnlineUpdate();
        return false;
    }

    internal void ShowOnlineUpdate()
    {
        // Only one update dialog at a time; a second request brings the existing one forward.
        if (onlineUpdateDialog != null && !onlineUpdateDialog.IsDisposed) { onlineUpdateDialog.Activate(); return; }
        Form dialog = Dialog("INK 更新", 620, 470);
        // Linked to onlineLifetime, so application shutdown also cancels work started from this
        // dialog.
        UpdateDialogSession session = new UpdateDialogSession { dialog = dialog, owner = this, canCheck = online != null, cancel = CancellationTokenSource.CreateLinkedTokenSource(onlineLifetime.Token) };
        session.state = new Label { Location = new Point(24, 18), Size = new Size(572, 64), Text = online == null ? "更新服务尚未开通，暂时无法检查更新。现有使用不受影响。" : "当前版本：" + InkProduct.ReleaseLabel };
        session.notesContent = new RichTextBox { Location = new Point(24, 90), Size = new Size(572, 196), ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = Card, ForeColor = ForeColor };
        session.bar = new ProgressBar { Location = new Point(24, 298), Size = new Size(572, 12), Maximum = 100 };
        session.hint = new Label { Location = new Point(24, 320), Size = new Size(572, 80), ForeColor = Muted };
        session.check = new InkButton { Text = "检查更新", Location = new Point(24, 412), Size = new Size(150, 40) };
        session.action = new InkButton { Text = "确定更新", Location = new Point(188, 412), Size = new Size(180, 40) };
        session.close = new InkButton { Text = "关闭", Location = new Point(446, 412), Size = new Size(150, 40) };
        session.present = session.Present;
        session.check.Click += session.CheckClicked; session.action.Click += session.ActionClicked; session.close.Click += session.CloseClicked;
        dialog.FormClosing += session.DialogClosing; dialog.FormClosed += session.DialogClosed; dialog.Shown += session.DialogShown;
        dialog.Controls.AddRange(new Control[] { session.state, session.notesContent, session.bar, session.hint, session.check, session.action, session.close });
        ThemeDialog(dialog);
        session.action.BackColor = Yellow; session.action.ForeColor = Color.FromArgb(23, 27, 34);
        // SetOfferedUpdate and failed background checks redraw this session through
        // refreshUpdateDialog.
        onlineUpdateDialog = dialog; refreshUpdateDialog = session.Present;
        // In preview the dialog is shown far off-screen.
        if (preview) { dialog.StartPosition = FormStartPosition.Manual; dialog.Location = new Point(-20000, -20000); }
        dialog.Show(this);
    }

    internal void PresentReleaseNotes(Form dialog, RichTextBox notesContent)
    {
        string text = offeredNotes != null ? "更新说明 · " + offeredNotes.Version + "（" + offeredNotes.Date + "）\n\n" + offeredNotes.Text
            : offeredUpdate != null ? "新版 " + offeredUpdate.Version + " 的更新说明将在安装后显示。" : "暂无新的更新说明。";
        // Assigning only on change keeps the scroll position when the text is the same.
        if (notesContent.Text != text) notesContent.Text = text;
    }

    // Shows, once, the notes of the version that was just installed over an older one.
    internal void QueueInstalledReleaseNotes()
    {
        if (!releaseNotesStarted || releaseNotesQueued || releaseNotesStorageUnavailable || preview || exiting || (releaseNotesDialog != null && !releaseNotesDialog.IsDisposed)) return;
        string channel = ManifestText("channel"), version = ManifestText("version");
        if (channel == null || version == null) return;
        int sequence = DesktopSequence();
        // One lookup per channel and sequence. Example: channel "c" at sequence 42 gives key
        // "c:42".
        string key = channel + ":" + sequence;
        if (notesRequestKey == key) return;
        // Notes bundled with the install win. Cached notes are checked against the manifest's
        // installer hash, or "" when the manifest has none.
        InkReleaseNote note = InkReleaseNotes.Bundled(Paths.Root, InkOnlineClient.Product, channel, sequence, version)
            ?? InkReleaseNotes.Cached(Paths.Root, InkOnlineClient.Product, channel, sequence, version, ManifestText("installerSha256") ?? "");
        // Recorded before the pending check, so a missing or already-seen note is not looked up
        // again this session.
        notesRequestKey = key;
        if (note == null || !InkReleaseNotes.Pending(Paths.Root, note)) return;
        // If seeing the note cannot be recorded, it is never shown, and later calls stop trying.
        if (!InkReleaseNotes.CanRecord(Paths.Root, note)) { releaseNotesStorageUnavailable = true; return; }
        releaseNotesQueued = true;
        BeginInvoke(new Action(delegate {
            Form dialog = Dialog("INK 已更新到 " + note.Version, 620, 420);
            RichTextBox content = new RichTextBox { Location = new Point(24, 20), Size = new Size(572, 320), ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = Card, ForeColor = ForeColor, Text = "本次更新（" + note.Date + "）\n\n" + note.Text };
            InkButton close = new InkButton { Text = "知道了", Location = new Point(446, 360), Size = new Size(150, 40), DialogResult = DialogResult.OK };
            close.Click += delegate { dialog.Close(); };
            dialog.Controls.AddRange(new Control[] { content, close }); dialog.AcceptButton = close; dialog.CancelButton = close;
            dialog.FormClosed += delegate { releaseNotesDialog = null; };
            ThemeDialog(dialog);
            releaseNotesDialog = dialog;
            // Marked seen before showing, so however the dialog closes the note is not shown
            // again.
            InkReleaseNotes.MarkSeen(Paths.Root, note);
            // Cleared only after releaseNotesDialog is set, so the guard above keeps blocking a
            // second dialog.
            releaseNotesQueued = false;
            dialog.Show(this);
        }));
    }
}
