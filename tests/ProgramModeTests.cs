/*
 * Invokes the INK.exe entry point through reflection with command-line switches and checks exit
 * codes and side effects. Preflight exits with 2 and writes preflight.txt, and an unknown switch
 * also exits with 2. Online refresh without a profile prints an unconfigured status, preview
 * writes a PNG wider than 1000 pixels, and smoke exits with 22 after logging SMOKE_FAILED. Two
 * more tests build InkMainForm directly and read its private fields to check the library page and
 * tray exit.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

public class ProgramModeTests
{
    /// <summary>
    /// The entry point must return int, or the cast throws.
    /// </summary>
    private static int Run(params string[] args)
    {
        return (int)typeof(InkMainForm).Assembly.EntryPoint.Invoke(null, new object[] { args });
    }

    [Fact]
    public void PreflightListsMissingRuntimeFiles()
    {
        // In this test environment --preflight must return 2 and leave a non-empty preflight.txt
        // in the logs folder.
        Assert.Equal(2, Run("--preflight"));
        Assert.True(new FileInfo(Path.Combine(Paths.Logs, "preflight.txt")).Length > 0);
    }

    [Fact]
    public void UnknownArgumentExitsWithTwo()
    {
        Assert.Equal(2, Run("--unknown"));
    }

    [Fact]
    public void OnlineRefreshWithoutProfileIsUnconfigured()
    {
        StringWriter output = new StringWriter();
        TextWriter previous = Console.Out;
        Console.SetOut(output);
        // Console output is captured so the printed JSON can be compared, and the previous writer
        // is restored even if the run throws.
        try { Assert.Equal(0, Run("--online-refresh", "0123456789abcdef0123456789abcdef")); }
        finally { Console.SetOut(previous); }
        Assert.Equal("{\"status\":\"unconfigured\"}", output.ToString().Trim());
    }

    [Fact]
    public void PreviewWritesThePng()
    {
        string file = Path.Combine(TestFolder.Create(), "preview.png");
        Assert.Equal(0, Run("--preview", file));
        using (System.Drawing.Image image = System.Drawing.Image.FromFile(file)) Assert.True(image.Width > 1000);
    }

    [Fact]
    public void SmokeStopsAtTheLicenceGateHereAndLogsIt()
    {
        Assert.Equal(22, Run("--smoke"));
        Assert.Contains(File.ReadAllLines(Path.Combine(Paths.Logs, "assistant.log")), line => line.Contains("SMOKE_FAILED"));
    }

    [Fact]
    public void WindowOpensOnTheGameLibrary()
    {
        using (InkMainForm form = new InkMainForm(null, true))
        {
            form.Show();
            System.Windows.Forms.Application.DoEvents();
            // The library page must be visible with 3 visible tiles wider than 200 pixels. Each
            // named link must be the visible child found at its own centre, so nothing covers it.
            // This holds only while the links sit directly on the form, since GetChildAtPoint uses
            // the form's coordinates.
            var library = (System.Windows.Forms.Panel)typeof(InkMainForm).GetField("libraryPage", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
            Assert.True(library.Visible);
            Assert.Equal(3, library.Controls.OfType<InkButton>().Count(tile => tile.Visible && tile.Width > 200));
            foreach (string name in new[] { "purchaseLink", "usageNoticeLink" })
            {
                var entry = (System.Windows.Forms.Control)typeof(InkMainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
                Assert.Same(entry, form.GetChildAtPoint(new System.Drawing.Point(entry.Left + entry.Width / 2, entry.Top + entry.Height / 2), System.Windows.Forms.GetChildAtPointSkip.Invisible));
            }
        }
    }

    [Fact]
    public void ClosingHidesTheWindowAndTheTrayExitQuits()
    {
        InkUsageNotice.Save(Paths.Root, true);
        using (InkMainForm form = new InkMainForm(null, false))
        {
            form.Show();
            // A Windows shutdown must not be cancelled, and a plain Close must leave the form
            // hidden but not disposed. The form is disposed only after the tray's exit item is
            // clicked and messages are pumped for up to 4000 ms.
            Assert.False(Dialogs.ClosingCancelled(form, System.Windows.Forms.CloseReason.WindowsShutDown));
            form.Close();
            Assert.False(form.IsDisposed || form.Visible);
            var tray = (System.Windows.Forms.NotifyIcon)typeof(InkMainForm).GetField("tray", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
            tray.ContextMenuStrip.Items.Cast<System.Windows.Forms.ToolStripItem>().Single(item => item.Text == "退出 INK 电脑助手").PerformClick();
            Dialogs.Pump(4000, () => form.IsDisposed);
            Assert.True(form.IsDisposed);
        }
    }
}
