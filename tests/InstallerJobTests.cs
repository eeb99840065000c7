/*
 * Checks the installer assembly, reached through the setup extern alias alongside the app's own
 * types, against the files of this build. The test reads the embedded SHA-256 text and zip package
 * and extracts the package into a temporary staging folder. It then compares each manifest entry's
 * size and hash, plus the two executables and the uninstall script, byte for byte. A second test
 * runs the maintenance entry point with --uninstall after deleting its registration key.
 */
extern alias setup;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

public class InstallerJobTests
{
    [Fact]
    public void InstallerCarriesTheAssistantBuiltHere()
    {
        setup::DesktopRelease incoming = setup::DesktopRelease.Incoming();
        Assert.Equal(41, incoming.Sequence);
        Assert.Equal("0.4.1", incoming.Version);
        Assembly installer = typeof(setup::Installer).Assembly;
        string hash;
        using (StreamReader reader = new StreamReader(installer.GetManifestResourceStream("ink-package.sha256"))) hash = reader.ReadToEnd().Trim();
        string staging = Path.Combine(TestFolder.Create(), "INK-Staging");
        using (Stream package = installer.GetManifestResourceStream("ink-package.zip"))
        {
            // Extraction with the lowercased hash must throw, and then extraction with the exact
            // text must succeed. The assertion therefore holds only while the embedded text
            // differs from its lowercase form.
            Assert.Throws<InvalidDataException>(() => setup::Package.Extract(package, staging, hash.ToLowerInvariant()));
            setup::Package.Extract(package, staging, hash);
        }
        var manifest = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(staging, "manifest.json")));
        foreach (Dictionary<string, object> file in (ArrayList)manifest["files"])
        {
            string full = Path.Combine(staging, (string)file["path"]);
            Assert.Equal(Convert.ToInt64(file["bytes"]), new FileInfo(full).Length);
            Assert.Equal((string)file["sha256"], setup::DesktopCleanup.Hash(full));
        }
        // The packaged INK.exe and INK-Maintenance.exe must equal the assemblies loaded by this
        // test run.
        Assert.Equal(File.ReadAllBytes(typeof(InkMainForm).Assembly.Location), File.ReadAllBytes(Path.Combine(staging, "INK.exe")));
        Assert.Equal(File.ReadAllBytes(typeof(Maintenance).Assembly.Location), File.ReadAllBytes(Path.Combine(staging, "maintenance", "INK-Maintenance.exe")));
        Assert.Equal(File.ReadAllBytes(Path.Combine(Paths.Root, "scripts", "uninstall_camera.ps1")), File.ReadAllBytes(Path.Combine(staging, "scripts", "uninstall_camera.ps1")));
        // The app's own DesktopRelease.Incoming must throw with the uninstall-only message, while
        // the setup copy returned sequence 41. Likewise, the setup InstallReport includes the
        // payload hash, while the app's InstallReport reports none.
        Assert.Contains("仅用于卸载", Assert.Throws<InvalidDataException>(() => DesktopRelease.Incoming()).Message);
        Assert.Contains("安装载荷 SHA256：" + hash, setup::InstallReport.Build(new IOException("test")));
        Assert.Contains("安装载荷 SHA256：无", InstallReport.Build(new IOException("test")));
    }

    [Fact]
    public void UninstallWithoutRegistrationReportsAndExitsWithThree()
    {
        Registry.CurrentUser.DeleteSubKeyTree(Maintenance.Key, false);
        var seen = new List<string>();
        // The registration key was deleted with throwOnMissing false, so an absent key is fine.
        // The run must then end with exit code 3 and a report that no INK installation
        // registration was found.
        int code = Dialogs.Answer(() => (int)typeof(Maintenance).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "--uninstall" } }), seen, form => DialogResult.Cancel);
        Assert.Equal(3, code);
        Assert.Contains(seen, text => text.StartsWith("卸载未完成") && text.Contains("没有找到 INK 安装登记"));
    }
}
