/*
 * Holds the program's persisted settings as a data contract and repairs them after loading. A new
 * instance gets every default from the constructor. A deserialized instance skips the constructor,
 * so the OnDeserializing hook seeds defaults that values in the stream then overwrite.
 * NormalizeSettings then clamps ranges, replaces nulls and blank text, checks URLs and drops
 * invalid saved window positions. The static helpers share no state: IsValidPosition gates the
 * others, FitsInWorkArea tests one work area, IsOnAnyWorkArea tries each area and then sums
 * partial visibility, and TrySnapToEdges pulls a window onto nearby work-area edges.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

/// <summary>
/// With DataContract, only members marked DataMember are written or read, so a property added
/// without the attribute is not persisted.
/// </summary>
[DataContract]
public class AppSettings
{
    // 기본 폰트는 나눔스퀘어 네오 CT. 이전 버전이 저장한 다른 폰트 이름은
    // 모두 무시하고 이 상수로 덮어쓴다.
    public const string NanumNeoCtFontFamily = "나눔스퀘어 네오 CT";

    /// <summary>
    /// Fallback for DefaultSoundHotkeyKey, used by both default paths and by NormalizeSettings when
    /// the stored key is blank or is not a single letter or digit.
    /// </summary>
    public const string DefaultSoundHotkeyText = "1";
    /// <summary>
    /// Semicolon-separated keyword lists. NormalizeSettings restores these defaults when the stored
    /// value is null or whitespace; otherwise it only trims the stored text, so the entries and
    /// separators inside it are never checked.
    /// </summary>
    public const string SpeakerDeviceKeywordDefault = "Realtek;MR4";
    public const string HeadsetDeviceKeywordDefault = "MCHOSE;Headset;헤드셋";
    /// <summary>
    /// Semicolon-separated executable names used as the default for SplitHeadsetProcessNames, under
    /// the same blank-to-default and trim-only rule.
    /// </summary>
    public const string SplitProcessNamesDefault = "WardogsClient-Win64-Shipping.exe;TslGame.exe;ExecPubg.exe;Discord.exe;VALORANT-Win64-Shipping.exe;cs2.exe;Overwatch.exe;r5apex.exe;r5apex_dx12.exe;DeltaForceClient-Win64-Shipping.exe;EscapeFromTarkov.exe;cod.exe;RainbowSix.exe;Discovery.exe;Battlefield6.exe;bf2042.exe;HaloInfinite.exe;ShooterGame.exe";
    /// <summary>
    /// Exclusive limits for a saved window coordinate: IsValidPosition rejects a value equal to
    /// either bound, so -10000 and 32000 themselves are invalid.
    /// </summary>
    public const double MinPositionCoordinate = -10000d;
    public const double MaxPositionCoordinate = 32000d;

    /// <summary>
    /// Order values run from 1 to 71 without gaps and fix the element order in the serialized form;
    /// a new member fits that sequence by taking the next number.
    /// </summary>
    [DataMember(Order = 1)]
    public bool RunAtWindowsStartup { get; set; }

    [DataMember(Order = 2)]
    public bool ShowMainWindowAtStartup { get; set; }

    [DataMember(Order = 3)]
    public bool ConfirmBeforeShutdownOrRestart { get; set; }

    /// <summary>
    /// NormalizeSettings clamps this to 3..600, so a stored 1 becomes 3 and a stored 900 becomes
    /// 600.
    /// </summary>
    [DataMember(Order = 4)]
    public int ConfirmTimeoutSeconds { get; set; }

    [DataMember(Order = 5)]
    public bool NotIdleDuringSystemRequired { get; set; }

    [DataMember(Order = 6)]
    public Mode ForceMode { get; set; }

    [DataMember(Order = 7)]
    public Status SoundMode { get; set; }

    [DataMember(Order = 8)]
    public string CustomSoundFilePath { get; set; }

    [DataMember(Order = 9)]
    public bool UseRemainingTimeToast { get; set; }

    [DataMember(Order = 10)]
    public bool TranslucentToast { get; set; }

    [DataMember(Order = 11)]
    public bool UseTimerWindowAsDefault { get; set; }

    [DataMember(Order = 12)]
    public bool UseGlobalHotKey { get; set; }

    [DataMember(Order = 13)]
    public bool UseClockMode { get; set; }

    [DataMember(Order = 14)]
    public bool TimerAlwaysOnTop { get; set; }

    [DataMember(Order = 15)]
    public bool ShowDayOfWeek { get; set; }

    [DataMember(Order = 16)]
    public bool ShowSeconds { get; set; }

    /// <summary>
    /// Whatever is stored here, NormalizeSettings overwrites it with NanumNeoCtFontFamily.
    /// </summary>
    [DataMember(Order = 17)]
    public string ClockFontFamily { get; set; }

    /// <summary>
    /// NormalizeSettings clamps this to 12..64; the default of 24 lies inside that range.
    /// </summary>
    [DataMember(Order = 18)]
    public int ClockFontSize { get; set; }

    [DataMember(Order = 19)]
    public int TimerThemeIndex { get; set; }

    /// <summary>
    /// NormalizeSettings clamps this to 25..100, so a stored 0 becomes 25.
    /// </summary>
    [DataMember(Order = 20)]
    public int WindowOpacityPercent { get; set; }

    /// <summary>
    /// Gates MainLeft and MainTop: when it is false, NormalizeSettings zeroes both coordinates and
    /// clears MainPosIsPhysical, even if the stored numbers were valid.
    /// </summary>
    [DataMember(Order = 21)]
    public bool HasSavedMainPos { get; set; }

    [DataMember(Order = 22)]
    public double MainLeft { get; set; }

    [DataMember(Order = 23)]
    public double MainTop { get; set; }

    /// <summary>
    /// Same rule as HasSavedMainPos, applied to MiniLeft, MiniTop and MiniPosIsPhysical.
    /// </summary>
    [DataMember(Order = 24)]
    public bool HasSavedMiniPos { get; set; }

    [DataMember(Order = 25)]
    public double MiniLeft { get; set; }

    [DataMember(Order = 26)]
    public double MiniTop { get; set; }

    [DataMember(Order = 27)]
    public PowerAction DraftTask { get; set; }

    [DataMember(Order = 28)]
    public Level DraftCondition { get; set; }

    [DataMember(Order = 29)]
    public int DraftCountdownHours { get; set; }

    [DataMember(Order = 30)]
    public int DraftCountdownMinutes { get; set; }

    [DataMember(Order = 31)]
    public int DraftCountdownSeconds { get; set; }

    [DataMember(Order = 32)]
    public int DraftSpecificHour24 { get; set; }

    [DataMember(Order = 33)]
    public int DraftSpecificMinute { get; set; }

    [DataMember(Order = 34)]
    public int DraftSpecificSecond { get; set; }

    [DataMember(Order = 35)]
    public int DraftIdleHours { get; set; }

    [DataMember(Order = 36)]
    public int DraftIdleMinutes { get; set; }

    [DataMember(Order = 37)]
    public int DraftUsageHours { get; set; }

    [DataMember(Order = 38)]
    public int DraftUsageMinutes { get; set; }

    [DataMember(Order = 39)]
    public string DraftTaskParam { get; set; }

    [DataMember(Order = 40)]
    public string DraftTaskArgs { get; set; }

    [DataMember(Order = 41)]
    public bool IsPasswordLocked { get; set; }

    /// <summary>
    /// This class only turns null into an empty string here; it makes no Base64 format check.
    /// </summary>
    [DataMember(Order = 42)]
    public string PasswordSaltBase64 { get; set; }

    [DataMember(Order = 43)]
    public string PasswordHashBase64 { get; set; }

    /// <summary>
    /// NormalizeSettings replaces a null list from the stream with an empty one. Null entries
    /// inside the list are left in place and skipped.
    /// </summary>
    [DataMember(Order = 44)]
    public List<ScheduleEntry> Schedules { get; set; }

    [DataMember(Order = 45)]
    public UsageStats Stats { get; set; }

    [DataMember(Order = 46)]
    public bool PreventSleepWhileScheduled { get; set; }

    [DataMember(Order = 47)]
    public bool WakeFromSleepToExecute { get; set; }

    /// <summary>
    /// False when deserialized and true in the constructor, but NormalizeSettings sets all three
    /// migration flags to true either way.
    /// </summary>
    [DataMember(Order = 48)]
    public bool FontMigratedToNanumNeo { get; set; }

    [DataMember(Order = 49)]
    public bool UsePreExecutionAlert { get; set; }

    [DataMember(Order = 50)]
    public bool FontMigratedToClearTypeSystem { get; set; }

    [DataMember(Order = 51)]
    public bool FontMigratedToNanumNeoCt { get; set; }

    [DataMember(Order = 52)]
    public bool MainPosIsPhysical { get; set; }

    [DataMember(Order = 53)]
    public bool MiniPosIsPhysical { get; set; }

    [DataMember(Order = 54)]
    public bool AlwaysShowMiniTimerWhenActive { get; set; }

    [DataMember(Order = 55)]
    public bool ShowSoundPresetsOnMiniTimer { get; set; }

    [DataMember(Order = 56)]
    public bool ApplyDefaultSoundOnStartup { get; set; }

    /// <summary>
    /// NormalizeSettings trims this and upper-cases it; anything that is not exactly one letter or
    /// digit falls back to DefaultSoundHotkeyText.
    /// </summary>
    [DataMember(Order = 57)]
    public string DefaultSoundHotkeyKey { get; set; }

    [DataMember(Order = 58)]
    public bool ShowSystemTrayOnAllTaskbars { get; set; }

    [DataMember(Order = 59)]
    public bool UseAudioRouteHotKeys { get; set; }

    /// <summary>
    /// NormalizeSettings resets to Split an integer in the stream that names no SplitMode member.
    /// </summary>
    [DataMember(Order = 60)]
    public SplitMode DesiredAudioRouteMode { get; set; }

    [DataMember(Order = 61)]
    public bool ApplyAudioRouteOnStartup { get; set; }

    [DataMember(Order = 62)]
    public bool ToggleSplitOnRepeatRouteHotKey { get; set; }

    [DataMember(Order = 63)]
    public string SpeakerDeviceKeyword { get; set; }

    [DataMember(Order = 64)]
    public string HeadsetDeviceKeyword { get; set; }

    [DataMember(Order = 65)]
    public string SplitHeadsetProcessNames { get; set; }

    /// <summary>
    /// NormalizeSettings turns blank or null device IDs into an empty string and trims the others.
    /// </summary>
    [DataMember(Order = 66)]
    public string SpeakerDeviceId { get; set; }

    [DataMember(Order = 67)]
    public string HeadsetDeviceId { get; set; }

    [DataMember(Order = 68)]
    public string HeadsetMicDeviceId { get; set; }

    [DataMember(Order = 69)]
    public string BoundMachineName { get; set; }

    /// <summary>
    /// Kept only if SiteLinks.TryNormalizeHttpUrl accepts it; otherwise NormalizeSettings restores
    /// the fixed default, while a rejected CustomSupportUrl is cleared instead.
    /// </summary>
    [DataMember(Order = 70)]
    public string OfficialSiteBaseUrl { get; set; }

    [DataMember(Order = 71)]
    public string CustomSupportUrl { get; set; }

    // 역직렬화 시 생성자가 호출되지 않으므로, 이전 버전 설정에 없는 항목의 기본값을 여기서 채운다.
    [OnDeserializing]
    private void SetDefaultsOnDeserializing(StreamingContext context)
    {
        // Members not assigned here, such as Schedules, Stats, CustomSoundFilePath and the
        // password strings, stay null when absent from the stream. NormalizeSettings must
        // therefore run before they are used.
        PreventSleepWhileScheduled = true;
        WakeFromSleepToExecute = true;
        FontMigratedToNanumNeo = false;
        UsePreExecutionAlert = true;
        FontMigratedToClearTypeSystem = false;
        FontMigratedToNanumNeoCt = false;
        MainPosIsPhysical = false;
        MiniPosIsPhysical = false;
        AlwaysShowMiniTimerWhenActive = true;
        ShowSoundPresetsOnMiniTimer = true;
        ApplyDefaultSoundOnStartup = true;
        DefaultSoundHotkeyKey = DefaultSoundHotkeyText;
        ShowSystemTrayOnAllTaskbars = true;
        UseAudioRouteHotKeys = true;
        DesiredAudioRouteMode = SplitMode.Split;
        ApplyAudioRouteOnStartup = true;
        ToggleSplitOnRepeatRouteHotKey = false;
        SpeakerDeviceKeyword = SpeakerDeviceKeywordDefault;
        HeadsetDeviceKeyword = HeadsetDeviceKeywordDefault;
        SplitHeadsetProcessNames = SplitProcessNamesDefault;
        SpeakerDeviceId = string.Empty;
        HeadsetDeviceId = string.Empty;
        HeadsetMicDeviceId = string.Empty;
        BoundMachineName = string.Empty;
        OfficialSiteBaseUrl = "https://product-home.example/";
        CustomSupportUrl = string.Empty;
        TimerAlwaysOnTop = true;
        ShowDayOfWeek = true;
        ShowSeconds = true;
        ClockFontSize = 24;
        WindowOpacityPercent = 96;
    }

    /// <summary>
    /// Supplies every default for a new instance, including the Schedules list and Stats object
    /// that the deserialization hook does not create.
    /// </summary>
    public AppSettings()
    {
        RunAtWindowsStartup = false;
        ShowMainWindowAtStartup = true;
        ConfirmBeforeShutdownOrRestart = true;
        ConfirmTimeoutSeconds = 15;
        NotIdleDuringSystemRequired = true;
        PreventSleepWhileScheduled = true;
        WakeFromSleepToExecute = true;
        FontMigratedToNanumNeo = true;
        UsePreExecutionAlert = true;
        FontMigratedToClearTypeSystem = true;
        FontMigratedToNanumNeoCt = true;
        ForceMode = Mode.Alternate;
        SoundMode = Status.Active;
        CustomSoundFilePath = string.Empty;
        UseRemainingTimeToast = true;
        TranslucentToast = true;
        AlwaysShowMiniTimerWhenActive = true;
        ShowSoundPresetsOnMiniTimer = true;
        ApplyDefaultSoundOnStartup = true;
        DefaultSoundHotkeyKey = DefaultSoundHotkeyText;
        ShowSystemTrayOnAllTaskbars = true;
        UseAudioRouteHotKeys = true;
        DesiredAudioRouteMode = SplitMode.Split;
        ApplyAudioRouteOnStartup = true;
        ToggleSplitOnRepeatRouteHotKey = false;
        SpeakerDeviceKeyword = SpeakerDeviceKeywordDefault;
        HeadsetDeviceKeyword = HeadsetDeviceKeywordDefault;
        SplitHeadsetProcessNames = SplitProcessNamesDefault;
        SpeakerDeviceId = string.Empty;
        HeadsetDeviceId = string.Empty;
        HeadsetMicDeviceId = string.Empty;
        BoundMachineName = string.Empty;
        OfficialSiteBaseUrl = "https://product-home.example/";
        CustomSupportUrl = string.Empty;
        UseTimerWindowAsDefault = false;
        UseGlobalHotKey = true;
        UseClockMode = false;
        TimerAlwaysOnTop = true;
        ShowDayOfWeek = true;
        ShowSeconds = true;
        ClockFontFamily = NanumNeoCtFontFamily;
        ClockFontSize = 24;
        TimerThemeIndex = 0;
        WindowOpacityPercent = 96;
        HasSavedMainPos = false;
        MainLeft = 0d;
        MainTop = 0d;
        MainPosIsPhysical = false;
        HasSavedMiniPos = false;
        MiniLeft = 0d;
        MiniTop = 0d;
        MiniPosIsPhysical = false;
        DraftTask = PowerAction.Shutdown;
        DraftCondition = Level.Low;
        DraftCountdownHours = 0;
        DraftCountdownMinutes = 30;
        DraftCountdownSeconds = 0;
        DraftSpecificHour24 = 23;
        DraftSpecificMinute = 0;
        DraftSpecificSecond = 0;
        DraftIdleHours = 0;
        DraftIdleMinutes = 30;
        DraftUsageHours = 2;
        DraftUsageMinutes = 0;
        DraftTaskParam = string.Empty;
        DraftTaskArgs = string.Empty;
        IsPasswordLocked = false;
        PasswordSaltBase64 = string.Empty;
        PasswordHashBase64 = string.Empty;
        Schedules = new List<ScheduleEntry>();
        Stats = new UsageStats();
    }

    /// <summary>
    /// Accepts a pair only when both values are finite and strictly inside (MinPositionCoordinate,
    /// MaxPositionCoordinate). For example, (-500, 200) passes, but (-10000, 0) fails on the
    /// exclusive lower bound.
    /// </summary>
    public static bool IsValidPosition(double left, double top)
    {
        if (double.IsNaN(left) || double.IsInfinity(left) || double.IsNaN(top) || double.IsInfinity(top))
        {
            return false;
        }
        return left > MinPositionCoordinate && left < MaxPositionCoordinate
            && top > MinPositionCoordinate && top < MaxPositionCoordinate;
    }

    /// <summary>
    /// Measures how much of a strip along the window's top edge falls inside one work area. The
    /// strip is inset from the sides and is 26 to 44 tall, and it must show enough width and at
    /// least 18 of height.
    /// </summary>
    public static bool FitsInWorkArea(double left, double top, double width, double height,
        double areaLeft, double areaTop, double areaRight, double areaBottom)
    {
        if (!IsValidPosition(left, top))
        {
            return false;
        }
        if (width <= 0d || height <= 0d)
        {
            return false;
        }
        if (areaRight <= areaLeft || areaBottom <= areaTop)
        {
            return false;
        }
        // A top more than 8 above the area's top is rejected outright even if the rest overlaps:
        // with areaTop 0, a top of -8 passes and -9 fails.
        if (top < areaTop - 8d)
        {
            return false;
        }
        // Example: width 400, height 300, left 100, top 50 on area 0,0,1920,1040 gives inset
        // min(32, 60) = 32, a strip from 132 to 468, and a strip bottom of 50 + min(44, max(26,
        // 30)) = 80.
        double inset = Math.Min(32d, width * 0.15);
        double grabLeft = left + inset;
        // grabRight stays at least 40 past grabLeft so a narrow window still has a measurable
        // strip. For width 50, the inset is 7.5 and left+42.5 is raised to left+47.5.
        double grabRight = Math.Max(grabLeft + 40d, left + width - inset);
        double grabTop = top;
        double grabBottom = top + Math.Min(44d, Math.Max(26d, height * 0.1));
        double visibleLeft = Math.Max(grabLeft, areaLeft);
        double visibleRight = Math.Min(grabRight, areaRight);
        double visibleTop = Math.Max(grabTop, areaTop);
        double visibleBottom = Math.Min(grabBottom, areaBottom);
        // The required visible width is 35% of the window width, held between 40 and 80. Width 400
        // gives 140, capped to 80, and width 100 gives 35, raised to 40.
        double minVisibleWidth = Math.Min(80d, Math.Max(40d, width * 0.35));
        // Continuing the example, 336 visible width and 30 visible height pass. Moving left to
        // 1880 leaves only 1912..1920, which is 8 wide and fails.
        return visibleRight - visibleLeft >= minVisibleWidth && visibleBottom - visibleTop >= 18d;
    }

    /// <summary>
    /// Returns true as soon as one area passes FitsInWorkArea. Otherwise it measures the same strip
    /// against each area and adds up the visible widths.
    /// </summary>
    public static bool IsOnAnyWorkArea(int left, int top, int width, int height, IList<LayoutInfo> areas)
    {
        if (!IsValidPosition(left, top))
        {
            return false;
        }
        if (width <= 0 || height <= 0)
        {
            return false;
        }
        // A null or empty area list yields false, so every position is reported as off-screen.
        if (areas == null || areas.Count == 0)
        {
            return false;
        }
        for (int i = 0; i < areas.Count; i++)
        {
            LayoutInfo area = areas[i];
            if (FitsInWorkArea(left, top, width, height, area.WorkLeft, area.WorkTop, area.WorkRight, area.WorkBottom))
            {
                return true;
            }
        }

        // 하나의 작업 영역에 다 들어가지 않더라도, 여러 모니터에 걸쳐 보이는 폭의 합이 충분하면 허용한다.
        double inset = Math.Min(32d, width * 0.15);
        // This strip geometry duplicates FitsInWorkArea; a change to its insets or heights there
        // must be mirrored here, or the two tests will disagree.
        double grabLeft = left + inset;
        double grabRight = Math.Max(grabLeft + 40d, left + width - inset);
        double grabTop = top;
        double grabBottom = top + Math.Min(44d, Math.Max(26d, height * 0.1));
        double minVisibleWidth = Math.Min(80d, Math.Max(40d, width * 0.35));
        double visibleWidthSum = 0d;
        for (int i = 0; i < areas.Count; i++)
        {
            LayoutInfo area = areas[i];
            // Each area applies the same gates as FitsInWorkArea before its width counts: the area
            // must be non-empty, the top must be no more than 8 above the area, and at least 18 of
            // height must be visible.
            if (area.WorkRight > area.WorkLeft && area.WorkBottom > area.WorkTop && !(top < area.WorkTop - 8d))
            {
                double visibleTop = Math.Max(grabTop, (double)area.WorkTop);
                double visibleBottom = Math.Min(grabBottom, (double)area.WorkBottom);
                if (!(visibleBottom - visibleTop < 18d))
                {
                    double visibleLeft = Math.Max(grabLeft, (double)area.WorkLeft);
                    double visibleRight = Math.Min(grabRight, (double)area.WorkRight);
                    // Only positive overlaps are added, so an area beside the strip contributes
                    // nothing rather than a negative width.
                    if (visibleRight > visibleLeft)
                    {
                        visibleWidthSum += visibleRight - visibleLeft;
                    }
                }
            }
        }
        // For example, 50 visible on each of two areas sums to 100, which passes an 80 minimum
        // that neither area meets alone.
        return visibleWidthSum >= minVisibleWidth;
    }

    /// <summary>
    /// Pulls a window onto the work-area edges of area when an edge lies within threshold. Both out
    /// values start equal to the inputs, and the result is true only if at least one coordinate
    /// changed.
    /// </summary>
    public static bool TrySnapToEdges(int left, int top, int width, int height, LayoutInfo area,
        IList<LayoutInfo> areas, int threshold, out int snappedLeft, out int snappedTop)
    {
        snappedLeft = left;
        snappedTop = top;
        // A zero or negative size or threshold, or an empty work area, returns false with the
        // original position.
        if (width <= 0 || height <= 0 || threshold <= 0)
        {
            return false;
        }
        if (area.WorkRight <= area.WorkLeft || area.WorkBottom <= area.WorkTop)
        {
            return false;
        }

        // 다른 모니터와 맞닿은 가장자리에는 붙이지 않는다.
        bool leftShared = false;
        bool rightShared = false;
        bool topShared = false;
        bool bottomShared = false;
        if (areas != null)
        {
            for (int i = 0; i < areas.Count; i++)
            {
                LayoutInfo other = areas[i];
                // Another area is recognized by differing outer bounds, so the list may contain
                // area itself; an entry with identical bounds is skipped.
                if (other.Left != area.Left || other.Top != area.Top || other.Right != area.Right || other.Bottom != area.Bottom)
                {
                    // A side edge counts as shared only if the window overlaps the neighbour by
                    // more than 24 vertically. For example, top 100 and height 300 against a
                    // neighbour spanning 0..1080 gives an overlap of 300.
                    int verticalOverlap = Math.Min(top + height, other.Bottom) - Math.Max(top, other.Top);
                    if (verticalOverlap > 24)
                    {
                        // An edge is shared only when the work area reaches the outer bound there
                        // (within 2) and the neighbour's opposite bound touches it (within 4). An
                        // edge where the work area is inset by more than 2 is never shared.
                        if (Math.Abs(area.WorkLeft - area.Left) <= 2 && Math.Abs(other.Right - area.Left) <= 4)
                        {
                            leftShared = true;
                        }
                        if (Math.Abs(area.WorkRight - area.Right) <= 2 && Math.Abs(other.Left - area.Right) <= 4)
                        {
                            rightShared = true;
                        }
                    }
                    int horizontalOverlap = Math.Min(left + width, other.Right) - Math.Max(left, other.Left);
                    if (horizontalOverlap > 24)
                    {
                        if (Math.Abs(area.WorkTop - area.Top) <= 2 && Math.Abs(other.Bottom - area.Top) <= 4)
                        {
                            topShared = true;
                        }
                        if (Math.Abs(area.WorkBottom - area.Bottom) <= 2 && Math.Abs(other.Top - area.Bottom) <= 4)
                        {
                            bottomShared = true;
                        }
                    }
                }
            }
        }

        // Left takes priority over right. For example, with threshold 10, WorkRight 1920, width
        // 400 and left 1515, the right edge at 1915 is within 5, so snappedLeft becomes 1520.
        if (!leftShared && Math.Abs(left - area.WorkLeft) <= threshold)
        {
            snappedLeft = area.WorkLeft;
        }
        else if (!rightShared && Math.Abs(left + width - area.WorkRight) <= threshold)
        {
            snappedLeft = area.WorkRight - width;
        }

        // Top likewise takes priority over bottom when both are within threshold.
        if (!topShared && Math.Abs(top - area.WorkTop) <= threshold)
        {
            snappedTop = area.WorkTop;
        }
        else if (!bottomShared && Math.Abs(top + height - area.WorkBottom) <= threshold)
        {
            // Bottom snapping is dropped when the window is taller than the work area, because
            // candidateTop would then lie above WorkTop.
            int candidateTop = area.WorkBottom - height;
            if (candidateTop >= area.WorkTop)
            {
                snappedTop = candidateTop;
            }
        }
        // A window already flush with an edge snaps to the same value and reports false.
        return snappedLeft != left || snappedTop != top;
    }

    /// <summary>
    /// Rewrites this instance in place so later code can rely on in-range numbers, non-null strings
    /// and lists, and a saved position that is either valid or cleared.
    /// </summary>
    public void NormalizeSettings()
    {
        if (ConfirmTimeoutSeconds < 3)
        {
            ConfirmTimeoutSeconds = 3;
        }
        if (ConfirmTimeoutSeconds > 600)
        {
            ConfirmTimeoutSeconds = 600;
        }
        if (ClockFontSize < 12)
        {
            ClockFontSize = 12;
        }
        if (ClockFontSize > 64)
        {
            ClockFontSize = 64;
        }
        if (WindowOpacityPercent < 25)
        {
            WindowOpacityPercent = 25;
        }
        if (WindowOpacityPercent > 100)
        {
            WindowOpacityPercent = 100;
        }

        // All three migration flags are set to true no matter what was stored.
        ClockFontFamily = NanumNeoCtFontFamily;
        FontMigratedToNanumNeo = true;
        FontMigratedToClearTypeSystem = true;
        FontMigratedToNanumNeoCt = true;

        if (string.IsNullOrWhiteSpace(DefaultSoundHotkeyKey))
        {
            DefaultSoundHotkeyKey = DefaultSoundHotkeyText;
        }
        else
        {
            // For example, " q " becomes "Q"; a two-character value such as "F5" or a symbol such
            // as "%" reverts to the default. Non-ASCII letters also pass char.IsLetterOrDigit.
            string key = DefaultSoundHotkeyKey.Trim();
            if (key.Length != 1 || !char.IsLetterOrDigit(key[0]))
            {
                DefaultSoundHotkeyKey = DefaultSoundHotkeyText;
            }
            else
            {
                DefaultSoundHotkeyKey = key.ToUpperInvariant();
            }
        }

        // Enum.IsDefined catches an integer that names no member, which a cast from stored data
        // would otherwise keep.
        if (!Enum.IsDefined(typeof(SplitMode), DesiredAudioRouteMode))
        {
            DesiredAudioRouteMode = SplitMode.Split;
        }

        if (string.IsNullOrWhiteSpace(SpeakerDeviceKeyword))
        {
            SpeakerDeviceKeyword = SpeakerDeviceKeywordDefault;
        }
        else
        {
            // A non-blank keyword is only trimmed; its inner separators and entries are not
            // checked.
            SpeakerDeviceKeyword = SpeakerDeviceKeyword.Trim();
        }
        if (string.IsNullOrWhiteSpace(HeadsetDeviceKeyword))
        {
            HeadsetDeviceKeyword = HeadsetDeviceKeywordDefault;
        }
        else
        {
            HeadsetDeviceKeyword = HeadsetDeviceKeyword.Trim();
        }
        if (string.IsNullOrWhiteSpace(SplitHeadsetProcessNames))
        {
            SplitHeadsetProcessNames = SplitProcessNamesDefault;
        }
        else
        {
            SplitHeadsetProcessNames = SplitHeadsetProcessNames.Trim();
        }

        SpeakerDeviceId = string.IsNullOrWhiteSpace(SpeakerDeviceId) ? string.Empty : SpeakerDeviceId.Trim();
        HeadsetDeviceId = string.IsNullOrWhiteSpace(HeadsetDeviceId) ? string.Empty : HeadsetDeviceId.Trim();
        HeadsetMicDeviceId = string.IsNullOrWhiteSpace(HeadsetMicDeviceId) ? string.Empty : HeadsetMicDeviceId.Trim();
        BoundMachineName = string.IsNullOrWhiteSpace(BoundMachineName) ? string.Empty : BoundMachineName.Trim();

        string siteUrl;
        // Only a successful SiteLinks.TryNormalizeHttpUrl result is kept. The second argument is
        // true here and false for the support link, and a failure restores the fixed default here
        // but clears the support link.
        if (SiteLinks.TryNormalizeHttpUrl(OfficialSiteBaseUrl, true, out siteUrl))
        {
            OfficialSiteBaseUrl = siteUrl;
        }
        else
        {
            OfficialSiteBaseUrl = "https://product-home.example/";
        }
        string supportUrl;
        if (SiteLinks.TryNormalizeHttpUrl(CustomSupportUrl, false, out supportUrl))
        {
            CustomSupportUrl = supportUrl;
        }
        else
        {
            CustomSupportUrl = string.Empty;
        }

        if (CustomSoundFilePath == null)
        {
            CustomSoundFilePath = string.Empty;
        }
        if (DraftTaskParam == null)
        {
            DraftTaskParam = string.Empty;
        }
        if (DraftTaskArgs == null)
        {
            DraftTaskArgs = string.Empty;
        }
        if (PasswordSaltBase64 == null)
        {
            PasswordSaltBase64 = string.Empty;
        }
        if (PasswordHashBase64 == null)
        {
            PasswordHashBase64 = string.Empty;
        }

        if (Schedules == null)
        {
            Schedules = new List<ScheduleEntry>();
        }
        // Null entries are skipped rather than removed, so the list count is unchanged.
        for (int i = 0; i < Schedules.Count; i++)
        {
            ScheduleEntry schedule = Schedules[i];
            if (schedule != null)
            {
                if (schedule.TaskParam == null)
                {
                    schedule.TaskParam = string.Empty;
                }
                if (schedule.TaskArgs == null)
                {
                    schedule.TaskArgs = string.Empty;
                }
                if (schedule.SpecificDateIso == null)
                {
                    schedule.SpecificDateIso = string.Empty;
                }
                if (schedule.LastTriggeredKey == null)
                {
                    schedule.LastTriggeredKey = string.Empty;
                }
                if (schedule.PendingBaseScheduleKey == null)
                {
                    schedule.PendingBaseScheduleKey = string.Empty;
                }
                // An enabled schedule, or one with negative ticks, has AutoEnableAtUtcTicks reset
                // to 0. A pending value therefore survives only on a disabled schedule with
                // non-negative ticks.
                if (schedule.Enabled || schedule.AutoEnableAtUtcTicks < 0L)
                {
                    schedule.AutoEnableAtUtcTicks = 0L;
                }
            }
        }

        if (Stats == null)
        {
            Stats = new UsageStats();
        }

        // The flag and the coordinates are reset together. For example, a NaN MainLeft clears the
        // position, and so does HasSavedMainPos false with coordinates of 500 and 300.
        if (!HasSavedMainPos || !IsValidPosition(MainLeft, MainTop))
        {
            HasSavedMainPos = false;
            MainLeft = 0d;
            MainTop = 0d;
            MainPosIsPhysical = false;
        }
        if (!HasSavedMiniPos || !IsValidPosition(MiniLeft, MiniTop))
        {
            HasSavedMiniPos = false;
            MiniLeft = 0d;
            MiniTop = 0d;
            MiniPosIsPhysical = false;
        }
    }
}
