/*
 * Settings object with defaults: output device, volume (80), tray and startup flags, nested
 * background-music and speech settings, first-run and license fields, and weekly-schedule switches
 * with a string-to-string map.
 */
namespace Evnoro.Models;

public class AppSettings
{
    public string? OutputDeviceId { get; set; }
    public int Volume { get; set; } = 80;
    public bool MinimizeToTray { get; set; } = true;
    public bool AutoStart { get; set; } = false;
    public string ActivePresetId { get; set; } = "";
    public BgmSettings Bgm { get; set; } = new();
    public TtsSettings Tts { get; set; } = new();
    public bool FirstRunCompleted { get; set; } = false;
    public string? LicenseKey { get; set; }
    public string? MachineId { get; set; }
    public bool WeeklyScheduleEnabled { get; set; } = false;
    public bool HolidaySkipEnabled { get; set; } = false;
    public Dictionary<string, string> WeeklyPresetMap { get; set; } = new();
}
