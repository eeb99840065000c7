/*
 * Runs the VR box mode of the main form, plus the entitlement-time label and the photo-scope
 * notice. UpdateBoxControls reads the bridge process's status into boxStatus, resends the chosen
 * display mode when needed, and keeps a rolling history of samples. UpdateBoxHotkey registers a
 * global recenter hotkey only while the phone session is active and the FH6 game window is in
 * front, and a foreground WinEvent hook re-runs that check whenever the active window changes. The
 * settings dialog polls every 250 ms to show state, run a 3-second recenter countdown, pick a
 * hotkey and save samples as JSON. UpdateEntitlementTime formats the expiry and shows a renewal
 * reminder at most once per expiry per server day.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Ink.Security;
internal sealed partial class InkMainForm : Form {
    internal const string FeatureScope = "\u514d\u8d39\uff1a\u6b27\u5361 2 \u5934\u7784\uff1bFH6 \u7b2c\u4e00\u4eba\u79f0\u8fd0\u955c\u3001\u666e\u901a\u62cd\u7167\u5f55\u50cf\u3001\u6a2a\u5c4f\u684c\u9762\u3002\n\u9ad8\u7ea7\uff1aFH6 \u65e0\u4eba\u673a\u3001\u7b2c\u4e09\u4eba\u79f0\u9ad8\u7ea7\u8fd0\u955c\u3001\u5934\u7784\u3001VR\uff1bAC \u6444\u5f71\u4e0e\u5934\u7784\u3002";
    /// <summary>
    /// Default text for the photo-scope notice, used by UpdatePhotoScopeNotice whenever
    /// InkACDevelopment is not selected.
    /// </summary>
    internal const string FreePhotoScope = "\u514d\u8d39\u7528\u6237\u53ef\u4f7f\u7528 FH6 \u7b2c\u4e00\u4eba\u79f0\u8fd0\u955c\u62cd\u6444\u3001\u6a2a\u5c4f\u684c\u9762\uff0c\n\u66f4\u591a\u529f\u80fd\u8bf7\u5f00\u901a\u9ad8\u7ea7\u6743\u76ca\u3002";
    private long entryLeaseStart;
    private long entryLeaseEnd;
    private string accessReturnStatus;
    private string accessReturnDetail;
    private bool accessForBox;
    private bool accessForDrone;
    private bool accessForAC;
    private bool accessACHead;
    private Color accessReturnColor;
    internal const string AuthorName = "\u793a\u4f8b\u4f5c\u8005.";
    internal const string AuthorDouyin = "example_creator";
    internal const string AuthorEmail = "author@example.com";
    private bool guidanceDismissed;
    private int guidanceStep;
    private byte[] supportSnapshot;
    private byte[] supportFailure;
    private string supportFailureKey;
    private long supportFailureTick;
    private InkSupportRecorder supportRecorder;
    private System.Threading.Tasks.Task<string> supportDetailTask;
    private bool desktopOnly;
    private bool headTracking;
    private bool boxMode;
    /// <summary>
    /// Rebuilt on every UpdateBoxControls call and null whenever the bridge is not running or box
    /// mode is off; BoxPhoneActive, RecenterBox and the dialog's refresh all read this latest
    /// snapshot.
    /// </summary>
    private System.Collections.Generic.Dictionary<string, object> boxStatus;
    /// <summary>
    /// Display mode chosen on this PC: 0 or 1, set by the two mode cards and sent to the bridge as
    /// the "display" command.
    /// </summary>
    private int boxDisplayMode;
    /// <summary>
    /// Zero means no hotkey is registered; otherwise it is the virtual key currently registered
    /// under BoxHotkeyId.
    /// </summary>
    private int boxRegisteredKey;
    private System.DateTime boxLastSample;
    /// <summary>
    /// Next time the key check may run again; with boxCheckedPid it limits CheckKey to once per 5
    /// seconds unless the foreground process changes.
    /// </summary>
    private System.DateTime boxNextKeyCheck;
    private bool boxKeyChecked;
    private int boxCheckedPid;
    /// <summary>
    /// Kept in a field so the delegate handed to SetWinEventHook stays reachable; a delegate only
    /// referenced by native code can be collected by the garbage collector.
    /// </summary>
    private ForegroundChanged boxForegroundCallback;
    private System.IntPtr boxForegroundHook;
    /// <summary>
    /// Id passed to RegisterHotKey and matched against the WM_HOTKEY wParam in WndProc.
    /// </summary>
    private const int BoxHotkeyId = 23101;
    private bool expiryReminderShowing;
    private string expiryReminderSession;
    private bool droneMode;
    private InkConnectionProblem problem;
    private bool elevatedGameCheck;
    private bool manualPair;
    private bool jointAttention;
    private System.Threading.Tasks.TaskCompletionSource<bool> pendingChoice;
    private readonly System.Threading.EventWaitHandle showEvent;
    private readonly bool preview;
    private Form boxDialog;
    private bool busy;
    private bool quit;
    private bool requested;
    private bool lanAllowed;
    private bool adoptionNeeded;
    private bool exiting;
    private bool polling;
    private InkOnlineUpdate offeredUpdate;
    private bool onlineChecksStarted;
    private InkOnlineCoordinator onlineCoordinator;
    private string onlineErrorCode;
    private string onlineKnownStatus;
    private long onlineKnownExpiry;
    private System.Windows.Forms.LinkLabel updateLink;
    internal const string PhoneStoreUrl = "https://apps.apple.com/cn/app/id0000000000";
    internal const string PurchaseUrl = "https://shop.example/buy/?channel=xianyu&platform=ios";
    internal const string AfdianPurchaseUrl = "https://shop.example/buy/?channel=afdian&platform=ios";
    private InkReleaseNote offeredNotes;
    private string notesRequestKey;
    private System.Windows.Forms.Form releaseNotesDialog;
    private bool releaseNotesQueued;
    private bool releaseNotesStarted;
    private bool releaseNotesStorageUnavailable;
    private System.Threading.Tasks.TaskCompletionSource<bool> updateWake;
    private System.Windows.Forms.Form onlineUpdateDialog;
    private System.Action refreshUpdateDialog;
    private bool requiredUpdateQueued;
    private string updateStateError;
    private bool usageNoticeOpen;
    private bool droneConsent;
    private bool workspaceBuilt;
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern System.IntPtr SetWinEventHook(uint first, uint last, System.IntPtr module, ForegroundChanged callback, uint process, uint thread, uint flags);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool UnhookWinEvent(System.IntPtr hook);
    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(System.IntPtr h, int id, uint modifiers, uint key);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(System.IntPtr h, int id);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern System.IntPtr GetForegroundWindow();
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(System.IntPtr h, out uint pid);
    /// <summary>
    /// Delegates to RequireFeatureEntry with only the first of its four flags set.
    /// </summary>
    internal bool RequireBoxEntry() {
        return RequireFeatureEntry(true, false, false, false);
    }
    /// <summary>
    /// Places the settings button and summary label and, on form close, releases the hotkey and the
    /// foreground hook, because both are tied to this window's handle and thread, then closes any
    /// open settings dialog.
    /// </summary>
    private void BuildBoxControls() {
        ButtonAt(boxSettingsButton, "VR \u8bbe\u7f6e\u4e0e\u56de\u6b63", 220, 602, 226, 38, delegate {
            ShowBoxSettings();
            return System.Threading.Tasks.Task.FromResult(0);
        });
        MoveTo(boxSummary, this, 464, 600, 548, 60);
        boxSummary.Font = new System.Drawing.Font(this.Font.FontFamily, 9f);
        boxSummary.ForeColor = Muted;
        boxSettingsButton.BringToFront();
        boxSummary.BringToFront();
        this.FormClosed += delegate(object s, FormClosedEventArgs e) {
            ReleaseBoxHotkey();
            ReleaseBoxForeground();
            if (boxDialog != null) { boxDialog.Close(); }
        };
    }
    /// <summary>
    /// Returns the nested "phone" dictionary, or null when there is no status, no "phone" key, or
    /// the value is not a dictionary.
    /// </summary>
    private System.Collections.Generic.Dictionary<string, object> BoxPhone() {
        object value;
        if (boxStatus == null || !boxStatus.TryGetValue("phone", out value)) { return null; }
        return value as System.Collections.Generic.Dictionary<string, object>;
    }
    /// <summary>
    /// True only while a box session is requested, the bridge reports state 3 and the phone reports
    /// phase 1; a missing phone yields the default -1, so it is false.
    /// </summary>
    private bool BoxPhoneActive() {
        return requested && boxMode && InkBoxControls.Number(boxStatus, "state", 0L) == 3L && InkBoxControls.Number(BoxPhone(), "phase", -1L) == 1L;
    }
    /// <summary>
    /// Polls bridge status and updates the summary and detail text, then re-evaluates the hotkey so
    /// registration follows the phone state on every call.
    /// </summary>
    private void UpdateBoxControls() {
        boxSettingsButton.Visible = boxSummary.Visible = workspace == "game" && boxMode;
        boxSettingsButton.Enabled = !busy && !exiting;
        // In preview it shows fixed text and returns before any process lookup or hotkey change.
        if (preview) { boxSummary.Text = "\u5728\u7535\u8111\u9009\u4e24\u6863\uff0c\u624b\u673a\u626b\u7801\u540e\u8fdb\u5165 VR\u3002"; return; }
        // Cleared first so a status from an earlier call never survives once the bridge process is
        // gone.
        boxStatus = null;
        if (requested && boxMode) {
            using (System.Diagnostics.Process process = Engine.FindExact(Paths.Bridge)) {
                if (process != null) { boxStatus = InkBoxControls.Read(Paths.Root, process.Id, System.DateTime.UtcNow); }
            }
        }
        if (boxStatus != null) {
            string instance = (string)boxStatus["instance"];
            // A new bridge instance forces the display mode to be resent and empties the history,
            // so a saved report covers only the current instance.
            if (instance != boxInstance) { boxInstance = instance; boxSentMode = -1; boxSamples.Clear(); }
            // boxSentMode records what the current instance last accepted; if the command throws
            // it stays unchanged, so the next call retries.
            if (boxSentMode != boxDisplayMode) {
                try { InkBoxControls.Command(Paths.Root, boxStatus, "display", boxDisplayMode); boxSentMode = boxDisplayMode; }
                catch { boxHotkeyMessage = "\u8bbe\u7f6e\u672a\u5199\u5165\uff0c\u8bf7\u91cd\u8bd5\u3002"; }
            }
            // Samples are kept at least one second apart and capped at 120, dropping the oldest
            // first.
            if ((System.DateTime.UtcNow - boxLastSample).TotalSeconds >= 1) {
                boxLastSample = System.DateTime.UtcNow; boxSamples.Add(boxStatus);
                if (boxSamples.Count > 120) { boxSamples.RemoveAt(0); }
            }
        } else { boxSentMode = -1; }
        System.Collections.Generic.Dictionary<string, object> phone = BoxPhone();
        string experience = boxDisplayMode == 0 ? "\u6d41\u7545\u4f18\u5148" : "\u54cd\u5e94\u4f18\u5148";
        // Picks one of three texts: no phone, phone in phase 0, or the applied check, which needs
        // the phone's appliedRevision to equal the bridge's configRevision and its displayMode to
        // match the local choice; e.g. configRevision 7 with appliedRevision 6 still shows the
        // waiting text.
        string applied = phone == null ? "\u7b49\u5f85\u624b\u673a\u8fde\u63a5 / \u786e\u8ba4" : InkBoxControls.Number(phone, "phase", 0L) == 0L ? "\u8bf7\u5728\u624b\u673a\u626b\u7801\u6216\u9009\u62e9\u9ed8\u8ba4\u53c2\u6570" : (InkBoxControls.Number(phone, "appliedRevision", 0L) == InkBoxControls.Number(boxStatus, "configRevision", 0L) && InkBoxControls.Number(phone, "displayMode", 0L) == boxDisplayMode ? "\u624b\u673a\u5df2\u751f\u6548" : "\u7b49\u5f85\u624b\u673a\u5e94\u7528\u8bbe\u7f6e");
        boxSummary.Text = experience + " \u00b7 " + applied + "\n" + boxHotkeyMessage;
        // The detail text is replaced only on the phone or connected pages, and only when the
        // status label does not contain a particular marker text.
        if (requested && boxMode && (page == "phone" || page == "connected") && !status.Text.Contains("\u6355\u83b7")) {
            detail.Text = phone == null
                ? "\u5728\u624b\u673a INK \u4e2d\u6253\u5f00\u201cVR \u76d2\u5b50\u201d\uff0c\u5148\u914d\u7f6e\u955c\u7247\u53c2\u6570\u3002\n\u4f7f\u7528\u914d\u5957\u65b0\u7248 APP\uff0c\u6e38\u620f\u8fdb\u5165\u5355\u4eba\u9a7e\u9a76\u8231\u3002"
                : InkBoxControls.Number(phone, "phase", 0L) == 0L
                    ? "\u624b\u673a\u6b63\u5728\u914d\u7f6e\u76d2\u5b50\u53c2\u6570\u3002\u626b\u7801\u6216\u9009\u62e9\u9ed8\u8ba4\u53c2\u6570\u540e\uff0c\u5728\u624b\u673a\u70b9\u201c\u8fdb\u5165 VR\u201d\u3002\n\u653e\u5165\u76d2\u5b50\u540e\uff0c\u5728\u8fd9\u91cc\u5207\u6863\u3001\u56de\u6b63\u6216\u65ad\u5f00\u8fde\u63a5\u3002"
                    : "\u53cc\u773c\u4f1a\u8bdd\u5df2\u63a5\u5165\u3002\u663e\u793a\u65b9\u5f0f\u3001\u56de\u6b63\u4e0e\u8bca\u65ad\u5728\u4e0b\u65b9\u201cVR \u8bbe\u7f6e\u4e0e\u56de\u6b63\u201d\u3002\n\u624b\u673a\u753b\u9762\u662f\u5426\u8212\u9002\u4ecd\u9700\u5b9e\u9645\u4f69\u6234\u786e\u8ba4\uff1b\u611f\u5230\u4e0d\u9002\u8bf7\u505c\u6b62\u4f7f\u7528\u3002";
        }
        UpdateBoxHotkey();
    }
    /// <summary>
    /// Safe to call repeatedly; it unregisters only when a key is recorded and then clears the
    /// record.
    /// </summary>
    private void ReleaseBoxHotkey() {
        if (boxRegisteredKey != 0) { UnregisterHotKey(this.Handle, BoxHotkeyId); boxRegisteredKey = 0; }
    }
    /// <summary>
    /// Unhooks once and drops the callback reference only after the native hook is gone.
    /// </summary>
    private void ReleaseBoxForeground() {
        if (boxForegroundHook != System.IntPtr.Zero) { UnhookWinEvent(boxForegroundHook); boxForegroundHook = System.IntPtr.Zero; boxForegroundCallback = null; }
    }
    private void UpdateBoxHotkey() {
        // Without preview, an active phone and a chosen key, both the hotkey and the hook are
        // removed, so nothing listens outside a VR session.
        if (preview || !BoxPhoneActive() || boxKey == 0) { ReleaseBoxHotkey(); ReleaseBoxForeground(); return; }
        if (boxForegroundHook == System.IntPtr.Zero) {
            // Each foreground change runs this method again; the guard avoids touching a disposed
            // or exiting form.
            boxForegroundCallback = delegate(System.IntPtr hook, uint ev, System.IntPtr window, int obj, int child, uint thread, uint ms) {
                if (!this.IsDisposed && !exiting) { UpdateBoxHotkey(); }
            };
            boxForegroundHook = SetWinEventHook(3, 3, System.IntPtr.Zero, boxForegroundCallback, 0, 0, 0);
            // If the hook cannot be installed the hotkey is not used, and no hook is stored, so
            // the next call tries again.
            if (boxForegroundHook == System.IntPtr.Zero) { ReleaseBoxHotkey(); boxHotkeyMessage = "\u65e0\u6cd5\u76d1\u542c\u524d\u53f0\u53d8\u5316\uff0c\u5feb\u6377\u952e\u6682\u4e0d\u542f\u7528\u3002"; return; }
        }
        uint pid;
        // Finds the process that owns the current foreground window; the check below depends on
        // that process.
        GetWindowThreadProcessId(GetForegroundWindow(), out pid);
        try {
            // GetProcessById and MainModule can throw for an exited or inaccessible process; the
            // catch below then releases the hotkey.
            using (System.Diagnostics.Process process = System.Diagnostics.Process.GetProcessById((int)pid)) {
                // Any other foreground process releases the key, so the key reaches other programs
                // normally.
                if (!string.Equals(process.ProcessName, "forzahorizon6", System.StringComparison.OrdinalIgnoreCase)) { ReleaseBoxHotkey(); return; }
                if (System.DateTime.UtcNow >= boxNextKeyCheck || boxCheckedPid != (int)pid) {
                    boxNextKeyCheck = System.DateTime.UtcNow.AddSeconds(5);
                    boxCheckedPid = (int)pid;
                    // Checks the chosen key against the game's install directory and the local
                    // application data folder; the result message comes back through the out
                    // parameter.
                    boxKeyChecked = InkBoxControls.CheckKey(System.IO.Path.GetDirectoryName(process.MainModule.FileName), System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), boxKey, out boxHotkeyMessage);
                }
                if (!boxKeyChecked) { ReleaseBoxHotkey(); return; }
            }
            // Already registered with the same key: nothing to redo.
            if (boxRegisteredKey == boxKey) { return; }
            ReleaseBoxHotkey();
            // 0x4000 is MOD_NOREPEAT, so holding the key down does not send repeated hotkey
            // messages.
            if (RegisterHotKey(this.Handle, BoxHotkeyId, 0x4000, (uint)boxKey)) {
                boxRegisteredKey = boxKey;
                boxHotkeyMessage = ((Keys)boxKey).ToString() + " \u56de\u6b63 \u00b7 \u5f53\u524d\u952e\u4f4d\u68c0\u67e5\u901a\u8fc7";
            } else {
                // Registration fails when another program or the system already holds the key;
                // boxRegisteredKey stays 0 and the dialog's button remains the way to recenter.
                boxHotkeyMessage = "\u5feb\u6377\u952e\u88ab\u7cfb\u7edf\u6216\u5176\u4ed6\u7a0b\u5e8f\u5360\u7528\uff0c\u5df2\u505c\u7528\uff1b\u8bf7\u7528\u56de\u6b63\u6309\u94ae\u3002";
            }
        } catch {
            ReleaseBoxHotkey();
            boxHotkeyMessage = "\u65e0\u6cd5\u786e\u8ba4 FH6 \u524d\u53f0\u72b6\u6001\uff0c\u5feb\u6377\u952e\u6682\u4e0d\u542f\u7528\u3002";
        }
    }
    /// <summary>
    /// 0x0312 is WM_HOTKEY. The foreground and phone checks are re-run first, and the recenter is
    /// sent only if the key is still registered afterwards; other messages go to the base handler.
    /// </summary>
    protected override void WndProc(ref Message message) {
        if (message.Msg == 0x0312 && message.WParam.ToInt32() == BoxHotkeyId) {
            UpdateBoxHotkey();
            if (boxRegisteredKey != 0) { RecenterBox(); }
            return;
        }
        base.WndProc(ref message);
    }
    /// <summary>
    /// Sends a "recenter" command with the current display mode. The phone's acknowledgement is
    /// matched against recenterSerial in the dialog's refresh.
    /// </summary>
    private void RecenterBox() {
        if (!BoxPhoneActive()) { return; }
        try {
            InkBoxControls.Command(Paths.Root, boxStatus, "recenter", boxDisplayMode);
            boxHotkeyMessage = "\u56de\u6b63\u5df2\u53d1\u51fa\uff0c\u7b49\u5f85\u624b\u673a\u786e\u8ba4\u3002";
        } catch {
            boxHotkeyMessage = "\u56de\u6b63\u672a\u53d1\u9001\uff0c\u8bf7\u91cd\u8bd5\u3002";
        }
    }
    /// <summary>
    /// Keeps a single modeless settings dialog: a second request activates the open one, and
    /// closing it clears boxDialog so the next request builds a new one.
    /// </summary>
    private void ShowBoxSettings() {
        if (boxDialog != null && !boxDialog.IsDisposed) { boxDialog.Activate(); return; }
        Form dialog = Dialog("INK \u00b7 VR \u6d4b\u8bd5\u9636\u6bb5", 784, 652);
        boxDialog = dialog;
        BoxLabel(dialog, "VR \u76d2\u5b50", new System.Drawing.Rectangle(24, 20, 105, 22), 10, Muted, true);
        Label testTag = BoxLabel(dialog, "\u6d4b\u8bd5\u9636\u6bb5", new System.Drawing.Rectangle(111, 20, 77, 22), 9, Yellow);
        testTag.BackColor = System.Drawing.Color.FromArgb(54, 47, 28); testTag.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
        BoxLabel(dialog, "\u9009\u62e9\u4f60\u7684 VR \u4f53\u9a8c", new System.Drawing.Rectangle(21, 53, 700, 42), 23, this.ForeColor, true);
        BoxLabel(dialog, "\u9009\u597d\u4f53\u9a8c  \u2192  \u8fde\u63a5\u624b\u673a  \u2192  \u624b\u673a\u626b\u7801\u5339\u914d\u76d2\u5b50", new System.Drawing.Rectangle(24, 101, 736, 26), 10.5f, Muted);
        InkBoxModeCard smooth = new InkBoxModeCard {
            Name = "boxSmoothChoice", Text = "\u6d41\u7545\u4f18\u5148", Mode = 0,
            Benefit = "\u753b\u9762\u66f4\u5e73\u7a33\uff0c\u8fde\u7eed\u89c2\u770b\u66f4\u5747\u5300",
            Tradeoff = "\u53d6\u820d\uff1a\u8f6c\u5934\u540e\u7684\u54cd\u5e94\u7b49\u5f85\u76f8\u5bf9\u66f4\u591a",
            Bounds = new System.Drawing.Rectangle(24, 145, 356, 184), Selected = boxDisplayMode == 0, TabIndex = 0,
            AccessibleDescription = "\u753b\u9762\u66f4\u5e73\u7a33\uff1b\u8f6c\u5934\u540e\u7684\u54cd\u5e94\u7b49\u5f85\u76f8\u5bf9\u66f4\u591a\u3002" };
        InkBoxModeCard fast = new InkBoxModeCard {
            Name = "boxFastChoice", Text = "\u54cd\u5e94\u4f18\u5148", Mode = 1,
            Benefit = "\u51cf\u5c11\u663e\u793a\u7b49\u5f85\uff0c\u8f6c\u5934\u8ddf\u968f\u66f4\u5feb",
            Tradeoff = "\u53d6\u820d\uff1a\u6d41\u7545\u7a0b\u5ea6\u53ef\u80fd\u6ce2\u52a8\uff0c\u4ecd\u6709\u5ef6\u8fdf",
            Bounds = new System.Drawing.Rectangle(404, 145, 356, 184), Selected = boxDisplayMode == 1, TabIndex = 1,
            AccessibleDescription = "\u51cf\u5c11\u663e\u793a\u7b49\u5f85\uff1b\u6d41\u7545\u7a0b\u5ea6\u53ef\u80fd\u6ce2\u52a8\uff0c\u4ecd\u6709\u4e32\u6d41\u5ef6\u8fdf\u3002" };
        BoxLabel(dialog, "\u4e24\u6863\u5747\u4e3a 60 \u5e27\u53cc\u773c\u6d4b\u8bd5\uff0c\u753b\u8d28\u76f8\u540c\uff1b\u8fde\u63a5\u540e\u4e5f\u53ef\u4ee5\u968f\u65f6\u5207\u6362\u3002", new System.Drawing.Rectangle(24, 342, 736, 23), 9.5f, Muted);
        InkCard notice = new InkCard { Bounds = new System.Drawing.Rectangle(24, 379, 736, 72), BackColor = Card };
        Label dot = BoxLabel(notice, "\u25cf", new System.Drawing.Rectangle(17, 12, 24, 25), 12, Muted);
        Label stateTitle = BoxLabel(notice, "\u4e0b\u4e00\u6b65\uff1a\u8fde\u63a5\u624b\u673a", new System.Drawing.Rectangle(43, 10, 670, 25), 11, this.ForeColor, true);
        Label stateBody = BoxLabel(notice, "", new System.Drawing.Rectangle(43, 39, 670, 24), 9.2f, Muted);
        BoxLabel(dialog, "\u89c6\u89d2\u56de\u6b63", new System.Drawing.Rectangle(24, 475, 155, 27), 13, this.ForeColor, true);
        BoxLabel(dialog, "\u628a\u4f60\u73b0\u5728\u9762\u671d\u7684\u65b9\u5411\u8bbe\u4e3a\u6b63\u524d\u65b9", new System.Drawing.Rectangle(24, 505, 363, 25), 9.5f, Muted);
        InkButton center = new InkButton { Name = "boxRecenter", Text = "3 \u79d2\u540e\u56de\u6b63", Bounds = new System.Drawing.Rectangle(406, 474, 172, 42), TabIndex = 2 };
        InkButton keys = new InkButton { Name = "boxKeyChoice", Bounds = new System.Drawing.Rectangle(594, 474, 166, 42), TabIndex = 3, AccessibleName = "\u9009\u62e9\u56de\u6b63\u5feb\u6377\u952e" };
        ContextMenuStrip menu = new ContextMenuStrip { ShowImageMargin = false, ShowCheckMargin = false, Font = this.Font, ForeColor = this.ForeColor, BackColor = Card, Renderer = new System.Windows.Forms.ToolStripProfessionalRenderer(new InkBoxMenuColors()) };
        Label keyInfo = BoxLabel(dialog, "", new System.Drawing.Rectangle(24, 542, 736, 34), 9, Muted);
        Panel divider = new System.Windows.Forms.Panel { Bounds = new System.Drawing.Rectangle(24, 584, 736, 1), BackColor = System.Drawing.Color.FromArgb(43, 52, 67) };
        InkButton save = new InkButton { Name = "boxSaveReport", Text = "\u4fdd\u5b58 VR \u62a5\u544a", Bounds = new System.Drawing.Rectangle(24, 602, 144, 36), TabIndex = 4 };
        BoxLabel(dialog, "\u9047\u5230\u95ee\u9898\u65f6\uff0c\u7559\u4e0b\u8fd9\u6b21\u8fde\u63a5\u7684\u8bb0\u5f55", new System.Drawing.Rectangle(181, 609, 381, 24), 9, Muted);
        InkButton close = new InkButton { Text = "\u5b8c\u6210\u8bbe\u7f6e", Bounds = new System.Drawing.Rectangle(608, 598, 152, 42), TabIndex = 5 };
        // Countdown state is local to each dialog and shared by the refresh and button closures.
        bool centering = false; System.DateTime centerAt = System.DateTime.MinValue;
        string centerInstance = "";
        // Runs once when the dialog opens and then on every timer tick, so every label reflects
        // the latest boxStatus from UpdateBoxControls.
        Action refresh = delegate {
            System.Collections.Generic.Dictionary<string, object> phone = BoxPhone();
            // Profile 2 and 1 pick two known texts; any other value falls back to the third
            // prompt.
            string profile = phone == null ? "" : InkBoxControls.Number(phone, "profile", 0L) == 2L ? "\u5df2\u4f7f\u7528\u4fdd\u5b58\u7684\u76d2\u5b50\u53c2\u6570" : InkBoxControls.Number(phone, "profile", 0L) == 1L ? "\u9ed8\u8ba4\u53c2\u6570\u8bd5\u7528 \u00b7 \u5c1a\u672a\u5339\u914d\u5b9e\u9645\u76d2\u5b50" : "\u8bf7\u626b\u7801\u5339\u914d\u76d2\u5b50\uff0c\u6216\u9009\u62e9\u9ed8\u8ba4\u53c2\u6570\u8bd5\u7528";
            bool phoneActive = BoxPhoneActive();
            bool applied = phone != null && InkBoxControls.Number(phone, "appliedRevision", 0L) == InkBoxControls.Number(boxStatus, "configRevision", 0L) && InkBoxControls.Number(phone, "displayMode", 0L) == boxDisplayMode;
            stateTitle.Text = phone == null ? "\u4e0b\u4e00\u6b65\uff1a\u8fde\u63a5\u624b\u673a" : !phoneActive ? "\u624b\u673a\u5df2\u8fde\u63a5 \u00b7 \u5148\u5339\u914d\u76d2\u5b50" : (applied ? (boxDisplayMode == 0 ? "\u6d41\u7545\u4f18\u5148" : "\u54cd\u5e94\u4f18\u5148") + " \u00b7 \u624b\u673a\u5df2\u751f\u6548" : "\u6b63\u5728\u5207\u6362\u4f53\u9a8c \u00b7 \u7b49\u5f85\u624b\u673a\u786e\u8ba4");
            stateBody.Text = phone == null ? "\u56de\u5230\u4e3b\u9875\u9762\u8fde\u63a5\u624b\u673a\uff0c\u5728\u624b\u673a\u6253\u5f00\u201cVR \u76d2\u5b50\u201d\u5b8c\u6210\u8bbe\u7f6e\u3002" : (!phoneActive ? profile + "\uff0c\u7136\u540e\u5728\u624b\u673a\u70b9\u201c\u8fdb\u5165 VR\u201d\u3002" : profile + "\u3002\u53ef\u5728\u8fd9\u91cc\u5207\u6362\u4f53\u9a8c\u6216\u56de\u6b63\u3002");
            // The dot is green only when the session is active and the settings are applied, muted
            // with no phone, and yellow otherwise.
            dot.ForeColor = phoneActive && applied ? ReadyGreen : (phone == null ? Muted : Yellow);
            // Shown only after at least one recenter, i.e. recenterSerial above 0; e.g. serial 4
            // with recenterAck 3 still shows the waiting text.
            string message = phone != null && InkBoxControls.Number(boxStatus, "recenterSerial", 0L) > 0L ? (InkBoxControls.Number(phone, "recenterAck", 0L) == InkBoxControls.Number(boxStatus, "recenterSerial", 0L) ? "\u624b\u673a\u5df2\u786e\u8ba4\u56de\u6b63\u3002" : "\u7b49\u5f85\u624b\u673a\u56de\u6b63\u786e\u8ba4\u3002") : "";
            center.Enabled = phoneActive && !centering;
            // The countdown is cancelled if the phone leaves the active phase or the bridge
            // instance changes, fires RecenterBox once due, and otherwise shows the seconds left
            // rounded up, so 2.1 s shows 3.
            if (centering) {
                if (!phoneActive || boxInstance != centerInstance) { centering = false; center.Text = "3 \u79d2\u540e\u56de\u6b63"; }
                else if (System.DateTime.UtcNow >= centerAt) { centering = false; center.Text = "3 \u79d2\u540e\u56de\u6b63"; RecenterBox(); }
                else { center.Text = "\u9762\u671d\u524d\u65b9 \u00b7 " + System.Math.Ceiling((centerAt - System.DateTime.UtcNow).TotalSeconds) + " \u79d2"; }
            }
            keys.Text = boxKey == 0 ? "\u5feb\u6377\u952e\u5173\u95ed   \u25be" : ((Keys)boxKey).ToString() + "  \u56de\u6b63   \u25be";
            keyInfo.Text = message + (boxKey == 0 ? "\u5feb\u6377\u952e\u5df2\u5173\u95ed\u3002\u8fde\u63a5 VR \u540e\uff0c\u53ef\u4ee5\u4f7f\u7528 3 \u79d2\u5012\u8ba1\u65f6\u56de\u6b63\u3002" : boxHotkeyMessage);
            smooth.Selected = boxDisplayMode == 0; fast.Selected = boxDisplayMode == 1;
        };
        // Resetting boxSentMode makes the UpdateBoxControls call resend the new mode right away.
        smooth.Click += delegate { boxDisplayMode = 0; boxSentMode = -1; UpdateBoxControls(); refresh(); };
        fast.Click += delegate { boxDisplayMode = 1; boxSentMode = -1; UpdateBoxControls(); refresh(); };
        // The menu is rebuilt on each click so the check mark and highlight follow the current
        // key.
        keys.Click += delegate {
            menu.Items.Clear();
            // 0 turns the hotkey off; 0x76, 0x77 and 0x78 are the virtual key codes for F7, F8 and
            // F9.
            foreach (int key in new int[] { 0, 0x76, 0x77, 0x78 }) {
                // Per-iteration copy captured by the item's click closure.
                int captured = key;
                ToolStripMenuItem item = new ToolStripMenuItem((key == 0 ? "\u5173\u95ed\u5feb\u6377\u952e" : ((Keys)key).ToString() + " \u56de\u6b63") + (key == boxKey ? "   \u2713" : "")) { Padding = new System.Windows.Forms.Padding(12, 8, 12, 8), ForeColor = key == boxKey ? Yellow : this.ForeColor };
                item.Click += delegate {
                    // The old key is released before switching, and the check time is reset so
                    // CheckKey runs at once for the new key.
                    ReleaseBoxHotkey(); boxKey = captured; boxNextKeyCheck = System.DateTime.MinValue;
                    boxHotkeyMessage = (captured == 0 ? "\u5feb\u6377\u952e\u5df2\u5173\u95ed\u3002" : "\u5feb\u6377\u952e\u4ec5\u5728 VR \u5df2\u8fde\u63a5\u4e14 FH6 \u4f4d\u4e8e\u524d\u53f0\u65f6\u751f\u6548\u3002");
                    UpdateBoxHotkey(); refresh();
                };
                menu.Items.Add(item);
            }
            menu.Show(keys, new System.Drawing.Point(0, keys.Height + 4));
        };
        // Records the instance at the start so a reconnect during the 3 seconds cancels the
        // countdown.
        center.Click += delegate { if (!BoxPhoneActive()) { return; } centering = true; centerInstance = boxInstance; centerAt = System.DateTime.UtcNow.AddSeconds(3); refresh(); };
        save.Click += delegate {
            using (SaveFileDialog dlg = new SaveFileDialog {
                Title = "\u4fdd\u5b58 VR \u62a5\u544a", FileName = "INK-VR-\u7535\u8111\u62a5\u544a-" + System.DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".json", Filter = "JSON \u62a5\u544a|*.json"
            }) {
                if (dlg.ShowDialog(dialog) != DialogResult.OK) { return; }
                try {
                    // Writes schema 1, a round-trip ("o") UTC timestamp, a scope note and a
                    // snapshot of the current samples; any write error is shown in a message box
                    // instead of propagating.
                    System.IO.File.WriteAllText(dlg.FileName, new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new {
                        schema = 1, generated_at = System.DateTime.UtcNow.ToString("o"), scope = "\u6700\u8fd1120\u6761\u7535\u8111\u6536\u5230\u7684\u624b\u673a\u72b6\u6001\u3002\u89e3\u7801\u5230\u663e\u793a\u4e0d\u4ee3\u8868\u5b8c\u6574\u5934\u5230\u5149\u5ef6\u8fdf\u3002\u8be6\u7ec6\u9010\u5e27\u8bca\u65ad\u53ef\u5728\u624b\u673a VR \u914d\u7f6e\u9875\u5bfc\u51fa\u3002", samples = boxSamples.ToArray()
                    }));
                } catch (System.Exception error) { MessageBox.Show(dialog, error.Message, "\u62a5\u544a\u672a\u4fdd\u5b58"); }
            }
        };
        close.Click += delegate { dialog.Close(); };
        dialog.CancelButton = close;
        // The timer and menu are disposed when the dialog closes, so no tick runs against a closed
        // dialog.
        System.Windows.Forms.Timer clock = new System.Windows.Forms.Timer { Interval = 250 };
        clock.Tick += delegate { refresh(); };
        dialog.FormClosed += delegate { clock.Stop(); clock.Dispose(); menu.Dispose(); boxDialog = null; };
        dialog.Controls.AddRange(new Control[] { smooth, fast, notice, center, keys, divider, save, close });
        ThemeDialog(dialog);
        close.BackColor = Yellow; close.ForeColor = System.Drawing.Color.FromArgb(27, 26, 22); close.Font = new System.Drawing.Font(this.Font.FontFamily, 10.5f, System.Drawing.FontStyle.Bold);
        save.BackColor = dialog.BackColor;
        refresh(); clock.Start();
        // In preview the dialog is placed far off-screen while still being created and shown.
        if (preview) { dialog.StartPosition = FormStartPosition.Manual; dialog.Location = new System.Drawing.Point(-20000, -20000); }
        dialog.Show(this);
    }
    /// <summary>
    /// Creates a transparent label in the form's font family, adds it to the parent and returns it
    /// for later updates.
    /// </summary>
    private Label BoxLabel(Control parent, string text, System.Drawing.Rectangle bounds, float size, System.Drawing.Color color, bool bold = false) {
        Label label = new Label { Text = text, Bounds = bounds, Font = new System.Drawing.Font(this.Font.FontFamily, size, bold ? System.Drawing.FontStyle.Bold : System.Drawing.FontStyle.Regular), ForeColor = color, BackColor = System.Drawing.Color.Transparent };
        parent.Controls.Add(label); return label;
    }
    private void BuildEntitlementTime() {
        MoveTo(entitlementTime, this, 534, 78, 248, 46);
        entitlementTime.TextAlign = System.Drawing.ContentAlignment.TopRight;
        entitlementTime.Font = new System.Drawing.Font(this.Font.FontFamily, 9f);
        entitlementTime.ForeColor = Muted;
        entitlementTime.AccessibleName = "\u9ad8\u7ea7\u6743\u76ca\u5230\u671f\u65f6\u95f4\u4e0e\u5269\u4f59\u65f6\u95f4";
        entitlementTime.Text = "\u6743\u76ca\u65f6\u95f4\uff1a\u7b49\u5f85\u8054\u7f51\u6838\u9a8c";
    }
    /// <summary>
    /// An active reply feeds the expiry and server issue time into the clock; the listed end states
    /// clear it; any other case keeps the previous values.
    /// </summary>
    private void ObserveEntitlementTime(System.Collections.Generic.Dictionary<string, object> reply) {
        if (InkOnlineClient.Text(reply, "status") == "active") {
            entitlementClock.Observe(InkOnlineClient.Integer(reply, "expires_at"), InkOnlineClient.Integer(reply, "server_issued_at"));
        } else if (onlineKnownStatus == "free" || onlineKnownStatus == "expired" || onlineKnownStatus == "released" || onlineKnownStatus == "revoked") {
            entitlementClock.Expiry = 0; entitlementClock.Issued = 0;
        }
        UpdateEntitlementTime();
    }
    private void UpdateEntitlementTime() {
        if (entitlementTime.IsDisposed) { return; }
        // 253402300799 is the Unix second of 9999-12-31 23:59:59 UTC, the last second DateTime can
        // hold, and is handled as a separate case with no date or countdown.
        if (entitlementClock.Expiry == 253402300799L) { entitlementTime.Text = "\u5f00\u53d1\u8005\u957f\u671f\u6743\u76ca"; entitlementTime.ForeColor = Muted; return; }
        // With no expiry, the text comes from the error code first, then the last known status,
        // with a generic waiting text as fallback.
        if (entitlementClock.Expiry == 0) { entitlementTime.Text = onlineErrorCode != null ? "\u6743\u76ca\u65f6\u95f4\uff1a\u6838\u9a8c\u5f02\u5e38\uff0c\u5df2\u5f00\u901a\u65e0\u9700\u91cd\u590d\u8d2d\u4e70" : onlineKnownStatus == "free" ? "\u514d\u8d39\u4f53\u9a8c \u00b7 \u9ad8\u7ea7\u6743\u76ca\u5c1a\u672a\u5f00\u901a" : onlineKnownStatus == "expired" ? "\u9ad8\u7ea7\u6743\u76ca\u5df2\u5230\u671f \u00b7 \u514d\u8d39\u529f\u80fd\u4ecd\u53ef\u7528" : onlineKnownStatus == "revoked" ? "\u9ad8\u7ea7\u6743\u76ca\u5df2\u505c\u7528" : onlineKnownStatus == "released" ? "\u672c\u673a\u9ad8\u7ea7\u6743\u76ca\u5df2\u89e3\u9664" : "\u6743\u76ca\u65f6\u95f4\uff1a\u7b49\u5f85\u8054\u7f51\u6838\u9a8c"; entitlementTime.ForeColor = Muted; return; }
        // Expiry is in Unix seconds; it is added to the 1970 UTC epoch and shown in local time.
        System.DateTime date = new System.DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc).AddSeconds(entitlementClock.Expiry).ToLocalTime();
        string text = date.ToString("yyyy-MM-dd HH:mm");
        entitlementTime.Text = "\u6709\u6548\u81f3 " + text + "\n" + InkEntitlementClock.RemainingText(entitlementClock.Remaining) + (onlineErrorCode != null ? " \u00b7 \u4e0a\u6b21\u6838\u9a8c" : "");
        // 259200 seconds is three days; from then on the label turns yellow.
        entitlementTime.ForeColor = entitlementClock.Remaining <= 259200 ? Yellow : this.ForeColor;
        // No reminder in preview, after a failed check, before the clock says one is due, or while
        // one is already showing.
        if (preview || onlineErrorCode != null || !entitlementClock.ReminderDue || expiryReminderShowing) { return; }
        // Expiry plus the server day number; e.g. expiry 1700000000 with ServerNow 1699900000
        // gives "1700000000:19674", so the reminder repeats at most once per server UTC day for a
        // given expiry.
        string key = entitlementClock.Expiry + ":" + (entitlementClock.ServerNow / 86400);
        if (expiryReminderSession == key) { return; }
        // The last shown key is stored on disk so a restart on the same day does not show the
        // reminder again.
        string reminderPath = System.IO.Path.Combine(LicensedRuntime.StateDirectory, "expiry-reminder.dpapi");
        try {
            // A failed or unreadable store is ignored, and the reminder is then shown.
            if (System.IO.File.Exists(reminderPath) && System.Text.Encoding.UTF8.GetString(ProtectedStore.Read(reminderPath, 4096)) == key) { expiryReminderSession = key; return; }
        } catch { }
        // Both are set before the deferred dialog runs, so further updates in the meantime skip
        // it.
        expiryReminderSession = key;
        expiryReminderShowing = true;
        // Deferred to the UI message loop; the conditions are checked again because they may
        // change before it runs.
        this.BeginInvoke(new System.Action(delegate {
            try {
            if (this.IsDisposed || this.Disposing || exiting || onlineErrorCode != null || !entitlementClock.ReminderDue) { return; }
            using (Form dialog = Dialog("\u9ad8\u7ea7\u6743\u76ca\u5373\u5c06\u5230\u671f", 540, 246)) {
                Label message = new Label { Text = "\u9ad8\u7ea7\u6743\u76ca" + InkEntitlementClock.RemainingText(entitlementClock.Remaining) + "\u3002\n\u6709\u6548\u81f3 " + text + "\u3002\n\n\u9700\u8981\u7ee7\u7eed\u4f7f\u7528\u9ad8\u7ea7\u529f\u80fd\u65f6\uff0c\u53ef\u8f93\u5165\u65b0\u7684 iOS \u6fc0\u6d3b\u7801\u7eed\u671f\uff1b\u5269\u4f59\u65f6\u95f4\u4f1a\u7d2f\u8ba1\u4fdd\u7559\u3002\u514d\u8d39\u529f\u80fd\u4ecd\u53ef\u4f7f\u7528\u3002", Location = new System.Drawing.Point(24, 22), Size = new System.Drawing.Size(492, 138), ForeColor = this.ForeColor };
                InkButton renew = new InkButton { Text = "\u67e5\u770b / \u7eed\u671f", Location = new System.Drawing.Point(24, 181), Size = new System.Drawing.Size(158, 40) };
                // The renew button only sets a flag; ShowAccess runs after the modal dialog has
                // closed.
                bool open = false; renew.Click += delegate { open = true; dialog.Close(); };
                InkButton later = new InkButton { Text = "\u77e5\u9053\u4e86", Location = new System.Drawing.Point(374, 181), Size = new System.Drawing.Size(142, 40), DialogResult = DialogResult.OK };
                dialog.Controls.AddRange(new Control[] { message, renew, later }); dialog.AcceptButton = later; dialog.CancelButton = later;
                ThemeDialog(dialog); dialog.ShowDialog(this);
                try {
                    // The key is saved whichever button closed the dialog; the last argument
                    // passes whether the file already exists.
                    ProtectedStore.Write(reminderPath, System.Text.Encoding.UTF8.GetBytes(key), System.IO.File.Exists(reminderPath));
                } catch { }
                if (open && !this.IsDisposed) { ShowAccess(); }
            }
            } finally { expiryReminderShowing = false; }
        }));
    }
    /// <summary>
    /// The notice shows only to non-active users in the game workspace outside every special mode
    /// and when head entry is not ready; the subtitle is visible exactly when the notice is hidden.
    /// </summary>
    private void UpdatePhotoScopeNotice() {
        photoScopeNotice.Text = InkACDevelopment.Selected ? "AC \u624b\u673a\u6444\u5f71\u548c\u5934\u7784\u5747\u9700\u9ad8\u7ea7\u6743\u76ca\u3002\n\u514d\u8d39\u7528\u6237\u53ef\u4f7f\u7528 FH6 \u7b2c\u4e00\u4eba\u79f0\u8fd0\u955c\u62cd\u6444\u3001\u6a2a\u5c4f\u684c\u9762\u3002" : FreePhotoScope;
        photoScopeNotice.Visible = onlineKnownStatus != "active" && HeadEntryState() != "ready" && workspace == "game" && !desktopOnly && !headTracking && !boxMode && !droneMode;
        workspaceSubtitle.Visible = !photoScopeNotice.Visible;
    }
}
