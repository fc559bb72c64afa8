using System.Collections.Generic;
using System.Text;

/// <summary>
/// Peace(Equalizer APO) 설정 스냅숏: ConfigStore.ReadConfiguration이 채운다.
/// </summary>
public class HotkeySettings
{
    public bool Enabled { get; set; }
    public string ConfigDirectory { get; set; }                         // 설정 폴더
    public bool EqualizerOn { get; set; }                               // [General] OnOff≠0: 이퀄라이저 켜짐
    public bool Muted { get; set; }                                     // [General] Muted=1: 음소거
    public string HotkeyPrefix { get; set; }                            // 예: "Ctrl+Alt+"
    public uint HotkeyModifiers { get; set; }                           // 단축키 조합 마스크 (Alt 1, Ctrl 2, Shift 4, Win 8)
    public List<HotkeyEntry> HotkeyPresets { get; set; }                // 단축키가 있는 모든 프리셋
    /// <summary>
    /// The setter is private and the constructor makes the list non-null, so callers fill it rather
    /// than replace it.
    /// </summary>
    public List<HotkeyEntry> ActiveConfigurations { get; private set; } // 활성 설정: 선택, 상시, 단축키 활성 순

    public HotkeySettings()
    {
        ConfigDirectory = string.Empty;
        HotkeyPrefix = string.Empty;
        HotkeyPresets = new List<HotkeyEntry>();
        ActiveConfigurations = new List<HotkeyEntry>();
    }

    // 변경 감지용 서명: 보이는 모든 필드를 순서대로 잇는다.
    public string Serialize()
    {
        // Any change to a listed field changes the string. "--" separates the two lists so an
        // entry cannot be read as part of the other list.
        StringBuilder text = new StringBuilder();
        text.Append(Enabled).Append('|').Append(EqualizerOn).Append('|').Append(Muted).Append('|')
            .Append(HotkeyPrefix).Append('|').Append(HotkeyModifiers).Append('|').Append(ConfigDirectory).Append('\n');
        AppendEntries(text, HotkeyPresets);
        text.Append("--\n");
        AppendEntries(text, ActiveConfigurations);
        return text.ToString();
    }

    private static void AppendEntries(StringBuilder text, List<HotkeyEntry> entries)
    {
        // A null list writes nothing, the same as an empty one.
        if (entries == null) return;
        for (int i = 0; i < entries.Count; i++)
        {
            HotkeyEntry entry = entries[i];
            // A null entry still writes a line, so later entries keep their positions.
            if (entry == null) { text.Append('\n'); continue; }
            text.Append(entry.PresetName).Append('|').Append(entry.DisplayName).Append('|').Append(entry.HotKey).Append('|')
                .Append(entry.HotkeyText).Append('|').Append(entry.Device).Append('|').Append(entry.AlwaysActive).Append('|')
                .Append(entry.IsSelected).Append('\n');
        }
    }
}

/// <summary>
/// Peace 프리셋(.peace 파일) 하나.
/// </summary>
public class HotkeyEntry
{
    public string PresetName { get; set; }  // 프리셋 파일 이름
    public string DisplayName { get; set; } // 표시 이름 ("_숫자" 접미사 제외)
    public string HotKey { get; set; }      // [Configuration] HotKey= 문자
    public string HotkeyText { get; set; }  // 표시 단축키, 예: "Ctrl+Alt+1"
    public string Device { get; set; }      // [General] Device=
    public bool AlwaysActive { get; set; }  // 상시 활성
    public bool IsSelected { get; set; }    // 현재 선택된 설정
}
