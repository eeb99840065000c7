/*
 * Validates a JSON status file and writes control requests to a shared state folder, checks
 * whether a key is already bound in the game's bundled or saved keyboard profiles, and provides
 * three pieces of WinForms UI. Read accepts a status only if it matches the given process and its
 * tick is under 1500 ms old. Command then copies that status's instance string into a request
 * file, which it writes to a pending file first and then swaps into place. InkBoxModeCard is a
 * custom-painted button that acts as a radio option, and InkBoxMenuColors themes dropdown menus.
 * InkConnectionFlow runs up to four async setup steps in order, reports progress, and can be
 * stopped between steps.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml;

internal static class InkBoxControls
{
    /// <summary>
    /// Returns fallback when row is null, the key is missing, or Convert.ToInt64 throws (for
    /// example on non-numeric text); a stored null converts to 0.
    /// </summary>
    internal static long Number(Dictionary<string, object> row, string key, long fallback = 0)
    {
        try
        {
            object value;
            return row != null && row.TryGetValue(key, out value) ? Convert.ToInt64(value) : fallback;
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Any failure returns null: a missing file (FileInfo.Length throws), a file over 8192 bytes,
    /// bad JSON, or a missing "instance" key (the indexer throws).
    /// </summary>
    internal static Dictionary<string, object> Read(string root, int pid, DateTime now)
    {
        try
        {
            string path = Path.Combine(root, "state", "box-mode-status.json");
            if (new FileInfo(path).Length > 8192)
            {
                return null;
            }
            Dictionary<string, object> data = new JavaScriptSerializer()
                .Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
            // The subtraction ignores DateTimeKind, so now must be UTC for this to line up with
            // the Unix-millisecond tick in the file.
            long current = (long)(now - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
            // Freshness example: with current 10,000, a tick of 8,600 passes (1,400 ms old), a
            // tick of 8,500 fails (1,500 ms old), and any tick above 10,000 fails as future-dated.
            if (Number(data, "schema") != 1 || Number(data, "pid") != pid || pid <= 0
                || Number(data, "controlProtocol") != 1
                || Number(data, "tick") > current || current - Number(data, "tick") >= 1500
                || !(data["instance"] is string))
            {
                return null;
            }
            return data;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The status should come from Read, which guarantees "instance" is a string; otherwise the
    /// cast throws. Unlike Read, this method lets IO exceptions reach the caller.
    /// </summary>
    internal static void Command(string root, Dictionary<string, object> status, string command, int mode)
    {
        string directory = Path.Combine(root, "state");
        Directory.CreateDirectory(directory);
        string path = Path.Combine(directory, "box-control-request.json");
        string temporary = path + ".pending";
        // A new requestId is generated for each call, so two identical commands still produce
        // distinct requests.
        File.WriteAllText(temporary, new JavaScriptSerializer().Serialize(new
        {
            instance = (string)status["instance"],
            requestId = Guid.NewGuid().ToString("N"),
            command,
            mode
        }));
        // File.Replace needs an existing destination and File.Move needs an absent one, so the
        // branch picks whichever applies. In both cases readers see either the old file or the
        // complete new one.
        if (File.Exists(path))
        {
            File.Replace(temporary, path, null);
        }
        else
        {
            File.Move(temporary, path);
        }
    }

    /// <summary>
    /// DTDs are prohibited, external resolution is disabled and input is capped at 2,000,000
    /// characters; violations throw, and CheckKey's catch turns them into false.
    /// </summary>
    private static XmlDocument Xml(string text)
    {
        XmlDocument document = new XmlDocument { XmlResolver = null };
        using (StringReader textReader = new StringReader(text))
        using (XmlReader reader = XmlReader.Create(textReader, new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = 2000000
        }))
        {
            document.Load(reader);
        }
        return document;
    }

    /// <summary>
    /// Looks at every element under any KeyboardProfile that has a Key, KeyHigh or KeyLow
    /// attribute; each value is parsed as a decimal int, and non-numeric values are skipped.
    /// </summary>
    internal static bool HasKey(XmlDocument document, int key)
    {
        foreach (XmlNode node in document.SelectNodes("//KeyboardProfile//*[@Key or @KeyHigh or @KeyLow]"))
        {
            foreach (string attribute in new[] { "Key", "KeyHigh", "KeyLow" })
            {
                int value;
                if (node.Attributes[attribute] != null
                    && int.TryParse(node.Attributes[attribute].Value, out value)
                    && value == key)
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Returns true only when the key is absent from every bundled keyboard profile and from every
    /// account's saved profile, and each account's selected profile can be resolved. Every other
    /// path returns false, leaving the default message unless a specific conflict message replaces
    /// it.
    /// </summary>
    internal static bool CheckKey(string gameDirectory, string local, int key, out string message)
    {
        message = "未能核对 FH6 当前键位，快捷键暂不启用。";
        // Only key codes 0x76 through 0x78 are accepted; anything else fails before any file is
        // opened.
        if (key < 0x76 || key > 0x78)
        {
            return false;
        }
        try
        {
            List<XmlDocument> profiles = new List<XmlDocument>();
            // Only entries whose name contains "Keyboard" and ends in ".xml" are loaded. A single
            // entry over 2,000,000 uncompressed bytes aborts the whole check.
            using (ZipArchive archive = ZipFile.OpenRead(Path.Combine(gameDirectory, "media", "inputmappingprofiles.zip")))
            foreach (ZipArchiveEntry entry in archive.Entries.Where(e => e.FullName.IndexOf("Keyboard", StringComparison.OrdinalIgnoreCase) >= 0 && e.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)))
            {
                if (entry.Length > 2000000)
                {
                    return false;
                }
                using (StreamReader reader = new StreamReader(entry.Open()))
                {
                    profiles.Add(Xml(reader.ReadToEnd()));
                }
            }
            // With no keyboard profiles the key cannot be verified, so the check fails rather than
            // passing.
            if (profiles.Count == 0)
            {
                return false;
            }
            foreach (XmlDocument profile in profiles)
            {
                if (HasKey(profile, key))
                {
                    message = "这个键已在 FH6 自带键位中使用，快捷键已停用。";
                    return false;
                }
            }

            string basePath = Path.Combine(local, "ForzaHorizon6");
            // Each matching directory represents one account; its name suffix after the prefix is
            // the account id used to find SaveFolderMetadata_<account>.
            string[] selections = Directory.GetDirectories(Path.Combine(basePath, "LocalStorage_Shared"), "InputTranslationManager_*");
            if (selections.Length == 0)
            {
                return false;
            }
            foreach (string selection in selections)
            {
                // The root element's KeyboardProfile attribute must parse as a GUID; anything
                // else, including an empty value, makes the whole check fail.
                string selected = Xml(File.ReadAllText(Path.Combine(selection, "LastUsedProfile"))).DocumentElement
                    .GetAttribute("KeyboardProfile");
                Guid _;
                if (!Guid.TryParse(selected, out _))
                {
                    return false;
                }
                string account = new DirectoryInfo(selection).Name.Substring("InputTranslationManager_".Length);
                // Null characters, line breaks, spaces and a BOM are trimmed so the stored
                // location can be used as a path.
                string location = File.ReadAllText(Path.Combine(basePath, "SaveFolderMetadata_" + account,
                    "LastSaveFolderLocation")).Trim('\0', '\r', '\n', ' ', '\uFEFF');
                string savePath = Path.Combine(location, new DirectoryInfo(selection).Name, "Profiles");
                XmlDocument saved = Xml(File.ReadAllText(savePath));
                // The selected id must match, case-insensitively, a KeyboardProfile Id in the
                // bundled or saved documents that has at least one element under a Context.
                // Otherwise the selection is treated as unresolvable and the check fails.
                if (!profiles.Concat(new[] { saved })
                    .Any(d => d.SelectNodes("//KeyboardProfile").Cast<XmlNode>()
                        .Any(n => n.Attributes["Id"] != null
                            && string.Equals(n.Attributes["Id"].Value, selected, StringComparison.OrdinalIgnoreCase)
                            && n.SelectNodes(".//Context/*").Count > 0)))
                {
                    return false;
                }
                // Only the saved document is scanned here; the bundled profiles were already
                // checked before the loop.
                if (HasKey(saved, key))
                {
                    message = "这个键已在 FH6 保存的自定义键位中使用，快捷键已停用。";
                    return false;
                }
            }
            message = "FH6 自带与当前保存的键位已核对。";
            return true;
        }
        catch
        {
            return false;
        }
    }
}

/// <summary>
/// The card draws its whole face itself. Mode 0 draws two Bézier curves as its icon and any other
/// value draws a polyline; Benefit and Tradeoff fill the two lower text rows.
/// </summary>
internal sealed class InkBoxModeCard : Button
{
    private bool selected, hover;
    internal int Mode;
    internal string Benefit;
    internal string Tradeoff;

    internal bool Selected
    {
        get { return selected; }
        // Repaint and the accessibility notification happen only on an actual change, so setting
        // the same value again costs nothing.
        set { if (selected != value) { selected = value; Invalidate(); AccessibilityNotifyClients(AccessibleEvents.StateChange, -1); } }
    }

    internal InkBoxModeCard()
    {
        // UserPaint with AllPaintingInWmPaint leaves all drawing to OnPaint, and double buffering
        // avoids flicker on hover repaints.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Cursor = Cursors.Hand;
        AccessibleRole = AccessibleRole.RadioButton;
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        hover = true;
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        hover = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override AccessibleObject CreateAccessibilityInstance()
    {
        return new CardAccessibility(this);
    }

    private sealed class CardAccessibility : ControlAccessibleObject
    {
        private readonly InkBoxModeCard card;

        internal CardAccessibility(InkBoxModeCard owner) : base(owner)
        {
            card = owner;
        }

        public override AccessibleStates State
        {
            // Adds Checked to the base state while selected, so a radio-button role reports its
            // selection to accessibility clients.
            get { return base.State | (card.Selected ? AccessibleStates.Checked : 0); }
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics graphics = e.Graphics;
        // Clearing with the parent's colour fills the corners outside the rounded border; this
        // requires Parent to be set when painting.
        graphics.Clear(Parent.BackColor);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Layout coordinates assume a 356-pixel-wide card, and vertical positions scale with width
        // too. At Width 712, scale is 2, so px(13) gives a corner radius of 26.
        float scale = Width / 356f;
        Func<int, int> px = n => (int)Math.Round(n * scale);
        Color gold = Color.FromArgb(255, 211, 77), title = Color.FromArgb(235, 240, 247), muted = Color.FromArgb(155, 170, 188);
        using (GraphicsPath border = InkButton.Shape(new Rectangle(1, 1, Width - 3, Height - 3), px(13)))
        {
            using (SolidBrush fill = new SolidBrush(
                selected ? Color.FromArgb(36, 35, 27) : hover ? Color.FromArgb(31, 39, 51) : Color.FromArgb(23, 29, 39)))
            {
                graphics.FillPath(fill, border);
            }
            // Border priority: selected draws gold at width 2; otherwise a keyboard-focus colour
            // when focus cues are shown; otherwise the default colour at width 1.
            using (Pen line = new Pen(selected ? gold : Focused && ShowFocusCues ? Color.FromArgb(154, 172, 193) : Color.FromArgb(50, 61, 77),
                selected ? 2 : 1))
            {
                graphics.DrawPath(line, border);
            }
        }
        using (GraphicsPath iconBox = InkButton.Shape(new Rectangle(px(22), px(20), px(38), px(36)), px(9)))
        using (SolidBrush iconFill = new SolidBrush(selected ? Color.FromArgb(62, 54, 30) : Color.FromArgb(35, 45, 59)))
        {
            graphics.FillPath(iconFill, iconBox);
        }
        using (Pen icon = new Pen(selected ? gold : Color.FromArgb(175, 194, 216), 2 * scale))
        {
            icon.StartCap = icon.EndCap = LineCap.Round;
            icon.LineJoin = LineJoin.Round;
            if (Mode == 0)
            {
                graphics.DrawBezier(icon, px(30), px(34), px(36), px(24), px(43), px(43), px(52), px(33));
                graphics.DrawBezier(icon, px(30), px(43), px(36), px(33), px(43), px(52), px(52), px(42));
            }
            else
            {
                graphics.DrawLines(icon, new[] { new Point(px(45), px(26)), new Point(px(33), px(39)),
                    new Point(px(42), px(39)), new Point(px(37), px(51)), new Point(px(51), px(35)), new Point(px(42), px(35)) });
            }
        }
        using (Font small = new Font(Font.FontFamily, 9.5f))
        using (Font bold = new Font(Font.FontFamily, 18, FontStyle.Bold))
        using (Font body = new Font(Font.FontFamily, 11))
        {
            TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter;
            // The status label sits right-aligned in the top-right box and turns gold when
            // selected.
            TextRenderer.DrawText(graphics, selected ? "✓  已选择" : "点击选择", small, new Rectangle(px(245), px(24), px(90), px(24)), selected ? gold : muted, flags | TextFormatFlags.Right);
            TextRenderer.DrawText(graphics, Text, bold, new Rectangle(px(20), px(68), Width - px(40), px(34)), title, flags);
            TextRenderer.DrawText(graphics, Benefit, body, new Rectangle(px(20), px(111), Width - px(40), px(24)), selected ? Color.FromArgb(233, 220, 177) : Color.FromArgb(204, 214, 228), flags);
            TextRenderer.DrawText(graphics, Tradeoff, small, new Rectangle(px(20), px(144), Width - px(40), px(24)), muted, flags);
        }
    }
}

internal sealed class InkBoxMenuColors : ProfessionalColorTable
{
    public override Color ToolStripDropDownBackground
    {
        get { return Color.FromArgb(28, 35, 46); }
    }

    /// <summary>
    /// The three image-margin gradient stops return the dropdown background, so the icon margin
    /// blends into the menu.
    /// </summary>
    public override Color ImageMarginGradientBegin
    {
        get { return ToolStripDropDownBackground; }
    }

    public override Color ImageMarginGradientMiddle
    {
        get { return ToolStripDropDownBackground; }
    }

    public override Color ImageMarginGradientEnd
    {
        get { return ToolStripDropDownBackground; }
    }

    public override Color MenuItemSelected
    {
        get { return Color.FromArgb(58, 58, 43); }
    }

    public override Color MenuItemBorder
    {
        get { return Color.FromArgb(102, 95, 55); }
    }

    public override Color MenuBorder
    {
        get { return Color.FromArgb(62, 74, 91); }
    }
}

/// <summary>
/// Stage keeps the name of the step that failed or was stopped; it becomes the ready text only
/// after every step succeeds.
/// </summary>
internal sealed class InkConnectionFlow
{
    internal bool Active { get; private set; }
    internal string Stage { get; private set; }

    internal async Task<bool> Run(Func<Task<bool>> game, Func<Task<bool>> network, Func<Task<bool>> conflicts,
        Func<Task<bool>> service, Action<string> progress, Func<bool> stopping, bool desktopOnly = false)
    {
        // A call made while another run is active returns false immediately without touching
        // Stage.
        if (Active)
        {
            return false;
        }
        Active = true;
        try
        {
            string[] names = { "正在检查游戏接入", "正在准备局域网连接", "正在检查连接占用", "正在启动手机连接服务" };
            Func<Task<bool>>[] steps = { game, network, conflicts, service };
            // desktopOnly starts at index 1, skipping the game step; the network, conflict and
            // service steps still run in order.
            for (int index = desktopOnly ? 1 : 0; index < steps.Length; ++index)
            {
                // Stopping is checked before each step and once more after the last, so a stop
                // requested during the final step still yields false.
                if (stopping())
                {
                    return false;
                }
                // Stage is set before progress is called, so the callback and the Stage property
                // agree.
                Stage = names[index];
                progress(Stage);
                if (!await steps[index]())
                {
                    return false;
                }
            }
            if (stopping())
            {
                return false;
            }
            Stage = "电脑已就绪";
            return true;
        }
        finally
        {
            // Active is cleared on every exit path, including exceptions thrown by a step, so a
            // later call can run again.
            Active = false;
        }
    }
}
