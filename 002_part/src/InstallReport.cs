/*
 * Collects the installer's notes in a rolling in-memory list and combines them with an exception
 * and environment details into a plain-text report. FailureForm shows the error message with a
 * button that saves that report through a save dialog, and Show runs the form modally. The report
 * text is built once, when the form is created, so notes added later are not included.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

// Explains installation failures and creates a user-chosen report. It does
// not upload anything.
internal static class InstallReport {
    /// <summary>
    /// A single static list shared by every caller, without locking.
    /// </summary>
    static readonly List<string> events = new List<string>();

    internal static void Note(string text) {
        // The oldest note is dropped first, so only the most recent 160 are kept; the 161st note
        // removes the first.
        if (events.Count >= 160) events.RemoveAt(0);
        events.Add(text);
    }

    internal static string Build(Exception error) {
        StringBuilder text = new StringBuilder("INK 安装问题报告 / schema 1\r\n");
        text.AppendLine("时间：" + DateTimeOffset.Now.ToString("o"));
        text.AppendLine("系统：" + Environment.OSVersion.VersionString + "；64 位进程：" + Environment.Is64BitProcess);
        text.AppendLine("启动文件：" + Application.ExecutablePath);
        // The embedded hash resource exists only in builds that carry the install package. Its
        // text is trimmed and copied as is.
        using (Stream hash = typeof(InstallReport).Assembly.GetManifestResourceStream("ink-package.sha256"))
            text.AppendLine("安装载荷 SHA256：" + (hash == null ? "无（此文件仅用于卸载，不含安装载荷）" : new StreamReader(hash).ReadToEnd().Trim()));
        text.AppendLine("错误类型：" + error.GetType().Name + "；HResult：0x" + error.HResult.ToString("X8"));
        text.AppendLine("错误：" + error.Message);
        // StackTrace is null or empty for an exception that was created but never thrown, and then
        // the line is omitted.
        if (!string.IsNullOrEmpty(error.StackTrace)) text.AppendLine("安装调用位置：" + error.StackTrace);
        foreach (string item in events) text.AppendLine(item);
        text.AppendLine("范围：仅安装阶段和本机路径；不读取配对码、密码、密钥或配置内容，不自动上传。路径可能包含 Windows 用户名。");
        return text.ToString();
    }

    internal static void Save(string report, IWin32Window owner) {
        using (SaveFileDialog dialog = new SaveFileDialog {
            Title = "保存 INK 安装问题报告",
            FileName = "INK-安装报告-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt",
            Filter = "文本报告 (*.txt)|*.txt",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
        }) {
            // Cancelling the dialog writes nothing and shows no message.
            if (dialog.ShowDialog(owner) != DialogResult.OK) return;
            try {
                // UTF-8 with a byte-order mark, so text editors detect the encoding of the
                // non-ASCII report.
                File.WriteAllText(dialog.FileName, report, new UTF8Encoding(true));
                MessageBox.Show(owner, "报告已保存，把这个 TXT 发给反馈负责人即可。", "INK 安装报告");
            } catch (Exception ex) {
                MessageBox.Show(owner, "保存失败，请换一个可写文件夹。\r\n" + ex.Message, "INK 安装报告");
            }
        }
    }

    internal static Form FailureForm(Exception error, string title) {
        string report = Build(error);
        Form form = new Form {
            Text = title, ClientSize = new Size(660, 410), MinimumSize = new Size(560, 360),
            StartPosition = FormStartPosition.CenterScreen, Font = new Font("Microsoft YaHei UI", 10f)
        };
        TextBox message = new TextBox {
            Text = error.Message + "\r\n\r\n请点击“保存安装报告”，将 TXT 发给反馈负责人。不需要先打开电脑助手。",
            ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None,
            BackColor = SystemColors.Control, Location = new Point(20, 20), Size = new Size(620, 320),
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
        };
        Button save = new Button {
            Text = "保存安装报告", Location = new Point(20, 355), Size = new Size(165, 36),
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left
        };
        Button close = new Button {
            Text = "关闭", Location = new Point(490, 355), Size = new Size(150, 36),
            Anchor = AnchorStyles.Bottom | AnchorStyles.Right
        };
        // The handler captures the report built above, so every save writes the same text.
        save.Click += (s, e) => Save(report, form);
        close.Click += (s, e) => form.Close();
        form.Controls.AddRange(new Control[] { message, save, close });
        // Pressing Escape triggers the close button.
        form.CancelButton = close;
        return form;
    }

    internal static void Show(Exception error, string title) {
        using (Form form = FailureForm(error, title)) form.ShowDialog();
    }
}
