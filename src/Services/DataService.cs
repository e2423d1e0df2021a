/*
 * Keeps presets and app settings as indented JSON in an Evnoro folder under local application
 * data, and copies both files to and from timestamped backup folders. Loads fall back to defaults
 * when a file is missing, fails to parse or yields null; a file that fails to read or parse is
 * first copied aside.
 */
using Newtonsoft.Json;
using Evnoro.Models;

namespace Evnoro.Services;

public class DataService
{
    private static readonly string AppDataPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evnoro");
    private static readonly string PresetsFile = Path.Combine(AppDataPath, "presets.json");
    private static readonly string SettingsFile = Path.Combine(AppDataPath, "settings.json");

    /// <summary>
    /// Creates the data folder up front so later saves have somewhere to write.
    /// </summary>
    public DataService()
    {
        Directory.CreateDirectory(AppDataPath);
    }

    /// <summary>
    /// Defaults to a list holding one new preset.
    /// </summary>
    public List<SchedulePreset> LoadPresets()
        => LoadJson(PresetsFile, () => new List<SchedulePreset> { new SchedulePreset() });

    public void SavePresets(List<SchedulePreset> presets)
    {
        var json = JsonConvert.SerializeObject(presets, Formatting.Indented);
        File.WriteAllText(PresetsFile, json);
    }

    public AppSettings LoadSettings()
        => LoadJson(SettingsFile, () => new AppSettings());

    public void SaveSettings(AppSettings settings)
    {
        var json = JsonConvert.SerializeObject(settings, Formatting.Indented);
        File.WriteAllText(SettingsFile, json);
    }

    public string ExportBackup(string targetPath)
    {
        // The folder name carries a second-resolution timestamp, giving each export its own
        // folder.
        var backupDir = Path.Combine(targetPath, $"evnoro_backup_{DateTime.Now:yyyyMMdd_HHmmss}");
        Directory.CreateDirectory(backupDir);

        if (File.Exists(PresetsFile))
            File.Copy(PresetsFile, Path.Combine(backupDir, "presets.json"));
        if (File.Exists(SettingsFile))
            File.Copy(SettingsFile, Path.Combine(backupDir, "settings.json"));

        return backupDir;
    }

    public void ImportBackup(string backupDir)
    {
        var presetsPath = Path.Combine(backupDir, "presets.json");
        var settingsPath = Path.Combine(backupDir, "settings.json");

        // Only files present in the backup are restored, overwriting the current ones; a missing
        // file leaves the current one in place.
        if (File.Exists(presetsPath))
            File.Copy(presetsPath, PresetsFile, true);
        if (File.Exists(settingsPath))
            File.Copy(settingsPath, SettingsFile, true);
    }

    private static T LoadJson<T>(string filePath, Func<T> fallbackFactory)
    {
        if (!File.Exists(filePath)) return fallbackFactory();
        try
        {
            var json = File.ReadAllText(filePath);
            return JsonConvert.DeserializeObject<T>(json) ?? fallbackFactory();
        }
        catch
        {
            BackupBrokenFile(filePath);
            return fallbackFactory();
        }
    }

    private static void BackupBrokenFile(string filePath)
    {
        try
        {
            // The copy gets a .broken plus timestamp suffix; any failure here is ignored so
            // loading still returns defaults.
            var backup = filePath + ".broken." + DateTime.Now.ToString("yyyyMMdd_HHmmss");
            File.Copy(filePath, backup, true);
        }
        catch { }
    }
}
