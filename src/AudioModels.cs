/// <summary>
/// 사운드 출력 경로 상태 스냅숏: AudioRouteResolver.Resolve가 돌려준다(null 없음).
/// </summary>
public class CacheKey
{
    public bool IsEnabled { get; set; }     // 스피커나 헤드셋을 찾음
    public bool Compressed { get; set; }    // 기본 출력이 두 장치 어느 쪽도 아님: 모드 미확인
    public SplitMode Kind { get; set; }     // 실제 출력 모드
    public string Region { get; set; }      // 스피커 표시 이름
    public string Locale { get; set; }      // 헤드셋 표시 이름
    public string Scope { get; set; }       // 미니 타이머 사운드 패널의 모드 제목
    public string Owner { get; set; }       // 그 행의 단축키 칩 ("분리 · 6" 등)
    public string Tag { get; set; }         // 도구 설명

    public CacheKey()
    {
        Region = string.Empty;
        Locale = string.Empty;
        Scope = string.Empty;
        Owner = string.Empty;
        Tag = string.Empty;
    }

    public string ToKey()
    {
        return string.Join("|", new string[] { IsEnabled.ToString(), Compressed.ToString(), Kind.ToString(), Region, Locale, Scope, Owner, Tag });
    }
}

/// <summary>
/// AudioRouteResolver.ApplyRoute 결과.
/// </summary>
public class ReportEntry
{
    public bool IsReady { get; set; }       // 기본 출력 장치를 바꿈
    public string Message { get; set; }     // 실패 이유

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
    public string Category { get; set; }    // 표시 이름, 예: "스피커(Realtek(R) Audio)"
}

/// <summary>
/// EqualizerApoSetup.ApplyDeviceSelection 결과.
/// </summary>
public class OptionsHolder
{
    public bool IsEnabled { get; set; }
    public string Notes { get; set; }           // 실패 내용
    public string RestartNotice { get; set; }   // APO를 새로 등록함: 오디오 서비스 재시작 뒤 적용

    public OptionsHolder()
    {
        Notes = string.Empty;
        RestartNotice = string.Empty;
    }
}

/// <summary>
/// 미니 타이머 마우스 오버 단축키 안내 창의 행 하나.
/// </summary>
public class ScheduleSettings
{
    public string TaskName { get; set; }        // 묶음 제목
    public string Title { get; set; }           // 행 이름
    public string Command { get; set; }         // 단축키 칩
    public bool Enabled { get; set; }           // 점 표시
    public bool Repeating { get; set; }         // 현재 상태 강조
    public bool ShowNotification { get; set; }  // 상시 활성 보조 강조
    public bool RunOnce { get; set; }           // 클릭 가능
    public SplitMode? AudioRoute { get; set; }  // 클릭 시 출력 모드 전환
    public string Arguments { get; set; }       // 클릭 시 사운드 프리셋 단축키
    public bool Elevated { get; set; }          // 클릭 시 창을 닫고 주 창 열기
}
