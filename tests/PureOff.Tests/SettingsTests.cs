using System;
using System.IO;
using Xunit;

public class SettingsTests : IDisposable
{
    /// <summary>
    /// A unique folder per instance keeps parallel tests from sharing files; Dispose removes it
    /// after each test.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "pureoff-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    [Fact]
    public void SavedSettingsLoadBackAndAreClamped()
    {
        // The folder is not created here, so Save must create it.
        string path = Path.Combine(folder, "settings.json");
        var settings = new AppSettings();
        settings.ConfirmTimeoutSeconds = 45;
        settings.WindowOpacityPercent = 5;
        settings.Schedules.Add(new ScheduleEntry { Task = PowerAction.Restart, Condition = Level.Medium, Hours = 23, Minutes = 5 });
        SettingsStore.Save(settings, path);

        AppSettings loaded = SettingsStore.Load(path);
        Assert.Equal(45, loaded.ConfirmTimeoutSeconds);
        // An opacity of 5 percent comes back raised to 25.
        Assert.Equal(25, loaded.WindowOpacityPercent);
        Assert.Single(loaded.Schedules);
        Assert.Equal(PowerAction.Restart, loaded.Schedules[0].Task);
        Assert.Equal(23, loaded.Schedules[0].Hours);
    }

    [Fact]
    public void UnreadableFileGivesDefaults()
    {
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, "settings.json");
        File.WriteAllText(path, "{ not json");
        AppSettings loaded = SettingsStore.Load(path);
        Assert.Equal(new AppSettings().ConfirmTimeoutSeconds, loaded.ConfirmTimeoutSeconds);
        Assert.Empty(loaded.Schedules);
        // Saving over an unreadable file keeps its old content in a .bak file beside it.
        SettingsStore.Save(loaded, path);
        Assert.Equal("{ not json", File.ReadAllText(path + ".bak"));
    }

    [Fact]
    public void PasswordLockVerifiesAndUnlocks()
    {
        var settings = new AppSettings();
        // A non-ASCII password checks that hashing and verification agree on the text encoding.
        SettingsStore.SetPassword(settings, "비밀1234");
        Assert.True(settings.IsPasswordLocked);
        Assert.True(SettingsStore.VerifyPassword(settings, "비밀1234"));
        Assert.False(SettingsStore.VerifyPassword(settings, "비밀1235"));
        SettingsStore.RemovePassword(settings);
        Assert.True(SettingsStore.VerifyPassword(settings, "아무거나"));
    }
}
