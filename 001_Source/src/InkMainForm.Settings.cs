/*
 * Builds the main form's secondary dialogs: the local admin account, removing paired phones, the
 * GPU compatibility toggle, per-game settings, audio diagnostics and the uninstall hand-off. Each
 * dialog is built by a helper, themed with ThemeDialog and shown modally over the main form. Slow
 * work runs through Run or Task.Run, and the triggering button is disabled until it returns. The
 * dialogs share the form's admin, clientList, engine and adoptionNeeded state, and several call
 * UpdateControls afterwards so the main page reflects what changed. Saved choices go to files
 * under Paths.Root or the per-game setting paths, not only into fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.IO;
using System.Management;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using INK.GameSetup;
internal sealed partial class InkMainForm:Form{
    /// <summary>
    /// Both fields are editable only while adoptionNeeded is set, and only then does a save button
    /// exist. After the modal dialog closes, both text boxes are cleared so the entered password
    /// does not stay in a control, and UpdateControls refreshes the main buttons.
    /// </summary>
    void ShowCredentials(){
        using(Form dialog=Dialog("本机管理账号",540,280)){
            Label note=new Label{Text=adoptionNeeded?"输入此电脑已有的管理账号。验证成功后安全保存，\n不改原密码，也不删除手机配对。":"这是本机管理账号，不是 Apple ID 或内测授权。\n密码只保存在这台电脑，不要发送给他人。",Location=new Point(22,18),Size=new Size(490,48)};
            TextBox user=new TextBox{Text=admin.Username,ReadOnly=!adoptionNeeded,Location=new Point(100,83),Size=new Size(407,30),MaxLength=128};
            TextBox password=new TextBox{Text=admin.Password,ReadOnly=!adoptionNeeded,UseSystemPasswordChar=true,Location=new Point(100,129),Size=new Size(407,30),MaxLength=512};
            CheckBox reveal=new CheckBox{Text="显示密码",AutoSize=true,Location=new Point(100,170)};reveal.CheckedChanged+=delegate{password.UseSystemPasswordChar=!reveal.Checked;};
            // Turning the reveal box off when the dialog loses focus hides the password again
            // whenever another window comes to the front.
            dialog.Deactivate+=delegate{reveal.Checked=false;};
            dialog.Controls.AddRange(new Control[]{note,new Label{Text="账号",Location=new Point(22,86),Size=new Size(65,24)},new Label{Text="密码",Location=new Point(22,132),Size=new Size(65,24)},user,password,reveal});
            if(adoptionNeeded){Button save=new Button{Text="验证并保存",Location=new Point(100,215),Size=new Size(160,36)};dialog.Controls.Add(save);save.Click+=async delegate{
                // The text is copied out of the boxes before the await, so the background delegate
                // never touches the controls. done becomes true only if both Adopt and Clients
                // return without throwing.
                save.Enabled=false;bool done=false;string u=user.Text,p=password.Text;
                await Run(delegate{admin.Adopt(u,p);clientList=admin.Clients();done=true;});save.Enabled=true;
                // On success, adoption is cleared and the account label is updated before the
                // dialog closes, so the UpdateControls call after ShowDialog sees the new state.
                // On failure the message shown is whatever detail.Text holds at that moment.
                if(done){adoptionNeeded=false;account.Text="本机管理账号："+admin.Username+" · 已安全保存";dialog.Close();}else MessageBox.Show(dialog,detail.Text,"账号未验证");
            };}
            ThemeDialog(dialog);dialog.ShowDialog(this);password.Clear();user.Clear();UpdateControls();
        }
    }
    /// <summary>
    /// The list holds the Client objects themselves, so SelectedItem is cast back to a Client.
    /// Removal needs a selection and a Yes answer. clientList is then replaced with a fresh
    /// admin.Clients() result and the list box is refilled from it.
    /// </summary>
    void ManageDevices(){
        using(Form dialog=Dialog("已配对手机",540,320)){
            ListBox list=new ListBox{Location=new Point(22,20),Size=new Size(496,190)};list.Items.AddRange(clientList.Cast<object>().ToArray());dialog.Controls.Add(list);
            dialog.Controls.Add(new Label{Text="解除配对后，该手机下次必须重新输入配对码。",Location=new Point(22,219),Size=new Size(490,30)});
            Button remove=new Button{Text="解除所选手机配对",Location=new Point(22,262),Size=new Size(220,36)};dialog.Controls.Add(remove);
            // The button stays disabled during the await, so a second click cannot start another
            // removal. If removal fails, the list keeps its old rows.
            remove.Click+=async delegate{LocalManagement.Client selected=list.SelectedItem as LocalManagement.Client;if(selected==null)return;if(MessageBox.Show(dialog,"解除这台手机的配对？这不会删除照片或视频。","确认解除配对",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;remove.Enabled=false;bool done=false;await Run(delegate{admin.Remove(selected);clientList=admin.Clients();done=true;});remove.Enabled=true;if(done){list.Items.Clear();list.Items.AddRange(clientList.Cast<object>().ToArray());}else MessageBox.Show(dialog,detail.Text,"未完成");};
            ThemeDialog(dialog);dialog.ShowDialog(this);
        }
    }
    /// <summary>
    /// UpdateControls runs after the dialog closes because toggling the saved setting changes the
    /// main-page GPU label.
    /// </summary>
    void ShowGpuCompatibility(){
        using(Form dialog=CreateGpuCompatibilityDialog(Paths.Root))dialog.ShowDialog(this);
        UpdateControls();
    }
    /// <summary>
    /// Maps the saved flag, whether a stream is running and the running service's selection to a
    /// status word. A mismatch counts only while running: a null selection gives the
    /// awaiting-confirmation text, and a known but different selection gives the reconnect text.
    /// Example: saved=true, running=true, selected=false returns the reconnect text; saved=true,
    /// running=false returns the next-connection text whatever selected is.
    /// </summary>
    internal static string GpuModeStatus(bool saved,bool running,bool? selected){
        if(running&&(!selected.HasValue||selected.Value!=saved)) return selected.HasValue?"待重新连接":"当前待确认";
        return saved?(running?"本次已选":"待连接"):"关闭";
    }
    /// <summary>
    /// Sets the main GPU button's text and accessible name and the hint label. A pending selection
    /// turns the hint yellow and spells out the disconnect-and-reconnect steps. The hint text is
    /// also used as the button's tooltip.
    /// </summary>
    internal void PresentGpuCompatibility(bool saved,bool running,bool? selected){
        string state=GpuModeStatus(saved,running,selected);
        gpuCompatibility.Text="显卡兼容 · "+state;gpuCompatibility.AccessibleName=gpuCompatibility.Text;
        // This condition must stay identical to the first test in GpuModeStatus, or the button
        // label and the hint could disagree.
        bool selectionPending=running&&(!selected.HasValue||selected.Value!=saved);
        gpuHint.Text=selectionPending?"已保存"+(saved?"开启":"关闭")+"。先停录像、退出手机取景，再点\n首页“断开连接” → “一键连接”。":saved?(running?"本次连接已选择兼容模式；无改善可关闭恢复。":"已保存开启，下次连接时尝试兼容模式。"):"显存报错、游戏或画面卡死时可手动尝试。\n正常取景无需开启，显卡占用高不会自动切换。";
        gpuHint.ForeColor=selectionPending?Yellow:Muted;hints.SetToolTip(gpuCompatibility,gpuHint.Text);
    }
    /// <summary>
    /// Returns the dialog without showing it, and the caller disposes it. refresh reads the saved
    /// flag from disk on every call instead of caching it, so the state label, toggle text and
    /// close text always follow the file and the engine's current stream.
    /// </summary>
    internal Form CreateGpuCompatibilityDialog(string root){
        Form dialog=Dialog("显卡兼容模式",650,495);
        Label state=new Label{Location=new Point(24,22),Size=new Size(600,34),Font=new Font(Font.FontFamily,15,FontStyle.Bold)};
        Label description=new Label{Location=new Point(24,74),Size=new Size(600,128),Text="什么时候用：连接 INK 后反复显存报错、游戏或画面卡死时，可手动开启试一次。正常能用就保持关闭，占用高不会自动切换。\n\n主要针对 NVIDIA + HAGS 的兼容问题，不保证解决所有故障。保留系统 HAGS、DLSS 和画质设置；显卡满载时可能降低取景帧率、增加延迟，无改善可关闭恢复。"};
        Label applyTitle=new Label{Text="开启或关闭后，怎样生效",Location=new Point(24,217),Size=new Size(600,28),ForeColor=Yellow,Font=new Font(Font,FontStyle.Bold)};
        Label applyText=new Label{Location=new Point(24,252),Size=new Size(600,112),Text="正在取景：先停录像并等待保存，退出手机取景 → 首页“断开连接” → “一键连接” → 手机重新取景。\n\n尚未连接：保存选择后，回首页点“一键连接”即可。\n不用退出助手或重新配对；游戏若已卡死，由你重启。"};
        Label notice=new Label{Text="保存只改变下次连接的选择，当前取景不会被切换。",Location=new Point(24,375),Size=new Size(600,32),ForeColor=Yellow};
        InkButton toggle=new InkButton{Location=new Point(24,430),Size=new Size(286,44)},close=new InkButton{Text="回首页",Location=new Point(400,430),Size=new Size(222,44)};
        Action refresh=delegate{
            bool saved=InkGpuCompatibility.Read(root);
            string activeState=GpuModeStatus(saved,engine.HasStream,engine.GpuCompatibilityForService);
            // The two special status words get whole-sentence labels. Every other status is
            // prefixed with the saved on/off value.
            state.Text=activeState=="关闭"?"显卡兼容已关闭 · 沿用原方式":activeState=="本次已选"?"本次连接已选择显卡兼容":"已保存"+(saved?"开启":"关闭")+" · "+activeState;
            toggle.Text=saved?"关闭兼容模式，恢复原方式":"开启兼容模式";
            close.Text=engine.HasStream?"断开电脑连接":"回首页连接";
        };
        toggle.Click+=delegate{
            try{
                // The flag is read again right before its negation is written, so every click
                // flips whatever is stored now. If the write throws, the stored value and the
                // running stream stay as they were, and only the notice text changes.
                InkGpuCompatibility.Save(root,!InkGpuCompatibility.Read(root));
                refresh();notice.Text="设置已保存，当前取景保持原样。请按上方步骤连接后使用。";
                // The main page is updated from a fresh read straight away, without waiting for
                // the dialog to close.
                PresentGpuCompatibility(InkGpuCompatibility.Read(root),engine.HasStream,engine.GpuCompatibilityForService);
            }catch(Exception){notice.Text="设置未保存，当前链路未改变。请检查目录是否可写后重试。";}
        };
        // With a live stream this button becomes a disconnect: a confirmation that defaults to No
        // comes first, then the dialog is closed before Disconnect is awaited. Without a stream it
        // only closes.
        close.Click+=async delegate{
            if(engine.HasStream){
                if(MessageBox.Show(dialog,"请先停止手机录像并等待保存，再退出手机取景。\n\n现在断开电脑连接吗？断开后回首页点“一键连接”应用设置。\n此操作不会替你退出游戏。","确认断开电脑连接",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;
                dialog.Close();await Disconnect();
            }else dialog.Close();
        };
        dialog.Controls.AddRange(new Control[]{state,description,applyTitle,applyText,notice,toggle,close});
        // refresh runs once before returning, so the first paint already shows the current state.
        ThemeDialog(dialog);refresh();return dialog;
    }
    /// <summary>
    /// The ETS2 target is checked first, then AC. Only when neither is selected is the remembered
    /// game selection forgotten before the general setup dialog opens.
    /// </summary>
    void ShowSettings(){
        if(InkETS2Development.Selected){
            using(Form dialog=CreateETS2SettingsDialog()) dialog.ShowDialog(this);
            return;
        }
        if(InkACDevelopment.Selected){
            using(Form dialog=CreateACSettingsDialog()) dialog.ShowDialog(this);
            return;
        }
        InkConnectionGame.ForgetSelection();
        using(Form dialog=CreateGameSettingsDialog()) dialog.ShowDialog(this);
    }
    /// <summary>
    /// The chosen path lives only in the local selected string until Save. A non-empty value is
    /// stored with SaveGamePath, and an empty one deletes the setting file, which means automatic
    /// lookup. Closing without Save leaves the file unchanged.
    /// </summary>
    internal Form CreateETS2SettingsDialog(){
        Form dialog=Dialog("欧卡 2 · 头瞄设置",620,328);
        // A missing setting file is treated as automatic lookup, which is represented by an empty
        // string.
        string selected=File.Exists(InkETS2Development.GamePathSetting)?File.ReadAllText(InkETS2Development.GamePathSetting):"";
        Label path=new Label{Text=selected.Length>0?selected:"连接时自动查找 Steam 游戏库",Bounds=new Rectangle(24,24,572,50),AutoEllipsis=true};
        InkButton browse=new InkButton{Text="选择欧卡 2 游戏文件",Bounds=new Rectangle(24,85,274,40)};
        InkButton auto=new InkButton{Text="改用自动查找",Bounds=new Rectangle(318,85,274,40)};
        // GameDirectory turns the chosen executable into the game directory. A null result is
        // ignored without a message, and the previous choice stays.
        browse.Click+=delegate{using(OpenFileDialog chooser=new OpenFileDialog{Title="选择 bin\\win_x64\\eurotrucks2.exe",Filter="欧卡 2|eurotrucks2.exe",CheckFileExists=true})if(chooser.ShowDialog(dialog)==DialogResult.OK){string gameDirectory=InkETS2Development.GameDirectory(chooser.FileName);if(gameDirectory!=null){selected=gameDirectory;path.Text=gameDirectory;}}};
        auto.Click+=delegate{selected="";path.Text="连接时自动查找 Steam 游戏库";};
        Label note=new Label{Text="免费头瞄，仅第一人称驾驶舱。先连接 INK，再启动游戏。\n游戏内请启用头部追踪；建议在单人模式下使用。\n手机 183 可测试头瞄，手机的“高级功能”和 FOV 提示待后续更新。",Bounds=new Rectangle(24,148,572,98)};
        InkButton save=new InkButton{Text="保存",Bounds=new Rectangle(24,264,572,40)};
        // A write or delete failure is shown in a message box and the dialog stays open for
        // another try.
        save.Click+=delegate{try{if(selected.Length>0)InkETS2Development.SaveGamePath(selected);else if(File.Exists(InkETS2Development.GamePathSetting))File.Delete(InkETS2Development.GamePathSetting);dialog.Close();}catch(Exception error){MessageBox.Show(dialog,error.Message,"设置未保存");}};
        dialog.Controls.AddRange(new Control[]{path,browse,auto,note,save});ThemeDialog(dialog);return dialog;
    }
    /// <summary>
    /// Follows the same save-or-delete pattern as the ETS2 dialog, with two differences. The stored
    /// path is trimmed when read, and an executable that GameDirectory rejects produces a message
    /// instead of being ignored. A clean-view checkbox is also saved.
    /// </summary>
    internal Form CreateACSettingsDialog(){
        Form dialog=Dialog("Assetto Corsa · 取景设置",620,418);
        string selected=File.Exists(InkACDevelopment.GamePathSetting)?File.ReadAllText(InkACDevelopment.GamePathSetting).Trim():"";
        Label path=new Label{Name="acGamePath",Text=selected.Length>0?"游戏目录："+selected:"游戏目录：连接时自动查找 Steam 游戏库",Location=new Point(24,24),Size=new Size(566,48),AutoEllipsis=true,ForeColor=Muted};
        InkButton browse=new InkButton{Text="选择 AC 游戏文件",Location=new Point(24,80),Size=new Size(270,38)};
        InkButton auto=new InkButton{Text="改用自动查找",Location=new Point(310,80),Size=new Size(280,38)};
        browse.Click+=delegate{using(OpenFileDialog chooser=new OpenFileDialog{Title="选择老款 AC 的 acs.exe",Filter="Assetto Corsa|acs.exe",CheckFileExists=true})if(chooser.ShowDialog(dialog)==DialogResult.OK){string gameDirectory=InkACDevelopment.GameDirectory(chooser.FileName);if(gameDirectory==null){MessageBox.Show(dialog,"请选择老款 AC 的 acs.exe。","未找到 AC");return;}selected=gameDirectory;path.Text="游戏目录："+selected;}};
        auto.Click+=delegate{selected="";path.Text="游戏目录：连接时自动查找 Steam 游戏库";};
        CheckBox clean=new CheckBox{Text="干净取景：手机隐藏游戏界面和回放条",Checked=InkACDevelopment.CleanView,Location=new Point(24,138),Size=new Size(566,38)};
        Label note=new Label{Text="关闭后使用主显示器取景，游戏界面也会传到手机。\n保存后，请在电脑助手托盘菜单点“断开连接”，再重新连接。\n只退出手机取景不会应用设置。已有录像请先保存，游戏不用退出。\n首次安装或更新游戏插件时，会另行提示退出游戏。",Location=new Point(24,192),Size=new Size(566,122),ForeColor=Muted};
        InkButton save=new InkButton{Text="保存",Location=new Point(24,336),Size=new Size(566,42)};
        // The path is written before CleanView, so if the path write throws, CleanView is not
        // changed.
        save.Click+=delegate{try{if(selected.Length>0)InkACDevelopment.SaveGamePath(selected);else if(File.Exists(InkACDevelopment.GamePathSetting))File.Delete(InkACDevelopment.GamePathSetting);InkACDevelopment.CleanView=clean.Checked;dialog.Close();}catch(Exception error){MessageBox.Show(dialog,error.Message,"设置未保存");}};
        dialog.Controls.AddRange(new Control[]{path,browse,auto,clean,note,save});ThemeDialog(dialog);return dialog;
    }
    /// <summary>
    /// All three setup routes await PortableRuntime helpers. The local busy delegate, which shadows
    /// the form's busy field here, disables all three buttons while any one runs. The finally
    /// blocks restore labels and enabled state even when setup throws, so two setups cannot
    /// overlap.
    /// </summary>
    internal Form CreateGameSettingsDialog(){
        Form dialog=Dialog("地平线6 · 游戏接入",600,310);
        dialog.Controls.Add(new Label{Text="地平线6",Location=new Point(24,22),Size=new Size(550,36),Font=new Font(Font.FontFamily,20,FontStyle.Bold),ForeColor=Yellow});
        dialog.Controls.Add(new Label{Text="选择你的游戏平台，自动查找游戏并检查摄影模块。\n请先退出游戏；已有匹配模块时不会重复安装。",Location=new Point(25,74),Size=new Size(550,54),ForeColor=Muted});
        InkButton steam=new InkButton{Text="Steam · 自动接入",Location=new Point(24,146),Size=new Size(264,46)};
        dialog.Controls.Add(steam);
        InkButton xbox=new InkButton{Text="微软商店 / Xbox / Game Pass",Location=new Point(304,146),Size=new Size(272,46)};
        dialog.Controls.Add(xbox);
        InkButton manual=new InkButton{Text="自动找不到？手动选择",Location=new Point(24,209),Size=new Size(264,38)};
        dialog.Controls.Add(manual);
        dialog.Controls.Add(new Label{Text="覆盖其他插件前会确认；安装失败会尝试恢复原文件。",Location=new Point(25,269),Size=new Size(550,24),ForeColor=Muted,Font=new Font(Font.FontFamily,9)});
        Action<bool> busy=delegate(bool value){steam.Enabled=!value;xbox.Enabled=!value;manual.Enabled=!value;};
        steam.Click+=async delegate{busy(true);steam.Text="正在查找并检查…";try{await PortableRuntime.SetupSteamGame();}finally{steam.Text="Steam · 自动接入";busy(false);}};
        xbox.Click+=async delegate{busy(true);xbox.Text="正在查找并检查…";try{await PortableRuntime.SetupXboxGame();}finally{xbox.Text="微软商店 / Xbox / Game Pass";busy(false);}};
        manual.Click+=async delegate{busy(true);try{await PortableRuntime.SetupGame();}finally{busy(false);}};
        ThemeDialog(dialog);return dialog;
    }
    /// <summary>
    /// Quits only after the maintenance helper matches its manifest hash, the user confirms, the
    /// engine is shut down and the helper copy outside the root has been launched. This method
    /// deletes nothing itself. Any exception before Close restores exiting and the timer and
    /// reports the error.
    /// </summary>
    async Task UninstallAssistant(){
        // Refuses to start while an operation or connection flow is running, or during exit.
        if(busy||connectionFlow.Active||exiting)return;
        try{
            // exiting is set and the timer stopped first, then the loop waits for polling to turn
            // false, so no poll overlaps the checks that follow.
            exiting=true;timer.Stop();UpdateControls();
            while(polling)await Task.Delay(50);
            // Anything these checks throw lands in the catch below, which undoes the exiting
            // state.
            CameraRemoval.RequireGameStopped();
            InkHelper.CheckPending();
            string helper=Path.Combine(Paths.Root,@"maintenance\INK-Maintenance.exe");
            var manifest=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(Path.Combine(Paths.Root,"manifest.json")));
            // Only the manifest entry whose path names the maintenance helper supplies the
            // expected hash. If none matches, expected stays null and the check below throws.
            string expected=null;foreach(Dictionary<string,object> f in (System.Collections.IEnumerable)manifest["files"])if(Convert.ToString(f["path"])=="maintenance/INK-Maintenance.exe")expected=Convert.ToString(f["sha256"]);
            // The hash is uppercase hex without dashes; for example, bytes 0A 1B give "0A1B". The
            // comparison ignores case, so a lowercase manifest value still matches.
            string hash;using(SHA256 sha=SHA256.Create())using(FileStream stream=File.OpenRead(helper))hash=BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","");
            if(expected==null||!string.Equals(hash,expected,StringComparison.OrdinalIgnoreCase))throw new IOException("卸载组件校验失败，请重新运行完整电脑助手安装包修复。");
            // Declining undoes the state set above and resumes the timer, leaving the form as it
            // was.
            if(MessageBox.Show(this,"INK 将先结束手机连接，再显示卸载清单供你确认。\n确认后清理已识别的 INK 镜头模块和电脑助手；其他插件保留。\n是否继续？","卸载 INK",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes){exiting=false;timer.Start();UpdateControls();return;}
            exiting=true;timer.Stop();UpdateControls();
            // Shutdown runs on a worker thread so the window keeps handling messages while the
            // engine stops.
            await Task.Run(delegate(){engine.Shutdown(false);});
            // The external copy sits in the parent directory of Paths.Root. A reparse point at
            // that path is rejected before anything is read or written through it.
            string external=Path.Combine(Path.GetDirectoryName(Paths.Root),"INK-Maintenance.exe");if(File.Exists(external)&&(File.GetAttributes(external)&FileAttributes.ReparsePoint)!=0)throw new IOException("卸载入口是文件链接，未覆盖。请使用完整安装包修复。");
            // An existing external copy is used only if its hash equals the verified helper's;
            // otherwise the method throws instead of overwriting it. Copy is called without
            // overwrite, so a file that appears after the check makes the copy throw.
            if(File.Exists(external)){string current;using(SHA256 sha=SHA256.Create())using(FileStream stream=File.OpenRead(external))current=BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","");if(current!=hash)throw new IOException("外部卸载组件与当前版本不同，未覆盖。请运行当前完整安装包修复。");}else File.Copy(helper,external,false);
            // The process id together with the UTC start time in ticks identifies this exact
            // process instance, because an id alone can be reused by a later process.
            using(Process self=Process.GetCurrentProcess())Process.Start(new ProcessStartInfo(external,"--uninstall-wait "+self.Id+" "+self.StartTime.ToUniversalTime().Ticks){UseShellExecute=true});
            // Setting quit lets the FormClosing handler allow this close instead of hiding the
            // window to the tray.
            requested=false;quit=true;tray.Visible=false;Close();
        }catch(Exception error){exiting=false;timer.Start();UpdateControls();ReportError(error);}
    }
    void ShowAudioDiagnostics(){
        using(Form dialog=CreateAudioDiagnosticsDialog(Paths.Root))dialog.ShowDialog(this);
    }
    /// <summary>
    /// Runs a diagnostic through InkAudioDiagnostic commands and reads its state back once a
    /// second. A start command returns an id, which stays in pending until a snapshot with that id
    /// is read. If that takes more than 8 seconds, a stop is sent for the id, the timer stops, and
    /// the label says the service did not confirm.
    /// </summary>
    internal Form CreateAudioDiagnosticsDialog(string root){
        Form dialog=Dialog("声音诊断",650,350);
        Label description=new Label{Text="手动开启后，最多记录两分钟的手机声音统计。\n不录声音内容，不改画质或声音缓冲，不自动上传。\n保存报告成功后清理内部记录；未导出最多保留24小时，下次运行时也会检查清理。",Location=new Point(24,20),Size=new Size(600,94)};
        Label state=new Label{Text="日常声音诊断未开启。",Location=new Point(24,130),Size=new Size(600,106)};
        InkButton start=new InkButton{Text="开始两分钟诊断",Location=new Point(24,262),Size=new Size(195,48)};
        InkButton stop=new InkButton{Text="停止诊断",Location=new Point(233,262),Size=new Size(150,48)};
        InkButton save=new InkButton{Text="保存报告并清理",Location=new Point(397,262),Size=new Size(225,48)};
        Timer refresh=new Timer{Interval=1000};
        // pending holds the id of a start that is not yet confirmed, and pendingAt holds when it
        // was sent.
        string pending=null;DateTime pendingAt=DateTime.MinValue;
        Action update=delegate(){
            try{InkAudioDiagnostic.Snapshot snapshot=InkAudioDiagnostic.Read(root,DateTime.UtcNow);
                if(pending!=null&&snapshot!=null&&snapshot.Id==pending)pending=null;
                // Example: a start sent at 10:00:00 and still unconfirmed on the tick at 10:00:09
                // is over 8 seconds old, so it is cancelled and every button except start is
                // disabled.
                if(pending!=null&&(DateTime.UtcNow-pendingAt).TotalSeconds>8){InkAudioDiagnostic.Command(root,"stop",pending,DateTime.UtcNow);pending=null;state.Text="电脑连接服务未确认诊断，记录尚未开始。请先在助手首页开始连接，再开启声音诊断。";start.Enabled=true;stop.Enabled=false;save.Enabled=false;refresh.Stop();return;}
                state.Text=pending!=null?"已发起诊断，等待电脑连接服务确认。请保持手机普通取景。":snapshot==null?"日常声音诊断未开启；没有待发送的声音记录。":snapshot.Description(DateTime.UtcNow);
                // Start needs nothing pending and no diagnostic that is active and not yet past
                // StopAt. Stop needs exactly such a diagnostic. Save needs at least one sample.
                start.Enabled=pending==null&&(snapshot==null||!snapshot.Active||DateTime.UtcNow>=snapshot.StopAt);
                stop.Enabled=snapshot!=null&&snapshot.Active&&DateTime.UtcNow<snapshot.StopAt;
                save.Enabled=snapshot!=null&&snapshot.Samples.Count>0;
            }catch(Exception error){state.Text=error.Message;start.Enabled=pending==null;save.Enabled=false;}
        };
        // pendingAt is set before the command, so the 8-second timeout counts from when it was
        // sent. If Command throws, pending is never assigned and keeps its earlier value.
        start.Click+=delegate{try{pendingAt=DateTime.UtcNow;pending=InkAudioDiagnostic.Command(root,"start",null,pendingAt);refresh.Start();update();}catch(Exception error){state.Text=error.Message;}};
        // The stop command needs the running diagnostic's id, so the current snapshot is read
        // first; with no snapshot, nothing is sent.
        stop.Click+=delegate{try{InkAudioDiagnostic.Snapshot snapshot=InkAudioDiagnostic.Read(root,DateTime.UtcNow);if(snapshot!=null)InkAudioDiagnostic.Command(root,"stop",snapshot.Id,DateTime.UtcNow);update();}catch(Exception error){state.Text=error.Message;}};
        // A cancelled file dialog returns before anything is exported. Export failures only change
        // the state label.
        save.Click+=delegate{using(SaveFileDialog chooser=new SaveFileDialog{Title="保存声音问题报告",FileName="INK-声音问题报告.json",Filter="问题报告|*.json"}){if(chooser.ShowDialog(dialog)!=DialogResult.OK)return;try{InkAudioDiagnostic.Export(root,chooser.FileName,DateTime.UtcNow);state.Text="报告已保存，可将这个文件发给开发者。内部记录正在清理。\n你另存的报告文件由你保留，INK 不会自动删除它。";}catch(Exception error){state.Text=error.Message;}}};
        refresh.Tick+=delegate{update();};
        // The timer is not among the dialog's controls, so it is started on Shown and stopped and
        // disposed explicitly on FormClosed.
        dialog.Shown+=delegate{update();refresh.Start();};
        dialog.FormClosed+=delegate{refresh.Stop();refresh.Dispose();};
        dialog.Controls.AddRange(new Control[]{description,state,start,stop,save});ThemeDialog(dialog);return dialog;
    }
}
