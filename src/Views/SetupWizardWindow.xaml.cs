/*
 * Runs a three-step first-launch wizard whose choices are exposed through read-only properties
 * after it closes with DialogResult true. Step 1 records the output device, step 2 optionally
 * builds a weekday speech schedule item from the typed name and time, and step 3 captures the
 * auto-start and tray options. ShowStep alone switches panels, step dots and button labels, and
 * BtnNext_Click branches on _step. A preview AudioService loaded from saved settings plays a test
 * phrase and reports its outcome both through the awaited result and through TtsStatusChanged.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Evnoro.Models;
using Evnoro.Services;

namespace Evnoro.Views;

public partial class SetupWizardWindow : Window
{
    /// <summary>
    /// Current page, 1 to 3, kept in step with the panels by ShowStep.
    /// </summary>
    private int _step = 1;
    private readonly AudioService _previewAudio = new();
    private const string TestSoundText = "시보기 테스트 음성입니다.";
    private readonly List<(int Number, string Name)> _devices;
    public ScheduleItem? SampleItem { get; private set; }
    /// <summary>
    /// -1 means no device was recorded yet; the test-sound handler then falls back to the combo
    /// selection.
    /// </summary>
    public int SelectedDeviceNumber { get; private set; } = -1;
    public bool AutoStart { get; private set; }
    /// <summary>
    /// Starts true, so Skip reports tray minimizing as on even though step 3 never appeared.
    /// </summary>
    public bool MinimizeToTray { get; private set; } = true;
    public bool Skipped { get; private set; }

    public SetupWizardWindow()
    {
        InitializeComponent();

        // Starting from the saved settings and device makes the test sound use the current speech
        // configuration.
        var settings = new DataService().LoadSettings();
        _previewAudio.ApplySettings(settings);
        if (int.TryParse(settings.OutputDeviceId, out var dev))
            _previewAudio.SetOutputDevice(dev);
        _previewAudio.Volume = 0.8f;
        // Primes the speech engine on a thread-pool task without awaiting it, so the window opens
        // without waiting.
        _ = System.Threading.Tasks.Task.Run(() => _previewAudio.PrimeTtsEngineAsync());
        // The handler goes through Dispatcher.Invoke, so it can update controls even when the
        // event is raised from a background thread.
        _previewAudio.TtsStatusChanged += OnPreviewTtsStatusChanged;

        _devices = AudioService.GetOutputDevices();
        foreach (var (_, name) in _devices)
            CmbDevice.Items.Add(name);
        if (_devices.Count > 0)
            CmbDevice.SelectedIndex = 0;

        ShowStep(1);
        // Starts with the result line hidden and the test button enabled.
        ShowTestSoundResult(string.Empty);
        SetTestSoundStatus(false);
    }

    private void ShowStep(int step)
    {
        _step = step;
        Step1.Visibility = step == 1 ? Visibility.Visible : Visibility.Collapsed;
        Step2.Visibility = step == 2 ? Visibility.Visible : Visibility.Collapsed;
        Step3.Visibility = step == 3 ? Visibility.Visible : Visibility.Collapsed;

        // Dots at or below the current step get the active style; step 2 lights dots 1 and 2.
        Dot1.Style = (Style)FindResource(step >= 1 ? "StepDotActive" : "StepDot");
        Dot2.Style = (Style)FindResource(step >= 2 ? "StepDotActive" : "StepDot");
        Dot3.Style = (Style)FindResource(step >= 3 ? "StepDotActive" : "StepDot");

        BtnBack.Visibility = step > 1 ? Visibility.Visible : Visibility.Collapsed;
        BtnNext.Content = step == 3 ? "시작하기" : "다음";
    }

    private void SetTestSoundStatus(bool isLoading, string message = "음성 만드는 중...")
    {
        // Returns early while these named controls are still null.
        if (TestSoundStatusPanel is null || TxtTestSoundStatus is null || BtnTestSound is null)
            return;

        TestSoundStatusPanel.Visibility = isLoading ? Visibility.Visible : Visibility.Collapsed;
        TxtTestSoundStatus.Text = message;
        BtnTestSound.IsEnabled = !isLoading;
        BtnTestSound.Opacity = isLoading ? 0.75 : 1.0;
    }

    private void ShowTestSoundResult(string message, Brush? foreground = null)
    {
        if (TxtTestSoundResult is null)
            return;

        TxtTestSoundResult.Text = message;
        // Empty or whitespace text collapses the line instead of leaving a blank gap.
        TxtTestSoundResult.Visibility = string.IsNullOrWhiteSpace(message) ? Visibility.Collapsed : Visibility.Visible;
        TxtTestSoundResult.Foreground = foreground ?? new SolidColorBrush(Color.FromRgb(0x37, 0x41, 0x51));
    }

    private void OnPreviewTtsStatusChanged(TtsPlaybackResult result)
    {
        Dispatcher.Invoke(() =>
        {
            SetTestSoundStatus(false);
            ShowTestSoundResult(result.UiMessage, GetStatusBrush(result));
        });
    }

    /// <summary>
    /// Checked in order: error, then fallback, then online voice, else the default text color; a
    /// result that is both error and fallback shows the error color.
    /// </summary>
    private static Brush GetStatusBrush(TtsPlaybackResult result)
    {
        if (result.IsError)
            return new SolidColorBrush(Color.FromRgb(0xDC, 0x26, 0x26));

        if (result.UsedFallback)
            return new SolidColorBrush(Color.FromRgb(0xEA, 0x58, 0x0C));

        if (result.UsedGemini)
            return new SolidColorBrush(Color.FromRgb(0x4F, 0x46, 0xE5));

        return new SolidColorBrush(Color.FromRgb(0x37, 0x41, 0x51));
    }

    private void BtnNext_Click(object sender, RoutedEventArgs e)
    {
        // Each Next click records the current page's input before moving on; the last page closes
        // the dialog.
        if (_step == 1)
        {
            // 장치 선택 저장
            if (CmbDevice.SelectedIndex >= 0 && CmbDevice.SelectedIndex < _devices.Count)
                SelectedDeviceNumber = _devices[CmbDevice.SelectedIndex].Number;
            ShowStep(2);
        }
        else if (_step == 2)
        {
            // 첫 일정 저장
            if (!string.IsNullOrWhiteSpace(TxtSampleName.Text) &&
                int.TryParse(TxtSampleHour.Text, out var h) && h is >= 0 and <= 23 &&
                int.TryParse(TxtSampleMinute.Text, out var m) && m is >= 0 and <= 59)
            {
                // The item only speaks text, repeats on weekdays and uses the text typed on this
                // page.
                SampleItem = new ScheduleItem
                {
                    Name = TxtSampleName.Text,
                    Time = new System.TimeSpan(h, m, 0),
                    EventType = EventType.TtsOnly,
                    TtsText = TxtSampleTts.Text,
                    Repeat = RepeatMode.Weekdays,
                };
            }
            ShowStep(3);
        }
        else if (_step == 3)
        {
            // 시작
            AutoStart = ChkAutoStart.IsChecked == true;
            MinimizeToTray = ChkMinTray.IsChecked == true;
            DialogResult = true;
        }
    }

    private void BtnBack_Click(object sender, RoutedEventArgs e)
    {
        // Back only changes the page; values recorded on earlier Next clicks stay set.
        if (_step > 1) ShowStep(_step - 1);
    }

    private void BtnSkip_Click(object sender, RoutedEventArgs e)
    {
        // Also closes with DialogResult true, so Skipped is what tells a skip from finishing.
        Skipped = true;
        DialogResult = true;
    }

    private async void BtnTestSound_Click(object sender, RoutedEventArgs e)
    {
        // Uses the device recorded on step 1 if any, otherwise the current combo selection; with
        // no devices it passes -1.
        int devNumber = SelectedDeviceNumber;
        if (devNumber == -1 && CmbDevice.SelectedIndex >= 0 && CmbDevice.SelectedIndex < _devices.Count)
            devNumber = _devices[CmbDevice.SelectedIndex].Number;

        _previewAudio.SetOutputDevice(devNumber);

        ShowTestSoundResult(string.Empty);
        // Disables the button while the phrase is built and played, so requests can't overlap.
        SetTestSoundStatus(true, "테스트 음성 만드는 중...");

        try
        {
            // The result is shown here and also by the status event, and both end by hiding the
            // loading indicator.
            var result = await _previewAudio.PlayTtsDetailedAsync(TestSoundText);
            ShowTestSoundResult(result.UiMessage, GetStatusBrush(result));
        }
        catch
        {
            ShowTestSoundResult(
                "음성을 들려주지 못했어요",
                new SolidColorBrush(Color.FromRgb(0xDC, 0x26, 0x26)));
        }
        finally
        {
            // Runs on success and failure alike, so the button is re-enabled either way.
            SetTestSoundStatus(false);
        }
    }

    protected override void OnClosed(System.EventArgs e)
    {
        // Releases the preview service the window created, whether it was closed by a button or
        // the title bar.
        _previewAudio.Dispose();
        base.OnClosed(e);
    }
}
