using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

/// <summary>
/// Equalizer APO를 선택한 오디오 장치에 연결하고, 스피커 · 헤드셋 선택을 설정에 반영합니다.
/// </summary>
public static class EqualizerApoSetup
{
    /// <summary>
    /// Relative to HKLM; endpoint keys live under its Render or Capture subkey.
    /// </summary>
    private const string MmDevicesPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\MMDevices\Audio\";
    private const string ApoKeyPath = @"SOFTWARE\EqualizerAPO";
    /// <summary>
    /// Property names are this set GUID, a comma and a slot number, so FxName(5) gives the GUID
    /// followed by ",5".
    /// </summary>
    private const string FxPropertySet = "{d04e05a6-594b-4fb6-a80d-01af5eed7d1d}";
    private const string PreMixClsid = "{EACD2258-FCAC-4FF4-B36D-419E924A6D79}";
    private const string PostMixClsid = "{EC1CC9CE-FAED-4822-828A-82A81A6F018F}";

    // 프리셋 단축키 1·9·0(일반, 음악/야간, 시네마)은 스피커, 2(발소리 상시)는 헤드셋
    private static readonly string[] SpeakerPresetKeys = new string[] { "1", "9", "0" };
    /// <summary>
    /// Hotkeys are compared after ToUpperInvariant, so entries here must be upper-case to match.
    /// </summary>
    private static readonly string[] HeadsetPresetKeys = new string[] { "2" };

    /// <summary>
    /// Builds the MMDevices key path for an endpoint ID. Expects a 17-character "{0.0.x.00000000}."
    /// prefix followed by the endpoint GUID; only the part after the prefix becomes the subkey
    /// name. A null or empty ID gives false with an empty path.
    /// </summary>
    private static bool TryGetDeviceKeyPath(string deviceId, out string path)
    {
        path = string.Empty;
        string normalized = AudioRouteResolver.NormalizeDeviceId(deviceId);
        if (string.IsNullOrEmpty(normalized)) return false;
        // Only the "{0.0.1." prefix selects Capture; every other ID is treated as Render.
        bool capture = normalized.StartsWith("{0.0.1.", StringComparison.Ordinal);
        path = MmDevicesPath + (capture ? "Capture" : "Render") + @"\" + normalized.Substring(17);
        return true;
    }

    private static string FxName(int index)
    {
        return FxPropertySet + "," + index;
    }

    /// <summary>
    /// Only string values can match, and the comparison ignores case.
    /// </summary>
    private static bool IsApoClsid(object value)
    {
        string text = value as string;
        return text != null && (text.Equals(PreMixClsid, StringComparison.OrdinalIgnoreCase) || text.Equals(PostMixClsid, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns false for a null or empty list, and false if any device fails, while still
    /// attempting the rest. The two privileges let GrantAdministratorsWrite take ownership of the
    /// device keys.
    /// </summary>
    public static bool RegisterApoForDevicesElevated(string[] deviceIds)
    {
        if (deviceIds == null || deviceIds.Length == 0) return false;
        NativeMethods.EnablePrivilege("SeTakeOwnershipPrivilege");
        NativeMethods.EnablePrivilege("SeRestorePrivilege");
        bool allWritten = true;
        for (int i = 0; i < deviceIds.Length; i++)
        {
            // One device throwing must not stop the others, so the exception only clears the
            // result.
            try { allWritten &= RegisterApoForDevice(deviceIds[i]); }
            catch (Exception) { allWritten = false; }
        }
        return allWritten;
    }

    private static bool RegisterApoForDevice(string deviceId)
    {
        string devicePath;
        if (!TryGetDeviceKeyPath(deviceId, out devicePath)) return false;
        using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        {
            // Ownership and write access are granted before the CreateSubKey and SetValue calls
            // below, so those writes can succeed.
            GrantAdministratorsWrite(hklm, devicePath);
            GrantAdministratorsWrite(hklm, devicePath + @"\FxProperties");
            // The Child APOs key is named after the last path segment, the endpoint GUID, under
            // the EqualizerAPO key.
            using (RegistryKey fx = hklm.CreateSubKey(devicePath + @"\FxProperties"))
            using (RegistryKey children = hklm.CreateSubKey(ApoKeyPath + @"\Child APOs\" + devicePath.Substring(devicePath.LastIndexOf('\\') + 1)))
            {
                // A null FxProperties key means failure, though the Child APOs key may already
                // have been created.
                if (fx == null) return false;
                // 기존 효과(APO)는 Equalizer APO의 하위 APO로 남긴다.
                int[] slots = new int[] { 1, 2, 5, 6 };
                for (int i = 0; i < slots.Length; i++)
                {
                    object previous = fx.GetValue(FxName(slots[i]));
                    if (previous != null && !IsApoClsid(previous) && children != null)
                        children.SetValue(FxName(slots[i]), previous);
                }
                // Slots 1 and 2 are replaced only if the device already had a value there; slots 5
                // and 6 are always written.
                if (fx.GetValue(FxName(1)) != null) fx.SetValue(FxName(1), PreMixClsid, RegistryValueKind.String);
                if (fx.GetValue(FxName(2)) != null) fx.SetValue(FxName(2), PostMixClsid, RegistryValueKind.String);
                fx.SetValue(FxName(5), PreMixClsid, RegistryValueKind.String);
                fx.SetValue(FxName(6), PostMixClsid, RegistryValueKind.String);
            }
        }
        return true;
    }

    // 장치 키의 소유자를 Administrators로 가져오고 쓰기 권한을 준다 (Equalizer APO 구성 도구와 같은 방식).
    private static void GrantAdministratorsWrite(RegistryKey root, string path)
    {
        // Two opens are needed. The first, with TakeOwnership only, makes Administrators the
        // owner. The second, with ChangePermissions, adds a full-control rule that
        // container-inherits to subkeys. A missing key or any error leaves the key unchanged, and
        // nothing is reported.
        SecurityIdentifier administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        try
        {
            using (RegistryKey key = root.OpenSubKey(path, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.TakeOwnership))
            {
                if (key == null) return;
                RegistrySecurity owner = new RegistrySecurity();
                owner.SetOwner(administrators);
                key.SetAccessControl(owner);
            }
            using (RegistryKey key = root.OpenSubKey(path, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ChangePermissions | RegistryRights.ReadPermissions))
            {
                if (key == null) return;
                RegistrySecurity security = key.GetAccessControl();
                security.AddAccessRule(new RegistryAccessRule(administrators, RegistryRights.FullControl, InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow));
                key.SetAccessControl(security);
            }
        }
        catch (Exception) { }
    }

    // 설정이 다른 PC에서 옮겨 왔으면 장치를 다시 골라야 한다. 처음 실행(빈 값)은 아니다.
    public static bool NeedsDeviceRebind(AppSettings s)
    {
        // A null settings object or an empty BoundMachineName never asks for a rebind; names
        // compare ignoring case.
        return s != null && !string.IsNullOrEmpty(s.BoundMachineName) && !s.BoundMachineName.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns an empty string for a missing key, a non-string value or any registry error.
    /// </summary>
    private static string ReadApoValue(string name)
    {
        try
        {
            // The 64-bit view reads the same key whether this process runs as 32- or 64-bit.
            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey key = hklm.OpenSubKey(ApoKeyPath))
                return key != null ? key.GetValue(name) as string ?? string.Empty : string.Empty;
        }
        catch (Exception) { return string.Empty; }
    }

    /// <summary>
    /// Tries the registry InstallPath first, then EqualizerAPO under the 64-bit Program Files
    /// folder; ProgramW6432 points there even from a 32-bit process. Returns empty when neither
    /// directory exists.
    /// </summary>
    public static string GetApoInstallPath()
    {
        string path = ReadApoValue("InstallPath");
        if (!string.IsNullOrEmpty(path) && Directory.Exists(path)) return path;
        string programFiles = Environment.GetEnvironmentVariable("ProgramW6432");
        if (!string.IsNullOrEmpty(programFiles) && Directory.Exists(Path.Combine(programFiles, "EqualizerAPO")))
            return Path.Combine(programFiles, "EqualizerAPO");
        return string.Empty;
    }

    public static string GetApoConfigPath()
    {
        string path = ReadApoValue("ConfigPath");
        if (!string.IsNullOrEmpty(path) && Directory.Exists(path)) return path;
        // Falls back to ConfigStore's directory, or empty when that is null.
        return ConfigStore.GetConfigDirectory() ?? string.Empty;
    }

    /// <summary>
    /// Any of slots 1, 2, 5, 6 and 7 holding either APO CLSID counts as bound. A missing key or a
    /// registry error gives false.
    /// </summary>
    public static bool IsApoBoundToDevice(string deviceId)
    {
        string devicePath;
        if (!TryGetDeviceKeyPath(deviceId, out devicePath)) return false;
        try
        {
            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey fx = hklm.OpenSubKey(devicePath + @"\FxProperties"))
            {
                if (fx == null) return false;
                int[] slots = new int[] { 1, 2, 5, 6, 7 };
                for (int i = 0; i < slots.Length; i++)
                    if (IsApoClsid(fx.GetValue(FxName(slots[i])))) return true;
            }
        }
        catch (Exception) { }
        return false;
    }

    /// <summary>
    /// Settings are updated in memory first. With dryRun, autostart, APO registration, preset files
    /// and audio routing are skipped, but settings are still saved when asked. A failed
    /// registration returns before saving, leaving the in-memory changes unsaved.
    /// </summary>
    public static OptionsHolder ApplyDeviceSelection(AppSettings s, CacheItem speaker, CacheItem headset, bool runAtStartup, bool saveSettings, string settingsPath, bool dryRun)
    {
        OptionsHolder result = new OptionsHolder();
        if (s == null)
        {
            result.Failures = "설정을 읽지 못했습니다.";
            return result;
        }

        // A null device clears its stored ID, while its keyword below is kept.
        s.SpeakerDeviceId = speaker != null ? speaker.Id : string.Empty;
        s.HeadsetDeviceId = headset != null ? headset.Id : string.Empty;
        CacheItem microphone = AudioRouteResolver.ResolveMicrophone(headset, AudioRouteResolver.GetEndpoints(1), s);
        s.HeadsetMicDeviceId = microphone != null ? microphone.Id : string.Empty;
        if (speaker != null) s.SpeakerDeviceKeyword = AudioRouteResolver.GetDeviceKeyword(speaker);
        if (headset != null) s.HeadsetDeviceKeyword = AudioRouteResolver.GetDeviceKeyword(headset);
        // Records this PC so NeedsDeviceRebind returns false until the settings move to another
        // machine.
        s.BoundMachineName = Environment.MachineName;
        s.RunAtWindowsStartup = runAtStartup;

        if (!dryRun)
        {
            // Failing to change autostart must not block device setup.
            try { AutoStartManager.SetStartupEnabled(runAtStartup); }
            catch (Exception) { }

            if (!string.IsNullOrEmpty(GetApoInstallPath()) || !string.IsNullOrEmpty(GetApoConfigPath()))
            {
                List<string> unbound = new List<string>();
                if (speaker != null && !IsApoBoundToDevice(speaker.Id)) unbound.Add(speaker.Id);
                // When speaker and headset are the same device, it is registered only once.
                if (headset != null && !IsApoBoundToDevice(headset.Id) && !unbound.Contains(headset.Id)) unbound.Add(headset.Id);
                if (unbound.Count > 0)
                {
                    string error;
                    if (!RegisterApo(unbound, out error))
                    {
                        result.Failures = error;
                        return result;
                    }
                    // The notice is set only when registration actually ran.
                    result.RestartNotice = "Equalizer APO를 선택한 장치에 연결했습니다. 오디오 서비스를 다시 시작하거나 PC를 재시작하면 사운드 프리셋이 적용됩니다.";
                }
                // Preset files are remapped even when every device was already bound.
                MapPresetsToDevices(ConfigStore.GetConfigDirectory(), speaker, headset);
            }

            AudioRouteResolver.ApplyRoute(s.DesiredAudioRouteMode, s);
        }

        if (saveSettings) SettingsStore.Save(s, settingsPath);
        result.Succeeded = true;
        return result;
    }

    /// <summary>
    /// Registers in-process when already an administrator. Otherwise it relaunches this executable
    /// elevated with --apply-apo-hooks and the quoted IDs, and treats exit code 0 as success.
    /// </summary>
    private static bool RegisterApo(List<string> deviceIds, out string error)
    {
        error = string.Empty;
        if (new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
        {
            if (RegisterApoForDevicesElevated(deviceIds.ToArray())) return true;
            error = "Equalizer APO를 장치에 연결하지 못했습니다.";
            return false;
        }

        StringBuilder arguments = new StringBuilder("--apply-apo-hooks");
        for (int i = 0; i < deviceIds.Count; i++) arguments.Append(" \"").Append(deviceIds[i]).Append('"');
        try
        {
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = (System.Reflection.Assembly.GetEntryAssembly() ?? System.Reflection.Assembly.GetExecutingAssembly()).Location;
            startInfo.Arguments = arguments.ToString();
            startInfo.Verb = "runas";
            startInfo.UseShellExecute = true;
            using (Process process = Process.Start(startInfo))
            {
                // Blocks the caller until the elevated process exits.
                process.WaitForExit();
                if (process.ExitCode == 0) return true;
            }
            error = "Equalizer APO를 장치에 연결하지 못했습니다. 관리자 권한으로 다시 시도해 주세요.";
        }
        catch (Win32Exception ex)
        {
            // 1223 is the Win32 ERROR_CANCELLED code, raised here when the elevation prompt is
            // declined.
            error = ex.NativeErrorCode == 1223
                ? "관리자 권한 요청이 취소되어 Equalizer APO를 장치에 연결하지 못했습니다."
                : "Equalizer APO 연결 실패: " + ex.Message;
        }
        return false;
    }

    // 설정 폴더의 *.peace 파일에서 단축키 1·9·0은 스피커, 2는 헤드셋으로 [General] Device=를 맞춘다.
    internal static void MapPresetsToDevices(string configDir, CacheItem speaker, CacheItem headset)
    {
        // A missing or empty folder does nothing. Only presets whose HotKey is in the speaker or
        // headset list are rewritten, and only for a device with a name. An error on one file
        // skips just that file.
        if (string.IsNullOrEmpty(configDir) || !Directory.Exists(configDir)) return;
        string[] files = Directory.GetFiles(configDir, "*.peace");
        for (int i = 0; i < files.Length; i++)
        {
            try
            {
                byte[] data = File.ReadAllBytes(files[i]);
                string text = ConfigStore.DecodeText(data);
                string hotkey = ReadIniValue(text, "Configuration", "HotKey").ToUpperInvariant();
                CacheItem device = Array.IndexOf(SpeakerPresetKeys, hotkey) >= 0 ? speaker : Array.IndexOf(HeadsetPresetKeys, hotkey) >= 0 ? headset : null;
                if (device == null || string.IsNullOrEmpty(device.Name)) continue;
                // The file is written back in its own encoding: a UTF-16 LE BOM keeps UTF-16, and
                // UTF-8 keeps a BOM only if it had one.
                Encoding encoding = data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE ? Encoding.Unicode
                    : new UTF8Encoding(data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF);
                File.WriteAllText(files[i], SetGeneralDevice(text, device.Name), encoding);
            }
            catch (Exception) { }
        }
        // Cleared after writing so later reads see the new Device values.
        ConfigStore.ResetCache();
    }

    /// <summary>
    /// Returns the first matching value, or empty when there is none. Section and key names compare
    /// ignoring case; splitting on '\n' and trimming also handles CRLF. For example,
    /// "[Configuration]\r\nHotKey=9" gives "9".
    /// </summary>
    private static string ReadIniValue(string text, string section, string name)
    {
        string current = string.Empty;
        foreach (string line in text.Split('\n'))
        {
            string trimmed = line.Trim();
            if (trimmed.StartsWith("[", StringComparison.Ordinal) && trimmed.EndsWith("]", StringComparison.Ordinal)) { current = trimmed.Substring(1, trimmed.Length - 2).Trim(); continue; }
            int eq = trimmed.IndexOf('=');
            if (eq > 0 && current.Equals(section, StringComparison.OrdinalIgnoreCase) && trimmed.Substring(0, eq).Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
                return trimmed.Substring(eq + 1).Trim();
        }
        return string.Empty;
    }

    private static string SetGeneralDevice(string text, string device)
    {
        // Output always uses CRLF line endings, whatever the input used.
        List<string> lines = new List<string>(text.Replace("\r\n", "\n").Split('\n'));
        int general = -1;
        string current = string.Empty;
        for (int i = 0; i < lines.Count; i++)
        {
            string trimmed = lines[i].Trim();
            if (trimmed.StartsWith("[", StringComparison.Ordinal) && trimmed.EndsWith("]", StringComparison.Ordinal))
            {
                current = trimmed.Substring(1, trimmed.Length - 2).Trim();
                // general ends at the last [General] header, which is where a new Device line is
                // inserted.
                if (current.Equals("General", StringComparison.OrdinalIgnoreCase)) general = i;
                continue;
            }
            // Only the first Device= line inside a General section is replaced.
            if (current.Equals("General", StringComparison.OrdinalIgnoreCase) && trimmed.StartsWith("Device=", StringComparison.OrdinalIgnoreCase))
            {
                lines[i] = "Device=" + device;
                return string.Join("\r\n", lines.ToArray());
            }
        }
        if (general >= 0) lines.Insert(general + 1, "Device=" + device);
        else { lines.Insert(0, "Device=" + device); lines.Insert(0, "[General]"); }
        return string.Join("\r\n", lines.ToArray());
    }
}
