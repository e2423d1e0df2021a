/*
 * Checks DataService against its files on disk: presets and settings written by one call are read
 * back by the next, a missing or unreadable presets file gives a single default preset, and an
 * exported backup restores the data that was later overwritten. Each test creates its own
 * DataService on the same data folder.
 */
using Evnoro.Models;
using Evnoro.Services;

namespace Evnoro.Tests;

public class DataServiceTests
{
    [Fact]
    public void SavedPresetsAndSettingsAreReadBack()
    {
        var data = new DataService();
        // CustomDays with two days checks that the day list survives the save, and that it comes
        // back in the same order.
        var item = new ScheduleItem
        {
            Name = "점심시간",
            Time = new TimeSpan(12, 30, 0),
            EventType = EventType.ChimeThenTts,
            TtsText = "점심시간입니다.",
            Repeat = RepeatMode.CustomDays,
            Days = { DayOfWeek.Monday, DayOfWeek.Friday }
        };
        var preset = new SchedulePreset { Name = "시험 기간", Items = { item } };
        data.SavePresets(new List<SchedulePreset> { preset });
        // The settings use a non-default BGM source and a weekly map entry, so nested objects and
        // the dictionary are both read back.
        data.SaveSettings(new AppSettings
        {
            Volume = 35,
            ActivePresetId = preset.Id,
            Bgm = { SourceMode = BgmSourceMode.Radio, SelectedRadioIndex = 1 },
            WeeklyPresetMap = { ["Monday"] = preset.Id }
        });

        var presets = data.LoadPresets();
        var settings = data.LoadSettings();

        var loaded = Assert.Single(Assert.Single(presets).Items);
        Assert.Equal("시험 기간", presets[0].Name);
        Assert.Equal((item.Id, item.Time, item.EventType, item.TtsText), (loaded.Id, loaded.Time, loaded.EventType, loaded.TtsText));
        Assert.Equal(new[] { DayOfWeek.Monday, DayOfWeek.Friday }, loaded.Days);
        Assert.Equal(35, settings.Volume);
        Assert.Equal(preset.Id, settings.ActivePresetId);
        Assert.Equal(BgmSourceMode.Radio, settings.Bgm.SourceMode);
        Assert.Equal(preset.Id, settings.WeeklyPresetMap["Monday"]);
    }

    /// <summary>
    /// The tests assume DataService keeps its presets in this file under TestData.AppDataPath.
    /// </summary>
    private static string PresetsFile => Path.Combine(TestData.AppDataPath, "presets.json");

    [Fact]
    public void MissingOrBrokenPresetsGiveOneDefaultPresetAndKeepTheBrokenFile()
    {
        var data = new DataService();
        // With no file at all, loading gives a single default preset.
        File.Delete(PresetsFile);
        Assert.Equal("기본 시간표", Assert.Single(data.LoadPresets()).Name);

        // An unreadable file also gives one preset, and its exact content is kept in a file whose
        // name starts with presets.json.broken.
        File.WriteAllText(PresetsFile, "[{ not json");
        Assert.Single(data.LoadPresets());
        var broken = Assert.Single(Directory.GetFiles(TestData.AppDataPath, "presets.json.broken.*"));
        Assert.Equal("[{ not json", File.ReadAllText(broken));
        // Deleted so that a later run still finds exactly one broken file.
        File.Delete(broken);
    }

    [Fact]
    public void ImportBackupBringsBackWhatWasExported()
    {
        var data = new DataService();
        data.SavePresets(new List<SchedulePreset> { new() { Name = "백업한 시간표" } });
        data.SaveSettings(new AppSettings { Volume = 20 });
        // The backup folder created under the temporary folder is returned and used for the
        // import.
        var backupDir = data.ExportBackup(TestData.TempFolder());

        // The data is overwritten after the export so the import has something to undo.
        data.SavePresets(new List<SchedulePreset> { new() { Name = "나중 시간표" } });
        data.SaveSettings(new AppSettings { Volume = 90 });
        data.ImportBackup(backupDir);

        Assert.Equal("백업한 시간표", Assert.Single(data.LoadPresets()).Name);
        Assert.Equal(20, data.LoadSettings().Volume);
    }
}
