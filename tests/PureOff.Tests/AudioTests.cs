using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

public class AudioTests
{
    private const string SpeakerId = "{0.0.0.00000000}.{11111111-1111-1111-1111-111111111111}";
    private const string HeadsetId = "{0.0.0.00000000}.{22222222-2222-2222-2222-222222222222}";
    private const string MonitorId = "{0.0.0.00000000}.{33333333-3333-3333-3333-333333333333}";

    private static List<CacheItem> Outputs()
    {
        return new List<CacheItem> {
            new CacheItem { Id = MonitorId, Name = "LG ULTRAGEAR(NVIDIA High Definition Audio)" },
            new CacheItem { Id = SpeakerId, Name = "스피커(Realtek(R) Audio)" },
            new CacheItem { Id = HeadsetId, Name = "헤드폰(MCHOSE Headset)" }
        };
    }

    [Fact]
    public void DeviceIdsAreNormalizedAndAnythingElseIsRejected()
    {
        Assert.Equal(SpeakerId, AudioRouteResolver.NormalizeDeviceId("  \"{0.0.0.00000000}.{11111111-1111-1111-1111-111111111111}\" "));
        Assert.Equal("{0.0.1.00000000}.{abcdefab-1111-1111-1111-111111111111}", AudioRouteResolver.NormalizeDeviceId("{0.0.1.00000000}.{ABCDEFAB-1111-1111-1111-111111111111}"));
        Assert.Equal(SpeakerId, AudioRouteResolver.NormalizeDeviceId("11111111-1111-1111-1111-111111111111"));
        Assert.Equal(string.Empty, AudioRouteResolver.NormalizeDeviceId("{0.0.2.00000000}.{11111111-1111-1111-1111-111111111111}"));
        Assert.Equal(string.Empty, AudioRouteResolver.NormalizeDeviceId(@"..\..\SOFTWARE\Evil"));
        Assert.Equal(string.Empty, AudioRouteResolver.NormalizeDeviceId(null));
    }

    [Fact]
    public void DevicesResolveBySavedIdThenKeywordAndHeadsetIsNeverTheSpeaker()
    {
        var settings = new AppSettings();
        var inputs = new List<CacheItem> { new CacheItem { Id = "{0.0.1.00000000}.{44444444-4444-4444-4444-444444444444}", Name = "마이크(MCHOSE Headset)" } };
        CacheItem speaker, headset, microphone;
        AudioRouteResolver.ResolveDevices(settings, Outputs(), inputs, out speaker, out headset, out microphone);
        Assert.Equal(SpeakerId, speaker.Id);
        Assert.Equal(HeadsetId, headset.Id);
        Assert.Same(inputs[0], microphone);

        settings.SpeakerDeviceId = HeadsetId;
        settings.HeadsetDeviceId = string.Empty;
        settings.HeadsetDeviceKeyword = "Headset;Realtek";
        AudioRouteResolver.ResolveDevices(settings, Outputs(), null, out speaker, out headset, out microphone);
        Assert.Equal(HeadsetId, speaker.Id);
        Assert.Equal(SpeakerId, headset.Id);
        Assert.Null(microphone);

        Assert.Null(AudioRouteResolver.ResolveMicrophone(null, inputs, settings));
        settings.HeadsetMicDeviceId = "{0.0.1.00000000}.{55555555-5555-5555-5555-555555555555}";
        var savedMic = new CacheItem { Id = settings.HeadsetMicDeviceId, Name = "USB Mic" };
        inputs.Add(savedMic);
        Assert.Same(savedMic, AudioRouteResolver.ResolveMicrophone(headset, inputs, settings));
    }

    [Fact]
    public void KeywordsAndMonitorAudioAreReadFromTheName()
    {
        Assert.Equal("Realtek(R) Audio", AudioRouteResolver.GetDeviceKeyword(new CacheItem { Name = " 스피커(Realtek(R) Audio) " }));
        Assert.Equal("USB Speaker", AudioRouteResolver.GetDeviceKeyword(new CacheItem { Name = "USB Speaker" }));
        Assert.Equal(string.Empty, AudioRouteResolver.GetDeviceKeyword(null));
        Assert.True(AudioRouteResolver.IsMonitorAudio(Outputs()[0].Name));
        Assert.True(AudioRouteResolver.IsMonitorAudio("DELL U2720Q(디스플레이 오디오)"));
        Assert.False(AudioRouteResolver.IsMonitorAudio(Outputs()[1].Name));
    }

    [Fact]
    public void RouteKindFollowsTheDefaultOutput()
    {
        List<CacheItem> outputs = Outputs();
        CacheItem speaker = outputs[1], headset = outputs[2];
        bool unconfirmed;
        Assert.Equal(SplitMode.Join, AudioRouteResolver.ResolveRouteKind(HeadsetId, speaker, headset, SplitMode.Split, out unconfirmed));
        Assert.False(unconfirmed);
        Assert.Equal(SplitMode.Merge, AudioRouteResolver.ResolveRouteKind(SpeakerId, speaker, headset, SplitMode.Merge, out unconfirmed));
        Assert.Equal(SplitMode.Split, AudioRouteResolver.ResolveRouteKind(SpeakerId, speaker, headset, SplitMode.Join, out unconfirmed));
        Assert.False(unconfirmed);
        Assert.Equal(SplitMode.Merge, AudioRouteResolver.ResolveRouteKind(MonitorId, speaker, headset, SplitMode.Merge, out unconfirmed));
        Assert.True(unconfirmed);
        Assert.Equal(SplitMode.Join, AudioRouteResolver.ResolveRouteKind(MonitorId, speaker, speaker, SplitMode.Join, out unconfirmed));
        Assert.False(unconfirmed);

        var split = new CacheKey { DevicesFound = true, Mode = SplitMode.Split };
        var join = new CacheKey { DevicesFound = true, Mode = SplitMode.Join };
        Assert.NotEqual(split.ToKey(), join.ToKey());
    }

    [Fact]
    public void SettingsFromAnotherPcNeedDevicesChosenAgain()
    {
        var settings = new AppSettings();
        Assert.False(EqualizerApoSetup.NeedsDeviceRebind(settings));
        settings.BoundMachineName = Environment.MachineName.ToLowerInvariant();
        Assert.False(EqualizerApoSetup.NeedsDeviceRebind(settings));
        settings.BoundMachineName = "OTHER-PC-" + Environment.MachineName;
        Assert.True(EqualizerApoSetup.NeedsDeviceRebind(settings));
    }

    [Fact]
    public void DeviceSelectionIsStoredAndSaved()
    {
        string path = Path.Combine(Path.GetTempPath(), "pureoff-audio-" + Guid.NewGuid().ToString("N") + ".json");
        try
        {
            var settings = new AppSettings { BoundMachineName = "OTHER-PC" };
            List<CacheItem> outputs = Outputs();
            OptionsHolder result = EqualizerApoSetup.ApplyDeviceSelection(settings, outputs[1], outputs[2], true, true, path, true);
            Assert.True(result.Succeeded);
            AppSettings saved = SettingsStore.Load(path);
            Assert.Equal(SpeakerId, saved.SpeakerDeviceId);
            Assert.Equal(HeadsetId, saved.HeadsetDeviceId);
            Assert.Equal("Realtek(R) Audio", saved.SpeakerDeviceKeyword);
            Assert.Equal("MCHOSE Headset", saved.HeadsetDeviceKeyword);
            Assert.True(saved.RunAtWindowsStartup);
            Assert.False(EqualizerApoSetup.NeedsDeviceRebind(saved));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void PresetsAreMappedToTheirDevices()
    {
        string folder = Path.Combine(Path.GetTempPath(), "pureoff-map-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            File.WriteAllText(Path.Combine(folder, "일반.peace"), "[General]\r\nDevice=예전 장치\r\n[Configuration]\r\nHotKey=1\r\n", Encoding.Unicode);
            File.WriteAllText(Path.Combine(folder, "발소리.peace"), "[Configuration]\r\nHotKey=2\r\n", new UTF8Encoding(false));
            File.WriteAllText(Path.Combine(folder, "기타.peace"), "[Configuration]\r\nHotKey=5\r\n", new UTF8Encoding(false));
            List<CacheItem> outputs = Outputs();
            EqualizerApoSetup.MapPresetsToDevices(folder, outputs[1], outputs[2]);

            string normal = File.ReadAllText(Path.Combine(folder, "일반.peace"));
            Assert.Contains("Device=스피커(Realtek(R) Audio)", normal);
            Assert.DoesNotContain("예전 장치", normal);
            Assert.Equal(0xFF, File.ReadAllBytes(Path.Combine(folder, "일반.peace"))[0]);
            Assert.StartsWith("[General]\r\nDevice=헤드폰(MCHOSE Headset)", File.ReadAllText(Path.Combine(folder, "발소리.peace")));
            Assert.DoesNotContain("Device=", File.ReadAllText(Path.Combine(folder, "기타.peace")));
        }
        finally { Directory.Delete(folder, true); }
    }
}
