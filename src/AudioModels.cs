/// <summary>
/// 사운드 출력 경로 상태 스냅숏: AudioRouteResolver.Resolve가 돌려준다(null 없음).
/// </summary>
public class CacheKey
{
    public bool DevicesFound { get; set; }    // 스피커나 헤드셋을 찾음
    public bool ModeUnconfirmed { get; set; } // 기본 출력이 두 장치 어느 쪽도 아님: 모드 미확인
    public SplitMode Mode { get; set; }       // 실제 출력 모드
    public string SpeakerName { get; set; }   // 스피커 표시 이름
    public string HeadsetName { get; set; }   // 헤드셋 표시 이름
    public string ModeTitle { get; set; }     // 미니 타이머 사운드 패널의 모드 제목
    public string HotkeyChip { get; set; }    // 그 행의 단축키 칩 ("분리 · 6" 등)
    public string ToolTip { get; set; }       // 도구 설명

    public CacheKey()
    {
        SpeakerName = string.Empty;
        HeadsetName = string.Empty;
        ModeTitle = string.Empty;
        HotkeyChip = string.Empty;
        ToolTip = string.Empty;
    }

    public string ToKey()
    {
        return string.Join("|", new string[] { DevicesFound.ToString(), ModeUnconfirmed.ToString(), Mode.ToString(), SpeakerName, HeadsetName, ModeTitle, HotkeyChip, ToolTip });
    }
}

/// <summary>
/// AudioRouteResolver.ApplyRoute 결과.
/// </summary>
public class ReportEntry
{
    public bool Switched { get; set; }  // 기본 출력 장치를 바꿈
    public string Message { get; set; } // 실패 이유

    public ReportEntry()
    {
        Message = string.Empty;
    }
}

/// <summary>
/// 오디오 끝점 하나: Core Audio 장치 ID와 표시 이름.
/// </summary>
public class CacheItem
{
    public string Id { get; set; }
    public string Name { get; set; }    // 표시 이름, 예: "스피커(Realtek(R) Audio)"
}

/// <summary>
/// EqualizerApoSetup.ApplyDeviceSelection 결과.
/// </summary>
public class OptionsHolder
{
    public bool Succeeded { get; set; }
    public string Failures { get; set; }      // 실패 내용
    public string RestartNotice { get; set; } // APO를 새로 등록함: 오디오 서비스 재시작 뒤 적용

    public OptionsHolder()
    {
        Failures = string.Empty;
        RestartNotice = string.Empty;
    }
}

/// <summary>
/// 미니 타이머 마우스 오버 단축키 안내 창의 행 하나.
/// </summary>
public class ScheduleSettings
{
    public string Group { get; set; }          // 묶음 제목
    public string Title { get; set; }          // 행 이름
    public string HotkeyChip { get; set; }     // 단축키 칩
    public bool ShowDot { get; set; }          // 점 표시
    public bool IsCurrent { get; set; }        // 현재 상태 강조
    public bool IsAlwaysActive { get; set; }   // 상시 활성 보조 강조
    public bool Clickable { get; set; }        // 클릭 가능
    public SplitMode? AudioRoute { get; set; } // 클릭 시 출력 모드 전환
    public string PresetHotkey { get; set; }   // 클릭 시 사운드 프리셋 단축키
    public bool OpensMainWindow { get; set; }  // 클릭 시 창을 닫고 주 창 열기
}
