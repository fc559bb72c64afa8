using System;
using System.IO;
using System.Reflection;
using System.Text;
using Xunit;

[Collection("ConfigStore")]
public class PeaceTests : IDisposable
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), "pureoff-peace-" + Guid.NewGuid().ToString("N"));

    public PeaceTests()
    {
        Directory.CreateDirectory(folder);
        ConfigStore.ConfigDirectoryOverride = folder;
        ConfigStore.ResetCache();
    }

    public void Dispose()
    {
        ConfigStore.ConfigDirectoryOverride = null;
        ConfigStore.ResetCache();
        Directory.Delete(folder, true);
    }

    private void Write(string name, string text, Encoding encoding)
    {
        File.WriteAllText(Path.Combine(folder, name), text, encoding);
    }

    private void WritePresets()
    {
        Write("시네마_3.peace", "[General]\r\nDevice=스피커\r\n[Configuration]\r\nHotKey=0\r\n", new UTF8Encoding(true));
        Write("일반.peace", "[General]\r\nDevice=스피커\r\n[Configuration]\r\nHotKey=1\r\n", Encoding.Unicode);
        Write("발소리.peace", "[General]\r\nDevice=헤드셋\r\n[Configuration]\r\nHotKey=2\r\n", Encoding.GetEncoding(949));
        Write("단축키없음.peace", "[Configuration]\r\n", Encoding.UTF8);
    }

    [Fact]
    public void PresetsAreListedInKeyOrderWithActiveConfigurationsMarked()
    {
        WritePresets();
        Write("peace.ini", "[General]\r\nOnOff=1\r\nHotkey Combination=^+\r\nSelected Configuration=일반\r\n[Automation Active Always]\r\n1=발소리*\r\n", Encoding.UTF8);

        HotkeySettings config = ConfigStore.LoadConfiguration();
        Assert.True(config.Enabled);
        Assert.Equal(6u, config.IntervalSeconds);
        Assert.Equal(new[] { "일반", "발소리", "시네마_3" }, config.Exclusions.ConvertAll(e => e.Label).ToArray());
        HotkeyEntry cinema = config.Exclusions[2];
        Assert.Equal("시네마", cinema.Target);
        Assert.Equal("Ctrl+Shift+0", cinema.Key);
        Assert.Equal("스피커", cinema.Modifier);
        Assert.Equal("헤드셋", config.Exclusions[1].Modifier);
        Assert.True(config.Exclusions[0].IsMinimized);
        Assert.True(config.Exclusions[1].IsActive);

        Assert.Equal(2, config.Entries.Count);
        Assert.True(config.Entries[0].IsMinimized);
        Assert.Equal("발소리", config.Entries[1].Label);
        Assert.True(config.Entries[1].IsActive);
    }

    [Fact]
    public void AutoStartTurnsTheProgramWindowOff()
    {
        string ini = Path.Combine(folder, "peace.ini");
        Write("peace.ini", "[General]\r\nShow Program Mode=1\r\n", Encoding.UTF8);
        typeof(ConfigStore).GetMethod("EnsureTrayIconStartupFlag", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { ini });
        Assert.Equal("[General]\r\nShow Program Mode=0\r\n", File.ReadAllText(ini));
    }

    [Fact]
    public void SwitchedOffEqualizerHasNoActiveConfiguration()
    {
        WritePresets();
        Write("peace.ini", "[General]\r\nOnOff=0\r\nSelected Configuration=일반\r\n", Encoding.UTF8);
        HotkeySettings config = ConfigStore.LoadConfiguration();
        Assert.False(config.ShowPopup);
        Assert.Empty(config.Entries);
        Assert.Equal(3, config.Exclusions.Count);
    }

    [Fact]
    public void ChangesAreSeenByTheChangeCheckAndTheSignature()
    {
        WritePresets();
        string ini = Path.Combine(folder, "peace.ini");
        Write("peace.ini", "[General]\r\nOnOff=1\r\n", Encoding.UTF8);
        Assert.False(ConfigStore.HasConfigChanged());
        string before = ConfigStore.LoadConfiguration().Serialize();
        Assert.Equal(before, ConfigStore.LoadConfiguration().Serialize());

        Write("peace.ini", "[General]\r\nOnOff=1\r\nMuted=1\r\n", Encoding.UTF8);
        File.SetLastWriteTimeUtc(ini, DateTime.UtcNow.AddMinutes(1));
        Assert.True(ConfigStore.HasConfigChanged());
        before = ConfigStore.LoadConfiguration().Serialize();

        string preset = Path.Combine(folder, "일반.peace");
        Write("일반.peace", "[General]\r\nDevice=헤드셋\r\n[Configuration]\r\nHotKey=1\r\n", Encoding.UTF8);
        File.SetLastWriteTimeUtc(preset, DateTime.UtcNow.AddMinutes(2));
        ConfigStore.ResetCache();
        Assert.NotEqual(before, ConfigStore.LoadConfiguration().Serialize());
    }
}
