/*
 * Drives InkMainForm's update flow against the shared online stub. Check queries for an update and
 * passes the result to SetOfferedUpdate. The tests then find the "INK 更新" dialog among the open
 * forms and press its InkButtons by text. The first test sets the private connection flow's Active
 * property to show that exit and update wait while a connection is prepared. The others cover the
 * unconfigured-service message and release notes shown once after an upgrade.
 */
extern alias setup;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

public class UpdateFlowTests : IClassFixture<OnlineStubFixture>
{
    private readonly OnlineStubFixture online;
    public UpdateFlowTests(OnlineStubFixture online) { this.online = online; }

    private static void Check(InkMainForm form)
    {
        // The query runs on a thread-pool task and its Result is taken before the update is handed
        // to the form.
        form.SetOfferedUpdate(Task.Run(() => form.QueryPublicUpdate(CancellationToken.None)).Result.Update);
    }

    [Fact]
    public void NewerPublishedVersionMustBeInstalledBeforeConnecting()
    {
        // The profile file exists only while the form is constructed; everything after depends on
        // what the form read then.
        File.Copy(Path.Combine(online.Folder, "online-profile.json"), InkOnlineTrust.ProfilePath, true);
        InkMainForm form;
        try { form = new InkMainForm(null, false); }
        finally { File.Delete(InkOnlineTrust.ProfilePath); }
        using (form)
        {
            // With nothing published, RequireCurrentVersion returns true. Once sequence 42 is
            // published above the installed 41, UpdateRequired is set, RequireCurrentVersion
            // returns false, and the update dialog shows its confirm button.
            Assert.Equal(41, InkMainForm.DesktopSequence());
            online.Stub.Publish(null, 0, null);
            Check(form);
            Assert.True(form.RequireCurrentVersion());
            string file = Path.Combine(online.Folder, "INK-Setup-42.exe");
            File.WriteAllBytes(file, new byte[1000]);
            online.Stub.Publish(file, 42, "0.4.2");
            Check(form);
            Assert.True(form.UpdateRequired);
            Assert.False(form.RequireCurrentVersion());
            Form dialog = Application.OpenForms.Cast<Form>().Single(f => f.Text == "INK 更新");
            Assert.Contains(Dialogs.All(dialog), c => c.Text == "确定更新");
            // Exit is refused while a connection is being prepared; the update can still be taken afterwards.
            object flow = typeof(InkMainForm).GetField("connectionFlow", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
            PropertyInfo active = typeof(InkConnectionFlow).GetProperty("Active", BindingFlags.Instance | BindingFlags.NonPublic);
            active.SetValue(flow, true);
            Button("退出 INK", dialog).PerformClick();
            Dialogs.Pump(1000);
            active.SetValue(flow, false);
            InkHelper.CancelRequested = false;
            Assert.DoesNotContain(Dialogs.All(dialog), c => c.Text == "正在退出 INK…");
            Check(form);
            Button("确定更新", dialog).PerformClick();
            active.SetValue(flow, true);
            string busy = "更新尚未完成，请完成当前操作后重试；更新包只有校验通过后才会安装。";
            // With Active set again, confirming the update must show the busy text within 10000 ms
            // of pumping.
            Dialogs.Pump(10000, () => Dialogs.All(dialog).Any(c => c.Text == busy));
            active.SetValue(flow, false);
            Assert.Contains(Dialogs.All(dialog), c => c.Text == busy);
            // The dialog must still close on Windows shutdown. Clearing the stub afterwards leaves
            // nothing published in the shared fixture.
            Assert.False(Dialogs.ClosingCancelled(dialog, CloseReason.WindowsShutDown));
            dialog.Dispose();
            online.Stub.Publish(null, 0, null);
        }
    }

    private static InkButton Button(string text, Form dialog)
    {
        return Dialogs.All(dialog).OfType<InkButton>().Single(button => button.Text == text);
    }

    [Fact]
    public void WithoutProfileTheUpdateDialogSaysTheServiceIsNotConfigured()
    {
        using (InkMainForm form = new InkMainForm(null, false))
        {
            form.ShowOnlineUpdate();
            Form dialog = Application.OpenForms.Cast<Form>().Single(f => f.Text == "INK 更新");
            Assert.Contains(Dialogs.All(dialog), c => c.Text.StartsWith("更新服务尚未开通"));
            dialog.Dispose();
        }
    }

    [Fact]
    public void NotesOfTheInstalledVersionAreShownOnceAfterAnUpgrade()
    {
        string state = Path.Combine(Paths.Root, "state", "release-notes");
        if (Directory.Exists(state)) Directory.Delete(state, true);
        InkUsageNotice.Save(Paths.Root, true);
        // The release-notes state is removed, the usage notice saved, and an upgrade from 40 to 41
        // recorded through the setup alias. The first form shown must display the notes once and
        // the second form none.
        setup::InkReleaseNotes.RecordUpgrade(Paths.Root, InkOnlineClient.Product, "release", 40, 41, "0.4.1");
        Assert.Equal(1, NotesShown());
        Assert.Equal(0, NotesShown());
    }

    private static int NotesShown()
    {
        using (InkMainForm form = new InkMainForm(null, false))
        {
            form.Show();
            Dialogs.Pump(1000);
            Form[] notes = Application.OpenForms.Cast<Form>().Where(f => f.Text == "INK 已更新到 0.4.1").ToArray();
            foreach (Form dialog in notes)
            {
                // Pressing the acknowledge button must dispose the notes dialog.
                Dialogs.All(dialog).OfType<InkButton>().Single(button => button.Text == "知道了").PerformClick();
                Assert.True(dialog.IsDisposed);
            }
            return notes.Length;
        }
    }
}
