/*
 * Gathers the desktop assistant's runtime checks. It keeps GPU-service observations and connection
 * events in two lock-guarded in-memory stores. It finds the processes that hold the streaming
 * ports and, only after the user agrees, stops them through an elevated script. It checks the game
 * executable and its dxgi.dll against HookHash, and starts or reuses the bridge process that
 * listens on UDP port 9000. The setup entry points run scripts/setup_game.ps1 elevated and log
 * each exit code. BuildConnectionReport merges the stores, the firewall check, game process
 * details and state JSON files into the text that SaveConnectionReport writes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml;
using System.Text;
using GameSetup = INK.GameSetup;

/// <summary>
/// Static state here is shared by every caller: the event and GPU stores under their locks, the
/// ValidateGame cache, and head-tracking fields written from bridge output lines.
/// </summary>
internal static class PortableRuntime {
    internal const string StreamStartupArguments = "system_tray=false";
    /// <summary>
    /// Key (stage plus message) of the last event RecordConnectionEvent accepted. It is guarded by
    /// ReportGate and used to drop an identical event that follows directly.
    /// </summary>
    static string LastEvent;
    /// <summary>
    /// Base arguments for the non-AC bridge profile. EnsureBridge compares a running bridge's
    /// command line against arguments built from it, and Preflight writes it into preflight.txt.
    /// </summary>
    internal const string BridgeArgs = "--mapping-name Fh6vrControl --live-output --cinematic-v2";
    /// <summary>
    /// Upper-case hex SHA-256 with no separators, the same form Hash returns. The game-folder
    /// dxgi.dll must hash to this value in ValidateGame and in the store running check.
    /// </summary>
    internal const string HookHash = "AF194DF35A92BE8A58D5E78EC6629242808154E9C63F92C35E49CBDE1940D3E6";
    /// <summary>
    /// Every read and write of GpuEvidence takes this lock, so the report reader never sees the
    /// dictionary mid-update.
    /// </summary>
    static readonly object GpuEvidenceGate = new object();
    /// <summary>
    /// One entry per observed fact, keyed by a fixed or regex-derived name. A new observation for
    /// the same key replaces the older one.
    /// </summary>
    static readonly Dictionary<string,string> GpuEvidence = new Dictionary<string,string>();
    /// <summary>
    /// Starts a new evidence round by dropping all earlier entries and leaving only a policy note.
    /// The note is chosen by reused first, then compatibility, then the default.
    /// ObserveGpuServiceLine adds to it afterwards.
    /// </summary>
    internal static void BeginGpuServiceEvidence(bool reused, bool compatibility=false)
    {
        lock (GpuEvidenceGate)
        {
            GpuEvidence.Clear();
            GpuEvidence["policy"]=reused?"复用既有服务；本轮未更改 GPU 调度策略，实际优先级未知。":compatibility?"用户手动启用显卡兼容模式；请求 NVIDIA/HAGS 使用高 GPU 优先级，实际优先级以服务请求和失败记录为准。":"沿用原启动参数，未覆盖 GPU 调度配置；实际优先级以服务请求和失败记录为准，未记录时为未知。";
        }
    }

    internal static void ObserveGpuServiceLine(string line)
    {
        // Empty lines and lines over 2048 chars are ignored before any regex runs, which bounds
        // the matching cost per line.
        if (string.IsNullOrEmpty(line)||line.Length>2048) return;
        // The patterns are tried in order and the first match wins. Each is anchored only at the
        // line end, so a prefix such as a log timestamp is allowed.
        string[] patterns=new string[]{
            "Active GPU has HAGS (enabled|disabled)$",
            "Using (high|realtime) GPU priority$",
            "(Device (?:Description|Vendor ID|Device ID|Video Mem|Sys Mem))\\s*:\\s*([A-Za-z0-9 ._()\\-:]+)$",
            "(Creating encoder) \\[([A-Za-z0-9_]+)\\]$","(Color depth): ([0-9]+-bit)$",
            "(Failed to (?:create img buf texture|open shared image texture|acquire encoder mutex|lock capture texture))[^\\r\\n]*?(?:\\[0x([0-9A-Fa-f]+)\\])?$"
        };
        string key=null,value=null;
        for(int i=0;i<patterns.Length;i++)
        {
            Match m=Regex.Match(line,patterns[i]);
            if(!m.Success)continue;
            // The first two patterns use fixed keys with group 1 as the value; the rest use group
            // 1 as key and group 2 as value. For "Color depth: 10-bit" i is 4, giving key "Color
            // depth" and value "10-bit". A failure line without the bracketed hex code leaves
            // group 2 empty, so its value is empty.
            key=i==0?"HAGS":(i==1?"priorityRequested":m.Groups[1].Value);value=i<2?m.Groups[1].Value:m.Groups[2].Value;
            // Values are cut to 120 chars so that one long device string cannot swell the report.
            if(value.Length>120)value=value.Substring(0,120);
            break;
        }
        // These explicit failure checks run after the pattern loop and overwrite any key it chose,
        // so a priority or HAGS query failure is stored under its own key.
        if(line.EndsWith("Failed to adjust GPU priority. Please run application as administrator for optimal performance.",StringComparison.Ordinal)){key="priorityFailure";value="设置 GPU 优先级失败；前面的 Using 日志只是请求，不能当作已生效。";}
        if(line.IndexOf("failed while trying to determine GPU HAGS status",StringComparison.Ordinal)>=0||line.IndexOf("Couldn't load d3dkmt functions",StringComparison.Ordinal)>=0)
        {key="HAGSQueryFailure";value="HAGS 查询失败；不能用后续 disabled 日志证明系统关闭了 HAGS。";}
        // A line matching nothing leaves the store untouched. A match stores the UTC timestamp in
        // round-trip format followed by the value.
        if(key==null)return;
        lock(GpuEvidenceGate)GpuEvidence[key]=DateTime.UtcNow.ToString("o")+" "+value;
    }
    internal static string GpuEvidenceSummary()
    {
        // Entries are sorted by key, so the summary order does not depend on the order the lines
        // arrived.
        lock(GpuEvidenceGate)return string.Join(Environment.NewLine,GpuEvidence.OrderBy(x=>x.Key).Select(x=>x.Key+": "+x.Value));
    }
    /// <summary>
    /// Returns a text summary of crash-report XML files found in root and in its three newest
    /// report_* folders. From each file it copies only the listed element values. Every problem is
    /// written as a line of text rather than thrown, so the caller always gets a string.
    /// </summary>
    internal static string ReadForzaGpuReports(string root)
    {
        StringBuilder s=new StringBuilder();
        s.AppendLine("游戏报告仅摘取白名单字段；旧报告/PreCrashReport 不等于本次崩溃，不采集存档、转储、账户、会话ID或原始日志。");
        try
        {
            // A missing folder is reported as unknown, never as proof that no crash happened.
            if(!Directory.Exists(root)){s.AppendLine("本机默认游戏报告目录不存在；未知，不能判定无崩溃。");return s.ToString();}
            // Reparse points such as junctions or symlinks are not followed, so reading stays
            // inside the real folder.
            if((File.GetAttributes(root)&FileAttributes.ReparsePoint)!=0){s.AppendLine("报告目录为重定向目录，本次未读取。");return s.ToString();}
            // Taking 129 lets the code notice that more than 128 folders exist without enumerating
            // the whole directory.
            DirectoryInfo[] all=new DirectoryInfo(root).EnumerateDirectories("report_*").Take(129).ToArray();
            if(all.Length>128)s.AppendLine("报告目录过多，仅检查枚举到的128个目录；不保证包含全部最新报告。");
            int found=0;
            // Root comes first. After it come up to three non-reparse folders, newest write time
            // first, taken from the first 128 enumerated. At most four folders and eight files are
            // examined.
            DirectoryInfo[] dirs=new[]{new DirectoryInfo(root)}.Concat(all.Take(128).Where(d=>(d.Attributes&FileAttributes.ReparsePoint)==0).OrderByDescending(d=>d.LastWriteTimeUtc).Take(3)).ToArray();
            foreach(DirectoryInfo d in dirs)foreach(string fileName in new[]{"CrashReport.xml","PreCrashReport.xml"})
            {
                string path=Path.Combine(d.FullName,fileName);
                if(!File.Exists(path))continue;
                FileInfo fi=new FileInfo(path);
                // Files larger than 262144 bytes, or that are reparse points, are skipped with a
                // note instead of being opened.
                if((fi.Attributes&FileAttributes.ReparsePoint)!=0||fi.Length>262144){s.AppendLine(fileName+": 大小超限或文件重定向，未读取。");continue;}
                try
                {
                    // The share flags let another process keep writing or deleting the file while
                    // it is read here.
                    using(FileStream fs=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete))
                    {
                        // DTD processing is prohibited and no resolver is set, so no entities or
                        // external references are expanded. The character cap matches the byte cap
                        // checked above.
                        XmlReaderSettings settings=new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=262144};
                        using(XmlReader xr=XmlReader.Create(fs,settings))
                        {
                            List<string> values=new List<string>();
                            string[] wanted={"THP_GPU0Name","THP_GPU0Description","THP_GPU0Driver","THP_WinVer","BUILD","PLATFORM","DATE_TIME","REASON","Reason","ERROR_CODE","D3D_HR_ERROR","D3D_DEVICE_REMOVED_REASON","UI_SCENE","UPTIME","TOTAL_UPTIME","VIDEO_MEMORY_USAGE","VIDEO_MEMORY_BUDGET"};
                            while(xr.Read())
                            {
                                // Only element names listed in wanted count. The data comes from
                                // each element's Value attribute, not from its text content.
                                if(xr.NodeType==XmlNodeType.Element&&wanted.Contains(xr.LocalName))
                                {
                                    string v=xr.GetAttribute("Value");
                                    // Control characters become spaces so a value cannot break the
                                    // report's line layout. Each value is cut to 160 chars.
                                    if(!string.IsNullOrEmpty(v)){v=Regex.Replace(v,"[\\x00-\\x1f\\x7f]"," ");values.Add(xr.LocalName+"="+(v.Length>160?v.Substring(0,160):v));}
                                    // At most 32 values are taken per file; the break leaves the
                                    // read loop early.
                                    if(values.Count>=32)break;
                                }
                            }
                            s.AppendLine(fileName+" 文件UTC="+fi.LastWriteTimeUtc.ToString("o"));
                            foreach(string v in values)s.AppendLine("  "+v);
                            // If no D3D_HR_ERROR value was captured, a note says the root cause is
                            // unknown.
                            if(!values.Any(v=>v.StartsWith("D3D_HR_ERROR=",StringComparison.Ordinal)))s.AppendLine("  未提供 D3D_HR_ERROR，根因未知。");
                            // found counts every file parsed without an exception, even one that
                            // yielded no wanted values.
                            found++;
                        }
                    }
                }
                catch(Exception ex){s.AppendLine(fileName+": 读取未完成（"+ex.GetType().Name+"）。");}
            }
            // Reaching zero after all folders means nothing was parsed, which is reported as
            // unknown rather than healthy.
            if(found==0)s.AppendLine("未读到有效报告；可能使用其他数据目录或未生成报告，不能当作没有故障。");
        }
        catch(Exception ex){s.AppendLine("游戏报告检查未完成："+ex.GetType().Name);}
        return s.ToString();
    }
    internal static void ObserveServiceLine(string line)
    {
        // A line that ends with one of these four failure stages becomes a CONTROL_SERVICE_ERROR
        // event carrying the stage. The return stops after the first match; other lines are
        // ignored.
        foreach(string stage in new[]{"REQUEST_FORMAT","REQUEST_RATE","CONTROL_SESSION_CREATE","DEVICE_PROOF"})
            if(line.EndsWith("INK control request failed at "+stage,StringComparison.Ordinal))
            { RecordConnectionEvent("CONTROL_SERVICE_ERROR",stage);return; }
    }
    /// <summary>
    /// Guards Events and LastEvent, in this method and in EventSummary and BuildConnectionReport.
    /// </summary>
    static readonly object ReportGate=new object();
    /// <summary>
    /// Holds at most 64 timestamped events, dropping the oldest first.
    /// </summary>
    static readonly Queue<string> Events=new Queue<string>();
    /// <summary>
    /// Queues an event and rewrites latest-events.txt with the whole queue. A call with the same
    /// stage and message as the previous one is dropped, so a repeated failure is logged once until
    /// another event comes between.
    /// </summary>
    internal static void RecordConnectionEvent(string stage,string message)
    {
        lock(ReportGate){
        string key=stage+" "+message;
        if(key==LastEvent)return;
        LastEvent=key;
        // The message is cut to 1024 chars after the duplicate check, so the key compares the full
        // text. A null message leaves an empty tail in the stored line.
        if(message!=null&&message.Length>1024)message=message.Substring(0,1024);
        Events.Enqueue(DateTime.UtcNow.ToString("o")+" "+stage+" "+message);
        while(Events.Count>64)Events.Dequeue();
        try
        {
            string dir=Path.Combine(Paths.Logs,"connection-reports");
            Directory.CreateDirectory(dir);
            // The file is overwritten each time with a UTF-8 byte order mark. Write errors are
            // swallowed so logging never breaks the caller, and the in-memory queue is already
            // updated.
            File.WriteAllLines(Path.Combine(dir,"latest-events.txt"),Events.ToArray(),new UTF8Encoding(true));
        }
        catch{}
        }
    }
    internal static string EventSummary()
    { lock(ReportGate)return string.Join(Environment.NewLine,Events.ToArray()); }
    /// <summary>
    /// The script path is wrapped in double quotes. -Verify is added only for the recheck that runs
    /// after conflicts are handled.
    /// </summary>
    internal static string PortScanArguments(string script,bool verify){return "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \""+script+"\""+(verify?" -Verify":"");}
    /// <summary>
    /// Turns a failed port-scan run into a coded user message and records it as an event. stderr is
    /// checked in this order: security errors, a missing command, CIM failure. PORT_STILL_OCCUPIED
    /// applies only to a verify run with exit 1 and blank stderr; otherwise the generic code stays.
    /// </summary>
    internal static string PortScanFailure(int exitCode,string error,bool verify)
    {
        error=error??"";
        string code="PORT_SCAN_FAILED",plain="Windows 未能完成端口信息查询。";
        if(error.IndexOf("PSSecurityException",StringComparison.OrdinalIgnoreCase)>=0||error.IndexOf("SecurityError",StringComparison.OrdinalIgnoreCase)>=0){code="PORT_SCAN_SECURITY";plain="Windows 安全或脚本运行策略拒绝了检查；不等于端口被占用。";}
        else if(error.IndexOf("CommandNotFoundException",StringComparison.OrdinalIgnoreCase)>=0){code="PORT_SCAN_COMMAND_MISSING";plain="Windows 端口查询命令不可用。";}
        else if(error.IndexOf("CimException",StringComparison.OrdinalIgnoreCase)>=0){code="PORT_SCAN_QUERY_FAILED";plain="Windows 网络管理接口查询失败，需检查系统返回信息。";}
        else if(verify&&exitCode==1&&string.IsNullOrWhiteSpace(error)){code="PORT_STILL_OCCUPIED";plain="端口仍被其他程序占用，或无法确认占用程序的身份。";}
        // The PowerShell FullyQualifiedErrorId is kept with every character outside letters,
        // digits and _.,:- replaced by "_", then capped at 180 chars. "FullyQualifiedErrorId :
        // UnauthorizedAccess" yields "UnauthorizedAccess"; no match yields "unavailable".
        Match m=Regex.Match(error,"FullyQualifiedErrorId\\s*:\\s*([^\\r\\n]+)");
        string type=m.Success?Regex.Replace(m.Groups[1].Value,"[^A-Za-z0-9_.,:-]","_"):"unavailable";if(type.Length>180)type=type.Substring(0,180);
        RecordConnectionEvent(code,"phase="+(verify?"verify":"scan")+"; exit="+exitCode+"; errorId="+type);
        // The text uses \n line breaks and ends with the exit code. Callers put it into an
        // IOException message.
        return "["+code+"] "+plain+"\n检查未完成，尚未启动连接。请点击“连接检查报告”并反馈，无需反复尝试管理员运行。\n系统退出码："+exitCode;
    }

    /// <summary>
    /// For each process named obs64 it asks the user through ask. If allowed, it runs the stop
    /// script elevated with -CaptureConflict and the process id, UTC start ticks and exe path. It
    /// returns false as soon as the user declines. An unreadable path or a nonzero script exit
    /// throws, and true means every instance found was handled or none was running.
    /// </summary>
    internal static async Task<bool> ResolveCaptureConflict(Func<string,string,Task<bool>> ask)
    {
        foreach(Process p in Process.GetProcessesByName("obs64"))
        using(p){
            // Without a readable path the process cannot be identified, so the method stops
            // instead of closing it.
            string path=Engine.Exe(p);
            if(string.IsNullOrEmpty(path))throw new IOException("[CAPTURE_IDENTITY_UNKNOWN] 发现 OBS 但无法核实运行位置。请在 OBS 中停止录制/直播并退出后继续。");
            if(!await ask("OBS 正在运行，需要先退出", "INK 与 OBS 可能争用游戏捕获。\n暂时关闭 OBS 会结束它的录制或直播。确认后 INK 会继续准备连接。"))return false;
            // QuoteGameArgument refuses quotes and doubles trailing backslashes, so both path
            // arguments keep their exact text through command-line parsing.
            string helper="-NoProfile -ExecutionPolicy Bypass -File "+QuoteGameArgument(Path.Combine(Paths.Root,"scripts\\stop_conflicting_stream.ps1"))+" -CaptureConflict -ProcessId "+p.Id+" -StartTicks "+p.StartTime.ToUniversalTime().Ticks+" -ExpectedPath "+QuoteGameArgument(path);
            // UseShellExecute is needed for the runas verb, which asks Windows for elevation. A
            // nonzero exit code counts as failure.
            int c=await InkHelper.Run(new ProcessStartInfo(Paths.PowerShell,helper){UseShellExecute=true,Verb="runas",WindowStyle=ProcessWindowStyle.Hidden},"连接帮助操作",120000);
            if(c!=0)throw new IOException("[CAPTURE_CLOSE_FAILED] 没能退出 OBS。请在 OBS 中结束录制/直播并正常退出，再重新检查。");
        }
        return true;
    }

    /// <summary>
    /// Collects the processes on the connection ports, from the scan script's JSON output plus
    /// processes found by name. Owners under Paths.Root are skipped, unknown or system owners
    /// throw, and each other owner is stopped through the elevated script only after approval. A
    /// verify scan follows. With ask set, failures reach the caller as exceptions; with ask null
    /// they show a message box and return false.
    /// </summary>
    internal static async Task<bool> ResolveStreamConflict(Func<string,string,Task<bool>> ask=null)
    {
        // PowerShell startup/module checks belong off the winform message loop.
        int[] localPids;try{localPids=await Task.Run(()=>{
            // The first scan runs without -Verify, so it only lists the pids that hold the ports.
            ProcessStartInfo psi=new ProcessStartInfo(Paths.PowerShell,PortScanArguments(Path.Combine(Paths.Root,"scripts\\find_connection_conflicts.ps1"),false));
            psi.UseShellExecute=false;psi.CreateNoWindow=true;psi.RedirectStandardOutput=true;psi.RedirectStandardError=true;
            using(Process check=Process.Start(psi))
            {
                // Asynchronous stream reads keep a nonzero child exit and its explanation
                // distinguishable without holding the UI thread.
                Task<string> output=check.StandardOutput.ReadToEndAsync();Task<string> error=check.StandardError.ReadToEndAsync();
                // After 15 s the child is killed and the scan counts as timed out. Both read tasks
                // start before the wait, so a full output pipe cannot stall the child.
                if(!check.WaitForExit(15000)){check.Kill();throw new IOException("端口检查超时，请稍后重试。");}
                // A nonzero exit goes through PortScanFailure, whose coded text becomes the
                // exception message.
                if(check.ExitCode!=0)throw new IOException(PortScanFailure(check.ExitCode,error.Result,false));
                // The output must be a JSON int array such as [1234,5678]. A null result becomes
                // an empty array.
                return new JavaScriptSerializer().Deserialize<int[]>(output.Result)??new int[0];
            }
        });}catch(Exception scanException)
        {PortableRuntime.RecordConnectionEvent("PORT_SCAN_ABORTED",scanException.GetType().Name);if(ask!=null)throw;MessageBox.Show(scanException.Message,"INK 连接检查");return false;}
        // Distinct drops a pid that both sources report, so no owner is asked about twice. Each
        // process found by name is disposed right after its Id is read.
        int[] pids=localPids.Concat(Process.GetProcessesByName("sunshine").Select(p=>{using(p)return p.Id;})).Distinct().ToArray();
        foreach(int pid in pids)
        {
            Process candidate=null;string path=null;string name=null;
            // A process that exited since the scan throws ArgumentException here and is skipped.
            try{candidate=Process.GetProcessById(pid);}catch(ArgumentException){continue;}
            using(candidate){
            path=Engine.Exe(candidate);
            string installRoot=Paths.Root+"\\";
            // Processes whose path starts with the install root plus a backslash belong to this
            // install and are left running. The trailing separator keeps a sibling folder such as
            // Root2 from matching.
            if(!string.IsNullOrEmpty(path)&&path.StartsWith(installRoot,StringComparison.OrdinalIgnoreCase))continue;
            // An owner path hidden by Windows is not an INK-owned bridge. Do not call close.
            if(string.IsNullOrEmpty(path))
                throw new IOException("[STREAM_IDENTITY_UNKNOWN] Windows 未允许读取连接占用者的位置。进程编号："+pid+"。请退出原串流服务后重试；未关闭任何未知程序。");
            // Pids up to 4, and anything under the Windows folder, are treated as system owners
            // and never stopped. The added backslash keeps a folder such as Windows2 from
            // matching.
            string windows=Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd('\\')+"\\";
            if(pid<=4||path.StartsWith(windows,StringComparison.OrdinalIgnoreCase))throw new IOException("[PORT_SYSTEM_OWNER] INK 所需端口被系统程序占用：\n"+path+"\n请保存检查报告，不会结束系统程序。");
            // The file description is preferred as the display name. If MainModule cannot be read,
            // or the value is blank, the process name is used instead.
            try{name=candidate.MainModule.FileVersionInfo.FileDescription;}catch{name=candidate.ProcessName;}
            if(string.IsNullOrWhiteSpace(name))name=candidate.ProcessName;
            string detail="它正在占用 INK 的连接端口或串流服务。\n暂时关闭会中断它当前的连接，之后可自行重新打开；不会卸载软件。";
            PortableRuntime.RecordConnectionEvent("CONFLICT_OWNER",name+"; "+path);
            // With ask the caller's dialog decides; otherwise a Yes/No message box decides, and
            // only that box shows the path.
            bool allowed=ask!=null?await ask(name+" 正在占用连接",detail):
                MessageBox.Show(detail+"\n"+path,"切换到 INK",MessageBoxButtons.YesNo)==DialogResult.Yes;
            if(!allowed)return false;
            try{
                // A path containing a double quote could end the quoted -ExpectedPath argument
                // early, so it is refused before anything runs.
                if(path.Contains("\""))throw new IOException("无法安全识别服务路径。");
                // The UTC start ticks, pid and path are passed together, so the script receives
                // the exact process identity that was read here.
                long startTicks=candidate.StartTime.ToUniversalTime().Ticks;string script=Path.Combine(Paths.Root,"scripts\\stop_conflicting_stream.ps1");
                int r=await InkHelper.Run(new ProcessStartInfo(Paths.PowerShell,
                    "-NoProfile -ExecutionPolicy Bypass -File \""+script+"\" -ProcessId "+candidate.Id+" -StartTicks "+startTicks+" -ExpectedPath \""+path+"\""){UseShellExecute=true,Verb="runas",WindowStyle=ProcessWindowStyle.Hidden},"连接帮助操作",120000);
                // Logged before the exit check, so both success and failure appear in the event
                // queue.
                PortableRuntime.RecordConnectionEvent("STREAM_SWITCH","exit="+r);
                if(r!=0)throw new IOException("[CONFLICT_STOP_FAILED] 没能暂时关闭 "+name+"。请在该软件中退出连接服务后再继续。未卸载或更改其开机设置。");
            }catch(Exception ex){if(ask!=null)throw;MessageBox.Show(ex.Message,"串流切换未完成");return false;}
            }
        }
        // The recheck runs only after every listed owner was skipped or stopped. Exit 1 with blank
        // stderr maps to PORT_STILL_OCCUPIED in PortScanFailure.
        try{
            using(Process check=Process.Start(new ProcessStartInfo(Paths.PowerShell,PortScanArguments(Path.Combine(Paths.Root,"scripts\\find_connection_conflicts.ps1"),true)){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true}))
            {
            check.StandardOutput.ReadToEndAsync();Task<string> verifyError=check.StandardError.ReadToEndAsync();
            // The wait runs on a pool thread, so the awaiting caller is not blocked for up to 15
            // s.
            if(!await Task.Run(()=>check.WaitForExit(15000))){check.Kill();throw new IOException("端口复查超时。");}
            if(check.ExitCode!=0)throw new IOException(PortScanFailure(check.ExitCode,verifyError.Result,true));}
        }
        catch(Exception ex){if(ask!=null)throw;MessageBox.Show(ex.Message,"尚未完成切换");return false;}
        // True is reached only when the verify scan exits with 0.
        return true;
    }

    /// <summary>
    /// Returns 64 upper-case hex chars. BitConverter yields "AB-CD-..." and the dashes are removed,
    /// which gives the HookHash form.
    /// </summary>
    internal static string Hash(string path){using(SHA256 sha=SHA256.Create())using(FileStream fs=File.OpenRead(path))return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-","");}
    /// <summary>
    /// ValidateGame cache: the last path, pid and store installation checked. Pid -1 marks it
    /// empty, and the setup methods set it to -1 after an install.
    /// </summary>
    static string inspectedGamePath;
    static GameSetup.StoreInstallation inspectedStore;
    static int inspectedGamePid=-1;
    /// <summary>
    /// Throws unless path is a rooted, existing forzahorizon6.exe whose version passes the store or
    /// SteamGame check and whose folder holds a dxgi.dll hashing to HookHash. The store lookup is
    /// cached by path and pid.
    /// </summary>
    internal static void ValidateGame(string path,int pid=0)
    {
        if(string.IsNullOrEmpty(path)||!Path.IsPathRooted(path)||!string.Equals(Path.GetFileName(path),"forzahorizon6.exe",StringComparison.OrdinalIgnoreCase)||!File.Exists(path))
            throw new Exception("无法确认FH6游戏位置，请点首次游戏接入选择游戏文件。");
        string dxgi=Path.Combine(Path.GetDirectoryName(path),"dxgi.dll");
        // The store lookup is redone when pid is 0 or less, or when the pid or path differs from
        // the cache. With a pid, the running process must report the same path; without one, the
        // installed store games are searched. A cached null result for a non-store path is reused
        // as well.
        if(pid<=0||pid!=inspectedGamePid||!string.Equals(path,inspectedGamePath,StringComparison.OrdinalIgnoreCase))
        {
            GameSetup.StoreInstallation discoveredStore;
            if(pid>0)
            {
                GameSetup.StoreProcessIdentity identity=GameSetup.StoreGame.ReadProcessIdentity(pid);
                GameSetup.StoreGame.RequireSamePath(path,identity.Path);
                discoveredStore=GameSetup.StoreGame.FromProcessIdentity(identity);
            }
            else
                discoveredStore=GameSetup.StoreGame.Discover().FirstOrDefault(x=>GameSetup.StoreGame.SameGamePath(x.Executable,path));
            inspectedStore=discoveredStore;
            inspectedGamePid=pid;inspectedGamePath=path;
        }
        GameSetup.StoreInstallation store=inspectedStore;
        // A store install is checked by its package version; otherwise the exe's file version is
        // checked by the SteamGame rules.
        string version=store!=null?store.Version:FileVersionInfo.GetVersionInfo(path).FileVersion;
        if(store!=null)GameSetup.StoreGame.ValidateInstallVersion(version);else GameSetup.SteamGame.ValidateInstallVersion(version);
        // The hash is checked last and on every call, so a replaced DLL is caught even when the
        // cache is reused.
        if(!File.Exists(dxgi)||Hash(dxgi)!=HookHash)throw new Exception("[MODULE_MISMATCH] 游戏摄影模块未安装或不匹配。退出游戏后点游戏接入，确认后直接覆盖为配套模块，不保留旧 DLL 备份。");
    }
    /// <summary>
    /// -1 means no report since EnsureBridge last reset it. Otherwise it holds a state in 0..8 from
    /// bridge output.
    /// </summary>
    internal static volatile int HeadState=-1;
    /// <summary>
    /// -1 means no report; otherwise a health code in 0..6 accepted by ObserveHeadState.
    /// </summary>
    internal static volatile int HeadHealth=-1;
    /// <summary>
    /// Stopwatch timestamp of the last accepted health line, with 0 meaning none. It goes through
    /// Interlocked because a long cannot be declared volatile.
    /// </summary>
    internal static long HeadHealthTick;
    /// <summary>
    /// Parses two line kinds: INK_HEAD_STATE=n and INK_HEAD_HEALTH={json}. Any other input, or a
    /// value out of range, leaves the fields unchanged.
    /// </summary>
    internal static void ObserveHeadState(string line)
    {
        int state;
        if(line!=null&&line.StartsWith("INK_HEAD_STATE="))
            if(int.TryParse(line.Substring(15),out state)&&state>=0&&state<=8)HeadState=state;
        if(line!=null&&line.StartsWith("INK_HEAD_HEALTH=")&&line.Length<180)
            try
            {
                // 16 is the prefix length. The JSON must hold exactly code and age_ms as integers,
                // for example {"code":3,"age_ms":120}. A missing key throws and the catch swallows
                // it.
                Dictionary<string,object> h=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(line.Substring(16));
                if(h.Count!=2||!(h["code"] is int)||!(h["age_ms"] is int))return;
                int code=(int)h["code"],age=(int)h["age_ms"];
                // Codes outside 0..6 and ages of 8000 ms or more are dropped. The tick records
                // when the line arrived and is not adjusted by age_ms.
                if(code<0||code>6||age<0||age>=8000)return;
                HeadHealth=code;
                Interlocked.Exchange(ref HeadHealthTick,Stopwatch.GetTimestamp());
            }catch{}
    }
    /// <summary>
    /// Returns a hint for the latest health code, or null when none was received, the report is
    /// stale, or the code has no hint. Codes 4 and up stay valid for 8 s, lower codes for 2 s. Code
    /// 1 received 3 s ago gives null; code 5 received 3 s ago gives its hint.
    /// </summary>
    internal static string HeadHealthAdvice
    {
        get
        {
            long t=Interlocked.Read(ref HeadHealthTick);
            double age=(double)(Stopwatch.GetTimestamp()-t)/Stopwatch.Frequency;
            int code=HeadHealth;
            // t is 0 before any report and after EnsureBridge resets it. A negative age can only
            // come from a bad timestamp and is treated as stale.
            if(t==0 || age<0 || age>(code>=4?8:2))
                return null;
            switch(code)
            {
                case 0:return "手机正在启动前置相机；等待手机完成识别。";
                case 1:return "手机相机有新画面，但暂时没有识别人脸。请回到镜头范围内，保持脸部明亮。";
                case 3:return "手机前置相机没有送来新画面。请将 INK 保持在前台；若持续不恢复，在手机重新连接。";
                case 4:return "手机报告相机被系统中断。请回到手机 INK，确认相机可用后重新连接。";
                case 5:return "手机报告前置追踪异常。请检查手机相机权限或占用，再重新连接。";
                case 6:return "手机 INK 已进入后台，头瞄已安全停止。请回到手机 INK 后重新连接。";
                default:return null;
            }
        }
    }
    /// <summary>
    /// Builds the bridge arguments for one mode. Drone mode cannot be combined with head, box or ac
    /// mode, and ets2 mode requires head tracking alone. The ac profile replaces BridgeArgs and
    /// leaves out --box-vr. Head tracking plus box mode gives BridgeArgs + " --head-tracking
    /// --box-vr", with " --bind A" appended when a USB address A is given.
    /// </summary>
    internal static string BridgeStartupArguments(bool headTracking,bool boxMode,bool acMode,IPAddress usbAddress,bool droneMode=false,bool ets2Mode=false)
    {
        if(droneMode&&(headTracking||boxMode||acMode))throw new InvalidOperationException("无人机必须独立启用。");
        if(ets2Mode)
        {
            if(!headTracking||boxMode||acMode||droneMode)throw new InvalidOperationException("欧卡仅支持独立头瞄。");
            string ets="--ets2-head --head-tracking";
            return ets+(usbAddress!=null?" --bind "+usbAddress:"");
        }
        string profile=acMode?"--ac-camera"+(headTracking?" --head-tracking":""):
            BridgeArgs+(headTracking?" --head-tracking":"")+(boxMode?" --box-vr":"");
        string drone=droneMode?" --drone-mode":"";
        return profile+drone+(usbAddress!=null?" --bind "+usbAddress:"");
    }

    /// <summary>
    /// Reuses a running bridge only if its command line contains the wanted arguments, each mode
    /// flag agrees and UDP 9000 is listening. If no bridge runs and 9000 is free, it starts one and
    /// polls for the port. It never closes an existing process.
    /// </summary>
    internal static void EnsureBridge(bool headTracking=false,bool boxMode=false,bool acMode=false,IPAddress usbAddress=null,bool droneMode=false,bool ets2Mode=false)
    {
        string wanted=BridgeStartupArguments(headTracking,boxMode,acMode,usbAddress,droneMode,ets2Mode);
        // Box mode appends the device id read from the device state folder; the identity object is
        // disposed right after.
        if(boxMode)using(Ink.Security.WindowsDeviceIdentity dev=Ink.Security.WindowsDeviceIdentity.Load(Path.Combine(LicensedRuntime.StateDirectory,"device")))
            wanted+=" --box-access-device "+dev.DeviceId;
        Process bridge=Engine.FindExact(Paths.Bridge);
        // Port 9000 is checked once before deciding, so a foreign listener can be told apart from
        // a bridge that is about to start.
        bool portReady=IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners().Any(x=>x.Port==9000);
        if(bridge!=null)using(bridge)
        {
            string commandLine="";
            // The command line is read through WMI by process id. If no row is returned the string
            // stays empty, and the Contains check below fails.
            using(ManagementObjectSearcher searcher=new ManagementObjectSearcher("SELECT CommandLine FROM Win32_Process WHERE ProcessId="+bridge.Id))
                foreach(ManagementObject item in searcher.Get())commandLine=Convert.ToString(item["CommandLine"]);
            // The flag checks catch a bridge whose line still contains wanted as a substring but
            // carries extra flags. One started with --box-vr matches wanted for head tracking
            // without box mode, and is refused here.
            if(!commandLine.Contains(wanted)||commandLine.Contains("--head-tracking")!=headTracking||
                commandLine.Contains("--box-vr")!=boxMode||commandLine.Contains("--drone-mode")!=droneMode||
                commandLine.Contains("--ets2-head")!=ets2Mode)
                throw new Exception("已有桥接的启动参数不是本次模式，请先断开再连接。");
            if(!portReady)throw new Exception("已有桥接但姿态端口未就绪，请查看诊断。");
            return;
        }
        // Port 9000 in use with no bridge process means another program holds it. The method stops
        // without closing anything.
        if(portReady)throw new Exception("姿态端口9000被其他版本占用。请先退出旧助手与旧桥接；未强行关闭任何程序。");
        // Head fields are reset before the start, so values from an earlier bridge are not read as
        // new.
        HeadState=-1;HeadHealth=-1;Interlocked.Exchange(ref HeadHealthTick,0);
        Process started=Engine.Start(Paths.Bridge,wanted,Path.GetDirectoryName(Paths.Bridge),"bridge");
        // Up to 40 checks, 150 ms apart, give the new bridge about 6 s to open the port.
        for(int i=0;i<40;i++)
        {
            // An exited child ends the wait at once instead of running out the loop.
            if(started.HasExited)throw new Exception("姿态桥接启动失败，请查看诊断。");
            if(IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners().Any(x=>x.Port==9000))return;
            Thread.Sleep(150);
        }
        throw new Exception("姿态桥接启动超时，请查看诊断；未重复启动。");
    }
    /// <summary>
    /// True only when the status has schema 1, a pid equal to the positive bridgePid, selected 1,
    /// accessReady true, and a Unix-ms tick that is not after now and is under 1500 ms old. With
    /// now 10000, tick 9000 passes and tick 8400 is stale. Any parse error or missing key gives
    /// false.
    /// </summary>
    internal static bool BoxAccessPrepared(string json,int bridgePid,long now)
    {
        try{
            Dictionary<string,object> value=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(json);
            // Convert accepts the tick whether the serializer produced an int or a long.
            long tick=Convert.ToInt64(value["tick"]);
            return value["schema"] is int && (int)value["schema"]==1
                && value["pid"] is int && (int)value["pid"]==bridgePid && bridgePid>0
                && value["selected"] is int && (int)value["selected"]==1
                && value["accessReady"] is bool && (bool)value["accessReady"]
                && tick<=now && now-tick<1500;
        }catch{return false;}
    }
    /// <summary>
    /// Polls box-mode-status.json every 100 ms for up to 15 s until BoxAccessPrepared accepts it
    /// for the running bridge. It throws if no bridge runs, if the bridge exits meanwhile, or if
    /// time runs out.
    /// </summary>
    internal static void PrepareBoxAccess()
    {
        string path=Path.Combine(Paths.Root,"state","box-mode-status.json");
        Stopwatch wait=Stopwatch.StartNew();
        using(Process bridge=Engine.FindExact(Paths.Bridge))
        {
            if(bridge==null)throw new IOException("VR 连接尚未启动，请重新连接。");
            while(wait.ElapsedMilliseconds<15000)
            {
                if(bridge.HasExited)throw new IOException("VR 连接已退出，请查看连接报告后重试。");
                try{
                    FileInfo file=new FileInfo(path);
                    // Files over 4096 bytes are not read. Now is passed as Unix milliseconds to
                    // match the file's tick. A missing or locked file raises an IO or access
                    // error, and the loop simply tries again.
                    if(file.Length<=4096 && BoxAccessPrepared(File.ReadAllText(path),bridge.Id,(long)(DateTime.UtcNow-new DateTime(1970,1,1)).TotalMilliseconds))
                        return;
                }catch(IOException){}catch(UnauthorizedAccessException){}
                Thread.Sleep(100);
            }
        }
        throw new IOException("[VR_CONNECTION_PREPARING] VR 连接暂未准备完成，请查看顶部权益状态和电脑网络后重试。已开通无需重复购买。");
    }

    /// <summary>
    /// A rule matches when it is enabled, action and direction are 1, profiles is int.MaxValue, the
    /// protocol is 6 or 17, the program is the same, the port sets are equal and the remote is
    /// LocalSubnet. Ports compare as trimmed, ordinal-sorted lists, so "9000, 47984" equals
    /// "47984,9000".
    /// </summary>
    internal static bool RuleMatches(bool enabled,int action,int direction,int protocol,int profiles,string program,string ports,string remote,string expectedProgram,string expectedPorts)
    {
        // Null becomes an empty string, so a rule without ports compares as "".
        Func<string,string> norm=s=>string.Join(",",(s??"").Split(',').Select(x=>x.Trim()).OrderBy(x=>x,StringComparer.Ordinal));
        return enabled && action==1 && direction==1 && profiles==int.MaxValue &&
            (protocol==6||protocol==17) && Engine.Same(program,expectedProgram) &&
            norm(ports)==norm(expectedPorts) && string.Equals(remote,"LocalSubnet",StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads three named rules through the firewall COM policy, and each must match. The first is
    /// TCP, the other two UDP; the first two are for Paths.Stream and the third for Paths.Bridge. A
    /// missing rule or COM error lands in the catch and returns false.
    /// </summary>
    internal static bool CheckLan()
    {
        try
        {
            dynamic policy=Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
            string[] names={"INK-USB-Test-LAN-Stream-TCP","INK-USB-Test-LAN-Stream-UDP","INK-USB-Test-LAN-Pose-UDP"};
            string[] ports={"47984,47989,48010","47998,47999,48000,48002,48010,5353","9000"};
            for(int i=0;i<3;i++)
            {
                dynamic rule=policy.Rules[names[i]];
                int expectedProtocol=i==0?6:17;
                // The exact protocol is checked here, because RuleMatches accepts either 6 or 17.
                if((int)rule.Protocol!=expectedProtocol)return false;
                if(!RuleMatches((bool)rule.Enabled,(int)rule.Action,(int)rule.Direction,(int)rule.Protocol,(int)rule.Profiles,(string)rule.ApplicationName,(string)rule.LocalPorts,(string)rule.RemoteAddresses,i==2?Paths.Bridge:Paths.Stream,ports[i]))return false;
            }
            return true;
        }
        catch{return false;}
    }
    /// <summary>
    /// Refuses while a forzahorizon6 process runs and does not close it. Otherwise it runs
    /// setup_game.ps1 elevated with -PickGame and logs the exit code. Errors, including a declined
    /// elevation, are shown rather than thrown.
    /// </summary>
    internal static async Task SetupGame()
    {
        if(Process.GetProcessesByName("forzahorizon6").Any())
        {MessageBox.Show("请先退出游戏，才能安装摄影模块。不会替你关闭游戏。","INK 电脑助手");return;}
        try{
            int exit=await InkHelper.Run(new ProcessStartInfo(Paths.PowerShell,
                "-NoProfile -STA -ExecutionPolicy Bypass -File \""+Path.Combine(Paths.Root,"scripts\\setup_game.ps1")+"\" -PickGame")
                {UseShellExecute=true,Verb="runas",WindowStyle=ProcessWindowStyle.Hidden},"连接帮助操作",120000);
            RecordConnectionEvent("GAME_SETUP_EXIT","exit="+exit);
        }catch(Exception ex){MessageBox.Show(ex.Message,"游戏接入未完成");}
    }

    /// <summary>
    /// Wraps value in double quotes for a Windows command line. Trailing backslashes are doubled so
    /// the closing quote is not escaped: a value ending in one backslash gets two before the quote.
    /// Values containing a quote or NUL are refused.
    /// </summary>
    internal static string QuoteGameArgument(string value)
    {
        if(value.Contains("\"")||value.IndexOf('\0')>=0)throw new IOException("[STEAM_PATH] 游戏路径包含无效字符。");
        return "\""+value+new string('\\',value.Reverse().TakeWhile(ch=>ch=='\\').Count())+"\"";
    }

    /// <summary>
    /// Discovers installs on a pool thread and logs every discovery issue. With several installs
    /// the user picks one, and the pick is compared with a fresh read of its library. The setup
    /// script then runs elevated with the library and exe paths. If none is found, the user may
    /// switch to the manual SetupGame flow.
    /// </summary>
    internal static async Task SetupSteamGame()
    {
        if(Process.GetProcessesByName("forzahorizon6").Any())
            {MessageBox.Show("请先退出游戏，再检查或安装摄影模块。","INK 电脑助手");return;}
        GameSetup.SteamInstallation selected;
        try{
            GameSetup.SteamSearch search=await Task.Run(()=>GameSetup.SteamGame.Discover());
            foreach(string issue in search.Issues)RecordConnectionEvent("STEAM_DISCOVERY_NOTICE",issue);
            if(search.Games.Length==0)
            {
                // With no issues the plain not-found text is used; otherwise the discovery issues,
                // one per line, explain the failure.
                string reason=search.Issues.Length==0?"[STEAM_NOT_FOUND] 没有在 Steam 的游戏库中找到已安装的 FH6。":string.Join("\n",search.Issues);
                if(MessageBox.Show(reason+"\n\n请确认游戏已在本机安装，所在磁盘已连接。是否改为手动选择 FH6 游戏 EXE？","INK · Steam 自动查找",MessageBoxButtons.YesNo)==DialogResult.Yes)await SetupGame();
                return;
            }
            if(search.Games.Length==1)selected=search.Games[0];
            else
            {
                using(Form picker=new Form{Text="INK · 选择 FH6 Steam 安装",Width=760,Height=300,StartPosition=FormStartPosition.CenterScreen})
                {
                // The selection starts on the first entry, so OK always returns an item.
                ListBox box=new ListBox{Dock=DockStyle.Top,Height=185,HorizontalScrollbar=true};box.Items.AddRange(search.Games);box.SelectedIndex=0;
                Button use=new Button{Text="使用所选安装",Dock=DockStyle.Bottom,DialogResult=DialogResult.OK};
                picker.Controls.Add(box);picker.Controls.Add(use);picker.AcceptButton=use;
                if(picker.ShowDialog()!=DialogResult.OK)return;
                selected=(GameSetup.SteamInstallation)box.SelectedItem;
                }
            }
            PortableRuntime.RecordConnectionEvent("STEAM_DISCOVERED","build="+selected.Build+"; path="+selected.Directory);
            // RequireUnchanged compares the chosen install with a new read of its library made
            // after the dialog closed.
            GameSetup.SteamInstallation revalidated=await Task.Run(()=>GameSetup.SteamGame.FromLibrary(selected.Library));
            GameSetup.SteamGame.RequireUnchanged(selected,revalidated);
        }catch(Exception ex)
        {
            PortableRuntime.RecordConnectionEvent("STEAM_DISCOVERY_ERROR",ex.Message);
            MessageBox.Show(ex.Message+"\n可返回设置使用“自动找不到？手动选择”。","INK · Steam 查找未完成");
            return;
        }
        try{
            // Quotes are refused here with a clearer message before QuoteGameArgument would reject
            // them.
            if(selected.Library.Contains("\"")||selected.Executable.Contains("\""))throw new IOException("[STEAM_PATH] 无法安全传递游戏路径，请手动选择。");
            int exit=await InkHelper.Run(new ProcessStartInfo(Paths.PowerShell,
                "-NoProfile -STA -ExecutionPolicy Bypass -File \""+Path.Combine(Paths.Root,"scripts\\setup_game.ps1")+"\""+
                " -SteamLibrary "+QuoteGameArgument(selected.Library)+" -GameExe "+QuoteGameArgument(selected.Executable))
                {UseShellExecute=true,Verb="runas",WindowStyle=ProcessWindowStyle.Hidden},"连接帮助操作",120000);
            // A successful setup sets the cached pid to -1, so the next ValidateGame reads the
            // store identity again.
            PortableRuntime.RecordConnectionEvent("STEAM_SETUP_EXIT","exit="+exit);if(exit==0)inspectedGamePid=-1;
        }catch(System.ComponentModel.Win32Exception w)
        {PortableRuntime.RecordConnectionEvent("STEAM_SYSTEM_ERROR","win32="+w.NativeErrorCode);MessageBox.Show(w.NativeErrorCode==1223?"已取消管理员授权，安装未继续。":"[STEAM_SYSTEM_ERROR] Windows 未完成操作，系统代码："+w.NativeErrorCode,"INK · Steam 接入未完成");}
        catch(Exception ex)
        {
            PortableRuntime.RecordConnectionEvent("STEAM_SETUP_ERROR",ex.Message);
            MessageBox.Show(ex.Message,"INK · Steam 接入未完成");
        }
    }
    /// <summary>
    /// Picks a store install, checks its version, asks for confirmation and runs setup with the
    /// package name and exe. It can then launch through the AppsFolder shell entry and poll every
    /// 500 ms for up to 90 s for exactly one game process. That process is checked by
    /// ValidateRunningInstallation against HookHash. Every failure is logged, a report is saved and
    /// the message is shown.
    /// </summary>
    internal static async Task SetupXboxGame()
    {
        try{
            GameSetup.StoreInstallation[] games=await Task.Run(()=>GameSetup.StoreGame.Discover());
            GameSetup.StoreInstallation selected;
            // With zero or one install found, the choice is left to Select with no preferred name.
            if(games.Length<2)selected=GameSetup.StoreGame.Select(games,null);
            else
            {
                using(Form picker=new Form{Text="INK · 选择 FH6 商店安装",Width=760,Height=300,StartPosition=FormStartPosition.CenterScreen})
                {
                ListBox box=new ListBox{Dock=DockStyle.Top,Height=185,HorizontalScrollbar=true};box.Items.AddRange(games);box.SelectedIndex=0;
                Button use=new Button{Text="使用所选安装",Dock=DockStyle.Bottom,DialogResult=DialogResult.OK};
                picker.Controls.Add(box);picker.Controls.Add(use);picker.AcceptButton=use;
                if(picker.ShowDialog()!=DialogResult.OK)return;
                selected=(GameSetup.StoreInstallation)box.SelectedItem;
                }
            }
            PortableRuntime.RecordConnectionEvent("XBOX_DISCOVERED","version="+selected.Version+"; path="+selected.Directory);
            GameSetup.StoreGame.ValidateInstallVersion(selected.Version);
            if(MessageBox.Show("找到 FH6 商店版 "+selected.Version+"：\n"+selected.Directory+
                "\n\n将检查摄影模块，必要时请求管理员授权和覆盖确认。\n商店版适配尚未完成实机验收。进入单人驾驶后请确认手机能控制镜头；如持续准备或无跟随，请导出两端问题报告。是否继续？","INK · 商店游戏接入",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;
            int exit=await InkHelper.Run(new ProcessStartInfo(Paths.PowerShell,
                "-NoProfile -STA -ExecutionPolicy Bypass -File \""+Path.Combine(Paths.Root,"scripts\\setup_game.ps1")+"\""+
                " -Xbox -PackageFullName "+QuoteGameArgument(selected.FullName??"")+" -ExpectedStoreExe "+QuoteGameArgument(selected.Executable??""))
                {UseShellExecute=true,Verb="runas",WindowStyle=ProcessWindowStyle.Hidden},"连接帮助操作",120000);
            PortableRuntime.RecordConnectionEvent("XBOX_SETUP_EXIT","exit="+exit);
            // A failed setup returns here without a message; success clears the cached pid.
            if(exit!=0)return;inspectedGamePid=-1;
            if(MessageBox.Show("摄影模块文件检查完成。是否通过 Xbox 入口启动游戏并核对运行位置？\n仅用于单人／离线验证；此次核对不代表镜头适配已通过。\n也可以选择“否”，稍后自行启动。","INK · 游戏启动核对",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;
            // The package is looked up again by full name, and its exe must equal the first pick
            // before anything is launched.
            GameSetup.StoreInstallation revalidated=GameSetup.StoreGame.Select(await Task.Run(()=>GameSetup.StoreGame.Discover()),selected.FullName);
            GameSetup.StoreGame.RequireSamePath(selected.Executable,revalidated.Executable);
            Process.Start(new ProcessStartInfo("shell:AppsFolder\\Microsoft.ForteBaseGame_8wekyb3d8bbwe!Forzahorizon6"){UseShellExecute=true});
            DateTime deadline=DateTime.UtcNow.AddSeconds(90);
            while(DateTime.UtcNow<deadline)
            {
                Process[] running=Process.GetProcessesByName("forzahorizon6");
                try{
                    // More than one running process makes the identity ambiguous, so the check
                    // fails instead of picking one.
                    if(running.Length>1)throw new IOException("[XBOX_MULTIPLE_RUNNING] 检测到多个 FH6 进程，请退出多余游戏后重新核对。");
                    if(running.Length==1)
                    {
                        GameSetup.StoreProcessIdentity identity=GameSetup.StoreGame.ReadProcessIdentity(running[0].Id);
                        GameSetup.StoreInstallation actual=GameSetup.StoreGame.ValidateRunningInstallation(selected,identity,HookHash);
                        RecordConnectionEvent("XBOX_RUNNING_IDENTITY_OK","package="+actual.FullName+"; registered="+selected.Directory+"; running="+actual.Directory);
                        MessageBox.Show("已确认正在运行的是所选商店游戏，且实际运行目录中的 INK 摄影模块文件匹配。\n运行目录："+actual.Directory+"\n镜头是否接管请以 INK 连接状态为准。","INK · 游戏核对完成");
                        return;
                    }
                }finally{foreach(Process p in running)p.Dispose();}
                // The wait is asynchronous, so the caller is not blocked between polls.
                await Task.Delay(500);
            }
            throw new IOException("[XBOX_START_TIMEOUT] 90秒内没有检测到 FH6 游戏进程。请查看 Xbox 应用是否等待登录、更新或提示启动失败。摄影模块无需重复安装。");
        }catch(System.ComponentModel.Win32Exception w)
        {PortableRuntime.RecordConnectionEvent("XBOX_SYSTEM_ERROR","win32="+w.NativeErrorCode);MessageBox.Show(w.NativeErrorCode==1223?"[XBOX_ADMIN_CANCELLED] 已取消管理员授权，安装未继续。":"[XBOX_SYSTEM_ERROR] Windows未完成操作，系统代码："+w.NativeErrorCode,"INK · 商店游戏接入未完成");}
        catch(Exception ex)
        {
            PortableRuntime.RecordConnectionEvent("XBOX_SETUP_ERROR",ex.Message);
            // Saving the report is best effort; a save failure only changes the hint text.
            string saveHint;try{string saved=SaveConnectionReport();saveHint="\n\n已保存本次检查报告。请返回助手点击“连接检查报告”，将 TXT 反馈。\n"+Path.GetFileName(saved);}catch{saveHint="\n\n本次报告未能保存，请截图反馈；无需运行额外工具。";}
            MessageBox.Show(ex.Message+saveHint,"INK · 商店游戏接入未完成");
        }
    }

    /// <summary>
    /// Formats a path with its final path, file id and the three error codes from InspectPath. A
    /// null final path or file id is shown as not obtained.
    /// </summary>
    internal static string PathEvidence(string path)
    {
        GameSetup.StorePathIdentity id=GameSetup.StoreGame.InspectPath(path);
        return path+" | 最终路径="+(id.FinalPath??"未取得")+" | 文件身份="+(id.FileId??"未取得")+
            " | 系统代码(open/id/final)="+id.OpenError+"/"+id.IdentityError+"/"+id.FinalPathError;
    }

    /// <summary>
    /// Adds the assistant exe's path identity, SHA-256 values of three files and two manifest
    /// fields. Each step catches its own failure, so one missing file does not hide the rest.
    /// </summary>
    internal static void AppendDesktopIdentity(StringBuilder report)
    {
        report.AppendLine("助手运行文件: "+PathEvidence(Application.ExecutablePath));
        foreach(string file in new[]{Application.ExecutablePath,Path.Combine(Paths.Root,"INK.GameSetup.dll"),Path.Combine(Paths.Root,"manifest.json")})
            try{report.AppendLine("助手文件 SHA256: "+Path.GetFileName(file)+" = "+Hash(file));}
            catch{report.AppendLine("助手文件指纹未取得: "+Path.GetFileName(file));}
        try{
            string manifestPath=Path.Combine(Paths.Root,"manifest.json");
            // A manifest over 1048576 bytes is refused by throwing into the catch below.
            if(new FileInfo(manifestPath).Length>1048576)throw new IOException();
            Dictionary<string,object> manifest=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(manifestPath));
            foreach(string field in new[]{"desktopSequence","desktopRevision"})
                if(manifest.ContainsKey(field))report.AppendLine("助手"+field+": "+Convert.ToString(manifest[field]));
        }catch{report.AppendLine("助手内部编号: 未取得");}
    }

    /// <summary>
    /// For package path types 0 through 5, lists each path. A rooted one also gets its identity,
    /// its dxgi.dll identity and, if the DLL exists, its hash. Each type is caught separately, so
    /// one failed query does not stop the others.
    /// </summary>
    internal static void AppendStoreIdentity(StringBuilder report,GameSetup.StoreInstallation store,string actualPath)
    {
        report.AppendLine("实际商店包身份: "+store.FullName+"；版本: "+store.Version);
        for(int type=0;type<=5;type++)
        {
            try{
                string packagePath=GameSetup.StoreGame.PackagePathForReport(store.FullName,type);
                report.AppendLine("Windows 包路径类型 "+type+": "+packagePath);
                if(Path.IsPathRooted(packagePath))
                {
                    report.AppendLine("登记目录: "+PathEvidence(packagePath));
                    string module=Path.Combine(packagePath,"dxgi.dll");
                    report.AppendLine("登记目录模块: "+PathEvidence(module));
                    try{if(File.Exists(module))report.AppendLine("登记目录模块 SHA256: "+Hash(module));}
                    catch{report.AppendLine("登记目录模块校验值未取得");}
                }
            }catch(Exception e){report.AppendLine("包路径查询未完成: "+e.GetType().Name);}
        }
        report.AppendLine("运行目录: "+PathEvidence(Path.GetDirectoryName(actualPath)));
        report.AppendLine("运行游戏文件: "+PathEvidence(actualPath));
    }

    /// <summary>
    /// Keeps the nine newest INK-PC-*.txt files by write time and deletes older ones before writing
    /// the new one, so at most ten remain. The name carries the UTC time down to milliseconds.
    /// Failures are thrown to the caller.
    /// </summary>
    internal static string SaveConnectionReport()
    {
        string dir=Path.Combine(Paths.Logs,"connection-reports");Directory.CreateDirectory(dir);
        foreach(FileInfo old in new DirectoryInfo(dir).GetFiles("INK-PC-*.txt").OrderByDescending(x=>x.LastWriteTimeUtc).Skip(9))
            old.Delete();
        string path=Path.Combine(dir,"INK-PC-"+DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff")+".txt");
        File.WriteAllText(path,BuildConnectionReport(),new UTF8Encoding(true));
        return path;
    }

    /// <summary>
    /// Builds the report in a fixed order: header and versions, assistant identity, GPU evidence,
    /// crash-report extracts from the local app data game folder, the firewall check, the joint
    /// connection section, per-process game details, the phone snapshot, queued events, port 9000
    /// state, and the adapter and install state files.
    /// </summary>
    internal static string BuildConnectionReport()
    {
        StringBuilder report=new StringBuilder();
        report.AppendLine("INK 连接检查（本机检查与已收到的手机观察；未收到的环节明确列出）");
        report.AppendLine("UTC: "+DateTime.UtcNow.ToString("o"));
        report.AppendLine("助手产品版本: 0.4.1");
        report.AppendLine("助手文件版本: "+FileVersionInfo.GetVersionInfo(Application.ExecutablePath).FileVersion);
        AppendDesktopIdentity(report);
        report.AppendLine("GPU 调度与捕获观察（仅当前助手收到的服务日志，无显存趋势采样）：");
        string gpu=GpuEvidenceSummary();
        // An empty GPU summary is written as "no observation" rather than as a healthy state.
        report.AppendLine(string.IsNullOrWhiteSpace(gpu)?"无观察；不能判定优先级、显卡或显存正常。":gpu);
        report.AppendLine("FHC01 是游戏报告的 GPU 崩溃；不能仅凭它认定显存耗尽或硬件损坏。Using priority 仅表示请求，具体失败以记录为准。");
        report.AppendLine(ReadForzaGpuReports(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ForzaHorizon6")));
        report.AppendLine("局域网规则: "+(CheckLan()?"匹配":"未确认匹配，请在助手完成局域网准备"));
        InkJointConnection.AppendReport(report,Paths.Root,DateTime.UtcNow);
        // Every matching process is reported and then disposed in the finally block.
        foreach(Process gameProcess in Process.GetProcessesByName("forzahorizon6"))
        {
            string actualGamePath=Engine.Exe(gameProcess);
            report.AppendLine("游戏进程: "+gameProcess.Id+"；运行位置: "+actualGamePath);
            try{
                GameSetup.StoreProcessIdentity processIdentity=GameSetup.StoreGame.ReadProcessIdentity(gameProcess.Id);
                GameSetup.StoreInstallation actualStore=GameSetup.StoreGame.FromProcessIdentity(processIdentity);
                // A null store means the process has no store package identity, so the exe file
                // version is reported instead.
                if(actualStore!=null)AppendStoreIdentity(report,actualStore,processIdentity.Path);
                else report.AppendLine("游戏版本: "+FileVersionInfo.GetVersionInfo(actualGamePath).FileVersion+"；进程无商店包身份");
            }catch(Exception e){report.AppendLine("游戏身份检查未完成: "+e.Message);}
            try{
                string actualDxgi=Path.Combine(Path.GetDirectoryName(actualGamePath),"dxgi.dll");
                report.AppendLine("实际目录模块: "+PathEvidence(actualDxgi));
                report.AppendLine("游戏目录模块 SHA256: "+(File.Exists(actualDxgi)?Hash(actualDxgi):"不存在"));
                report.AppendLine("期望模块 SHA256: "+HookHash);
                string version=Path.Combine(Path.GetDirectoryName(actualGamePath),"version.dll");
                report.AppendLine("车尾模块路径: "+PathEvidence(version));
                report.AppendLine("车尾模块 SHA256: "+(File.Exists(version)?Hash(version):"不存在；退出游戏后在地平线6的 Steam 接入中安装"));
                report.AppendLine("本版车尾模块期望 SHA256: 198360935AF20B443AF07FCD66779E49726BC3F48621830EBDD2327CA22A15E4；适配范围：已验证 Steam 最远车尾");
                report.AppendLine("以上为磁盘文件检查，不代表进程实际已加载或接管镜头。");
            }catch{report.AppendLine("实际目录模块检查失败，尚未确认模块。");}
            try{
                // Only dxgi, d3d12 and version modules are listed, and each ProcessModule is
                // disposed after use. A failure here is reported by exception type only.
                foreach(ProcessModule module in gameProcess.Modules)using(module)
                    if(String.Equals(module.ModuleName,"dxgi.dll",StringComparison.OrdinalIgnoreCase)||
                       String.Equals(module.ModuleName,"d3d12.dll",StringComparison.OrdinalIgnoreCase)||
                       String.Equals(module.ModuleName,"version.dll",StringComparison.OrdinalIgnoreCase))
                        report.AppendLine("已加载模块路径（不代表镜头接管）: "+module.FileName);
            }catch(Exception e){report.AppendLine("游戏已加载模块查询未完成: "+e.GetType().Name);}
            finally{gameProcess.Dispose();}
        }
        string receiverPath=Path.Combine(Paths.Root,"state\\ink-peer-report-latest.json");
        // Each state file is inlined only when it exists and is at most 32768 bytes.
        if(File.Exists(receiverPath)&&new FileInfo(receiverPath).Length<=32768)
            report.AppendLine("最近手机请求的电脑快照（按connectionID与时间匹配，不一定是当前连接）：\r\n"+File.ReadAllText(receiverPath));
        // The queue is read under ReportGate, so RecordConnectionEvent cannot change it during the
        // loop.
        lock(ReportGate)
        {
            report.AppendLine("本次助手运行的最近状态:");
            foreach(string e in Events)report.AppendLine(e);
        }
        try
        {
            bool udpListening=IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners().Any(x=>x.Port==9000);
            report.AppendLine("姿态端口9000监听: "+udpListening+"（不代表进程身份或镜头已就绪）");
        }catch{report.AppendLine("姿态端口: 检查失败");}
        string installFile=Path.Combine(Paths.Root,"state\\camera-install.json");
        string adapter=Path.Combine(Paths.Root,"state\\ink-camera-adapter-latest.json");
        if(File.Exists(adapter)&&new FileInfo(adapter).Length<=32768)
            report.AppendLine("最近镜头适配检查（按PID和时间与当前游戏核对；不是跟随成功证明）:\r\n"+File.ReadAllText(adapter));
        else report.AppendLine("镜头适配检查：没有记录，请确认使用本次配套电脑助手并启动游戏。");
        if(File.Exists(installFile)&&new FileInfo(installFile).Length<=32768)
            report.AppendLine("最近安装结果（可能不是本次连接）:\r\n"+File.ReadAllText(installFile));
        else report.AppendLine("最近安装结果: 无记录，请先完成游戏接入。旧版本没有记录不等于安装失败。");
        return report.ToString();
    }

    /// <summary>
    /// Lists the required executables and scripts that are missing and writes them, or FILES_OK,
    /// with BridgeArgs into preflight.txt. Returns 0 when every file exists and 2 otherwise.
    /// </summary>
    internal static int Preflight()
    {
        string[] missing=new[]{Paths.Bridge,Paths.Host,Paths.Stream,Paths.PowerShell,
            Path.Combine(Paths.Root,"scripts\\assistant_allow_lan.ps1"),Path.Combine(Paths.Root,"scripts\\setup_game.ps1"),
            Path.Combine(Paths.Root,"scripts\\stop_conflicting_stream.ps1"),Path.Combine(Paths.Root,"scripts\\find_connection_conflicts.ps1"),
            Path.Combine(Paths.Root,"scripts\\remove_ink_lan.ps1")}.Where(p=>!File.Exists(p)).ToArray();
        Directory.CreateDirectory(Paths.Logs);
        File.WriteAllText(Path.Combine(Paths.Logs,"preflight.txt"),
            "INTERNAL ONLY; licensing/export limits pending\r\nBridge args: "+BridgeArgs+"\r\n"+
            (missing.Length==0?"FILES_OK":string.Join("\r\n",missing)));
        return missing.Length==0?0:2;
    }
}
