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
        Assert.Equal(6u, config.HotkeyModifiers);
        Assert.Equal(new[] { "일반", "발소리", "시네마_3" }, config.HotkeyPresets.ConvertAll(e => e.PresetName).ToArray());
        HotkeyEntry cinema = config.HotkeyPresets[2];
        Assert.Equal("시네마", cinema.DisplayName);
        Assert.Equal("Ctrl+Shift+0", cinema.HotkeyText);
        Assert.Equal("스피커", cinema.Device);
        Assert.Equal("헤드셋", config.HotkeyPresets[1].Device);
        Assert.True(config.HotkeyPresets[0].IsSelected);
        Assert.True(config.HotkeyPresets[1].AlwaysActive);

        Assert.Equal(2, config.ActiveConfigurations.Count);
        Assert.True(config.ActiveConfigurations[0].IsSelected);
        Assert.Equal("발소리", config.ActiveConfigurations[1].PresetName);
        Assert.True(config.ActiveConfigurations[1].AlwaysActive);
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
        Assert.False(config.EqualizerOn);
        Assert.Empty(config.ActiveConfigurations);
        Assert.Equal(3, config.HotkeyPresets.Count);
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
