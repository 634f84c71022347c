using System.Text;
using Microsoft.Win32;
using RdpRelay.ConnectorCore;

namespace RdpRelay.ConnectorTests;

public class ConnectorCoreFileTests
{
    [Fact]
    public void RdpFileHasAddressUserMonitorsAndRedirections()
    {
        var path = RdpFileWriter.Write(new ConnectionProfile { Username = "jan", UseAllMonitors = true, RedirectDrives = true }, "127.0.0.4", 50123);
        try
        {
            var lines = File.ReadAllLines(path);
            Assert.Equal(Path.GetTempPath(), Path.GetDirectoryName(path) + Path.DirectorySeparatorChar);
            Assert.Equal("full address:s:127.0.0.4:50123", lines[0]);
            Assert.Contains("username:s:jan", lines);
            Assert.Contains("use multimon:i:1", lines);
            Assert.Contains("screen mode id:i:2", lines);
            Assert.Contains("drivestoredirect:s:*", lines);
            Assert.Contains("redirectprinters:i:0", lines);
            Assert.Contains("redirectclipboard:i:0", lines);

            File.Delete(path);
            path = RdpFileWriter.Write(new ConnectionProfile(), "127.0.0.4", 1);
            Assert.DoesNotContain(File.ReadAllLines(path), l => l.StartsWith("username") || l.StartsWith("use multimon"));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void RegistryKeysApplyThenAllPresentAndTrustLocalDevice()
    {
        RegistryKeys.Apply();
        Assert.True(RegistryKeys.AllPresent());

        RegistryKeys.TrustLocalDevice("127.0.0.77");
        using var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Terminal Server Client\LocalDevices");
        Assert.NotNull(key?.GetValue("127.0.0.77"));
        Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Terminal Server Client\LocalDevices").DeleteValue("127.0.0.77");
    }

    [Fact]
    public void LicFileGivesTokenOrNull()
    {
        var path = Path.GetTempFileName();
        try
        {
            File.WriteAllText(path, "{ \"host\": \"biuro-pc\", \"token\": \" klient-dev-token \" }");
            Assert.Equal("klient-dev-token", LicFile.ReadToken(path));
            File.WriteAllText(path, "{ \"host\": \"biuro-pc\" }");
            Assert.Null(LicFile.ReadToken(path));
            File.WriteAllText(path, "to nie jest JSON");
            Assert.Null(LicFile.ReadToken(path));
            Assert.Null(LicFile.ReadToken(path + ".brak"));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void ShellShortcutReadsBackTargetArgumentsAndDescription()
    {
        var path = Path.Combine(Path.GetTempPath(), "skrót-test.lnk");
        ShellShortcut.Create(path, "/opt/Zdalny Pulpit/app.exe", "/id:abc", "/opt/app.ico", "Zdalny pulpit: Biuro");
        var b = File.ReadAllBytes(path);
        File.Delete(path);

        Assert.Equal(0x4C, BitConverter.ToInt32(b, 0));
        Assert.Equal(0xE6, BitConverter.ToInt32(b, 0x14)); // LinkInfo, Name, Arguments, IconLocation, Unicode
        const int info = 0x4C;
        string Utf16Z(int at) { var end = at; while (b[end] != 0 || b[end + 1] != 0) end += 2; return Encoding.Unicode.GetString(b, at, end - at); }
        Assert.Equal("/opt/Zdalny Pulpit/app.exe", Utf16Z(info + BitConverter.ToInt32(b, info + 0x1C)));

        var strings = new List<string>();
        for (var at = info + BitConverter.ToInt32(b, info); strings.Count < 3; at += 2 + strings[strings.Count - 1].Length * 2)
            strings.Add(Encoding.Unicode.GetString(b, at + 2, BitConverter.ToUInt16(b, at) * 2));
        Assert.Equal(new[] { "Zdalny pulpit: Biuro", "/id:abc", "/opt/app.ico" }, strings);
        Assert.Equal(b.Length - 4, info + BitConverter.ToInt32(b, info) + strings.Sum(s => 2 + s.Length * 2));
    }
}
