/*
 * Handles the main form's online side: entitlement polling, the status and support dialogs,
 * program repair, shutdown and a few small themed popups. StartOnlineChecks starts watch loops
 * that poll one lazily created InkOnlineCoordinator under the onlineLifetime token. Replies go
 * through ApplyOnlineAccess, which sets onlineKnownStatus, onlineKnownExpiry and the access label.
 * Exceptions go through ApplyOnlineFailure, which only records onlineErrorCode. Every popup is
 * built with Dialog, filled with controls and then passed to ThemeDialog. Exit waits for running
 * work, stops the USB connection and the engine, and only then closes the form.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Windows.Forms;
using System.Management;
using System.Web.Script.Serialization;
using System.Text.RegularExpressions;
using System.Linq;
using Microsoft.Win32;
using System.IO.Compression;
using Ink.Security;

internal sealed partial class InkMainForm : Form
{
    /// <summary>
    /// Creates a fixed-border dialog that copies this form's font and colours and centres on its
    /// owner. Callers add controls, then call ThemeDialog so the buttons match.
    /// </summary>
    private Form Dialog(string title,int w,int h){ return new Form{Text=title,ClientSize=new Size(w,h),StartPosition=FormStartPosition.CenterParent,Font=Font,BackColor=BackColor,ForeColor=ForeColor,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false,AutoScaleMode=AutoScaleMode.Dpi}; }
    /// <summary>
    /// Recurses into every child control, so buttons and text or list boxes nested inside panels
    /// also get the dark palette.
    /// </summary>
    private static void ThemeDialog(Control parent){
        foreach(Control c in parent.Controls){
            Button button=c as Button;
            if(button!=null){
                button.FlatStyle=FlatStyle.Flat;button.FlatAppearance.BorderColor=Color.FromArgb(54,64,80);button.BackColor=Color.FromArgb(35,44,58);button.ForeColor=Color.FromArgb(232,239,249);button.Cursor=Cursors.Hand;
            }
            if(c is TextBox || c is ListBox){c.BackColor=Card;c.ForeColor=Color.FromArgb(232,239,249);}
            ThemeDialog(c);
        }
    }
    /// <summary>
    /// Reads the "message" field only if the error file was written less than 3 minutes ago, so a
    /// failure from an earlier attempt is not shown. The text is cut to 1000 characters. A missing
    /// file, a parse error or a missing key all fall through to the generic advice.
    /// </summary>
    private static string ReadNetworkSetupError(){
        try{
            string detail=Path.Combine(Paths.Root,"state","lan-setup-error.json");
            if(File.Exists(detail)&&(DateTime.UtcNow-File.GetLastWriteTimeUtc(detail)).TotalMinutes<3){
                string value=Convert.ToString(new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(detail))["message"]);
                return value.Length>1000?value.Substring(0,1000):value;
            }
        }catch{}
        return "Windows 未提供可读取的失败详情。请保存连接检查报告，不需要关闭整个防火墙。";
    }

    private static string ComputerDisplayName() { return Environment.MachineName; }

    private static string LocalAddresses() {
        try {
            string[] addresses = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && (n.NetworkInterfaceType == NetworkInterfaceType.Ethernet || n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211) && !Regex.IsMatch(n.Description + " " + n.Name, "virtual|vpn|wintun|easytier|hyper-v", RegexOptions.IgnoreCase))
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a.Address) && !a.Address.ToString().StartsWith("169.254.")).Select(a => a.Address.ToString()).Distinct().Take(2).ToArray();
            return addresses.Length == 0 ? "未检测到常用局域网 IPv4，请确认电脑已接入路由器。" : "手动添加电脑时使用局域网 IP：" + string.Join(" / ", addresses);
        } catch { return "局域网地址暂不可用，请检查电脑网络。"; }
    }
    void OpenDiagnostics(){ ShowHelpCenter(); }
    /// <summary>
    /// Uses the installer path recorded under the current user's uninstall key only if the file
    /// exists and its PortableRuntime.Hash matches the stored hash, ignoring case. Otherwise it
    /// explains and returns without exiting.
    /// </summary>
    private async Task RepairProgram() {
        string installer = null;
        string installerHash = null;
        using (RegistryKey uninstall = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\INKDesktop"))
            if (uninstall != null) { installer = uninstall.GetValue("RepairInstaller") as string; installerHash = uninstall.GetValue("RepairInstallerHash") as string; }
        if (string.IsNullOrEmpty(installer) || !File.Exists(installer) || !String.Equals(PortableRuntime.Hash(installer), installerHash, StringComparison.OrdinalIgnoreCase)) {
            MessageBox.Show(this, "本机原始完整安装包已移动、删除或无法校验，INK 不能凭空恢复文件。请重新打开你收到的本版完整“INK 电脑助手.exe”；它会自动检查并修复程序文件，保留配对与设置。\n\n若文件再次消失，请查看 Windows 安全中心→保护历史记录，或所用安全软件的隔离记录。只处理经过确认的 INK 文件，不要关闭整体防护。", "需要完整安装包");
            return;
        }
        // The installer is launched before Exit runs. If Process.Start throws, the error is
        // reported and the app keeps running.
        try { Process.Start(new ProcessStartInfo { FileName = installer, UseShellExecute = true }); await Exit(); }
        catch (Exception ex) { ReportError(ex); }
    }
    private void ShowMe(){ Show(); WindowState = FormWindowState.Normal; Activate(); }
    /// <summary>
    /// beforeClose runs after the engine has stopped and before Close. If it throws, all flags are
    /// reset, the timer restarts, the window reappears and the error is reported.
    /// </summary>
    private async Task Exit(Action beforeClose = null) {
        // Resolves any pending choice prompt as declined, so an awaiting flow does not hang.
        if(pendingChoice!=null){pendingChoice.TrySetResult(false);}
        // During an active connection flow this only requests cancellation and returns; the app
        // stays open.
        if(connectionFlow.Active){ InkHelper.CancelRequested=true; SetStatus("正在停止本轮准备",Yellow); return; }
        // Re-entrancy guard: a second call while shutdown is underway does nothing.
        if(exiting) return;
        exiting=true; timer.Stop(); UpdateControls();
        SetStatus("正在退出 INK", Yellow);
        detail.Text="正在结束当前操作，并关闭画面、捕获和姿态链路…";
        while(busy || polling) await Task.Delay(50);
        bool stopped=false;
        // stopped becomes true only after both stop calls return. If it is still false after Run,
        // the shutdown is rolled back and the window is shown again.
        await Run(()=>{ usbConnection.Stop(); engine.Shutdown(false); stopped=true; });
        if(!stopped){ exiting=false; UpdateControls(); timer.Start(); ShowMe(); return; }
        try { if(beforeClose != null) beforeClose(); } catch(Exception ex) { requested=false;exiting=false;UpdateControls();timer.Start();ShowMe(); ReportError(ex); return; }
        // The tray icon is hidden and disposed before Close, so it doesn't linger in the
        // notification area.
        requested = false; quit = true; tray.Visible = false; tray.Dispose(); Close();
    }

    /// <summary>
    /// Overwrites one encoded record of the latest online state and code in the runtime state
    /// directory. It is skipped in preview and skipped when the file is a reparse point. Every IO
    /// error is swallowed, so this never interrupts the caller.
    /// </summary>
    private void OnlineDiagnostic(string state,string code){
        if(preview){return;}
        try{
            string dir=Path.Combine(LicensedRuntime.StateDirectory,"online-runtime");
            InkOnlineClient.SafeDirectory(dir);
            string file=Path.Combine(dir,"connection-diagnostic.json");
            if(File.Exists(file)&&(File.GetAttributes(file)&FileAttributes.ReparsePoint)!=0){return;}
            File.WriteAllBytes(file,InkOnlineClient.Encode(new{
                version=1,builder="release",state=state,code=code,observedAt=DateTime.UtcNow.ToString("o")
            }));
        }catch{}
    }

    /// <summary>
    /// Turns the exception into a code. A diagnostic is written only when the code changes, so the
    /// polling loops don't rewrite the file on every failing tick. onlineKnownStatus and
    /// onlineKnownExpiry are left as they were.
    /// </summary>
    private void ApplyOnlineFailure(Exception error){
        if(IsDisposed){return;}
        string code=InkOnlineFailure.Classify(error);
        if(onlineErrorCode!=code){OnlineDiagnostic("connection_error",code);}
        onlineErrorCode=code;
        bool developer=false;
        access.Text=developer?"本人开发版 · 连接异常":"权益核验异常 · 查看";
        access.AccessibleName=access.Text;
        accessSummary.Text=InkOnlineFailure.Describe(code)+" 已开通无需重复购买。";
        hints.SetToolTip(access,accessSummary.Text);
        UpdateAccessNotice();UpdatePhotoScopeNotice();
        UpdateEntitlementTime();
    }

    /// <summary>
    /// developer is true only for an "active" status whose expiry equals the constant 253402300799.
    /// The texts are then chosen from three cases: developer, status still null, or any other known
    /// status. A set error code takes over the server line, and the build line then shows the code.
    /// </summary>
    internal Form CreateOwnerStatusDialog(){
        bool developer=onlineKnownStatus=="active"&&onlineKnownExpiry==253402300799L;
        bool hasError=onlineErrorCode!=null;
        Form dialog=Dialog("本人开发版 · 权益与连接",660,368);
        Label title=new Label{Text=developer?(hasError?"开发者权益已确认，连接暂时异常":"长期开发者权益已开通"):(onlineKnownStatus==null?"本人开发版 · 权益正在核验":"本机尚未确认开发者权益"),Location=new Point(24,22),Size=new Size(608,32),Font=new Font(Font.FontFamily,15f,FontStyle.Bold),ForeColor=Yellow};
        Label status=new Label{Text=developer?"本机已获得长期开发者权益，无需购买或输入激活码。\n包含头瞄全部视角、第三人称、八机位及高度调整。":"这是本人专用构建，不使用普通用户购买流程。\n尚未确认本次开发者权益，不会通过本地开关放行高级功能。",Location=new Point(24,76),Size=new Size(608,66)};
        string serverStatus=hasError?InkOnlineFailure.Describe(onlineErrorCode):developer?"原身份已通过服务器签名验证，切换视角无需再次激活。":"助手会自动核验原身份；若一直未就绪，请由维护者排查。";
        // Maps known non-developer statuses to labels. Any other value, including "active" with a
        // different expiry, gets the last label.
        if(!hasError&&!developer&&onlineKnownStatus!=null){
            serverStatus="服务器返回状态："+(onlineKnownStatus=="revoked"?"已停用":onlineKnownStatus=="expired"?"已到期":onlineKnownStatus=="released"?"已解除绑定":onlineKnownStatus=="free"?"未开通":"普通高级权益")+"；请由维护者核对原开发者身份。";
        }
        Label detail=new Label{Text=serverStatus+"\n连接故障不等于需要购买；已验证运行权限仍按原期限生效。",Location=new Point(24,153),Size=new Size(608,68),ForeColor=Muted};
        Label build=new Label{Text=hasError?"诊断类别："+onlineErrorCode:"构建：本人开发版 · 权益由服务器绑定本机",Location=new Point(24,235),Size=new Size(608,42),ForeColor=Muted};
        // Asks the shared coordinator to refresh and closes right away; the dialog does not wait
        // for the result.
        InkButton retry=new InkButton{Text="重新核验连接",Location=new Point(24,303),Size=new Size(168,40)};retry.Click+=(s,e)=>{if(!preview){OnlineCoordinator().RetryRefresh();}dialog.Close();};
        InkButton close=new InkButton{Text="知道了",Location=new Point(500,303),Size=new Size(132,40),DialogResult=DialogResult.OK};
        dialog.Controls.AddRange(new Control[]{title,status,detail,build,retry,close});dialog.CancelButton=close;ThemeDialog(dialog); return dialog;
    }
    /// <summary>
    /// Creates the coordinator on first use and reuses it, so the watch loops and the retry button
    /// share one instance.
    /// </summary>
    private InkOnlineCoordinator OnlineCoordinator() {
        if(onlineCoordinator==null) { _ = LicensedRuntime.TestNumber; onlineCoordinator=new InkOnlineCoordinator(online,LicensedRuntime.StateDirectory); }
        return onlineCoordinator;
    }
    /// <summary>
    /// Only the five recognised statuses clear the error and update the known state. Any other
    /// status, such as "invalid_code", leaves the previous entitlement in place and only yields a
    /// message. expires_at is kept only for "active"; otherwise it is 0. Returns the message to
    /// show the user.
    /// </summary>
    private string ApplyOnlineAccess(Dictionary<string,object> reply){
        string state=InkOnlineClient.Text(reply,"status");
        if(state=="active"||state=="free"||state=="expired"||state=="released"||state=="revoked"){
            onlineErrorCode=null;
            onlineKnownStatus=state;
            onlineKnownExpiry=state=="active"?InkOnlineClient.Integer(reply,"expires_at"):0;
            ObserveEntryLease(reply);
            UpdateAccessNotice();UpdatePhotoScopeNotice();
            ObserveEntitlementTime(reply);OnlineDiagnostic("reply_verified",state);
            hints.SetToolTip(access,"");
        }
        if(state=="active"){
            long expires=InkOnlineClient.Integer(reply,"expires_at");
            bool longTerm=expires==253402300799L;
            access.Text=longTerm?"开发者权益 · 查看":"高级权限 · 查看 / 续期";
            access.AccessibleName=access.Text;
            // expires_at is read as Unix seconds from the UTC epoch, then converted to local time.
            // For example, 86400 becomes one day after the epoch.
            accessSummary.Text=longTerm?"开发者长期权益已验证；切换视角无需重新激活。":"高级权限有效至 "+new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc).AddSeconds(expires).ToLocalTime().ToString("yyyy-MM-dd HH:mm")+"。";
            // runtime_ready counts as ready when it is absent or not a bool. Only an explicit
            // false gives the "still preparing" message.
            return(!reply.ContainsKey("runtime_ready")||!(reply["runtime_ready"] is bool)||(bool)reply["runtime_ready"])?"本机权益已生效，可使用第三人称及头瞄全部视角。切换视角无需再次联网验证。":"本机权益已激活，镜头连接仍在准备；无需重复输入激活码。";
        }
        // Every inactive status shows the free label, and "revoked" then replaces the summary
        // text.
        if(state=="free" || state=="expired" || state=="released" || state=="revoked") {
            access.Text="免费权限 · 查看 / 激活";
            access.AccessibleName=access.Text;
            accessSummary.Text="FH6 第一人称手持六轴、普通拍照录像及横屏桌面免费；AC、头瞄和高级运镜需高级权益。";
            if(state=="revoked") accessSummary.Text="高级权限已被后台停用；FH6 普通观看和拍摄、横屏桌面仍可使用。";
        }
        // Reached for every status except "active". Unrecognised codes fall to the generic "not
        // yet effective" message.
        switch(state) {
            case "invalid_code": return "激活码无效，请核对平台和完整内容。";
            case "bound_elsewhere": return "此码已绑定一台电脑，暂不开放自助换绑。若是原电脑重装系统，请携带激活码私下联系作者核实恢复；另一台电脑需另购。";
            case "different_license": return "当前电脑已绑定另一份权益，请联系维护者处理。";
            case "waiting_for_previous_device": return "作者处理的设备恢复正在生效，请稍后重试；无需重复购买或输入激活码。";
            case "expired": return "权益已到期；FH6 普通观看和拍摄、横屏桌面仍可使用。";
            case "revoked": return "高级权限已因退款或撤销停用。如有疑问，请联系维护者。FH6 普通观看和拍摄、横屏桌面仍可使用。";
            case "released": return "此电脑的高级权限已解除绑定；FH6 普通观看和拍摄、横屏桌面仍可使用。";
            case "free": return "当前是免费权限。";
            default: return "授权尚未生效，请稍后重试。";
        }
    }
    /// <summary>
    /// Reads desktopSequence from the manifest in the program root. A missing file, bad data or a
    /// value outside int range (the checked cast throws) all give 0.
    /// </summary>
    internal static int DesktopSequence(){
        try{
            var data=InkOnlineClient.Decode(File.ReadAllBytes(Path.Combine(Paths.Root,"manifest.json")));
            return checked((int)InkOnlineClient.Integer(data,"desktopSequence"));
        }catch{return 0;}
    }
    /// <summary>
    /// The flag makes the watchers start at most once. Nothing starts without an online client or
    /// in preview.
    /// </summary>
    private void StartOnlineChecks(){
        if(online==null||preview||onlineChecksStarted){return;}
        onlineChecksStarted=true;
        WatchOnlineAccess();WatchOnlineStatus();WatchOnlineUpdates();
    }
    /// <summary>
    /// Polls StatusIfDue once per second. A non-null reply is applied, and its message is also
    /// shown in a tray balloon titled as a deactivation notice. An OperationCanceledException not
    /// caused by the lifetime token is ignored and polling continues; other errors go to
    /// ApplyOnlineFailure.
    /// </summary>
    private async void WatchOnlineStatus(){
        try{
            while(!onlineLifetime.IsCancellationRequested){
                try{
                    Dictionary<string,object> reply=await OnlineCoordinator().StatusIfDue(onlineLifetime.Token);
                    if(reply!=null&&!IsDisposed){string text=ApplyOnlineAccess(reply);tray.ShowBalloonTip(6000,"INK 高级权限已停用",text,ToolTipIcon.Info);}
                }catch(OperationCanceledException){if(onlineLifetime.IsCancellationRequested){return;}}
                catch(Exception error){ApplyOnlineFailure(error);}
                // Throws once the lifetime is cancelled, and the outer catch then ends the loop
                // quietly.
                await Task.Delay(1000,onlineLifetime.Token);
            }
        }catch(OperationCanceledException){}
    }
    /// <summary>
    /// Polls RefreshIfDue every 100 ms, leaving it to the coordinator to decide when a request is
    /// due. Replies are applied without a balloon, and errors are handled as in WatchOnlineStatus.
    /// </summary>
    private async void WatchOnlineAccess(){
        try{
            while(!onlineLifetime.IsCancellationRequested){
                try{
                    Dictionary<string,object> reply=await OnlineCoordinator().RefreshIfDue(onlineLifetime.Token);
                    if(reply!=null&&!IsDisposed){ApplyOnlineAccess(reply);}
                }catch(OperationCanceledException){if(onlineLifetime.IsCancellationRequested){return;}}
                catch(Exception error){ApplyOnlineFailure(error);}
                await Task.Delay(100,onlineLifetime.Token);
            }
        }catch(OperationCanceledException){}
    }
    /// <summary>
    /// One report dictionary feeds everything: the preview, the exported TXT and the upload all
    /// come from current(). current() re-encodes the report with the redacted note, unless a send
    /// has already frozen it in pending. With collectDetails, the Shown handler swaps in a fuller
    /// report and disables save and send until it finishes.
    /// </summary>
    internal Form CreateOnlineSupportDialog(bool collectDetails=false){
        Form dialog=Dialog("提交问题报告",680,540);
        TextBox note=new TextBox{Location=new Point(24,55),Size=new Size(628,56),Multiline=true,MaxLength=600,AccessibleName="问题现象（可选）"};
        TextBox previewText=new TextBox{Location=new Point(24,140),Size=new Size(628,188),Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Both,WordWrap=false,AccessibleName="将保存或发送的同一份报告"};
        bool delivery=InkSupportLocal.DeliveryEnabled&&online!=null;
        Label state=new Label{Text="发送服务尚未开通，本报告尚未发送。\n请导出 TXT 后私下交给作者；无需再开游戏重现一次。",Location=new Point(24,342),Size=new Size(628,54),ForeColor=Muted};
        InkButton send=new InkButton{Text="发送报告",Location=new Point(24,416),Size=new Size(190,42),Enabled=delivery,Visible=delivery};
        InkButton save=new InkButton{Text="导出报告",Location=new Point(delivery?226:24,416),Size=new Size(delivery?210:298,42)};
        InkButton audio=new InkButton{Text="断音排查：声音统计",Bounds=new Rectangle(432,118,220,34),Visible=false};
        InkButton close=new InkButton{Text="关闭",Location=new Point(528,484),Size=new Size(124,34),DialogResult=DialogResult.Cancel};
        InkButton details=new InkButton{Text="查看报告内容",Bounds=new Rectangle(24,118,190,34)};
        Label scope=new Label{Text="自动整理已有故障摘要及当前状态，无需先手动检查。\n不收集画面、声音；未收到的手机信息会注明。",Bounds=new Rectangle(226,119,426,43),ForeColor=Muted};
        // Switches between a compact 378-pixel-high layout and an expanded 540-pixel one. It moves
        // the state label, buttons and close button so none of them overlap the preview.
        Action<bool> expand=expanded=>{
            previewText.Visible=expanded;
            previewText.Top=170;previewText.Height=158;
            audio.Visible=expanded;
            scope.Visible=!expanded;
            state.Top=expanded?342:180;
            save.Top=send.Top=expanded?416:254;
            close.Top=expanded?484:322;
            dialog.ClientSize=new Size(680,expanded?540:378);
            details.Text=expanded?"收起报告内容":"查看报告内容";
        };
        details.Click+=(s,e)=>expand(!previewText.Visible);
        expand(false);
        // Uses the snapshot stored by ShowOnlineSupport if there is one; otherwise it captures a
        // fresh one.
        Dictionary<string,object> report=InkOnlineClient.Decode(supportSnapshot??CaptureSupportWithFailure());
        // Linked to onlineLifetime, so app shutdown also cancels a send. reportId is fixed for the
        // dialog's lifetime, so retries reuse it.
        CancellationTokenSource cancel=CancellationTokenSource.CreateLinkedTokenSource(onlineLifetime.Token);string reportId=Guid.NewGuid().ToString("N");
        byte[] pending=null;bool running=false;
        // Once pending is set, later edits cannot change what is previewed or sent. Before that,
        // the note is passed through Redact and written into the report on every call.
        Func<byte[]> current=()=>pending??((Func<byte[]>)(()=>{report["user_note"]=InkPcSupport.Redact(note.Text,4000);return InkOnlineClient.Encode(report);}))();
        previewText.Text=InkPcSupport.RenderReport(current());
        note.TextChanged+=(s,e)=>previewText.Text=InkPcSupport.RenderReport(current());
        // The state text changes only when SaveSupportSnapshot reports success.
        save.Click+=(s,e)=>{if(SaveSupportSnapshot(current(),dialog)){state.Text="报告已导出，尚未发送。\n请把刚保存的 TXT 私下发送到作者 QQ邮箱：reports@author.example。";}};
        audio.Click+=(s,e)=>{
            if(!preview){using(Form audioDialog=CreateAudioDiagnosticsDialog(Paths.Root))audioDialog.ShowDialog(dialog);}
        };
        // After the await the dialog may already be closed, so every UI update checks IsDisposed.
        // supportSnapshot keeps the completed report for later use.
        dialog.Shown+=async(s,e)=>{
            if(!collectDetails||preview){return;}
            save.Enabled=send.Enabled=false;
            state.Text="正在自动整理只读报告，最多等待8秒…\n不会重新连接、修改网络或开启显卡兼容。";
            try{
                byte[] complete=await CompleteSupportReport(InkOnlineClient.Encode(report));
                if(dialog.IsDisposed){return;}
                report=InkOnlineClient.Decode(complete);supportSnapshot=complete;
                previewText.Text=InkPcSupport.RenderReport(current());
                state.Text=delivery?"报告已整理，只有点击发送才会上传；不会自动发送。":"报告已整理，尚未发送。\n发送服务尚未开通，请导出 TXT 后私下交给作者。";
            }catch{if(!dialog.IsDisposed){state.Text="详细信息未能全部读取，已保留可用摘要。\n仍可导出这份报告；不能据此认定没有问题。";}}
            finally{if(!dialog.IsDisposed){save.Enabled=true;send.Enabled=delivery;}}
        };
        // running blocks double submits. The first attempt freezes the report into pending and
        // locks the note. The bytes are saved locally under reportId before the upload and cleared
        // only after the server returns an id. On failure they stay stored, and a retry resends
        // the same bytes.
        send.Click+=async(s,e)=>{
            if(running||!delivery){return;}running=true;send.Enabled=false;
            try{
                if(pending==null){pending=current();note.ReadOnly=true;previewText.Text=InkPcSupport.RenderReport(pending);}
                InkPcSupport.SavePending(reportId,pending);
                state.Text="正在提交报告…";
                _ = LicensedRuntime.TestNumber;
                // The device identity is loaded from the state directory's device folder and
                // disposed once the send finishes or fails.
                using(WindowsDeviceIdentity identity=WindowsDeviceIdentity.Load(Path.Combine(LicensedRuntime.StateDirectory,"device"))){
                    string displayId=await online.SendSupportAsync(identity,pending,reportId,cancel.Token);
                    InkPcSupport.ClearPending(reportId,pending);
                    if(!dialog.IsDisposed){state.Text="后台已收到，报告编号："+displayId+"。\n这不代表邮件已送达或作者已阅读。";send.Text="已提交";}
                }
            }catch{
                if(!dialog.IsDisposed){state.Text="尚未确认提交成功。本机已保留报告，可以重试或保存后手动提供。";send.Enabled=true;}
            }finally{running=false;}
        };
        dialog.Controls.AddRange(new Control[]{new Label{Text="最后做了什么？屏幕出现什么提示？（选填，不要填写密码或激活码）",Location=new Point(24,24),Size=new Size(628,25)},note,details,scope,audio,previewText,state,send,save,close});
        // Cancels any in-flight send when the dialog is destroyed. The send's catch then leaves
        // the UI alone because the dialog is disposed.
        dialog.Disposed+=(s,e)=>{cancel.Cancel();cancel.Dispose();};
        dialog.CancelButton=close;ThemeDialog(dialog);save.BackColor=Yellow;save.ForeColor=Color.FromArgb(23,27,34);return dialog;
    }
    /// <summary>
    /// Captures a fresh snapshot first so the dialog starts from the current state, then asks it to
    /// collect the full details.
    /// </summary>
    private void ShowOnlineSupport(){
        supportSnapshot=CaptureSupportWithFailure();
        using(Form dialog=CreateOnlineSupportDialog(true))dialog.ShowDialog(this);
    }
    /// <summary>
    /// The store button opens PhoneStoreUrl through the shell and does nothing in preview. If
    /// launching throws, help text telling the user to search the store is shown instead.
    /// </summary>
    internal Form CreatePhoneUpdateDialog(){
        Form dialog=Dialog("手机版本与更新",700,410);
        dialog.Name="PhoneUpdateDialog";
        Label title=new Label{Text="新增功能需要配套手机 App",Bounds=new Rectangle(24,22,650,40),Font=new Font(Font.FontFamily,18f,FontStyle.Bold)};
        Label text=new Label{Name="PhoneCompatibilityText",Bounds=new Rectangle(24,80,650,236),Text="无人机、固定机位和欧卡 2 新功能，请使用 iOS 0.4.1 或以上版本的 INK。\n\n原有 FH6 手机摄影、头瞄、VR 和 AC 功能仍支持 iOS 0.4。已有权益、配对和设置继续保留，无需重新购买或卸载。\n\n电脑暂不能自动确认你手机上的版本。请在手机 App Store 查看 INK；打开商店或关闭本提示，不表示已经更新。\n\n如果商店暂未显示 0.4.1，请先使用原有功能，等新版可下载后再体验新增功能。"};
        InkButton store=new InkButton{Name="OpenPhoneStore",Text="前往 App Store",Bounds=new Rectangle(24,342,242,42)};
        store.Click+=(s,e)=>{
            if(preview){return;}
            try{Process.Start(new ProcessStartInfo{FileName=PhoneStoreUrl,UseShellExecute=true});}
            catch{ShowHelpText("商店暂时无法打开","请在手机 App Store 搜索 INK 并查看版本。已有电脑连接不受影响。");}
        };
        InkButton close=new InkButton{Name="ClosePhoneUpdate",Text="关闭",Bounds=new Rectangle(550,342,124,42),DialogResult=DialogResult.Cancel};
        dialog.Controls.AddRange(new Control[]{title,text,store,close});dialog.CancelButton=close;ThemeDialog(dialog);return dialog;
    }
    private void ShowPhoneUpdate(){
        using(Form dialog=CreatePhoneUpdateDialog())dialog.ShowDialog(this);
    }
    /// <summary>
    /// The default purchase channel is the non-flagged URL.
    /// </summary>
    internal static ProcessStartInfo PurchaseStartInfo(){return PurchaseChannelStartInfo(false);}
    /// <summary>
    /// The flag picks between the two purchase URLs. UseShellExecute hands the URL to the default
    /// browser.
    /// </summary>
    internal static ProcessStartInfo PurchaseChannelStartInfo(bool afdian){return new ProcessStartInfo{FileName=afdian?AfdianPurchaseUrl:PurchaseUrl,UseShellExecute=true};}
    /// <summary>
    /// If the browser cannot be started, the URL is shown in a message box so the user can copy it.
    /// The box is owned by the active form so it appears above an open dialog.
    /// </summary>
    private void OpenPurchaseChannel(bool afdian){
        ProcessStartInfo info=PurchaseChannelStartInfo(afdian);
        try{Process.Start(info);}
        catch{MessageBox.Show(Form.ActiveForm??this,"无法打开默认浏览器。请复制以下链接，在浏览器打开：\n\n"+info.FileName,"购买高级权益",MessageBoxButtons.OK,MessageBoxIcon.Information);}
    }
    /// <summary>
    /// Each channel button opens its URL and leaves the dialog open. Only "back" closes it, with
    /// Cancel.
    /// </summary>
    internal Form CreatePurchaseDialog(){
        Form dialog=Dialog("选择购买通道",500,280);
        Label text=new Label{Text="先免费连接测试，确认能用后再购买。\n本助手请选iOS 配套版；激活码填在电脑助手中。",Location=new Point(24,20),Size=new Size(452,52)};
        InkButton afdian=new InkButton{Text="爱发电（自助服务发码）",Name="purchaseAfdian",AccessibleName="爱发电（自助服务发码）",Location=new Point(24,84),Size=new Size(452,44)};
        afdian.Click+=(s,e)=>OpenPurchaseChannel(true);
        InkButton xianyu=new InkButton{Text="闲鱼",Name="purchaseXianyu",AccessibleName="闲鱼",Location=new Point(24,142),Size=new Size(452,44)};
        xianyu.Click+=(s,e)=>OpenPurchaseChannel(false);
        InkButton back=new InkButton{Text="返回",Location=new Point(344,216),Size=new Size(132,40),DialogResult=DialogResult.Cancel};
        dialog.Controls.AddRange(new Control[]{text,afdian,xianyu,back});dialog.CancelButton=back;ThemeDialog(dialog);return dialog;
    }
    /// <summary>
    /// Owned by the active form so the dialog stacks above any dialog already open.
    /// </summary>
    private void OpenPurchase(){
        using(Form dialog=CreatePurchaseDialog())dialog.ShowDialog(Form.ActiveForm??this);
    }
}
