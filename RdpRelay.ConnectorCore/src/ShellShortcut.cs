using System.Text;

namespace RdpRelay.ConnectorCore;

/// <summary>
/// Skrót Windows (.lnk) zapisany wprost w opublikowanym formacie Shell Link (MS-SHLLINK), bez COM —
/// działa też pod Mono. Cel w LinkInfo (ścieżka lokalna), opis/argumenty/ikona w StringData.
/// </summary>
public static class ShellShortcut
{
    public static void Create(string lnkPath, string targetPath, string arguments, string iconPath, string description)
    {
        using var w = new BinaryWriter(File.Create(lnkPath));

        // ShellLinkHeader (76 bajtów)
        w.Write(0x4C);
        w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
        w.Write(0x02 | 0x04 | 0x20 | 0x40 | 0x80); // HasLinkInfo, HasName, HasArguments, HasIconLocation, IsUnicode
        w.Write(0x80);                             // FILE_ATTRIBUTE_NORMAL
        w.Write(new byte[24]);                     // czasy utworzenia/dostępu/zapisu
        w.Write(0);                                // FileSize
        w.Write(0);                                // IconIndex
        w.Write(1);                                // SW_SHOWNORMAL
        w.Write(new byte[12]);                     // HotKey, Reserved1-3

        // LinkInfo: nagłówek 0x24 (z przesunięciami Unicode), VolumeID, ścieżka ANSI i Unicode
        var ansiPath = Encoding.Default.GetBytes(targetPath);
        const int headerSize = 0x24, volumeIdSize = 0x11;
        var localBase = headerSize + volumeIdSize;
        var suffix = localBase + ansiPath.Length + 1;
        var localBaseUnicode = suffix + 1;
        var suffixUnicode = localBaseUnicode + (targetPath.Length + 1) * 2;
        foreach (var v in new[] { suffixUnicode + 2, headerSize, 1 /* VolumeIDAndLocalBasePath */, headerSize, localBase, 0, suffix, localBaseUnicode, suffixUnicode })
            w.Write(v);
        foreach (var v in new[] { volumeIdSize, 3 /* DRIVE_FIXED */, 0, 0x10 })
            w.Write(v);
        w.Write((byte)0);                          // pusta etykieta woluminu
        w.Write(ansiPath);
        w.Write(new byte[2]);                      // koniec ścieżki + pusty CommonPathSuffix
        w.Write(Encoding.Unicode.GetBytes(targetPath + "\0\0"));

        // StringData: NAME_STRING, COMMAND_LINE_ARGUMENTS, ICON_LOCATION
        foreach (var s in new[] { description, arguments, iconPath })
        {
            w.Write((ushort)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }
        w.Write(0);                                // TerminalBlock
    }
}
