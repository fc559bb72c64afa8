using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using Microsoft.Win32;

/// <summary>
/// Windows 시작 시 자동 실행(HKCU Run), 바탕화면 예약 바로가기, 외부 흔적 정리를 맡습니다.
/// </summary>
public static class AutoStartManager
{
    /// <summary>
    /// Values under this HKCU key are launched at sign-in. The value name comes from
    /// GetRunValueName, so each profile owns one entry.
    /// </summary>
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Explorer keeps the enable/disable state of Run entries here under the same value name, so
    /// cleanup removes it too.
    /// </summary>
    private const string StartupApprovedKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
    /// <summary>
    /// Every desktop shortcut this class creates starts with this prefix, and
    /// CleanupStartupArtifacts deletes any desktop .lnk that matches it.
    /// </summary>
    private const string ShortcutPrefix = "PureOff - ";

    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLinkComObject { }

    /// <summary>
    /// With InterfaceIsIUnknown, calls bind by vtable slot, so these members must keep this exact
    /// order. Reordering or removing one would call a different method.
    /// </summary>
    [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int maxPath, IntPtr findData, uint flags);
        void GetIDList(out IntPtr idList);
        void SetIDList(IntPtr idList);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int maxName);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir, int maxPath);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int maxPath);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
        void GetHotkey(out short hotkey);
        void SetHotkey(short hotkey);
        void GetShowCmd(out int showCmd);
        void SetShowCmd(int showCmd);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder iconPath, int maxIconPath, out int iconIndex);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string iconPath, int iconIndex);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string relativePath, uint reserved);
        void Resolve(IntPtr hwnd, uint flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }

    private static string GetExecutablePath()
    {
        // GetEntryAssembly can be null when the code is hosted by unmanaged code, hence the
        // fallback.
        System.Reflection.Assembly assembly = System.Reflection.Assembly.GetEntryAssembly() ?? System.Reflection.Assembly.GetExecutingAssembly();
        return assembly.Location;
    }

    // 포터블 실행본은 프로필마다 따로 등록한다 (Launcher.ScopeToProfile과 같은 규칙).
    private static string GetRunValueName()
    {
        string profileKey = NativeMethods.GetSessionProfileKey();
        // An empty or "Default" profile keeps the plain name "PureOff", while profile "Work" gives
        // "PureOff-Work".
        if (string.IsNullOrEmpty(profileKey) || profileKey.Equals("Default", StringComparison.OrdinalIgnoreCase)) return "PureOff";
        return "PureOff-" + profileKey;
    }

    internal static string BuildRunCommand(string exePath)
    {
        // Quoting keeps paths with spaces intact: C:\My Apps\PureOff.exe becomes "C:\My
        // Apps\PureOff.exe" --startup.
        return "\"" + exePath + "\" --startup";
    }

    public static void SetStartupEnabled(bool enabled)
    {
        // CreateSubKey opens or creates the key. Registry exceptions are not caught here and reach
        // the caller.
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKeyPath))
        {
            if (key == null) return;
            // Enabling overwrites any existing value. Disabling passes false to DeleteValue, so an
            // absent value does not throw.
            if (enabled) key.SetValue(GetRunValueName(), BuildRunCommand(GetExecutablePath()), RegistryValueKind.String);
            else key.DeleteValue(GetRunValueName(), false);
        }
    }

    public static void CleanupStartupArtifacts()
    {
        string valueName = GetRunValueName();
        // Registry failures are swallowed so the shortcut cleanup below still runs.
        try
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKeyPath, true))
                if (key != null) key.DeleteValue(valueName, false);
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(StartupApprovedKeyPath, true))
                if (key != null) key.DeleteValue(valueName, false);
        }
        catch { }

        try
        {
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            if (string.IsNullOrEmpty(desktop) || !Directory.Exists(desktop)) return;
            // Only top-level desktop files named with ShortcutPrefix are removed, whether this
            // class made them or not.
            string[] shortcuts = Directory.GetFiles(desktop, ShortcutPrefix + "*.lnk");
            for (int i = 0; i < shortcuts.Length; i++)
            {
                // One locked or read-only file does not stop the remaining files from being
                // deleted.
                try { File.Delete(shortcuts[i]); }
                catch { }
            }
        }
        catch { }
    }

    // Launcher.ParseArguments가 같은 예약으로 다시 읽는 인수
    internal static string BuildShortcutArguments(ScheduleEntry draft)
    {
        StringBuilder args = new StringBuilder();
        // Enums are written as their integer values, for example "--quick-task 2 --cond 1 --h 0
        // --m 30 --s 0".
        args.AppendFormat("--quick-task {0} --cond {1} --h {2} --m {3} --s {4}", (int)draft.Task, (int)draft.Condition, draft.Hours, draft.Minutes, draft.Seconds);
        // Free text is passed as Base64 of its UTF-8 bytes so spaces and quotes survive
        // command-line splitting. Empty values are left out.
        if (!string.IsNullOrEmpty(draft.TaskParam)) args.Append(" --param64 ").Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(draft.TaskParam)));
        if (!string.IsNullOrEmpty(draft.TaskArgs)) args.Append(" --args64 ").Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(draft.TaskArgs)));
        return args.ToString();
    }

    public static bool CreateDesktopShortcut(ScheduleEntry draft, out string shortcutPath, out string error)
    {
        shortcutPath = string.Empty;
        error = string.Empty;
        if (draft == null)
        {
            error = "예약 정보가 없습니다.";
            return false;
        }

        try
        {
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // Characters that cannot appear in a file name, including ':', are dropped from this
            // label below.
            string name = ShortcutPrefix + ScheduleFormatter.GetTaskLabel(draft.Task) + " (" + ScheduleFormatter.GetTriggerLabel(draft) + ")";
            char[] invalid = Path.GetInvalidFileNameChars();
            StringBuilder clean = new StringBuilder();
            for (int i = 0; i < name.Length; i++)
                if (Array.IndexOf(invalid, name[i]) < 0 && name[i] != ':') clean.Append(name[i]);
            string path = Path.Combine(desktop, clean + ".lnk");
            // On a name clash the path becomes "Name (2).lnk", then "Name (3).lnk", and so on
            // until a free name is found.
            for (int n = 2; File.Exists(path); n++) path = Path.Combine(desktop, clean + " (" + n + ").lnk");

            string exePath = GetExecutablePath();
            // Because this is a ComImport class, new creates the shell link COM object.
            IShellLinkW link = (IShellLinkW)new ShellLinkComObject();
            // The COM reference is released in finally even when Save throws.
            try
            {
                link.SetPath(exePath);
                link.SetWorkingDirectory(Path.GetDirectoryName(exePath));
                link.SetArguments(BuildShortcutArguments(draft));
                link.SetIconLocation(exePath, 0);
                link.SetDescription("PureOff 바로가기 예약");
                ((IPersistFile)link).Save(path, true);
            }
            finally { Marshal.ReleaseComObject(link); }

            shortcutPath = path;
            return true;
        }
        catch (Exception ex)
        {
            // Any failure, including COM errors from Save, returns false with its message, and
            // shortcutPath stays empty.
            error = ex.Message;
            return false;
        }
    }
}
