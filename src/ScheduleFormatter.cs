/*
 * Turns schedule entries and second counts into Korean display text. Enum members map to fixed
 * labels. Entry-level methods combine those labels with the entry's parameter, repeat mode, date
 * limit and trigger time. The duration and clock helpers clamp negative input to zero and never
 * wrap hours at 24. None of the methods keeps any state.
 */
using System;

public static class ScheduleFormatter
{
    /// <summary>
    /// The labels come from this table, not from the enum member names, and a few read differently
    /// from their member. Any value not listed falls back to its enum name.
    /// </summary>
    public static string GetTaskLabel(PowerAction task)
    {
        switch (task)
        {
            case PowerAction.Shutdown: return "시스템 종료";
            case PowerAction.Restart: return "다시 시작";
            case PowerAction.Sleep: return "재우기 (절전)";
            case PowerAction.Hibernate: return "최대 절전 모드";
            case PowerAction.Logoff: return "화면 끄기";
            case PowerAction.SwitchUser: return "화면 켜기";
            case PowerAction.Standby: return "화면 보호기";
            case PowerAction.LockWorkStation: return "컴퓨터 잠금";
            case PowerAction.Suspend: return "알람 메시지";
            case PowerAction.Cancel: return "프로그램 실행";
            case PowerAction.Abort: return "프로그램 종료";
            case PowerAction.Custom: return "프로그램 다시 실행";
            default: return task.ToString();
        }
    }

    public static string GetTaskDescription(ScheduleEntry item)
    {
        if (item == null) return string.Empty;
        var baseText = ScheduleFormatter.GetTaskLabel(item.Task);
        if (!string.IsNullOrWhiteSpace(item.TaskParam))
        {
            // Only these four actions have their parameter appended; for every other action
            // TaskParam is ignored.
            if (item.Task == PowerAction.Suspend ||
                item.Task == PowerAction.Cancel ||
                item.Task == PowerAction.Abort ||
                item.Task == PowerAction.Custom)
            {
                var p = item.TaskParam.Trim();
                // Keeps the end of long text. A 40-character parameter becomes "..." plus its last
                // 25 characters, 28 in all. A parameter of exactly 28 characters is shown
                // unchanged.
                if (p.Length > 28) p = "..." + p.Substring(p.Length - 25);
                return string.Format("{0} ({1})", baseText, p);
            }
        }
        return baseText;
    }

    public static string GetConditionLabel(Level condition)
    {
        switch (condition)
        {
            case Level.Low: return "지정 시간 후";
            case Level.Medium: return "지정 시각";
            case Level.High: return "유휴 상태";
            case Level.Critical: return "사용 시간 제한";
            default: return condition.ToString();
        }
    }

    /// <summary>
    /// Indexed in DayOfWeek order with Sunday at 0, so bit i of WeeklyDaysMask and WeekNames[i]
    /// refer to the same day.
    /// </summary>
    private static readonly string[] WeekNames = new string[] { "일", "월", "화", "수", "목", "금", "토" };

    public static string GetRepeatLabel(ScheduleEntry item)
    {
        if (item == null) return string.Empty;
        
        string repeatText;
        if (item.Repeat == Phase.Initial)
            repeatText = "1회 실행";
        else if (item.Repeat == Phase.Middle)
            repeatText = "매일";
        else if (item.Repeat == Phase.Final)
        {
            var sel = new System.Collections.Generic.List<string>();
            for (int i = 0; i < 7; i++)
            {
                // A mask of 34 has bits 1 and 5 set, so the entries at indices 1 and 5 are listed.
                // Bits 7 and above are never examined.
                if ((item.WeeklyDaysMask & (1 << i)) != 0) sel.Add(WeekNames[i]);
            }
            repeatText = sel.Count > 0 ? string.Format("매주 ({0})", string.Join(",", sel.ToArray())) : "매주";
        }
        else if (item.Repeat == Phase.Complete)
            repeatText = string.Format("매월 {0}일", item.MonthlyDay);
        else
            repeatText = "1회 실행";

        // A one-time entry with a date limit shows only the date. Repeating entries keep their
        // repeat text and add the date in parentheses.
        if (item.LimitToSpecificDate && !string.IsNullOrWhiteSpace(item.SpecificDateIso))
        {
            if (item.Repeat == Phase.Initial)
            {
                return item.SpecificDateIso;
            }
            return string.Format("{0} ({1})", repeatText, item.SpecificDateIso);
        }

        return repeatText;
    }

    public static string GetTriggerLabel(ScheduleEntry item)
    {
        if (item == null) return string.Empty;
        switch (item.Condition)
        {
            case Level.Low:
                return ScheduleFormatter.FormatDuration(item.Hours, item.Minutes, item.Seconds) + " 뒤";
            case Level.Medium:
                {
                    var ampm = item.Hours < 12 ? "오전" : "오후";
                    // Converts to a 12-hour clock: hour 0 shows as 12 with the morning prefix, 12
                    // as 12 with the afternoon prefix, and 13 as 1 with the afternoon prefix.
                    int h12 = item.Hours % 12;
                    if (h12 == 0) h12 = 12;
                    return string.Format("{0} {1:D2}:{2:D2}:{3:D2}", ampm, h12, item.Minutes, item.Seconds);
                }
            case Level.High:
                return string.Format("유휴 {0}", ScheduleFormatter.FormatDuration(item.Hours, item.Minutes, item.Seconds));
            case Level.Critical:
                return string.Format("사용 {0}", ScheduleFormatter.FormatDuration(item.Hours, item.Minutes, item.Seconds));
            default:
                return string.Empty;
        }
    }

    /// <summary>
    /// Zero parts are left out, but seconds are still emitted when nothing else was added. (1,0,0)
    /// gives "1시간", and (0,0,0) gives "0초" rather than an empty string.
    /// </summary>
    public static string FormatDuration(int hours, int minutes, int seconds)
    {
        var list = new System.Collections.Generic.List<string>();
        if (hours > 0) list.Add(string.Format("{0}시간", hours));
        if (minutes > 0) list.Add(string.Format("{0}분", minutes));
        if (seconds > 0 || list.Count == 0) list.Add(string.Format("{0}초", seconds));
        return string.Join(" ", list.ToArray());
    }

    public static string FormatElapsed(long totalSeconds)
    {
        if (totalSeconds < 0) totalSeconds = 0;
        // Hours are not wrapped into days: 90061 seconds gives 25 hours, 1 minute and 1 second.
        long h = totalSeconds / 3600;
        long m = (totalSeconds % 3600) / 60;
        long s = totalSeconds % 60;
        return string.Format("{0:D2}시간 {1:D2}분 {2:D2}초", h, m, s);
    }

    public static string FormatClock(long totalSeconds, bool hasSeconds)
    {
        if (totalSeconds < 0) totalSeconds = 0;
        long h = totalSeconds / 3600;
        long m = (totalSeconds % 3600) / 60;
        long s = totalSeconds % 60;
        if (hasSeconds)
        {
            // From 100 hours on, the hour field widens to at least three digits, so 360000 seconds
            // prints "100:00:00". D3 only sets a minimum width, so 1000 hours prints four digits.
            if (h < 100) return string.Format("{0:D2}:{1:D2}:{2:D2}", h, m, s);
            return string.Format("{0:D3}:{1:D2}:{2:D2}", h, m, s);
        }
        else
        {
            if (h < 100) return string.Format("{0:D2}:{1:D2}", h, m);
            return string.Format("{0:D3}:{1:D2}", h, m);
        }
    }

    public static string GetDayName(DayOfWeek dow)
    {
        // The cast relies on DayOfWeek numbering, with Sunday as 0, matching WeekNames.
        return WeekNames[(int)dow];
    }
}
