/*
 * Parses and builds Windows .lnk shortcuts straight from their bytes. Read checks the 0x4C header
 * and the link CLSID, then skips any target ID list. It takes the target from the LinkInfo local
 * base path joined with its common path suffix, then walks the string data fields in their fixed
 * order to reach the arguments. Ansi and Unicode read the NUL-terminated strings that LinkInfo
 * points at. Write emits a minimal shortcut that Read can parse back: only LinkInfo, a working
 * directory and the Unicode flag are set.
 */
using System;
using System.IO;
using System.Text;

// Reads and writes Windows shortcuts (.lnk, the Shell Link binary format) without the shell:
// the target comes from the LinkInfo local base path, the arguments from the string data.
internal static class InkShellLink {
    /// <summary>
    /// Arguments stays null when the link carries no argument string; an Entry that Read returns
    /// always has a non-empty Target.
    /// </summary>
    internal sealed class Entry { internal string Target; internal string Arguments; }

    /// <summary>
    /// Guid.ToByteArray gives the mixed-endian byte order that the header stores at offset 4, so
    /// the bytes can be compared one by one.
    /// </summary>
    static readonly byte[] LinkClsid = new Guid("00021401-0000-0000-C000-000000000046").ToByteArray();
    /// <summary>
    /// LinkFlags bits from the header at 0x14; the five string flags from HasName to
    /// HasIconLocation are also the order in which string data follows LinkInfo.
    /// </summary>
    const int HasTargetIdList = 0x1, HasLinkInfo = 0x2, HasName = 0x4, HasRelativePath = 0x8, HasWorkingDir = 0x10,
              HasArguments = 0x20, HasIconLocation = 0x40, IsUnicode = 0x80;

    internal static Entry Read(string path) {
        byte[] data = File.ReadAllBytes(path);
        try {
            // A valid header begins with its own size, 0x4C, and the file must be at least that
            // long.
            if (data.Length < 0x4C || BitConverter.ToInt32(data, 0) != 0x4C) throw new InvalidDataException();
            for (int i = 0; i < 16; i++) if (data[4 + i] != LinkClsid[i]) throw new InvalidDataException();
            int flags = BitConverter.ToInt32(data, 0x14), offset = 0x4C;
            // The ID list's 16-bit size excludes the size field itself, hence the extra 2.
            if ((flags & HasTargetIdList) != 0) offset += 2 + BitConverter.ToUInt16(data, offset);
            Entry entry = new Entry();
            if ((flags & HasLinkInfo) != 0) {
                // size covers the whole LinkInfo and is used to skip it; header is its header
                // size, which decides whether the Unicode offsets at 0x1C and 0x20 exist.
                int size = BitConverter.ToInt32(data, offset), header = BitConverter.ToInt32(data, offset + 4);
                int infoFlags = BitConverter.ToInt32(data, offset + 8);
                // Bit 1 marks a volume ID and local base path; without it Target stays null and
                // the check below throws.
                if ((infoFlags & 1) != 0) {
                    // A header of 0x24 bytes or more carries Unicode base path and suffix offsets,
                    // otherwise the ANSI ones at 0x10 and 0x18 are used; all are relative to the
                    // LinkInfo start.
                    if (header >= 0x24) entry.Target = Unicode(data, offset + BitConverter.ToInt32(data, offset + 0x1C))
                        + Unicode(data, offset + BitConverter.ToInt32(data, offset + 0x20));
                    else entry.Target = Ansi(data, offset + BitConverter.ToInt32(data, offset + 0x10))
                        + Ansi(data, offset + BitConverter.ToInt32(data, offset + 0x18));
                }
                offset += size;
            }
            bool unicode = (flags & IsUnicode) != 0;
            foreach (int flag in new[] { HasName, HasRelativePath, HasWorkingDir, HasArguments, HasIconLocation }) {
                if ((flags & flag) == 0) continue;
                // Each string is a 16-bit character count, then the characters, two bytes each
                // when IsUnicode is set; for example, count 5 in Unicode spans 2 + 10 = 12 bytes.
                int count = BitConverter.ToUInt16(data, offset), bytes = unicode ? count * 2 : count;
                string value = (unicode ? Encoding.Unicode : Encoding.Default).GetString(data, offset + 2, bytes);
                offset += 2 + bytes;
                // Every present string is read so that offset stays in step, but only the
                // arguments are kept.
                if (flag == HasArguments) entry.Arguments = value;
            }
            if (string.IsNullOrEmpty(entry.Target)) throw new InvalidDataException();
            return entry;
        } catch (ArgumentException error) {
            throw new InvalidDataException("快捷方式格式无法识别：" + path, error);
        }
    }

    static string Ansi(byte[] data, int start) {
        // With no terminating zero, IndexOf gives -1, and GetString then throws an
        // ArgumentOutOfRangeException, which Read turns into InvalidDataException.
        int end = Array.IndexOf(data, (byte)0, start);
        return Encoding.Default.GetString(data, start, end - start);
    }

    static string Unicode(byte[] data, int start) {
        int end = start;
        while (data[end] != 0 || data[end + 1] != 0) end += 2;
        return Encoding.Unicode.GetString(data, start, end - start);
    }

    // Writes a shortcut to target with a Unicode LinkInfo (local base path) and the target's folder as working directory.
    internal static void Write(string path, string target) {
        // BinaryWriter writes integers little-endian, as the format requires.
        using (MemoryStream buffer = new MemoryStream())
        using (BinaryWriter writer = new BinaryWriter(buffer)) {
            writer.Write(0x4C); writer.Write(LinkClsid);
            // The flags sum to 0x92.
            writer.Write(HasLinkInfo | HasWorkingDir | IsUnicode); writer.Write((int)FileAttributes.Normal);
            // Three zeroed 8-byte file times, then file size 0, icon index 0, show command 1, and
            // 12 bytes of hot key and reserved fields.
            writer.Write(new byte[24]); writer.Write(0); writer.Write(0); writer.Write(1); writer.Write(new byte[12]);
            byte[] unicodeTarget = Encoding.Unicode.GetBytes(target + "\0");
            // LinkInfo layout: a 0x24-byte header, then a 0x11-byte volume ID, then the empty ANSI
            // base path at 0x35 and the empty ANSI suffix at 0x36, then the Unicode target at
            // 0x37.
            const int header = 0x24, volume = 0x11;
            const int ansi = header + volume, wide = ansi + 2;
            // For the target "C:\a.exe", unicodeTarget is 18 bytes, so the LinkInfo size is 0x37 +
            // 18 + 2 = 75.
            writer.Write(wide + unicodeTarget.Length + 2); writer.Write(header); writer.Write(1);
            writer.Write(header); writer.Write(ansi); writer.Write(0); writer.Write(ansi + 1);
            writer.Write(wide); writer.Write(wide + unicodeTarget.Length);
            // Volume ID: size 0x11, drive type 3, serial 0, label offset 0x10, then a one-byte
            // empty label, for 16 + 1 bytes.
            writer.Write(volume); writer.Write(3); writer.Write(0); writer.Write(0x10); writer.Write((byte)0);
            // The leading short supplies the two ANSI NULs; the trailing short is the empty
            // Unicode suffix.
            writer.Write((short)0); writer.Write(unicodeTarget); writer.Write((short)0);
            // GetDirectoryName gives null for a root path, which becomes an empty working
            // directory.
            string directory = Path.GetDirectoryName(target) ?? "";
            // The working directory is a character count followed by UTF-16 bytes with no
            // terminator, matching the layout Read walks.
            writer.Write((ushort)directory.Length); writer.Write(Encoding.Unicode.GetBytes(directory));
            // A zero ExtraData size ends the file.
            writer.Write(0);
            writer.Flush();
            File.WriteAllBytes(path, buffer.ToArray());
        }
    }
}
