/*
 * Provides the desktop assistant window and the process entry point. MainForm shows Engine status
 * and runs Engine.Tick every 1.5 seconds on the thread pool through Work, which a shared busy flag
 * keeps from overlapping. Closing the window hides it to the tray unless Exit set quit first. Main
 * handles the command-line modes (online refresh, preflight, preview screenshot, smoke test) and
 * otherwise runs a single instance. A second launch sets a named event that the running instance's
 * timer picks up and uses to show its window.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Drawing.Imaging;
using Ink.Security;

internal sealed class MainForm : Form
{
    /// <summary>
    /// A second launch sets this auto-reset event; each timer tick polls it with a zero timeout.
    /// </summary>
    private readonly EventWaitHandle showEvent;
    /// <summary>
    /// True while Work runs. Button clicks and overlapping ticks are dropped meanwhile, and Exit
    /// waits for it to clear.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Set only by Exit, so FormClosing can tell a real exit from close-to-tray.
    /// </summary>
    private bool quit;
    /// <summary>
    /// In render-only mode the buttons do nothing, there is no tray icon and the timer never
    /// starts.
    /// </summary>
    private readonly bool preview;
    /// <summary>
    /// Refreshed by CheckLan after every Work action and used to set the LAN button text and status
    /// override.
    /// </summary>
    private bool lanAllowed;
    private static bool CheckLan() { return PortableRuntime.CheckLan(); }
    private readonly Engine engine = new Engine();
    private readonly Label status = new Label();
    private readonly Label detail = new Label();
    private readonly Button lan = new Button();
    private readonly NotifyIcon tray = new NotifyIcon();
    private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();

    public MainForm(EventWaitHandle signal, bool renderOnly = false)
    {
        showEvent = signal;
        preview = renderOnly;
        Text = "INK 电脑助手";
        ClientSize = new Size(600, 455);
        MinimumSize = new Size(616, 494);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(20, 24, 31);
        ForeColor = Color.White;
        Font = new Font("Microsoft YaHei UI", 10f);
        AutoScaleMode = AutoScaleMode.Dpi;
        Label title = new Label { Text = "INK 电脑助手", Font = new Font(Font.FontFamily, 23f, FontStyle.Bold), AutoSize = true, Location = new Point(28, 25) };
        Controls.Add(title);
        Controls.Add(new Label { Text = "打开助手 → 连接手机 → 打开游戏", AutoSize = true, Location = new Point(30, 80), ForeColor = Color.LightGray });
        status.SetBounds(30, 125, 545, 40);
        status.Font = new Font(Font.FontFamily, 17f, FontStyle.Bold);
        status.ForeColor = Color.FromArgb(99, 218, 167);
        status.Text = "已就绪 · 等待游戏";
        Controls.Add(status);
        detail.SetBounds(30, 173, 540, 65);
        detail.Text = "先看桌面，游戏画面就绪后自动切换。\n游戏退出后继续等待，下次无需重复启动。";
        Controls.Add(detail);
        // Retry runs directly on the UI thread, not through Work, so status labels update on the
        // next tick.
        AddButton("重试连接", 30, 254, () => engine.Retry());
        AddButton("查看诊断", 212, 254, () =>
        {
            Directory.CreateDirectory(Paths.Logs);
            Process.Start("explorer.exe", "\"" + Paths.Logs + "\"");
        });
        // Retry only runs after SetupGame finishes.
        AddButton("首次游戏接入", 394, 254, async () =>
        {
            await PortableRuntime.SetupGame();
            engine.Retry();
        });
        lan.Text = "首次使用：允许手机在局域网连接";
        lan.SetBounds(30, 306, 530, 35);
        lan.FlatStyle = FlatStyle.Flat;
        lan.BackColor = Color.FromArgb(42, 49, 61);
        lan.ForeColor = Color.White;
        // This button is wired outside AddButton, so only preview mode blocks it, not busy.
        lan.Click += (s, e) =>
        {
            if (preview) return;
            try
            {
                // The "runas" verb asks for elevation; declining the prompt raises Win32Exception,
                // which is handled below.
                Process.Start(new ProcessStartInfo(Paths.PowerShell, "-NoProfile -ExecutionPolicy Bypass -File \"" + Path.Combine(Paths.Project, "scripts\\assistant_allow_lan.ps1") + "\"")
                    { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden });
            }
            catch (Win32Exception) { MessageBox.Show("未授予权限。可以稍后再次点击；未关闭防火墙。", "INK 电脑助手"); }
        };
        Controls.Add(lan);
        // The larger size set here replaces the initial 455-pixel height so the footer and notice
        // fit.
        ClientSize = new Size(600, 565);
        MinimumSize = new Size(616, 604);
        Panel footer = new Panel { Location = new Point(30, 449), Size = new Size(540, 96), BackColor = Color.FromArgb(42, 38, 22) };
        footer.Controls.Add(new Label { Text = "INK 0.3 正式版", Location = new Point(14, 8), AutoSize = true, ForeColor = Color.FromArgb(255, 212, 59), Font = new Font(Font.FontFamily, 12f, FontStyle.Bold) });
        footer.Controls.Add(new Label { Text = "抖音搜：示例作者", Location = new Point(14, 37), AutoSize = true, ForeColor = Color.White });
        Label betaNumber = new Label { Text = preview ? "测试编号：INK-01-预览（非真实编号）" : "测试编号：正在准备", Location = new Point(14, 64), AutoSize = true, ForeColor = Color.LightGray };
        footer.Controls.Add(betaNumber);
        Controls.Add(footer);
        if (!preview)
        {
            Shown += async (s, e) =>
            {
                // The test number is fetched on the thread pool so the window stays responsive;
                // any failure shows the fallback text.
                try { betaNumber.Text = "测试编号：" + await Task.Run(() => LicensedRuntime.TestNumber); }
                catch { betaNumber.Text = "测试编号：暂不可用，请查看诊断"; }
            };
        }
        Controls.Add(new Label
        {
            Text = "仅限 Horizon Solo／离线摄影，不支持在线多人。\n无法自动识别游戏在线状态；进入多人前请退出助手。\n关闭窗口会留在托盘；托盘菜单可彻底退出。",
            ForeColor = Color.FromArgb(175, 185, 200), Location = new Point(30, 367), Size = new Size(550, 75), Font = new Font(Font.FontFamily, 9f)
        });
        Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application;
        tray.Icon = Icon;
        tray.Text = "INK 电脑助手";
        tray.Visible = !preview;
        ContextMenuStrip menu = new ContextMenuStrip();
        menu.Items.Add("显示助手", null, (s, e) => ShowMe());
        menu.Items.Add("退出助手", null, async (s, e) => await Exit());
        tray.ContextMenuStrip = menu;
        tray.DoubleClick += (s, e) => ShowMe();
        // Unless Exit set quit, or the form is a preview, closing is cancelled and the window goes
        // to the tray.
        FormClosing += (s, e) =>
        {
            if (!quit && !preview)
            {
                e.Cancel = true;
                Hide();
                tray.ShowBalloonTip(1500, "INK 电脑助手", "仍在后台等待游戏。右键托盘图标可以退出。", ToolTipIcon.Info);
            }
        };
        timer.Interval = 1500;
        // If the previous Work is still running, Work returns at once and this tick is skipped.
        timer.Tick += async (s, e) =>
        {
            if (showEvent != null && showEvent.WaitOne(0)) ShowMe();
            await Work(() => engine.Tick());
        };
        // Runs the first Tick as soon as the window appears instead of waiting 1500 ms for the
        // timer.
        Shown += async (s, e) =>
        {
            if (!preview)
            {
                timer.Start();
                await Work(() => engine.Tick());
            }
        };
    }

    /// <summary>
    /// Every button made here ignores clicks in preview mode and while busy is set.
    /// </summary>
    private void AddButton(string text, int x, int y, Action action)
    {
        Button button = new Button { Text = text, Location = new Point(x, y), Size = new Size(166, 40), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(42, 49, 61), ForeColor = Color.White };
        button.FlatAppearance.BorderSize = 0;
        button.Click += (s, e) => { if (!preview && !busy) action(); };
        Controls.Add(button);
    }

    /// <summary>
    /// Runs the action and then the LAN check on the thread pool. Any exception pauses the engine
    /// and shows its message. The finally block resumes on the UI thread after the await, so
    /// touching labels there is allowed.
    /// </summary>
    private async Task Work(Action action)
    {
        if (busy) return;
        busy = true;
        try
        {
            await Task.Run(() =>
            {
                action();
                lanAllowed = CheckLan();
            });
        }
        catch (Exception exception)
        {
            engine.Paused = true;
            engine.Status = "需要处理";
            engine.Detail = exception.Message;
            Log.Write("ERROR " + exception);
        }
        finally
        {
            busy = false;
            status.Text = engine.Status;
            detail.Text = engine.Detail;
            lan.Enabled = !lanAllowed;
            lan.Text = lanAllowed ? "局域网连接已允许，无需重复设置" : "首次使用：允许手机在局域网连接";
            // Compares against the engine's literal ready text and, when LAN access is still
            // missing, replaces it with the network-authorization prompt.
            if (!lanAllowed && engine.Status == "已就绪 · 等待游戏")
            {
                status.Text = "本机已就绪 · 等待网络授权";
                detail.Text = "请先点击下方“允许手机在局域网连接”。\n成功后即可连接手机，随后打开FH6。";
            }
        }
    }

    private void ShowMe()
    {
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
    }

    /// <summary>
    /// Waits for running work and stops the timer so no new tick starts, then shuts the engine down
    /// through Work. quit is set before Close so FormClosing lets the window close.
    /// </summary>
    private async Task Exit()
    {
        while (busy) await Task.Delay(50);
        timer.Stop();
        await Work(() => engine.Shutdown(false));
        quit = true;
        tray.Visible = false;
        tray.Dispose();
        Close();
    }
}

internal static class Program
{
    /// <summary>
    /// Called by SetTaskbarIdentity with a fixed app ID so Windows groups the process's taskbar
    /// entry under that ID.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);
    internal static void SetTaskbarIdentity()
    {
        SetCurrentProcessExplicitAppUserModelID("INK.Desktop.Assistant");
    }
    /// <summary>
    /// Both the normal and preview paths build their window here.
    /// </summary>
    private static Form CreateForm(EventWaitHandle signal, bool preview = false) { return new InkMainForm(signal, preview); }

    [STAThread]
    private static int Main(string[] args)
    {
        // With "--online-refresh <value>", prints one JSON result to the console. It returns 0 on
        // success or when no client is configured, and 4 on any failure.
        if (args.Length == 2 && args[0] == "--online-refresh")
        {
            try {
                InkOnlineClient client = InkOnlineTrust.Create();
                if (client == null) { Console.WriteLine("{\"status\":\"unconfigured\"}"); return 0; }
                string testNumber = LicensedRuntime.TestNumber;
                // The device identity is loaded from the "device" entry in the licensed state
                // directory and disposed after the single request.
                using (WindowsDeviceIdentity device = WindowsDeviceIdentity.Load(Path.Combine(LicensedRuntime.StateDirectory, "device"))) {
                    var result = client.EntitlementAsync(device, "refresh", null, args[1], CancellationToken.None, null).GetAwaiter().GetResult();
                    Console.WriteLine(System.Text.Encoding.UTF8.GetString(InkOnlineClient.Encode(result)));
                    return 0; }
            } catch { Console.WriteLine("{\"status\":\"unavailable\"}"); return 4; }
        }
        if (args.Length == 1 && args[0] == "--preflight") return PortableRuntime.Preflight();
        SetTaskbarIdentity();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // With "--preview <path>", draws the form into a bitmap and saves it to that path without
        // starting the timer or tray. DoEvents first lets pending layout and paint messages run.
        if (args.Length == 2 && args[0] == "--preview")
        {
            using (Form form = CreateForm(null, true))
            {
                form.Show();
                Application.DoEvents();
                using (Bitmap bitmap = new Bitmap(form.Width, form.Height))
                {
                    form.DrawToBitmap(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
                    bitmap.Save(args[1]);
                }
            }
            return 0;
        }
        // Exits with 20 if the game or light host is already running. Otherwise it ticks 13 times
        // about one second apart and returns 0 only if the status is ready, 21 otherwise and 22 on
        // an exception. The engine is shut down in every case.
        if (args.Length == 1 && args[0] == "--smoke")
        {
            if (Process.GetProcessesByName("forzahorizon6").Any() || Process.GetProcessesByName("fh6-light-host").Any()) return 20;
            Engine engine = new Engine();
            try { engine.Tick(); for (int i = 0; i < 12; i++) { Thread.Sleep(1000); engine.Tick(); } Log.Write("SMOKE_RESULT " + engine.Status); return engine.Status == "已就绪 · 等待游戏" ? 0 : 21; }
            catch (Exception exception) { Log.Write("SMOKE_FAILED " + exception); return 22; }
            finally { engine.Shutdown(false); }
        }
        // Any other argument combination exits with 2 without opening a window.
        if (args.Length != 0) return 2;
        bool created;
        using (Mutex mutex = new Mutex(true, "FH6CameraAssistantSingleton", out created))
        using (EventWaitHandle signal = new EventWaitHandle(false, EventResetMode.AutoReset, "FH6CameraAssistantShow"))
        {
            // created is false when another instance owns the mutex; setting the event makes that
            // instance show its window, and this process exits with 0.
            if (!created) { signal.Set(); return 0; }
            try { Application.Run(CreateForm(signal)); return 0; }
            catch (Exception exception) { MessageBox.Show(exception.Message, "INK 电脑助手"); return 1; }
        }
    }
}
