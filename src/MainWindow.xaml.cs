/*
 * Runs the main window of a scheduled broadcast program: it builds the audio, background-music and
 * radio players, the PlaybackManager over them and the two schedulers, then loads settings and
 * presets from DataService. Today's preset is chosen by holiday and weekday rules and its items
 * are handed to SchedulerService. A one-second DispatcherTimer ticks BgmScheduler, rebuilds the
 * schedule when the date rolls over and refreshes the status texts. Preset and item edits all end
 * in SavePresetsAndApply, which saves, re-sorts the list and reapplies today's schedule. _settings
 * and _presets are shared by every handler and are replaced as a whole on backup restore. Closing
 * only hides the window to the tray unless RealClose set _reallyClosing; OnClosed stops and
 * disposes the services.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using Evnoro.Models;
using Evnoro.Services;
using Evnoro.Views;

namespace Evnoro;

public partial class MainWindow : Window
{
    private readonly DataService _data = new();
    private readonly LogService _log = new();
    private readonly AudioService _audio = new();
    private readonly BgmPlayer _bgm = new();
    private readonly RadioPlayer _radio = new();
    private readonly PlaybackManager _playback;
    private readonly BgmScheduler _bgmScheduler;
    private readonly SchedulerService _scheduler;
    /// <summary>
    /// Drives the BGM scheduler, the date-rollover check and the status refresh once per second on
    /// the UI thread.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly System.Windows.Forms.NotifyIcon _tray;
    private AppSettings _settings;
    private List<SchedulePreset> _presets;
    /// <summary>
    /// Set only by RealClose; while false and MinimizeToTray is on, OnClosing hides the window
    /// instead of closing it.
    /// </summary>
    private bool _reallyClosing;
    /// <summary>
    /// True while LoadPresetList rebinds the combo box, so the SelectionChanged that rebinding
    /// raises does not save settings or reapply the schedule.
    /// </summary>
    private bool _loadingPresets;
    /// <summary>
    /// The date the current schedule was built for; the timer compares it with DateTime.Today to
    /// notice midnight.
    /// </summary>
    private DateTime _scheduleDate;

    public MainWindow()
    {
        InitializeComponent();

        // The playback manager needs the players and log that are created in the field
        // initialisers, so it is built here rather than inline; the radio is attached separately
        // through SetRadio.
        _playback = new PlaybackManager(_audio, _bgm, _log);
        _playback.SetRadio(_radio);
        _bgmScheduler = new BgmScheduler(_bgm, _radio, _log);
        _scheduler = new SchedulerService(_playback);

        // Settings and presets must be loaded before ApplySettings, which repairs the active
        // preset id that ActivePreset depends on.
        _settings = _data.LoadSettings();
        _presets = _data.LoadPresets();
        ApplySettings();

        LstLog.ItemsSource = _log.Entries;
        _playback.StateChanged += _ => UpdateStatus();
        _bgm.TrackChanged += UpdateNowPlaying;
        _scheduler.AlertTriggered += item => TxtLastAlert.Text = $"{item.TimeDisplay} {item.Name}";
        // Marshalled through BeginInvoke so the handler still works when the event is raised off
        // the UI thread.
        _audio.TtsStatusChanged += result => Dispatcher.BeginInvoke(() => TxtTtsStatus.Text = result.UiMessage);

        _tray = CreateTrayIcon();

        // The preset list and today's schedule are set up before the scheduler starts, so it never
        // runs with an empty or stale item list.
        LoadPresetList();
        ApplyTodaySchedule();
        _scheduler.Start();
        _timer.Tick += (_, _) =>
        {
            _bgmScheduler.Tick();
            // For example, if the program runs past midnight from Sunday into Monday, the first
            // tick after 00:00 sees a new date and loads Monday's preset.
            if (DateTime.Today != _scheduleDate) ApplyTodaySchedule();
            UpdateStatus();
        };
        _timer.Start();
        UpdateStatus();
        _log.Info("프로그램 시작");

        Loaded += (_, _) =>
        {
            // Started without awaiting so the window shows at once; their results only reach the
            // log, a dialog or the update status text.
            _ = CheckLicenseAsync();
            _ = CheckForUpdateAsync();
            WarmupVoiceCache();
        };
    }

    /// <summary>
    /// First throws when no preset has the active id, so every path that changes _presets or
    /// ActivePresetId keeps a match: ApplySettings repairs it and preset deletion reassigns it.
    /// </summary>
    private SchedulePreset ActivePreset => _presets.First(p => p.Id == _settings.ActivePresetId);

    /// <summary>
    /// Applies the loaded settings to the players, as at start.
    /// </summary>
    private void ApplySettings()
    {
        // Guarantees at least one preset and an active id that exists, which makes ActivePreset
        // safe; this also runs again after a backup restore.
        if (_presets.Count == 0) _presets.Add(new SchedulePreset());
        if (!_presets.Any(p => p.Id == _settings.ActivePresetId))
            _settings.ActivePresetId = _presets[0].Id;

        _audio.ApplySettings(_settings);
        ApplyOutputDevice();
        // The stored volume is 0 to 100 and the audio service takes a fraction, so 35 becomes
        // 0.35f.
        _audio.Volume = _settings.Volume / 100f;
        _bgmScheduler.UpdateSettings(_settings.Bgm);
        SldVolume.Value = _settings.Volume;
        SldBgmVolume.Value = _settings.Bgm.Volume;
    }

    private void ApplyOutputDevice()
    {
        // A stored id that is missing or not a whole number, such as an empty string, becomes -1;
        // "2" becomes 2. The same number goes to all three players.
        var device = int.TryParse(_settings.OutputDeviceId, out var number) ? number : -1;
        _audio.SetOutputDevice(device);
        _bgm.SetOutputDevice(device);
        _radio.SetOutputDevice(device);
    }

    /// <summary>
    /// Holidays first (their own preset, or none to skip the day), then the week day's preset, then the active
    /// preset; a mapped id that names no preset falls back to the active one.
    /// </summary>
    private void ApplyTodaySchedule()
    {
        var today = DateTime.Today;
        // Recorded before any early return, so a skipped holiday also counts as handled for the
        // day and is not re-evaluated every tick.
        _scheduleDate = today;
        string? mappedId = null;

        // On a holiday with skipping on, the weekly map's weekday entry is never consulted, even
        // when the weekly schedule is enabled; only a "Holiday" entry can bring a preset back.
        if (_settings.HolidaySkipEnabled && HolidayService.IsHoliday(today))
        {
            if (!_settings.WeeklyPresetMap.TryGetValue("Holiday", out mappedId))
            {
                // An empty list is pushed rather than leaving the previous one, so the items
                // loaded for the day before do not fire on the holiday.
                _scheduler.UpdateSchedule(new List<ScheduleItem>());
                TxtTodayPreset.Text = "공휴일 (방송 없음)";
                _log.Info($"오늘은 공휴일({HolidayService.GetHolidayName(today)})이라 방송을 쉽니다");
                return;
            }
        }
        else if (_settings.WeeklyScheduleEnabled)
        {
            // Keys are DayOfWeek names such as "Monday"; a weekday with no entry leaves mappedId
            // null and falls through to the active preset.
            _settings.WeeklyPresetMap.TryGetValue(today.DayOfWeek.ToString(), out mappedId);
        }

        // Today's preset can differ from the active one shown in the editor, so edits to the
        // active preset only change today's alerts when it is also the preset picked here.
        var preset = _presets.FirstOrDefault(p => p.Id == mappedId) ?? ActivePreset;
        _scheduler.UpdateSchedule(preset.Items);
        TxtTodayPreset.Text = preset.Name;
    }

    private void SavePresetsAndApply()
    {
        // Presets are written to disk first, then the list is renumbered and today's schedule and
        // status are rebuilt from the saved state.
        _data.SavePresets(_presets);
        RefreshItems();
        ApplyTodaySchedule();
        UpdateStatus();
    }

    // ===== 프리셋 =====

    private void LoadPresetList()
    {
        _loadingPresets = true;
        // Clearing ItemsSource first makes the combo box re-read the list, which raises no change
        // notifications of its own, so added, removed or renamed presets show up.
        CmbPreset.ItemsSource = null;
        CmbPreset.ItemsSource = _presets;
        CmbPreset.SelectedItem = ActivePreset;
        _loadingPresets = false;
        // Runs after the flag is cleared; it only rebinds the item list and does not save.
        RefreshItems();
    }

    private void CmbPreset_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_loadingPresets || CmbPreset.SelectedItem is not SchedulePreset preset) return;
        _settings.ActivePresetId = preset.Id;
        // The new active id is saved with the settings, while SavePresetsAndApply then rewrites
        // the presets and reapplies the schedule.
        _data.SaveSettings(_settings);
        SavePresetsAndApply();
    }

    private string? AskPresetName(string title, string defaultName)
    {
        var dialog = new InputDialog(title, "프리셋 이름을 입력하세요.", defaultName) { Owner = this };
        if (dialog.ShowDialog() != true) return null;
        var name = dialog.InputText.Trim();
        // Both Cancel and a name that is empty after trimming give null, and every caller treats
        // null as doing nothing.
        return name.Length == 0 ? null : name;
    }

    private void BtnNewPreset_Click(object sender, RoutedEventArgs e)
    {
        var name = AskPresetName("새 프리셋", "");
        if (name == null) return;
        var preset = new SchedulePreset { Name = name };
        _presets.Add(preset);
        // The new preset is made active before LoadPresetList, so the combo box opens on it.
        _settings.ActivePresetId = preset.Id;
        _data.SaveSettings(_settings);
        LoadPresetList();
        SavePresetsAndApply();
    }

    private void BtnRenamePreset_Click(object sender, RoutedEventArgs e)
    {
        var name = AskPresetName("프리셋 이름 변경", ActivePreset.Name);
        if (name == null) return;
        ActivePreset.Name = name;
        // Rebinding is what makes the combo box show the new name.
        LoadPresetList();
        SavePresetsAndApply();
    }

    private void BtnDeletePreset_Click(object sender, RoutedEventArgs e)
    {
        // Refusing to delete the last preset keeps ActivePreset valid.
        if (_presets.Count <= 1)
        {
            MessageBox.Show("프리셋은 하나 이상 있어야 합니다.", "프리셋 삭제");
            return;
        }
        if (MessageBox.Show($"'{ActivePreset.Name}' 프리셋을 삭제할까요?", "프리셋 삭제",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

        _presets.Remove(ActivePreset);
        // The first remaining preset becomes active; weekly map entries still holding the deleted
        // id fall back to the active preset in ApplyTodaySchedule.
        _settings.ActivePresetId = _presets[0].Id;
        _data.SaveSettings(_settings);
        LoadPresetList();
        SavePresetsAndApply();
    }

    private void BtnWeekly_Click(object sender, RoutedEventArgs e)
    {
        var window = new WeeklyScheduleWindow(_settings, _presets) { Owner = this };
        if (window.ShowDialog() != true) return;
        // The window was given the shared _settings object itself, and on OK that object is saved
        // as it stands.
        _data.SaveSettings(_settings);
        ApplyTodaySchedule();
        UpdateStatus();
    }

    // ===== 방송 항목 =====

    private void RefreshItems()
    {
        // Items are ordered by time and numbered from 1 on the item objects themselves; for
        // example, items at 12:30 and 08:50 get Order 2 and 1.
        var sorted = ActivePreset.Items.OrderBy(i => i.Time).ToList();
        for (int i = 0; i < sorted.Count; i++)
            sorted[i].Order = i + 1;
        LstItems.ItemsSource = sorted;
    }

    private ScheduleItem? SelectedItem => LstItems.SelectedItem as ScheduleItem;

    private void BtnAddItem_Click(object sender, RoutedEventArgs e)
    {
        var window = new ScheduleEditWindow { Owner = this };
        if (window.ShowDialog() != true) return;
        ActivePreset.Items.Add(window.Result);
        SavePresetsAndApply();
    }

    private void BtnEditItem_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedItem is not { } item) return;
        // The window changes the item in place.
        if (new ScheduleEditWindow(item) { Owner = this }.ShowDialog() == true)
            SavePresetsAndApply();
    }

    private void LstItems_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        => BtnEditItem_Click(sender, e);

    private void BtnDeleteItem_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedItem is not { } item) return;
        if (MessageBox.Show($"'{item.Name}' 방송을 삭제할까요?", "방송 삭제",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        ActivePreset.Items.Remove(item);
        SavePresetsAndApply();
    }

    private void BtnTestItem_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedItem is { } item)
            _playback.TestPlay(item);
    }

    /// <summary>
    /// Whatever the check box changed on the item is saved and the schedule is rebuilt.
    /// </summary>
    private void ChkItemEnabled_Click(object sender, RoutedEventArgs e) => SavePresetsAndApply();

    /// <summary>
    /// Called from App before the window is shown; it returns at once after the first completed
    /// run.
    /// </summary>
    internal void RunSetupWizardIfNeeded()
    {
        if (_settings.FirstRunCompleted) return;

        var wizard = new SetupWizardWindow();
        // A skipped or cancelled wizard changes nothing, yet FirstRunCompleted is still set below,
        // so the wizard is not offered again.
        if (wizard.ShowDialog() == true && !wizard.Skipped)
        {
            // Stored as text so ApplyOutputDevice can parse it back the same way as on a normal
            // start.
            _settings.OutputDeviceId = wizard.SelectedDeviceNumber.ToString();
            ApplyOutputDevice();
            if (wizard.SampleItem != null)
            {
                ActivePreset.Items.Add(wizard.SampleItem);
                RefreshItems();
            }
            _settings.AutoStart = wizard.AutoStart;
            _settings.MinimizeToTray = wizard.MinimizeToTray;
            SettingsWindow.SetAutoStart(wizard.AutoStart);
        }

        _settings.FirstRunCompleted = true;
        _data.SaveSettings(_settings);
        // Presets are saved as well because the wizard may have added a sample item to the active
        // preset.
        _data.SavePresets(_presets);
        ApplyTodaySchedule();
    }

    private void UpdateStatus()
    {
        // Runs on every timer tick, so the state text and remaining count lag by at most a second.
        TxtState.Text = _playback.State switch
        {
            PlaybackState.Idle => "대기",
            PlaybackState.PlayingBgm => "배경음악 재생 중",
            PlaybackState.PausedForScheduledEvent => "방송 때문에 일시정지",
            PlaybackState.PlayingScheduledEvent => "방송 중",
            PlaybackState.Stopped => "정지",
            PlaybackState.Error => "오류",
            _ => ""
        };
        TxtRemaining.Text = $"{_scheduler.GetRemainingCount()}건";
        UpdateNowPlaying();
    }

    // ===== 배경음악 · 음량 =====

    private void UpdateNowPlaying()
    {
        // Music playing or paused takes precedence over the radio; the track index is zero-based,
        // so index 2 of 10 tracks shows as (3/10).
        if (_bgm.IsPlaying || _bgm.IsPaused)
            TxtNowPlaying.Text = $"♪ {_bgm.CurrentTrackName} ({_bgm.CurrentTrackIndex + 1}/{_bgm.TrackCount})";
        else if (_radio.IsPlaying || _radio.IsConnecting)
            TxtNowPlaying.Text = $"📻 {_radio.CurrentStationName}";
        else
            TxtNowPlaying.Text = "";
    }

    private void BtnBgmSettings_Click(object sender, RoutedEventArgs e)
    {
        var window = new BgmSettingsWindow(_settings.Bgm) { Owner = this };
        if (window.ShowDialog() != true) return;
        _settings.Bgm = window.Result;
        _data.SaveSettings(_settings);
        _bgmScheduler.UpdateSettings(window.Result);
    }

    private void BtnBgmPlay_Click(object sender, RoutedEventArgs e)
    {
        // Only music the user paused is resumed; in any other state the scheduler starts music
        // from the configured source.
        if (_playback.PauseReason == PauseReason.UserPaused)
            _playback.ResumeBgmByUser();
        else
            _bgmScheduler.StartBgm();
        UpdateNowPlaying();
    }

    private void BtnBgmPause_Click(object sender, RoutedEventArgs e) => _playback.PauseBgmByUser();

    private void BtnBgmPrevious_Click(object sender, RoutedEventArgs e) => _bgm.Previous();

    private void BtnBgmNext_Click(object sender, RoutedEventArgs e) => _bgm.Next();

    private void BtnBgmStop_Click(object sender, RoutedEventArgs e)
    {
        _playback.StopBgm();
        // The radio is stopped here as well because the music source may be a radio station.
        _radio.Stop();
        UpdateNowPlaying();
    }

    private void SldVolume_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The cast truncates, so 35.7 becomes 35; a slider move that stays within the same whole
        // number, and ApplySettings setting the slider to the stored value, return early without
        // saving.
        var volume = (int)e.NewValue;
        if (volume == _settings.Volume) return;
        _settings.Volume = volume;
        _audio.Volume = volume / 100f;
        _data.SaveSettings(_settings);
    }

    private void SldBgmVolume_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        var volume = (int)e.NewValue;
        if (volume == _settings.Bgm.Volume) return;
        _settings.Bgm.Volume = volume;
        // One setting drives both the music player and the radio.
        _bgm.Volume = _radio.Volume = volume / 100f;
        _data.SaveSettings(_settings);
    }

    private void BtnEmergencyStop_Click(object sender, RoutedEventArgs e) => _playback.EmergencyStop();

    // ===== 설정 · 도움말 · 백업 =====

    private void BtnSettings_Click(object sender, RoutedEventArgs e)
    {
        var window = new SettingsWindow(_settings, _audio) { Owner = this };
        // The settings window edits the shared _settings object, so on OK only the output device,
        // saving and the voice cache need redoing here.
        if (window.ShowDialog() != true) return;

        if (window.ResetRequested)
        {
            // The data files are gone already; the new process starts from the defaults.
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true });
            // RealClose is used so the tray option cannot keep this instance alive next to the new
            // one.
            RealClose();
            return;
        }

        ApplyOutputDevice();
        _data.SaveSettings(_settings);
        // Voice and speed may have changed, and they are part of the cache key.
        WarmupVoiceCache();
    }

    private void BtnHelp_Click(object sender, RoutedEventArgs e)
        => new HelpWindow { Owner = this }.Show();

    private static string? AskFolder(string description)
    {
        using var dialog = new System.Windows.Forms.FolderBrowserDialog { Description = description };
        // The dialog is disposed by the using declaration on every path; Cancel gives null.
        return dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK ? dialog.SelectedPath : null;
    }

    private void BtnExportBackup_Click(object sender, RoutedEventArgs e)
    {
        var folder = AskFolder("백업을 저장할 폴더를 선택하세요.");
        if (folder == null) return;
        try
        {
            var backupDir = _data.ExportBackup(folder);
            _log.Info($"백업 완료: {backupDir}");
            MessageBox.Show($"백업을 만들었습니다.\n{backupDir}", "백업", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // A failed export is reported only in the dialog, not in the log.
            MessageBox.Show($"백업하지 못했습니다.\n{ex.Message}", "백업", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnImportBackup_Click(object sender, RoutedEventArgs e)
    {
        var folder = AskFolder("복원할 백업 폴더(evnoro_backup_...)를 선택하세요.");
        if (folder == null) return;
        if (MessageBox.Show("지금의 설정과 시간표가 백업 내용으로 바뀝니다.\n계속할까요?", "복원",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try
        {
            _data.ImportBackup(folder);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"복원하지 못했습니다.\n{ex.Message}", "복원", MessageBoxButton.OK, MessageBoxImage.Error);
            // Returning here leaves the in-memory settings and presets as they were.
            return;
        }

        // After a restore, the loaded files replace the shared state and go through the same steps
        // as at start, including the repair of the active preset id.
        _settings = _data.LoadSettings();
        _presets = _data.LoadPresets();
        ApplySettings();
        LoadPresetList();
        ApplyTodaySchedule();
        UpdateStatus();
        _log.Info($"백업 복원 완료: {folder}");
    }

    // ===== 시작할 때 =====

    private async Task CheckLicenseAsync()
    {
        // A missing key is checked as an empty string; the log shows the result's message, or its
        // status when there is no message.
        var result = await LicenseService.CheckLicenseAsync(_settings.LicenseKey ?? "");
        _log.Info($"라이선스: {result.Message ?? result.Status}");
    }

    private async Task CheckForUpdateAsync()
    {
        var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";
        var updater = new UpdateService(version);
        var update = await updater.CheckForUpdateAsync();
        if (update == null) return;

        if (MessageBox.Show($"새 버전 {update.Version}이(가) 있습니다.\n\n{update.ReleaseNotes}\n\n지금 업데이트할까요?", "업데이트",
                MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes) return;

        var path = await updater.DownloadUpdateAsync(update.DownloadUrl,
            percent => Dispatcher.BeginInvoke(() => TxtUpdateStatus.Text = $"업데이트 받는 중 {percent}%"));
        // A null path means the download failed; the progress text is cleared and the update is
        // only logged.
        if (path == null)
        {
            TxtUpdateStatus.Text = "";
            _log.Error($"업데이트 {update.Version}을(를) 받지 못했습니다");
            return;
        }
        UpdateService.LaunchInstallerAndExit(path);
    }

    /// <summary>
    /// Makes the online voice of every item's text ahead of time; voice and speed are part of the cache key,
    /// so it runs again after the settings change.
    /// </summary>
    private void WarmupVoiceCache()
    {
        // The texts are collected on the UI thread before Task.Run, so the background task never
        // enumerates _presets while the UI changes them; OfType drops items with no text.
        var texts = _presets.SelectMany(p => p.Items).Select(i => i.TtsText).OfType<string>().ToList();
        _ = Task.Run(async () =>
        {
            try
            {
                // The engine is primed before the cache is filled.
                await _audio.PrimeTtsEngineAsync();
                await _audio.WarmupTtsCacheAsync(texts);
            }
            catch
            {
                // A text that is not cached is made when it plays.
            }
        });
    }

    // ===== 트레이 =====

    private System.Windows.Forms.NotifyIcon CreateTrayIcon()
    {
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("열기", null, (_, _) => ShowFromTray());
        menu.Items.Add("종료", null, (_, _) => RealClose());

        var tray = new System.Windows.Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = "Evnoro 방송 시보기",
            ContextMenuStrip = menu,
            Visible = true
        };
        // Double-clicking the icon restores the window, the same as the first menu entry.
        tray.DoubleClick += (_, _) => ShowFromTray();
        return tray;
    }

    private void ShowFromTray()
    {
        // A window hidden to the tray must be shown before its state is restored and it is brought
        // to the front.
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Any close, including the title-bar button, only hides the window while MinimizeToTray is
        // on; RealClose sets the flag that lets it through.
        if (!_reallyClosing && _settings.MinimizeToTray)
        {
            e.Cancel = true;
            Hide();
            return;
        }
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // The scheduler and timer stop before the players are disposed, so no alert or tick
        // reaches a disposed player.
        _scheduler.Stop();
        _timer.Stop();
        _bgm.Dispose();
        _radio.Dispose();
        _audio.Dispose();
        // Hiding the icon before disposing removes it from the notification area right away.
        _tray.Visible = false;
        _tray.Dispose();
        base.OnClosed(e);
        // Ends the application even when another window, such as the non-modal help window, is
        // still open.
        Application.Current.Shutdown();
    }

    /// <summary>
    /// Ends the program for real, past the tray option; UpdateService calls it before an installer runs.
    /// </summary>
    public void RealClose()
    {
        _reallyClosing = true;
        Close();
    }
}
