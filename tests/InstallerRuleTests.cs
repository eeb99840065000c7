/*
 * Exercises three things. DesktopRelease.Compare decides the installer's action from the installed
 * release (null when none) and the incoming one. DesktopRelease.Read parses a manifest's JSON
 * bytes. InkShellLink writes and reads .lnk shortcuts, both its own output and one assembled here
 * byte by byte.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

public class InstallerRuleTests
{
    /// <summary>
    /// Matches the expected product and version, with channel "release" and digest "a" by default,
    /// so each case changes only the field under test.
    /// </summary>
    private static DesktopRelease Release(long sequence, string channel = "release", string digest = "a")
    {
        return new DesktopRelease { Product = "INK.Desktop.Windows", Version = "0.4.1", Sequence = sequence, Channel = channel, Digest = digest };
    }

    [Fact]
    public void CompareDecidesBySequenceChannelAndDigest()
    {
        // The incoming release is sequence 5. Null gives NewInstall, 4 gives Upgrade, 6 gives
        // KeepNewer and 5 gives AlreadyInstalled. Sequence 5 with digest "b" throws, as do an
        // owner-private build above OwnerBuildBase and a different product.
        Assert.Equal(UpdateAction.NewInstall, DesktopRelease.Compare(null, Release(5)));
        Assert.Equal(UpdateAction.Upgrade, DesktopRelease.Compare(Release(4), Release(5)));
        Assert.Equal(UpdateAction.KeepNewer, DesktopRelease.Compare(Release(6), Release(5)));
        Assert.Equal(UpdateAction.AlreadyInstalled, DesktopRelease.Compare(Release(5), Release(5)));
        Assert.Throws<InvalidDataException>(() => DesktopRelease.Compare(Release(5, digest: "b"), Release(5)));
        Assert.Throws<InvalidDataException>(() => DesktopRelease.Compare(Release(DesktopRelease.OwnerBuildBase + 1, "owner-private"), Release(5)));
        DesktopRelease other = Release(4); other.Product = "Other";
        Assert.Throws<InvalidDataException>(() => DesktopRelease.Compare(other, Release(5)));
    }

    [Fact]
    public void ManifestIsReadWithItsSequence()
    {
        DesktopRelease release = DesktopRelease.Read(Encoding.UTF8.GetBytes("{\"productId\":\"INK.Desktop.Windows\",\"version\":\"0.4.1\",\"desktopSequence\":41,\"channel\":\"release\"}"), false);
        Assert.Equal(41, release.Sequence);
        // A desktopSequence of 41 is read, while 1000000001 is refused with InvalidDataException;
        // both calls pass false as the second argument.
        Assert.Throws<InvalidDataException>(() => DesktopRelease.Read(Encoding.UTF8.GetBytes("{\"productId\":\"INK.Desktop.Windows\",\"version\":\"0.4.1\",\"desktopSequence\":1000000001,\"channel\":\"release\"}"), false));
    }

    [Fact]
    public void ShortcutWrittenHereIsReadBack()
    {
        // The file name and target contain non-ASCII characters, so the round trip covers Unicode
        // in both. No arguments are written, and Read returns them null or empty.
        string link = Path.Combine(TestFolder.Create(), "INK 电脑助手.lnk");
        InkShellLink.Write(link, @"C:\Users\测试\AppData\Local\INK-test\INK\INK.exe");
        InkShellLink.Entry entry = InkShellLink.Read(link);
        Assert.Equal(@"C:\Users\测试\AppData\Local\INK-test\INK\INK.exe", entry.Target);
        Assert.True(string.IsNullOrEmpty(entry.Arguments));
    }

    // A shortcut laid out as Windows writes it: an item ID list, an ANSI LinkInfo split into base path
    // and suffix, Unicode string data with a working folder and arguments, and an extra data block.
    [Fact]
    public void ShortcutMadeByWindowsIsRead()
    {
        MemoryStream data = new MemoryStream();
        BinaryWriter w = new BinaryWriter(data);
        w.Write(0x4C); w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
        w.Write(0x1 | 0x2 | 0x10 | 0x20 | 0x80 | 0x80000); w.Write(0x20); w.Write(new byte[24]);
        w.Write(1024); w.Write(0); w.Write(1); w.Write(new byte[12]);
        w.Write((ushort)22); w.Write((ushort)20); w.Write(new byte[18]); w.Write((ushort)0);
        // With terminators, basePath is 14 bytes and suffix 8.
        byte[] basePath = Encoding.ASCII.GetBytes(@"D:\Games\INK\" + "\0"), suffix = Encoding.ASCII.GetBytes("INK.exe\0");
        int volume = 0x11, start = 0x1C;
        // The offsets place the volume block at 28, the base path at 28 + 17 = 45 and the suffix
        // at 45 + 14 = 59. That gives a LinkInfo size of 59 + 8 = 67.
        w.Write(start + volume + basePath.Length + suffix.Length); w.Write(start); w.Write(1); w.Write(start);
        w.Write(start + volume); w.Write(0); w.Write(start + volume + basePath.Length);
        w.Write(volume); w.Write(3); w.Write(0x1234); w.Write(0x10); w.Write((byte)0); w.Write(basePath); w.Write(suffix);
        // Each string-data entry is a UTF-16 character count followed by the characters, with no
        // terminator.
        foreach (string text in new[] { @"D:\Games\INK", "--tray" }) { w.Write((ushort)text.Length); w.Write(Encoding.Unicode.GetBytes(text)); }
        w.Write(0x0C); w.Write(unchecked((int)0xA0000003)); w.Write(0); w.Write(0);
        string link = Path.Combine(TestFolder.Create(), "INK测试 0.2.lnk");
        File.WriteAllBytes(link, data.ToArray());
        InkShellLink.Entry entry = InkShellLink.Read(link);
        // The target must be the LinkInfo base path joined with its suffix, and the arguments must
        // be the second string-data entry.
        Assert.Equal(@"D:\Games\INK\INK.exe", entry.Target);
        Assert.Equal("--tray", entry.Arguments);
        // Three bytes cannot hold a header, so Read must throw InvalidDataException rather than
        // return an entry.
        File.WriteAllBytes(link, new byte[] { 1, 2, 3 });
        Assert.Throws<InvalidDataException>(() => InkShellLink.Read(link));
    }
}
