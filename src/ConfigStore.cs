/*
 * Finds the configuration folder of an external equalizer tool, reads its ini file and its *.peace
 * preset files into HotkeySettings, and drives the tool by sending preset hotkeys.
 * ReadConfiguration is the hub. It takes _cacheLock, gets the ini state from ReadConfigCache and
 * the per-preset HotKey and Device data from ReadConfigFileInfo, then builds the sorted hotkey
 * list and the ordered list of active configurations. Both readers keep static caches keyed by
 * folder and file stamps, and HasConfigChanged and ResetCache drop the ini cache so the next
 * LoadConfiguration parses the ini again. TriggerSoundHotkey may start the tool and sends the
 * hotkey, then rereads the configuration uncached to confirm the preset became selected, falling
 * back to a direct load request.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

public static class ConfigStore
{
    /// <summary>
    /// Executable file name looked for inside the configuration folder before the tool is started.
    /// </summary>
    private const string PeaceConfigPeaceExeName = "Peace.exe";
    /// <summary>
    /// A folder counts as the configuration folder only if this ini exists in it; its write time
    /// and length key the ini cache.
    /// </summary>
    private const string PeaceConfigIniName = "peace.ini";
    /// <summary>
    /// Only this file's write time and length are used, in the change signature and the ini cache
    /// key; its content is never parsed here.
    /// </summary>
    private const string PeaceConfigTxtName = "peace.txt";
    /// <summary>
    /// Reserved preset name; it is skipped when preset files are listed and is never taken as a
    /// selected or active configuration.
    /// </summary>
    private const string PeaceConfigLastConfigurationPath = "Last Configuration";
    /// <summary>
    /// Expected start of the text given to ResolveSelectedName; text that doesn't start with it
    /// resolves to an empty name.
    /// </summary>
    private const string PeaceWindowTitle = "Peter's Equalizer APO Configuration Extension (Peace)";

    /// <summary>
    /// Guards every static cache field below; ReadConfigCache and ReadConfigFileInfo expect the
    /// caller to already hold it when they use the shared caches.
    /// </summary>
    private static readonly object _cacheLock = new object();
    /// <summary>
    /// Preset data keyed by file name without extension, case-insensitive; each entry is reused
    /// while its file's write time and length stay the same.
    /// </summary>
    private static readonly Dictionary<string, PresetFile> _configInfoCache = new Dictionary<string, PresetFile>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Folder the caches were last filled for; set by ReadConfigCache and checked by both readers,
    /// so switching folders forces a reread.
    /// </summary>
    private static string _cacheBaseDir = string.Empty;
    /// <summary>
    /// Time of the last full preset scan; ReadConfigFileInfo serves its dictionary unchanged for
    /// two seconds after it, and ResetCache backdates it to force a rescan.
    /// </summary>
    private static DateTime _cacheStampAtUtc = DateTime.MinValue;
    /// <summary>
    /// Last hash computed by HasConfigChanged; 0 means not yet primed.
    /// </summary>
    private static long _cacheSignature = 0;
    /// <summary>
    /// 1 while a startup hotkey job is queued or running, 0 otherwise; switched with Interlocked so
    /// only one job runs at a time.
    /// </summary>
    private static int _defaultSoundStartupInProgress = 0;

    /// <summary>
    /// When non-blank, GetConfigDirectory returns it unchanged without checking that the folder or
    /// the ini exists.
    /// </summary>
    public static string ConfigDirectoryOverride { get; set; }
    /// <summary>
    /// Drops the parsed ini state and backdates the scan stamp, so the next cached
    /// ReadConfiguration reparses the ini and rescans the folder; preset entries whose files are
    /// unchanged are still reused.
    /// </summary>
    public static void ResetCache()
    {
        lock (_cacheLock)
        {
            _peaceCache = null;
            _cacheStampAtUtc = DateTime.MinValue;
        }
    }
    /// <summary>
    /// Returns the first candidate folder that exists and holds the ini, or an empty string when
    /// none does; callers treat empty as no configuration available.
    /// </summary>
    public static string GetConfigDirectory()
    {
        if (!string.IsNullOrWhiteSpace(ConfigDirectoryOverride))
            return ConfigDirectoryOverride;

        // ProgramW6432 gives the 64-bit program folder even to a 32-bit process, where
        // ProgramFiles can point at the x86 folder.
        string cfgEnv = Environment.GetEnvironmentVariable("ProgramW6432");
        string[] candidatesRaw = new string[] {
            @"C:\Program Files\EqualizerAPO\config",
            SafeCombine(cfgEnv, @"EqualizerAPO\config"),
            SafeCombine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"EqualizerAPO\config"),
            SafeCombine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"EqualizerAPO\config")
        };

        for (int i = 0; i < candidatesRaw.Length; i++)
        {
            string dir = candidatesRaw[i];
            // SafeCombine yields empty for a missing variable or a rejected path; such candidates
            // are skipped.
            if (string.IsNullOrEmpty(dir))
                continue;

            if (Directory.Exists(dir) && File.Exists(Path.Combine(dir, PeaceConfigIniName)))
                return dir;
        }

        return string.Empty;
    }
    /// <summary>
    /// Joins root and tail, returning empty instead of throwing when root is blank or Path.Combine
    /// rejects the input.
    /// </summary>
    private static string SafeCombine(string root, string tail)
    {
        if (string.IsNullOrWhiteSpace(root))
            return string.Empty;

        try
        {
            return Path.Combine(root, tail);
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Reports whether the ini, the txt file or the tool's active configuration path changed since
    /// the previous call, by folding their stamps into one hash. Returns false when no folder is
    /// found, on the first priming call, and on any exception.
    /// </summary>
    public static bool HasConfigChanged()
    {
        string dir = GetConfigDirectory();
        if (string.IsNullOrEmpty(dir))
            return false;

        try
        {
            // Hash of the form h = h * 31 + part, seeded with 17; a missing file adds nothing, so
            // deleting a file still changes the result.
            long signature = 17;

            FileInfo iniInfo = new FileInfo(Path.Combine(dir, PeaceConfigIniName));
            if (iniInfo.Exists)
            {
                signature = (signature * 31) + iniInfo.LastWriteTimeUtc.Ticks;
                signature = (signature * 31) + iniInfo.Length;
            }

            FileInfo txtInfo = new FileInfo(Path.Combine(dir, PeaceConfigTxtName));
            if (txtInfo.Exists)
            {
                signature = (signature * 31) + txtInfo.LastWriteTimeUtc.Ticks;
                signature = (signature * 31) + txtInfo.Length;
            }

            string peacePath;
            if (NativeMethods.TryReadActiveConfigurationPath(out peacePath) && !string.IsNullOrEmpty(peacePath))
                signature = (signature * 31) + peacePath.GetHashCode();

            lock (_cacheLock)
            {
                // The first call only stores a baseline and reports no change, since there is
                // nothing to compare with yet.
                if (_cacheSignature == 0)
                {
                    _cacheSignature = signature;
                    return false;
                }

                if (_cacheSignature != signature)
                {
                    _cacheSignature = signature;
                    // Also drops the parsed ini state so the next cached read reparses it; the
                    // preset dictionary relies on its own per-file stamp checks.
                    _peaceCache = null;
                    return true;
                }
            }

            return false;
        }
        catch
        {
            // treat as no change on error
        }

        return false;
    }
    /// <summary>
    /// Reads the detected folder with caching enabled; with no folder it returns settings with
    /// Enabled false.
    /// </summary>
    public static HotkeySettings LoadConfiguration()
    {
        string dir = GetConfigDirectory();
        if (string.IsNullOrEmpty(dir))
            return new HotkeySettings { Enabled = false };

        return ReadConfiguration(dir, null, true);
    }

    /// <summary>
    /// Builds settings for baseDir; Enabled stays false and the lists stay empty when the folder or
    /// ini is missing. preferredConfigurationPath is window-title text passed through
    /// ResolveSelectedName, and when it names anything other than the reserved name it replaces the
    /// ini's selected configuration. writeCache decides whether the shared caches are used and
    /// updated or bypassed.
    /// </summary>
    public static HotkeySettings ReadConfiguration(string baseDir, string preferredConfigurationPath = null, bool writeCache = false)
    {
        HotkeySettings result = new HotkeySettings();
        if (string.IsNullOrWhiteSpace(baseDir) || !Directory.Exists(baseDir))
            return result;

        string ini = Path.Combine(baseDir, PeaceConfigIniName);
        if (!File.Exists(ini))
            return result;

        result.Enabled = true;
        result.ConfigDirectory = baseDir;

        // Held for the rest of the method because config_info may be the shared dictionary itself
        // and is enumerated below.
        lock (_cacheLock)
        {
            ConfigState ini_info = ReadConfigCache(ini, writeCache);
            Dictionary<string, PresetFile> config_info = ReadConfigFileInfo(baseDir, writeCache);

            result.EqualizerOn = ini_info.isOn;
            result.Muted = ini_info.isMuted;
            result.HotkeyPrefix = ini_info.HotkeyPrefix;
            result.HotkeyModifiers = ini_info.HotkeyModifiers;

            List<HotkeyEntry> entries = new List<HotkeyEntry>();
            // Only presets whose file declares a HotKey become hotkey entries; HotkeyText joins
            // the ini's prefix with the upper-cased key, e.g. "Ctrl+Alt+" and "m" give
            // "Ctrl+Alt+M".
            foreach (KeyValuePair<string, PresetFile> kv in config_info)
            {
                PresetFile info = kv.Value;
                if (string.IsNullOrEmpty(info.HotKey))
                    continue;

                bool activeAlways = ListContains(ini_info.AlwaysActiveNames, info.PresetName);
                entries.Add(new HotkeyEntry
                {
                    PresetName = info.PresetName,
                    DisplayName = StripIndexSuffix(info.PresetName),
                    HotKey = info.HotKey,
                    HotkeyText = ini_info.HotkeyPrefix + info.HotKey.ToUpperInvariant(),
                    Device = info.Device,
                    AlwaysActive = activeAlways
                });
            }

            // Orders by the key's rank from GetCompactSortGroup (digits 1 to 9, then 0, then
            // letters, then other characters), then by preset name within a rank.
            entries.Sort(delegate (HotkeyEntry a, HotkeyEntry b)
            {
                int ga = GetCompactSortGroup(a != null ? a.HotKey : null);
                int gb = GetCompactSortGroup(b != null ? b.HotKey : null);
                if (ga != gb)
                    return ga.CompareTo(gb);
                return string.Compare(
                    a != null ? a.PresetName : string.Empty,
                    b != null ? b.PresetName : string.Empty,
                    StringComparison.OrdinalIgnoreCase);
            });

            result.HotkeyPresets = entries;

            // Default selection is the ini's selected configuration, already stripped of '*'.
            string desiredPath = ini_info.SelectedConfiguration;
            if (!string.IsNullOrWhiteSpace(preferredConfigurationPath))
            {
                string visible_name = ResolveSelectedName(preferredConfigurationPath, config_info.Keys);
                if (!string.IsNullOrEmpty(visible_name) && !string.Equals(visible_name, PeaceConfigLastConfigurationPath, StringComparison.OrdinalIgnoreCase))
                    desiredPath = visible_name;
            }

            // Marks each hotkey entry whose name matches the selection; a selected preset without
            // a hotkey marks nothing here.
            for (int i = 0; i < result.HotkeyPresets.Count; i++)
            {
                if (string.Equals(result.HotkeyPresets[i].PresetName, desiredPath, StringComparison.OrdinalIgnoreCase))
                    result.HotkeyPresets[i].IsSelected = true;
            }

            // When the equalizer is off, ActiveConfigurations stays empty.
            if (!result.EqualizerOn)
                return result;

            // Tracks names already added so each configuration appears once, in the order
            // selected, always-active, hotkey-active.
            HashSet<string> added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // The selected configuration comes first and is the only entry flagged IsSelected;
            // AlwaysActive says whether it is also listed in the always-active section.
            if (!string.IsNullOrWhiteSpace(desiredPath) && !string.Equals(desiredPath, PeaceConfigLastConfigurationPath, StringComparison.OrdinalIgnoreCase))
            {
                bool default_active = ListContains(ini_info.AlwaysActiveNames, desiredPath);
                result.ActiveConfigurations.Add(MakeConfigurationEntry(desiredPath, config_info, ini_info.HotkeyPrefix, true, default_active));
                added.Add(desiredPath);
            }

            for (int i = 0; i < ini_info.AlwaysActiveNames.Count; i++)
            {
                string path = ini_info.AlwaysActiveNames[i];
                if (string.IsNullOrWhiteSpace(path) || string.Equals(path, PeaceConfigLastConfigurationPath, StringComparison.OrdinalIgnoreCase) || added.Contains(path))
                    continue;

                // Always-active entries are flagged AlwaysActive and not selected.
                result.ActiveConfigurations.Add(MakeConfigurationEntry(path, config_info, ini_info.HotkeyPrefix, false, true));
                added.Add(path);
            }

            for (int i = 0; i < ini_info.HotkeyActiveNames.Count; i++)
            {
                string path = ini_info.HotkeyActiveNames[i];
                if (string.IsNullOrWhiteSpace(path) || string.Equals(path, PeaceConfigLastConfigurationPath, StringComparison.OrdinalIgnoreCase) || added.Contains(path))
                    continue;

                // Hotkey-active entries carry neither flag.
                result.ActiveConfigurations.Add(MakeConfigurationEntry(path, config_info, ini_info.HotkeyPrefix, false, false));
                added.Add(path);
            }

            return result;
        }
    }

    /// <summary>
    /// Builds an entry from the scanned preset data when the name is known. Otherwise it uses the
    /// name alone with an empty hotkey and device, so names listed in the ini without a preset file
    /// still appear.
    /// </summary>
    private static HotkeyEntry MakeConfigurationEntry(string path, Dictionary<string, PresetFile> configInfo, string prefix, bool isLastWritten, bool isActiveAlways)
    {
        PresetFile info;
        if (configInfo.TryGetValue(path, out info) && info != null)
        {
            string hotkey = string.IsNullOrEmpty(info.HotKey) ? string.Empty : prefix + info.HotKey.ToUpperInvariant();
            return new HotkeyEntry
            {
                PresetName = info.PresetName,
                DisplayName = StripIndexSuffix(info.PresetName),
                HotKey = info.HotKey,
                HotkeyText = hotkey,
                Device = info.Device,
                IsSelected = isLastWritten,
                AlwaysActive = isActiveAlways
            };
        }

        return new HotkeyEntry
        {
            PresetName = path,
            DisplayName = StripIndexSuffix(path),
            HotKey = string.Empty,
            HotkeyText = string.Empty,
            Device = string.Empty,
            IsSelected = isLastWritten,
            AlwaysActive = isActiveAlways
        };
    }

    /// <summary>
    /// Removes a trailing underscore plus digits, so "Bass_2" and "Bass _12" both give "Bass". The
    /// name is kept as it is when the underscore is first ("_2"), last ("Bass_"), followed by a
    /// non-digit ("Bass_v2"), or when stripping would leave nothing.
    /// </summary>
    public static string StripIndexSuffix(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return string.Empty;

        string name = path.Trim();
        int pos = name.LastIndexOf('_');
        if (pos > 0 && pos < name.Length - 1)
        {
            bool allDigits = true;
            for (int i = pos + 1; i < name.Length; i++)
            {
                if (name[i] < '0' || name[i] > '9')
                {
                    allDigits = false;
                    break;
                }
            }
            if (allDigits)
            {
                string cleaned = name.Substring(0, pos).Trim();
                if (cleaned.Length > 0)
                    return cleaned;
            }
        }

        return name;
    }

    /// <summary>
    /// Ranks a hotkey by its first character: '1' to '9' give 1 to 9, '0' gives 10, letters give 20
    /// to 45 ('A' 20, 'Z' 45), any other character gives 500 plus its code (e.g. '-' gives 545),
    /// and an empty key gives 1000 so keyless entries sort last.
    /// </summary>
    private static int GetCompactSortGroup(string hotkeyKey)
    {
        if (string.IsNullOrEmpty(hotkeyKey))
            return 1000;

        char c = char.ToUpperInvariant(hotkeyKey[0]);
        if (c >= '1' && c <= '9')
            return c - '0';
        if (c == '0')
            return 10;
        if (c >= 'A' && c <= 'Z')
            return 20 + (c - 'A');
        return 500 + c;
    }

    /// <summary>
    /// Pulls a configuration name out of text of the form prefix, " - ", name with an optional '*',
    /// then optional further " - " parts. Returns empty when the text doesn't start with
    /// PeaceWindowTitle or nothing follows the separator.
    /// </summary>
    public static string ResolveSelectedName(string activeConfigurationPath, IEnumerable<string> availablePaths)
    {
        if (string.IsNullOrWhiteSpace(activeConfigurationPath))
            return string.Empty;

        string value = activeConfigurationPath.Trim();
        if (!value.StartsWith(PeaceWindowTitle, StringComparison.OrdinalIgnoreCase))
            return string.Empty;

        // The separator is searched for only after the prefix, so text inside the prefix never
        // counts.
        int sep = value.IndexOf(" - ", PeaceWindowTitle.Length, StringComparison.Ordinal);
        if (sep < 0 || sep + 3 >= value.Length)
            return string.Empty;

        string tail = value.Substring(sep + 3).Trim();
        if (availablePaths != null)
        {
            // Longest names are tried first so a name containing " - " isn't claimed by a shorter
            // one: with "Rock" and "Rock - Live" available, tail "Rock - Live*" matches "Rock -
            // Live", while trying "Rock" first would match through its "Rock - " prefix.
            List<string> ordered = new List<string>(availablePaths);
            ordered.Sort(CompareCompactConfigPathLength);

            for (int i = 0; i < ordered.Count; i++)
            {
                string candidate = ordered[i];
                if (string.IsNullOrEmpty(candidate))
                    continue;

                // Accepts the exact name, the name plus '*', or either of these followed by " - "
                // and more text.
                if (string.Equals(tail, candidate, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(tail, candidate + "*", StringComparison.OrdinalIgnoreCase) ||
                    tail.StartsWith(candidate + " - ", StringComparison.OrdinalIgnoreCase) ||
                    tail.StartsWith(candidate + "* - ", StringComparison.OrdinalIgnoreCase))
                {
                    return candidate;
                }
            }
        }

        // With no match, takes the text up to the first " - " and strips '*', so "Rock* - extra"
        // gives "Rock" even when no such preset file exists.
        int compactSep = tail.IndexOf(" - ", StringComparison.Ordinal);
        string nameOnly = compactSep >= 0 ? tail.Substring(0, compactSep) : tail;
        return NormalizeConfigurationPath(nameOnly);
    }

    /// <summary>
    /// Parsed ini state, plus the ini and txt stamps it was read against. Defaults cover keys the
    /// ini lacks, so a missing OnOff means on and a missing combination means Ctrl+Alt with mask 3.
    /// </summary>
    private sealed class ConfigState
    {
        public long LastWriteTicks;
        public long FileLength;
        public long AuxLastWriteTicks;
        public long AuxFileLength;
        public bool isMuted;
        public bool isOn = true;
        public string HotkeyCombination = "^!";
        public string HotkeyPrefix = "Ctrl+Alt+";
        public uint HotkeyModifiers = 3u;
        public string SelectedConfiguration = string.Empty;
        public readonly List<string> AlwaysActiveNames = new List<string>();
        public readonly List<string> HotkeyActiveNames = new List<string>();
    }
    private static ConfigState _peaceCache;

    /// <summary>
    /// Returns parsed ini state, reusing _peaceCache when useCache is set and the folder, the ini
    /// stamp and the txt stamp all match; otherwise it parses again and stores the result only when
    /// useCache is set.
    /// </summary>
    private static ConfigState ReadConfigCache(string iniPath, bool useCache)
    {
        FileInfo iniInfo = new FileInfo(iniPath);
        string iniDir = iniInfo.DirectoryName;

        long ticks = iniInfo.LastWriteTimeUtc.Ticks;
        long length = iniInfo.Length;
        long txtTicks = 0L;
        long txtLength = 0L;
        // The txt file adds only its stamp, so editing it forces the ini to be parsed again; a
        // missing txt counts as 0 and 0.
        if (!string.IsNullOrEmpty(iniDir))
        {
            FileInfo txtInfo = new FileInfo(Path.Combine(iniDir, PeaceConfigTxtName));
            if (txtInfo.Exists)
            {
                txtTicks = txtInfo.LastWriteTimeUtc.Ticks;
                txtLength = txtInfo.Length;
            }
        }

        if (useCache && _peaceCache != null &&
            string.Equals(_cacheBaseDir, iniDir, StringComparison.OrdinalIgnoreCase) &&
            _peaceCache.LastWriteTicks == ticks &&
            _peaceCache.FileLength == length &&
            _peaceCache.AuxLastWriteTicks == txtTicks &&
            _peaceCache.AuxFileLength == txtLength)
        {
            return _peaceCache;
        }

        ConfigState cache = new ConfigState();
        cache.LastWriteTicks = ticks;
        cache.FileLength = length;
        cache.AuxLastWriteTicks = txtTicks;
        cache.AuxFileLength = txtLength;

        string content = ReadTextFile(iniPath);
        if (!string.IsNullOrEmpty(content))
        {
            string section = string.Empty;
            using (StringReader reader = new StringReader(content))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string trimmed = line.Trim();
                    // Blank lines and lines starting with ';' are skipped, as are lines with no
                    // '=' or with '=' first (no key).
                    if (trimmed.Length == 0 || trimmed[0] == ';')
                        continue;

                    if (trimmed[0] == '[' && trimmed[trimmed.Length - 1] == ']')
                    {
                        // Section names are trimmed and compared case-insensitively below; keys
                        // outside the known sections are ignored.
                        section = trimmed.Substring(1, trimmed.Length - 2).Trim();
                        continue;
                    }

                    int eq = trimmed.IndexOf('=');
                    if (eq <= 0)
                        continue;

                    string key = trimmed.Substring(0, eq).Trim();
                    string value = trimmed.Substring(eq + 1).Trim();

                    if (string.Equals(section, "General", StringComparison.OrdinalIgnoreCase))
                    {
                        if (string.Equals(key, "OnOff", StringComparison.OrdinalIgnoreCase))
                        {
                            // Any value except exactly "0" counts as on, an empty one included;
                            // Muted below is the reverse, where only "1" counts.
                            cache.isOn = !string.Equals(value, "0", StringComparison.Ordinal);
                        }
                        else if (string.Equals(key, "Muted", StringComparison.OrdinalIgnoreCase))
                        {
                            cache.isMuted = string.Equals(value, "1", StringComparison.Ordinal);
                        }
                        else if (string.Equals(key, "Hotkey Combination", StringComparison.OrdinalIgnoreCase))
                        {
                            cache.HotkeyCombination = value;
                            string parsedPrefix;
                            uint parsedMask;
                            // The raw combination is kept, and the display prefix and modifier
                            // mask derived from it replace the defaults.
                            ParseHotkey(value, out parsedPrefix, out parsedMask);
                            cache.HotkeyPrefix = parsedPrefix;
                            cache.HotkeyModifiers = parsedMask;
                        }
                        else if (string.Equals(key, "Selected Configuration", StringComparison.OrdinalIgnoreCase))
                        {
                            // '*' and whitespace are stripped so the value compares equal to
                            // preset file names.
                            cache.SelectedConfiguration = NormalizeConfigurationPath(value);
                        }
                    }
                    else if (string.Equals(section, "Automation Active Always", StringComparison.OrdinalIgnoreCase))
                    {
                        // Each value is a configuration name; blank values and case-insensitive
                        // duplicates are dropped, and first-seen order is kept.
                        string cleaned = NormalizeConfigurationPath(value);
                        if (!string.IsNullOrEmpty(cleaned) && !ListContains(cache.AlwaysActiveNames, cleaned))
                            cache.AlwaysActiveNames.Add(cleaned);
                    }
                    else if (string.Equals(section, "Automation Hotkey Active", StringComparison.OrdinalIgnoreCase))
                    {
                        string cleaned = NormalizeConfigurationPath(value);
                        if (!string.IsNullOrEmpty(cleaned) && !ListContains(cache.HotkeyActiveNames, cleaned))
                            cache.HotkeyActiveNames.Add(cleaned);
                    }
                }
            }
        }

        if (useCache)
        {
            _peaceCache = cache;
            _cacheBaseDir = iniDir ?? string.Empty;
        }

        return cache;
    }

    /// <summary>
    /// Returns preset data for each *.peace file in baseDir, skipping blank names and the reserved
    /// name. With useCache, only new or changed files (by write time and length) are parsed into
    /// the shared dictionary, and vanished ones are removed. Without it a fresh dictionary is
    /// filled and no shared state changes.
    /// </summary>
    private static Dictionary<string, PresetFile> ReadConfigFileInfo(string baseDir, bool useCache)
    {
        DateTime now = DateTime.UtcNow;
        // _cacheBaseDir was just set by ReadConfigCache, so this ties the preset cache to the same
        // folder; an empty dictionary is never served from cache, so a folder with no presets is
        // rescanned on every call.
        if (useCache && string.Equals(_cacheBaseDir, baseDir, StringComparison.OrdinalIgnoreCase) && _configInfoCache.Count > 0)
        {
            if ((now - _cacheStampAtUtc).TotalSeconds < 2.0)
                return _configInfoCache;
        }

        Dictionary<string, PresetFile> cache = useCache ? _configInfoCache : new Dictionary<string, PresetFile>(StringComparer.OrdinalIgnoreCase);
        HashSet<string> presentNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            DirectoryInfo dir = new DirectoryInfo(baseDir);
            FileInfo[] files = dir.GetFiles("*.peace");
            for (int i = 0; i < files.Length; i++)
            {
                FileInfo file = files[i];
                string name = Path.GetFileNameWithoutExtension(file.Name);
                if (string.IsNullOrWhiteSpace(name) || string.Equals(name, PeaceConfigLastConfigurationPath, StringComparison.OrdinalIgnoreCase))
                    continue;

                presentNames.Add(name);

                PresetFile cached;
                if (cache.TryGetValue(name, out cached) && cached != null &&
                    cached.LastWriteTicks == file.LastWriteTimeUtc.Ticks &&
                    cached.FileLength == file.Length)
                {
                    continue;
                }

                PresetFile info = ReadConfigFileInfoFromFile(file, name);
                cache[name] = info;
            }

            // Entries whose files are gone are collected first and removed afterwards, because a
            // Dictionary can't be changed while it is enumerated.
            if (useCache)
            {
                List<string> removeList = null;
                foreach (KeyValuePair<string, PresetFile> kv in cache)
                {
                    if (!presentNames.Contains(kv.Key))
                    {
                        if (removeList == null)
                            removeList = new List<string>();
                        removeList.Add(kv.Key);
                    }
                }

                if (removeList != null)
                {
                    for (int i = 0; i < removeList.Count; i++)
                        cache.Remove(removeList[i]);
                }

                // The stamp advances only after a complete scan; if listing throws, it is left as
                // it was.
                _cacheStampAtUtc = now;
            }
        }
        catch { }

        return cache;
    }

    /// <summary>
    /// Reads Device from [General] and HotKey from [Configuration]; both stay empty when missing or
    /// when the file can't be read, and a repeated key keeps its last value. The stamps come from
    /// the FileInfo captured during the scan.
    /// </summary>
    private static PresetFile ReadConfigFileInfoFromFile(FileInfo file, string name)
    {
        PresetFile result = new PresetFile();
        result.LastWriteTicks = file.LastWriteTimeUtc.Ticks;
        result.FileLength = file.Length;
        result.PresetName = name;
        result.HotKey = string.Empty;
        result.Device = string.Empty;

        string content = ReadTextFile(file.FullName);
        if (string.IsNullOrEmpty(content))
            return result;

        string section = string.Empty;
        using (StringReader reader = new StringReader(content))
        {
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                string trimmed = line.Trim();
                if (trimmed.Length == 0 || trimmed[0] == ';')
                    continue;

                if (trimmed[0] == '[' && trimmed[trimmed.Length - 1] == ']')
                {
                    section = trimmed.Substring(1, trimmed.Length - 2).Trim();
                    continue;
                }

                int eq = trimmed.IndexOf('=');
                if (eq <= 0)
                    continue;

                string key = trimmed.Substring(0, eq).Trim();
                string value = trimmed.Substring(eq + 1).Trim();

                if (string.Equals(section, "General", StringComparison.OrdinalIgnoreCase))
                {
                    if (string.Equals(key, "Device", StringComparison.OrdinalIgnoreCase))
                        result.Device = value;
                }
                else if (string.Equals(section, "Configuration", StringComparison.OrdinalIgnoreCase))
                {
                    if (string.Equals(key, "HotKey", StringComparison.OrdinalIgnoreCase))
                        result.HotKey = value;
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Turns a combination into a display prefix and modifier mask by looking for ^ (Ctrl, 2), !
    /// (Alt, 1), + (Shift, 4) and # (Win, 8) anywhere in it; order and other characters are
    /// ignored. Blank input, or input with none of these symbols, gives "Ctrl+Alt+" and 3; "^+"
    /// gives "Ctrl+Shift+" and 6.
    /// </summary>
    public static void ParseHotkey(string combination, out string prefix, out uint modifierMask)
    {
        if (string.IsNullOrWhiteSpace(combination))
        {
            prefix = "Ctrl+Alt+";
            modifierMask = 3u;
            return;
        }

        bool hasCtrl = combination.IndexOf('^') >= 0;
        bool hasAlt = combination.IndexOf('!') >= 0;
        bool hasShift = combination.IndexOf('+') >= 0;
        bool hasWin = combination.IndexOf('#') >= 0;

        if (!hasCtrl && !hasAlt && !hasShift && !hasWin)
        {
            prefix = "Ctrl+Alt+";
            modifierMask = 3u;
            return;
        }

        // Parts are always appended in the order Ctrl, Alt, Shift, Win, whatever their order in
        // the input.
        StringBuilder sb = new StringBuilder(16);
        uint mask = 0;
        if (hasCtrl)
        {
            sb.Append("Ctrl+");
            mask |= 0x0002;
        }
        if (hasAlt)
        {
            sb.Append("Alt+");
            mask |= 0x0001;
        }
        if (hasShift)
        {
            sb.Append("Shift+");
            mask |= 0x0004;
        }
        if (hasWin)
        {
            sb.Append("Win+");
            mask |= 0x0008;
        }

        prefix = sb.ToString();
        modifierMask = mask;
    }

    /// <summary>
    /// Returns the decoded text of at most the first 256 KiB of a file, or empty when the file is
    /// missing or any I/O error occurs.
    /// </summary>
    public static string ReadTextFile(string path)
    {
        try
        {
            if (!File.Exists(path))
                return string.Empty;

            byte[] data;
            // Sharing read, write and delete lets the file be read while another process has it
            // open for writing.
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                int length = (int)Math.Min(fs.Length, 256 * 1024);
                data = new byte[length];
                int offset = 0;
                // Read can return fewer bytes than asked, so this loops until the buffer is full
                // or the stream ends.
                while (offset < length)
                {
                    int read = fs.Read(data, offset, length - offset);
                    if (read <= 0)
                        break;
                    offset += read;
                }

                // If the file shrank after its length was taken, only the bytes actually read are
                // decoded.
                if (offset < length)
                {
                    byte[] trimmed = new byte[offset];
                    Buffer.BlockCopy(data, 0, trimmed, 0, offset);
                    data = trimmed;
                }
            }

            return DecodeText(data);
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Chooses an encoding. A UTF-8, UTF-16 LE or UTF-16 BE byte-order mark is honoured and
    /// skipped; otherwise strict UTF-8 is tried, then code page 949 if the bytes aren't valid
    /// UTF-8, then the default encoding if that code page can't be loaded.
    /// </summary>
    public static string DecodeText(byte[] data)
    {
        if (data == null || data.Length == 0)
            return string.Empty;

        if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
            return Encoding.UTF8.GetString(data, 3, data.Length - 3);

        if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE)
            return Encoding.Unicode.GetString(data, 2, data.Length - 2);

        if (data.Length >= 2 && data[0] == 0xFE && data[1] == 0xFF)
            return Encoding.BigEndianUnicode.GetString(data, 2, data.Length - 2);

        try
        {
            // The second argument makes invalid byte sequences throw instead of being replaced,
            // which is what triggers the fallbacks.
            UTF8Encoding strictUtf8 = new UTF8Encoding(false, true);
            return strictUtf8.GetString(data);
        }
        catch (DecoderFallbackException)
        {
            try
            {
                return Encoding.GetEncoding(949).GetString(data);
            }
            catch
            {
                return Encoding.Default.GetString(data);
            }
        }
    }

    /// <summary>
    /// Trims whitespace and trailing '*' characters, so " Rock** " gives "Rock"; blank input gives
    /// empty.
    /// </summary>
    private static string NormalizeConfigurationPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return string.Empty;

        string trimmed = path.Trim();
        return trimmed.TrimEnd('*').Trim();
    }

    /// <summary>
    /// Case-insensitive membership test; a null list or an empty value gives false.
    /// </summary>
    private static bool ListContains(List<string> items, string value)
    {
        if (items == null || string.IsNullOrEmpty(value))
            return false;

        for (int i = 0; i < items.Count; i++)
        {
            if (string.Equals(items[i], value, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Returns the virtual-key code for the first non-blank character when it is a digit or letter;
    /// for these the code equals the upper-case character value, so "m" gives 77. Anything else
    /// gives 0, which callers treat as no key.
    /// </summary>
    public static ushort GetHotkeyKeyCode(string hotkeyKey)
    {
        if (string.IsNullOrWhiteSpace(hotkeyKey))
            return 0;

        char key = char.ToUpperInvariant(hotkeyKey.Trim()[0]);
        if ((key >= '0' && key <= '9') || (key >= 'A' && key <= 'Z'))
            return (ushort)key;

        return 0;
    }

    /// <summary>
    /// Queues a background job that sends the default sound hotkey after a delay, if the preference
    /// is on, and ignores calls made while an earlier job is pending or running. The flag is
    /// cleared before refreshStateOnCompleted runs, and exceptions from the send or the callback
    /// are swallowed.
    /// </summary>
    public static void RunStartupSound(AppSettings preferences, bool peaceStartedNow, Action refreshStateOnCompleted)
    {
        if (preferences == null || !preferences.ApplyDefaultSoundOnStartup)
            return;

        if (Interlocked.CompareExchange(ref _defaultSoundStartupInProgress, 1, 0) != 0)
            return;

        // A blank preference falls back to AppSettings.DefaultSoundHotkeyText; the key is read
        // now, so the job uses the value at call time.
        string hotkeyKey = string.IsNullOrWhiteSpace(preferences.DefaultSoundHotkeyKey) ? AppSettings.DefaultSoundHotkeyText : preferences.DefaultSoundHotkeyKey.Trim();
        ThreadPool.QueueUserWorkItem(delegate (object state)
        {
            try
            {
                // Waits longer when the tool was just launched, giving it time to come up before
                // the key is sent.
                Thread.Sleep(peaceStartedNow ? 1600 : 250);
                TriggerSoundHotkey(hotkeyKey, true, true);
            }
            catch { }
            finally
            {
                Interlocked.Exchange(ref _defaultSoundStartupInProgress, 0);
                if (refreshStateOnCompleted != null)
                {
                    try { refreshStateOnCompleted(); }
                    catch { }
                }
            }
        });
    }

    /// <summary>
    /// Activates the preset bound to the first character of hotkeyKey, launching the tool first if
    /// needed. It then sends the hotkey with the ini's modifiers and checks with an uncached read
    /// that this preset became the selected configuration, asking the tool to load it directly if
    /// not. Returns true when that check or the direct load succeeds, otherwise whether the hotkey
    /// send succeeded, and ResetCache runs before each return after the send.
    /// </summary>
    public static bool TriggerSoundHotkey(string hotkeyKey, bool autoStartPeace = true, bool startHidden = true)
    {
        if (string.IsNullOrWhiteSpace(hotkeyKey))
            return false;

        // Only the first character counts, so "m", "M" and "Music" all select key M.
        string normalizedKey = hotkeyKey.Trim().Substring(0, 1).ToUpperInvariant();
        ushort virtualKey = GetHotkeyKeyCode(normalizedKey);
        if (virtualKey == 0)
            return false;

        string configDir = GetConfigDirectory();
        // Defaults to Ctrl+Alt (3) when no configuration folder is found.
        uint modifiers = 3u;
        string configurationName = string.Empty;

        if (!string.IsNullOrEmpty(configDir))
        {
            // Read uncached so this lookup leaves the shared caches alone; the first preset in
            // sorted order that is bound to the key is used.
            HotkeySettings context = ReadConfiguration(configDir, null, false);
            modifiers = context.HotkeyModifiers;
            for (int i = 0; i < context.HotkeyPresets.Count; i++)
            {
                if (string.Equals(context.HotkeyPresets[i].HotKey, normalizedKey, StringComparison.OrdinalIgnoreCase))
                {
                    configurationName = context.HotkeyPresets[i].PresetName;
                    break;
                }
            }

            string exePath = Path.Combine(configDir, PeaceConfigPeaceExeName);
            if (autoStartPeace && File.Exists(exePath) && !IsPeaceProcessRunning())
            {
                // Runs before the launch so the tool reads the edited ini when it starts.
                EnsureTrayIconStartupFlag(Path.Combine(configDir, PeaceConfigIniName));

                // Arguments are the quoted preset name (or an empty quoted string), "start", and
                // "hide" or "stay"; preset Rock started hidden gives "Rock" "start" "hide".
                string startArguments = string.IsNullOrEmpty(configurationName)
                    ? string.Format("\"\" \"start\" \"{0}\"", startHidden ? "hide" : "stay")
                    : string.Format("\"{0}\" \"start\" \"{1}\"", configurationName, startHidden ? "hide" : "stay");
                try
                {
                    ProcessStartInfo startInfo = new ProcessStartInfo();
                    startInfo.FileName = exePath;
                    startInfo.Arguments = startArguments;
                    startInfo.WorkingDirectory = configDir;
                    startInfo.UseShellExecute = false;
                    using (Process.Start(startInfo)) { }
                }
                catch { }

                // Polls every 200 ms, at most 20 times (about 4 s), until the tool reports
                // running, and carries on after a timeout.
                for (int i = 0; i < 4000 && !NativeMethods.IsPeaceRunning(); i += 200)
                    Thread.Sleep(200);
                // Give Peace a moment after it becomes visible before the default sound hotkey is sent.
                Thread.Sleep(250);

                // If the launch argument already selected the preset, no hotkey is sent.
                if (!string.IsNullOrEmpty(configurationName) && IsCorrectConfigActive(configDir, configurationName))
                {
                    ResetCache();
                    return true;
                }
            }
        }

        bool sent = NativeMethods.SendHotkey(modifiers, virtualKey);
        // Gives the tool time to act on the key and write its ini before the check below.
        Thread.Sleep(420);

        // Verify the configuration actually became active; if not, ask Peace
        // to load the target configuration directly before declaring success.
        if (!string.IsNullOrEmpty(configDir) && !string.IsNullOrEmpty(configurationName))
        {
            if (!IsCorrectConfigActive(configDir, configurationName))
            {
                // The second argument is 2 when startHidden is set and 0 otherwise.
                if (NativeMethods.SendLoadConfiguration(configurationName, startHidden ? 2 : 0))
                {
                    Thread.Sleep(250);
                    ResetCache();
                    return true;
                }
            }
            else
            {
                ResetCache();
                return true;
            }
        }

        // Reached with no folder, with no preset bound to the key, or when the direct load fails;
        // the result is then only whether the hotkey was sent.
        ResetCache();
        return sent;
    }

    /// <summary>
    /// True only when the equalizer is on and the ini's selected configuration, the IsSelected
    /// entry of ActiveConfigurations, equals the name; the uncached read sees the file as it is
    /// now.
    /// </summary>
    private static bool IsCorrectConfigActive(string configDir, string configurationName)
    {
        if (string.IsNullOrEmpty(configDir) || string.IsNullOrEmpty(configurationName))
            return false;

        HotkeySettings ctx = ReadConfiguration(configDir, null, false);
        if (!ctx.EqualizerOn)
            return false;

        for (int i = 0; i < ctx.ActiveConfigurations.Count; i++)
        {
            if (ctx.ActiveConfigurations[i].IsSelected &&
                string.Equals(ctx.ActiveConfigurations[i].PresetName, configurationName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Asks the native probe first, then falls back to a process lookup by name; an error in that
    /// lookup counts as not running.
    /// </summary>
    private static bool IsPeaceProcessRunning()
    {
        if (NativeMethods.IsPeaceRunning())
            return true;

        try
        {
            Process[] peaceProcesses = Process.GetProcessesByName("Peace");
            bool running = peaceProcesses != null && peaceProcesses.Length > 0;
            // Each returned Process holds a handle, so all are disposed once they are counted.
            if (peaceProcesses != null)
            {
                for (int i = 0; i < peaceProcesses.Length; i++)
                {
                    try { peaceProcesses[i].Dispose(); }
                    catch { }
                }
            }
            return running;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Edits the ini in place when it contains "Show Program Mode=1": that becomes "Show Program
    /// Mode=0", and each "Program Mode=0" that follows a newline becomes "Program Mode=2". Errors
    /// are ignored and leave the file as it was.
    /// </summary>
    private static void EnsureTrayIconStartupFlag(string path)
    {
        try
        {
            if (!File.Exists(path))
                return;

            byte[] data = File.ReadAllBytes(path);
            // Starts from code page 949 and switches to UTF-8 only when the bytes decode as strict
            // UTF-8, so the file is written back in the encoding it was decoded with.
            Encoding encoding = Encoding.GetEncoding(949);
            try
            {
                UTF8Encoding strictUtf8 = new UTF8Encoding(false, true);
                strictUtf8.GetString(data);
                encoding = new UTF8Encoding(false);
            }
            catch
            {
            }

            string content = encoding.GetString(data);
            if (content.IndexOf("Show Program Mode=1", StringComparison.OrdinalIgnoreCase) < 0)
                return;

            // The "\n" anchor keeps the second replacement off the "Show Program Mode=0" just
            // written, where "Program Mode=0" follows a space; a "Program Mode=0" on the first
            // line has no newline before it and stays unchanged.
            string updated = content.Replace("Show Program Mode=1", "Show Program Mode=0").Replace("\nProgram Mode=0", "\nProgram Mode=2");
            if (!string.Equals(updated, content, StringComparison.Ordinal))
                File.WriteAllBytes(path, encoding.GetBytes(updated));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Per-preset data; its write time and length tell ReadConfigFileInfo whether a cached entry
    /// still matches the file.
    /// </summary>
    private sealed class PresetFile
    {
        public long LastWriteTicks;
        public long FileLength;
        public string PresetName;
        public string HotKey;
        public string Device;
    }

    /// <summary>
    /// Comparison that puts longer strings first, with null counting as length 0, so "Rock - Live"
    /// sorts before "Rock".
    /// </summary>
    private static int CompareCompactConfigPathLength(string a, string b)
    {
        int la = b != null ? b.Length : 0;
        int lb = a != null ? a.Length : 0;
        return la.CompareTo(lb);
    }
}
