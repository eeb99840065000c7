using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

// Answers the modal dialogs a call opens on this thread: records each dialog's texts, then closes it
// with the result that answer picks.
internal static class Dialogs
{
    internal static T Answer<T>(Func<T> call, List<string> seen, Func<Form, DialogResult> answer)
    {
        // A closed dialog can stay in OpenForms until its loop notices the result; this set stops
        // it being recorded or answered twice.
        var handled = new HashSet<Form>();
        // A Forms timer ticks on this thread's message loop, so it keeps firing while a modal
        // dialog's own loop runs inside call.
        using (Timer timer = new Timer { Interval = 100 })
        {
            timer.Tick += delegate
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.Modal && !handled.Contains(f)).ToList())
                {
                    handled.Add(form);
                    seen.Add(form.Text + "\n" + string.Join("\n", All(form).Select(c => c.Text)));
                    form.DialogResult = answer(form);
                }
            };
            timer.Start();
            return call();
        }
    }

    // Runs this thread's message loop for up to the given time, or until done.
    internal static void Pump(int milliseconds, Func<bool> done = null)
    {
        // Each step is counted as 20 ms, ignoring the time DoEvents takes, so the real wait can be
        // longer than asked.
        for (int waited = 0; waited < milliseconds && (done == null || !done()); waited += 20) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
    }

    // Raises the form's closing event for the given reason, as Windows does, and says whether it was cancelled.
    internal static bool ClosingCancelled(Form form, CloseReason reason)
    {
        var closing = new FormClosingEventArgs(reason, false);
        typeof(Form).GetMethod("OnFormClosing", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(form, new object[] { closing });
        return closing.Cancel;
    }

    /// <summary>
    /// Depth-first, with each parent yielded before its children.
    /// </summary>
    internal static IEnumerable<Control> All(Control parent)
    {
        foreach (Control child in parent.Controls)
        {
            yield return child;
            foreach (Control inner in All(child)) yield return inner;
        }
    }
}
