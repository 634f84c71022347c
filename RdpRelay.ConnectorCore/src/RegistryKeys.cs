using System.Security.Principal;
using Microsoft.Win32;

namespace RdpRelay.ConnectorCore;

/// <summary>Wartości rejestru, które wyłączają dodatkowe ostrzeżenia mstsc przy łączeniu przez tunel.</summary>
public static class RegistryKeys
{
    private const string ClientKey = @"Software\Microsoft\Terminal Server Client";

    // Ustawienia całej maszyny (HKLM): bez ostrzeżenia o tożsamości serwera i nowego okna
    // ostrzeżenia o przekierowaniach.
    private static readonly (string Key, string Name, int Value)[] MachineValues =
    {
        (ClientKey, "AuthenticationLevelOverride", 0),
        (@"Software\Policies\Microsoft\Windows NT\Terminal Services\Client", "RedirectionWarningDialogVersion", 1),
    };

    public static bool AllPresent() => MachineValues.All(v =>
    {
        using var key = Registry.LocalMachine.OpenSubKey(v.Key);
        return key?.GetValue(v.Name) is int current && current == v.Value;
    });

    public static bool IsRunningAsAdmin()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>Zapisuje wartości sprawdzane przez AllPresent (wymaga administratora).</summary>
    public static void Apply()
    {
        foreach (var v in MachineValues)
        {
            using var key = Registry.LocalMachine.CreateSubKey(v.Key);
            key.SetValue(v.Name, v.Value, RegistryValueKind.DWord);
        }
    }

    /// <summary>Lokalny adres tunelu jako zaufane urządzenie — mstsc nie pyta o przekierowania.</summary>
    public static void TrustLocalDevice(string address)
    {
        using var key = Registry.CurrentUser.CreateSubKey(ClientKey + @"\LocalDevices");
        key.SetValue(address, 0x4D, RegistryValueKind.DWord);
    }
}
