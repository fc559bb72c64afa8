using Xunit;

public class LabelTests
{
    [Fact]
    public void ScheduleTextsDescribeTriggerAndRepeat()
    {
        var clock = new ScheduleEntry { Condition = Level.Medium, Hours = 0, Minutes = 5, Seconds = 9, Repeat = Phase.Final, WeeklyDaysMask = (1 << 1) | (1 << 5) };
        Assert.Equal("오전 12:05:09", ScheduleFormatter.GetTriggerLabel(clock));
        Assert.Equal("매주 (월,금)", ScheduleFormatter.GetRepeatLabel(clock));

        var countdown = new ScheduleEntry { Condition = Level.Low, Hours = 1, Minutes = 0, Seconds = 0, Repeat = Phase.Complete, MonthlyDay = 31 };
        Assert.Equal("1시간 뒤", ScheduleFormatter.GetTriggerLabel(countdown));
        Assert.Equal("매월 31일", ScheduleFormatter.GetRepeatLabel(countdown));
        Assert.Equal("0초", ScheduleFormatter.FormatDuration(0, 0, 0));
        Assert.Equal("100:00:01", ScheduleFormatter.FormatClock(360001, true));
    }

    [Fact]
    public void SiteLinksRejectNonWebAddresses()
    {
        string accepted;
        Assert.False(SiteLinks.TryNormalizeHttpUrl("file:///C:/Windows/notepad.exe", false, out accepted));
        Assert.True(SiteLinks.TryNormalizeHttpUrl("https://example.org/base", true, out accepted));
        Assert.Equal("https://example.org/base/", accepted);

        var settings = new AppSettings { OfficialSiteBaseUrl = "javascript:alert(1)", CustomSupportUrl = "ftp://example.org/" };
        Assert.Equal(SiteLinks.OfficialSiteUrl + SiteLinks.SupportAnchor, SiteLinks.GetSupportUrl(settings));
    }
}
