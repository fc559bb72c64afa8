using System;
using Xunit;

public class ActionTests
{
    [Fact]
    public void DryRunRecordsTheRequestedAction()
    {
        var executor = new SystemActionExecutor(true);
        TaskRegistration result = executor.Execute(PowerAction.Restart, "p", "a", new AppSettings(), true);
        Assert.True(result.Succeeded);
        Assert.Same(result, Assert.Single(executor.Results));
        Assert.Equal(PowerAction.Restart, result.Task);
        Assert.Contains("unattended=True", result.Message);
    }

    [Theory]
    [InlineData(PowerAction.Cancel, "실행할 대상 경로가 비어 있습니다.")]
    [InlineData(PowerAction.Abort, "종료할 프로그램 이름이 지정되지 않았습니다.")]
    [InlineData(PowerAction.Custom, "다시 실행할 프로그램 경로가 비어 있습니다.")]
    public void ProgramActionsReportAnEmptyTarget(PowerAction task, string message)
    {
        TaskRegistration result = new SystemActionExecutor(false).Execute(task, "  ", string.Empty, null);
        Assert.False(result.Succeeded);
        Assert.Equal(message, result.Message);
    }

    [Fact]
    public void OnlyNotSupportedAndInvalidFunctionMeanNoRtcWake()
    {
        Assert.True(NativeMethods.IsRtcUnsupportedWin32Error(50));
        Assert.True(NativeMethods.IsRtcUnsupportedWin32Error(1));
        Assert.False(NativeMethods.IsRtcUnsupportedWin32Error(5));
    }

    [Fact]
    public void PortableCopiesGetTheirOwnProfileKey()
    {
        string saved = SettingsStore.SettingsPathOverride;
        try
        {
            SettingsStore.SettingsPathOverride = @"C:\Tools\PureOff\settings.json";
            string first = NativeMethods.GetSessionProfileKey();
            SettingsStore.SettingsPathOverride = @"c:\tools\pureoff\SETTINGS.json";
            Assert.Equal(first, NativeMethods.GetSessionProfileKey());
            SettingsStore.SettingsPathOverride = @"D:\Other\settings.json";
            Assert.NotEqual(first, NativeMethods.GetSessionProfileKey());
            Assert.NotEqual("Default", first);
        }
        finally { SettingsStore.SettingsPathOverride = saved; }
    }
}
