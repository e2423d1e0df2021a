/*
 * Edits background-music settings in a modal dialog. The constructor copies the incoming
 * BgmSettings into controls and two observable lists. The handlers switch between folder and radio
 * sources, pick a folder, and add or remove stations and time ranges. Save builds a new
 * BgmSettings into Result and closes the window with a true DialogResult. The _sourceMode field
 * and the two collections carry the edited state between handlers, and TxtFolder.Text holds the
 * folder path, with a placeholder text standing for no folder.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Evnoro.Models;

namespace Evnoro.Views;

public partial class BgmSettingsWindow : Window
{
    /// <summary>
    /// Assigned only in BtnSave_Click; on Cancel or any other close it stays null despite the
    /// non-nullable type.
    /// </summary>
    public BgmSettings Result { get; private set; } = null!;

    /// <summary>
    /// These are bound as ItemsSource, so adding or removing here updates the lists on screen
    /// directly; Save copies them with ToList.
    /// </summary>
    private readonly ObservableCollection<BgmTimeRange> _ranges = new();
    private readonly ObservableCollection<RadioStation> _stations = new();
    private BgmSourceMode _sourceMode;
    /// <summary>
    /// No control edits the volume; the incoming value is kept and written back unchanged on Save.
    /// </summary>
    private int _savedVolume = 50;

    public BgmSettingsWindow(BgmSettings current)
    {
        InitializeComponent();

        ChkEnabled.IsChecked = current.Enabled;
        // A null path shows the placeholder text, which BrowseFolder, UpdateFileCount and Save
        // compare against to mean no folder.
        TxtFolder.Text       = current.FolderPath ?? "(선택 안 됨)";
        // The combo box index and BgmPlayMode are cast into each other here and in Save, so the
        // items must follow the enum's order.
        CmbPlayMode.SelectedIndex = (int)current.PlayMode;
        _savedVolume         = current.Volume;

        foreach (var r in current.TimeRanges)
            _ranges.Add(r);
        TimeRangeList.ItemsSource = _ranges;

        foreach (var s in current.RadioStations)
            _stations.Add(s);
        RadioList.ItemsSource = _stations;

        _sourceMode = current.SourceMode;
        UpdateSourceModeUI();

        // An out-of-range index, such as -1, leaves the radio list with no selection.
        if (current.SelectedRadioIndex >= 0 && current.SelectedRadioIndex < _stations.Count)
            RadioList.SelectedIndex = current.SelectedRadioIndex;

        UpdateFileCount();
    }

    // ── 재생 출처 전환 ────────────────────────────────
    private void ModeFolder_Click(object sender, MouseButtonEventArgs e)
    {
        _sourceMode = BgmSourceMode.Folder;
        UpdateSourceModeUI();
    }

    private void ModeRadio_Click(object sender, MouseButtonEventArgs e)
    {
        _sourceMode = BgmSourceMode.Radio;
        UpdateSourceModeUI();
    }

    /// <summary>
    /// Repaints both mode buttons and the radio label with newly created brushes, giving the active
    /// mode the 79,70,229 fill, and shows only that mode's panel.
    /// </summary>
    private void UpdateSourceModeUI()
    {
        if (_sourceMode == BgmSourceMode.Folder)
        {
            BtnModeFolder.Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(79, 70, 229));
            BtnModeRadio.Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(243, 244, 246));
            TxtRadioLabel.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(107, 114, 128));
            PanelFolder.Visibility = Visibility.Visible;
            PanelRadio.Visibility  = Visibility.Collapsed;
        }
        else
        {
            BtnModeFolder.Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(243, 244, 246));
            BtnModeRadio.Background  = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(79, 70, 229));
            TxtRadioLabel.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Colors.White);
            PanelFolder.Visibility = Visibility.Collapsed;
            PanelRadio.Visibility  = Visibility.Visible;
        }
    }

    // ── 폴더 브라우저 ─────────────────────────────────
    private void FolderArea_Click(object sender, MouseButtonEventArgs e) => BrowseFolder();

    /// <summary>
    /// Uses a file dialog as a folder picker: the user picks any file, and the folder that contains
    /// it becomes the BGM folder.
    /// </summary>
    private void BrowseFolder()
    {
        // 폴더 선택: OpenFileDialog 를 폴더 선택 모드로 활용
        var dlg = new System.Windows.Forms.OpenFileDialog
        {
            Title        = "BGM 음악 폴더를 선택하세요 (아무 파일을 선택하면 해당 폴더가 지정됩니다)",
            Filter       = "오디오 파일|*.mp3;*.wav;*.wma|모든 파일|*.*",
            CheckFileExists = true
        };

        var current = TxtFolder.Text;
        // The dialog starts in the current folder only when one is set and still exists.
        if (!string.IsNullOrEmpty(current) && current != "(선택 안 됨)" &&
            System.IO.Directory.Exists(current))
            dlg.InitialDirectory = current;

        if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            var folder = System.IO.Path.GetDirectoryName(dlg.FileName);
            // If no directory can be taken from the chosen file name, the current folder is kept.
            if (!string.IsNullOrEmpty(folder))
            {
                TxtFolder.Text = folder;
                UpdateFileCount();
            }
        }
    }

    /// <summary>
    /// Lists only the .mp3, .wav and .wma files directly inside the folder, matching extensions
    /// case-insensitively, and sorts them by file name. A missing or placeholder folder clears and
    /// hides the list.
    /// </summary>
    private void UpdateFileCount()
    {
        var folder = TxtFolder.Text;
        if (string.IsNullOrEmpty(folder) || folder == "(선택 안 됨)" ||
            !Directory.Exists(folder))
        {
            TxtFileCount.Text = "클릭하여 폴더를 선택하세요";
            FileListBox.ItemsSource = null;
            FileListBox.Visibility  = Visibility.Collapsed;
            return;
        }

        var files = Directory
            .GetFiles(folder)
            .Where(f => f.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase) ||
                        f.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) ||
                        f.EndsWith(".wma", StringComparison.OrdinalIgnoreCase))
            .Select(Path.GetFileName)
            .OrderBy(f => f)
            .ToList();

        TxtFileCount.Text       = $"오디오 파일 {files.Count}개 발견";
        FileListBox.ItemsSource = files;
        FileListBox.Visibility  = files.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // ── 라디오 채널 추가/삭제 ─────────────────────────
    private void BtnAddRadio_Click(object sender, RoutedEventArgs e)
    {
        var name = TxtRadioName.Text?.Trim();
        var url  = TxtRadioUrl.Text?.Trim();

        // Input made only of spaces counts as empty after trimming; duplicate names or URLs are
        // accepted.
        if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(url))
        {
            MessageBox.Show("이름과 URL을 입력하세요.", "입력 오류");
            return;
        }

        _stations.Add(new RadioStation { Name = name, Url = url });
        TxtRadioName.Text = "";
        TxtRadioUrl.Text  = "";
    }

    private void BtnRemoveRadio_Click(object sender, RoutedEventArgs e)
    {
        // Each row's remove button carries its item in Tag, which is how the row to delete is
        // found.
        if (sender is FrameworkElement el && el.Tag is RadioStation station)
            _stations.Remove(station);
    }

    // ── 재생 시간 추가/삭제 ───────────────────────────
    private void BtnAddRange_Click(object sender, RoutedEventArgs e)
    {
        // Typing is limited to digits, but an empty box still fails TryParse and shows the error.
        if (!int.TryParse(TxtStartH.Text, out var sh) ||
            !int.TryParse(TxtStartM.Text, out var sm) ||
            !int.TryParse(TxtEndH.Text,   out var eh) ||
            !int.TryParse(TxtEndM.Text,   out var em))
        {
            MessageBox.Show("시간을 올바르게 입력하세요.", "입력 오류");
            return;
        }

        // Out-of-range values are clamped rather than rejected, so 25:75 becomes 23:59; seconds
        // are always zero.
        var start = new TimeSpan(Math.Clamp(sh, 0, 23), Math.Clamp(sm, 0, 59), 0);
        var end   = new TimeSpan(Math.Clamp(eh, 0, 23), Math.Clamp(em, 0, 59), 0);

        // A range must end later on the same day, so a span over midnight such as 22:00–02:00
        // cannot be entered.
        if (start >= end)
        {
            MessageBox.Show("종료 시간이 시작 시간보다 늦어야 합니다.", "입력 오류");
            return;
        }

        // 중복 체크
        foreach (var existing in _ranges)
        {
            // Ranges are half-open: 09:00–10:00 and 10:00–11:00 do not overlap because 10:00 <
            // 10:00 is false, but 09:30–10:30 does overlap 09:00–10:00.
            if (start < existing.End && end > existing.Start)
            {
                MessageBox.Show($"기존 시간대 ({existing.Display})와 겹칩니다.", "입력 오류");
                return;
            }
        }

        // New ranges are appended in the order they are entered, not sorted.
        _ranges.Add(new BgmTimeRange { Start = start, End = end });
    }

    private void BtnRemoveRange_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement el && el.Tag is BgmTimeRange range)
            _ranges.Remove(range);
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        Result = new BgmSettings
        {
            Enabled           = ChkEnabled.IsChecked ?? false,
            SourceMode        = _sourceMode,
            FolderPath        = TxtFolder.Text == "(선택 안 됨)" ? null : TxtFolder.Text,
            PlayMode          = (BgmPlayMode)CmbPlayMode.SelectedIndex,
            Volume            = _savedVolume,
            TimeRanges        = _ranges.ToList(),
            RadioStations     = _stations.ToList(),
            SelectedRadioIndex = RadioList.SelectedIndex
        };
        // Setting DialogResult closes the modal window and makes ShowDialog return true.
        DialogResult = true;
    }

    private void NumericOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Any input chunk that contains a non-digit character is marked handled and so discarded.
        e.Handled = !e.Text.All(char.IsDigit);
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
