/*
 * Drives InkMainForm's connection flow by invoking its non-public async methods and reading its
 * non-public fields through reflection, pumping the message loop until each task ends. WithSteam
 * points the current user's SteamPath at a test folder, clears the remembered game choice and
 * records the usage notice as accepted, then restores the previous value. Steps are checked
 * through the text lines logged in PortableRuntime.Events. Modal dialogs are recorded and closed
 * by Dialogs.Answer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

public class ConnectFlowTests
{
    private static FieldInfo Field(string name)
    {
        // Returns null for an unknown name, so the caller's GetValue or SetValue then throws.
        return typeof(InkMainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
    }

    private static Task Start(InkMainForm form, string method, params object[] args)
    {
        // The invoked method must return a Task, or the cast fails.
        return (Task)typeof(InkMainForm).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, args);
    }

    private static void Wait(Task task)
    {
        // Pumps for up to 12 s so that continuations posted to this UI thread can run.
        Dialogs.Pump(12000, () => task.IsCompleted);
        // GetResult rethrows the task's own exception rather than an AggregateException.
        task.GetAwaiter().GetResult();
    }

    private static string Events()
    {
        // Reads the static non-public Events sequence and joins it with newlines.
        return string.Join("\n", (IEnumerable<string>)typeof(PortableRuntime).GetField("Events", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null));
    }

    // Runs the test with Steam pointing at an empty library, so FH6 is not found.
    private static void WithoutFh6(Action test) { WithSteam(TestFolder.Create(), test); }

    private static void WithSteam(string steam, Action test)
    {
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Valve\Steam"))
        {
            // A null previous value means SteamPath was absent, so the finally block deletes it
            // instead of restoring it.
            object previous = key.GetValue("SteamPath");
            key.SetValue("SteamPath", steam);
            // Resets the shared game choice and the usage notice so that the outcome does not
            // depend on earlier tests.
            InkConnectionGame.ForgetSelection();
            InkUsageNotice.Save(Paths.Root, true);
            try { test(); }
            finally { if (previous == null) key.DeleteValue("SteamPath"); else key.SetValue("SteamPath", previous); }
        }
    }

    [Fact]
    public void DesktopViewSkipsTheGameStep()
    {
        InkUsageNotice.Save(Paths.Root, true);
        using (InkMainForm form = new InkMainForm(null, false))
        {
            // Taking a substring of the same length keeps only the lines logged during this call,
            // as long as the log only grows.
            string before = Events();
            Wait(Start(form, "StartModeTarget", true, false, false, false));
            string steps = Events().Substring(before.Length);
            Assert.DoesNotContain("正在检查游戏接入", steps);
            Assert.Contains("CONNECT_STEP 正在准备局域网连接", steps);
            // Even without the game step, the flow ends on the problem page.
            Assert.Equal("problem", Field("page").GetValue(form));
        }
    }

    [Fact]
    public void Fh6NotFoundEndsOnTheChooseGameProblem()
    {
        WithoutFh6(delegate
        {
            using (InkMainForm form = new InkMainForm(null, false))
            {
                Wait(Start(form, "StartModeTarget", false, false, false, false));
                InkConnectionProblem problem = (InkConnectionProblem)Field("problem").GetValue(form);
                Assert.Equal("还没找到这台电脑上的 FH6", problem.Title);
                Assert.Equal("choose", problem.Action);
                Assert.Equal("problem", Field("page").GetValue(form));
            }
        });
    }

    [Fact]
    public void WithTwoCopiesTheGameStepTakesTheOneChosenInGameSetup()
    {
        string steam = TestFolder.Create(), first = GameSetupTests.Library(TestFolder.Create(), "1"), second = GameSetupTests.Library(TestFolder.Create(), "2");
        Directory.CreateDirectory(Path.Combine(steam, "steamapps"));
        // A libraryfolders.vdf listing both libraries as entries "0" and "1", so two game copies
        // are found.
        File.WriteAllText(Path.Combine(steam, "steamapps", "libraryfolders.vdf"), "\"libraryfolders\"\n{\n\t\"0\"\n\t{\n\t\t\"path\"\t\t\"" + first + "\"\n\t}\n\t\"1\"\n\t{\n\t\t\"path\"\t\t\"" + second + "\"\n\t}\n}\n");
        // chosen is the copy in the second library; record is the file that stores the game
        // choice.
        string chosen = Path.Combine(second, "steamapps", "common", "Forza Horizon 6", "forzahorizon6.exe"), record = Path.Combine(Paths.Root, "state\\camera-install.json");
        WithSteam(steam, delegate
        {
            using (InkMainForm form = new InkMainForm(null, false))
            {
                // With no record and two copies, the first run reports that the game differs from
                // the earlier choice.
                File.Delete(record);
                Wait(Start(form, "StartModeTarget", false, false, false, false));
                Assert.Equal("当前游戏与之前选择不同", ((InkConnectionProblem)Field("problem").GetValue(form)).Title);
                // Backslashes are doubled to keep the path valid JSON.
                File.WriteAllText(record, "{\"schema\": 1, \"game\": \"" + chosen.Replace("\\", "\\\\") + "\", \"status\": \"installed\"}");
                Wait(Start(form, "StartModeTarget", false, false, false, false));
                File.Delete(record);
                // Once the record names the second copy, the problem details show it as the
                // target.
                Assert.Contains("目标：" + chosen + "\n", ((InkConnectionProblem)Field("problem").GetValue(form)).Details);
            }
        });
    }

    [Fact]
    public void CancelDuringAStepStopsBeforeTheNext()
    {
        InkHelper.CancelRequested = false;
        var ran = new List<int>();
        // Each step logs its number, and step 1 also requests cancellation.
        Func<int, Func<Task<bool>>> step = n => delegate { ran.Add(n); if (n == 1) InkHelper.CancelRequested = true; return Task.FromResult(true); };
        bool ready = new InkConnectionFlow().Run(step(0), step(1), step(2), step(3), delegate { }, () => InkHelper.CancelRequested).Result;
        // Clears the static flag before the asserts so that a failure does not leak into other
        // tests.
        InkHelper.CancelRequested = false;
        Assert.False(ready);
        // Only steps 0 and 1 ran, so the cancel check sits between steps.
        Assert.Equal(new[] { 0, 1 }, ran);
    }

    [Fact]
    public void DroneConsentIsAskedUntilAgreedThenRemembered()
    {
        WithoutFh6(delegate
        {
            using (InkMainForm form = new InkMainForm(null, false))
            {
                Field("droneMode").SetValue(form, true);
                var seen = new List<string>();
                // Cancelling the consent dialog stops the flow before the problem page.
                Task refused = Dialogs.Answer(() => Start(form, "Connect", false), seen, dialog => DialogResult.Cancel);
                Wait(refused);
                Assert.Single(seen, text => text.StartsWith("无人机功能说明"));
                Assert.NotEqual("problem", Field("page").GetValue(form));
                // After OK, the second dialog is recorded, and with no FH6 the flow reaches the
                // problem page.
                Wait(Dialogs.Answer(() => Start(form, "Connect", false), seen, dialog => DialogResult.OK));
                Assert.Equal(2, seen.Count);
                Assert.Equal("problem", Field("page").GetValue(form));
                Wait(Dialogs.Answer(() => Start(form, "Connect", false), seen, dialog => DialogResult.OK));
                // The count stays at 2, so the agreed consent is not asked again.
                Assert.Equal(2, seen.Count);
            }
        });
    }

    [Fact]
    public void UsageNoticeIsShownUntilSavedOnce()
    {
        File.Delete(Path.Combine(Paths.Root, "state", "usage-notice.txt"));
        var seen = new List<string>();
        // Ticks the dialog's only checkbox and answers OK.
        Func<Form, DialogResult> never = dialog => { Dialogs.All(dialog).OfType<CheckBox>().Single().Checked = true; return DialogResult.OK; };
        // Two separate form starts, each shown and pumped for 1 s.
        for (int start = 0; start < 2; start++)
            using (InkMainForm form = new InkMainForm(null, false))
                Dialogs.Answer(delegate { form.Show(); Dialogs.Pump(1000); return 0; }, seen, never);
        // The notice appears only on the first start.
        Assert.Single(seen, text => text.StartsWith("INK 使用声明"));
        Assert.True(InkUsageNotice.Suppressed(Paths.Root));
    }
}
