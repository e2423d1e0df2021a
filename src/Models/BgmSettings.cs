/*
 * Background-music settings for two sources: a folder with time windows and a play order, or a
 * list of radio stations. Volume defaults to 50, and the feature starts disabled.
 */
namespace Evnoro.Models;

public class BgmSettings
{
    public string? FolderPath { get; set; }
    public List<BgmTimeRange> TimeRanges { get; set; } = new();
    public BgmPlayMode PlayMode { get; set; }
    public BgmSourceMode SourceMode { get; set; } = BgmSourceMode.Folder;
    public int Volume { get; set; } = 50;
    public bool Enabled { get; set; } = false;

    // 인터넷 라디오 설정
    public List<RadioStation> RadioStations { get; set; } = new();
    /// <summary>
    /// -1 means no station is chosen.
    /// </summary>
    public int SelectedRadioIndex { get; set; } = -1;  // 목록에서 선택한 방송국
}
