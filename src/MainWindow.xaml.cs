using System.ComponentModel;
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
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly System.Windows.Forms.NotifyIcon _tray;
    private AppSettings _settings;
    private List<SchedulePreset> _presets;
    private bool _reallyClosing;

    public MainWindow()
    {
        InitializeComponent();

        _playback = new PlaybackManager(_audio, _bgm, _log);
        _playback.SetRadio(_radio);
        _bgmScheduler = new BgmScheduler(_bgm, _radio, _log);
        _scheduler = new SchedulerService(_playback);

        _settings = _data.LoadSettings();
        _presets = _data.LoadPresets();
        ApplySettings();

        LstLog.ItemsSource = _log.Entries;
        _playback.StateChanged += _ => UpdateStatus();
        _scheduler.AlertTriggered += item => TxtLastAlert.Text = $"{item.TimeDisplay} {item.Name}";
        _audio.TtsStatusChanged += result => Dispatcher.BeginInvoke(() => TxtTtsStatus.Text = result.UiMessage);

        _tray = CreateTrayIcon();

        ApplyTodaySchedule();
        _scheduler.Start();
        _timer.Tick += (_, _) =>
        {
            _bgmScheduler.Tick();
            UpdateStatus();
        };
        _timer.Start();
        UpdateStatus();
        _log.Info("프로그램 시작");
    }

    private SchedulePreset ActivePreset => _presets.First(p => p.Id == _settings.ActivePresetId);

    /// <summary>
    /// Applies the loaded settings to the players, as at start.
    /// </summary>
    private void ApplySettings()
    {
        if (_presets.Count == 0) _presets.Add(new SchedulePreset());
        if (!_presets.Any(p => p.Id == _settings.ActivePresetId))
            _settings.ActivePresetId = _presets[0].Id;

        _audio.ApplySettings(_settings);
        ApplyOutputDevice();
        _audio.Volume = _settings.Volume / 100f;
        _bgmScheduler.UpdateSettings(_settings.Bgm);
    }

    private void ApplyOutputDevice()
    {
        var device = int.TryParse(_settings.OutputDeviceId, out var number) ? number : -1;
        _audio.SetOutputDevice(device);
        _bgm.SetOutputDevice(device);
        _radio.SetOutputDevice(device);
    }

    private void ApplyTodaySchedule()
    {
        _scheduler.UpdateSchedule(ActivePreset.Items);
    }

    internal void RunSetupWizardIfNeeded()
    {
        if (_settings.FirstRunCompleted) return;

        var wizard = new SetupWizardWindow();
        if (wizard.ShowDialog() == true && !wizard.Skipped)
        {
            _settings.OutputDeviceId = wizard.SelectedDeviceNumber.ToString();
            ApplyOutputDevice();
            if (wizard.SampleItem != null)
                ActivePreset.Items.Add(wizard.SampleItem);
            _settings.AutoStart = wizard.AutoStart;
            _settings.MinimizeToTray = wizard.MinimizeToTray;
            SettingsWindow.SetAutoStart(wizard.AutoStart);
        }

        _settings.FirstRunCompleted = true;
        _data.SaveSettings(_settings);
        _data.SavePresets(_presets);
        ApplyTodaySchedule();
    }

    private void UpdateStatus()
    {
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
        tray.DoubleClick += (_, _) => ShowFromTray();
        return tray;
    }

    private void ShowFromTray()
    {
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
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
        _scheduler.Stop();
        _timer.Stop();
        _bgm.Dispose();
        _radio.Dispose();
        _audio.Dispose();
        _tray.Visible = false;
        _tray.Dispose();
        base.OnClosed(e);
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
