/*
 * Edits the caller's AppSettings object in place from a modal dialog. The constructor fills the
 * device list, checkboxes and voice picker from the settings. Save copies the controls back,
 * updates the registry Run entry and pushes the result into the passed AudioService before closing
 * with DialogResult true. License activation and deactivation go through LicenseService and write
 * to the settings object at once, even if the dialog is later cancelled. Voice preview uses a
 * separate AudioService built from a throwaway settings object, and Reset deletes data files and
 * reports through ResetRequested.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Evnoro.Models;
using Evnoro.Services;

namespace Evnoro.Views;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Shared with the caller, so every change written here is visible to the caller, including
    /// license changes made before a Cancel.
    /// </summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// The caller's audio service; only Save changes its output device and settings.
    /// </summary>
    private readonly AudioService _audioService;
    /// <summary>
    /// Captured once at construction, and the combo box items are added in the same order, so
    /// CmbDevice.SelectedIndex maps directly to an entry here.
    /// </summary>
    private readonly List<(int Number, string Name)> _devices;
    /// <summary>
    /// Separate player for voice previews, replaced on each preview click and disposed on cancel or
    /// close.
    /// </summary>
    private AudioService? _previewAudio;

    /// <summary>
    /// Shown in the voice combo box in array order; Id is the value stored in Tts.GeminiVoice, and
    /// the Label text before '-' becomes the name spoken in the preview.
    /// </summary>
    private static readonly (string Id, string Label, string Gender)[] GeminiVoices =
    {
        ("Kore", "하늘 - 또렷한 여성", "여"),
        ("Aoede", "나래 - 부드러운 여성", "여"),
        ("Leda", "새봄 - 산뜻한 여성", "여"),
        ("Charon", "한결 - 차분한 남성", "남"),
        ("Fenrir", "우람 - 힘있는 남성", "남"),
    };

    public SettingsWindow(AppSettings settings, AudioService audioService)
    {
        InitializeComponent();
        _settings = settings;
        _audioService = audioService;
        // Makes Tts non-null before the checkbox and voice lookups below dereference it; this
        // changes the caller's settings even if the dialog is cancelled.
        settings.Tts ??= new TtsSettings();

        // 장치 목록
        _devices = AudioService.GetOutputDevices();
        foreach (var (_, name) in _devices)
            CmbDevice.Items.Add(name);

        // OutputDeviceId holds the device number as a string, so the match compares strings; a
        // saved "2" selects the entry whose Number is 2.
        var idx = _devices.FindIndex(d => d.Number.ToString() == _settings.OutputDeviceId);
        // Falls back to the first device when the saved id isn't found, or to no selection (-1)
        // when the list is empty.
        CmbDevice.SelectedIndex = idx >= 0 ? idx : (_devices.Count > 0 ? 0 : -1);

        // 옵션
        ChkAutoStart.IsChecked = _settings.AutoStart;
        ChkTray.IsChecked = _settings.MinimizeToTray;
        ChkUseGemini.IsChecked = _settings.Tts.UseGeminiWhenOnline;

        foreach (var v in GeminiVoices)
            CmbGeminiVoice.Items.Add($"{v.Label} ({v.Gender})");
        // The case-insensitive match lets a stored "kore" select the "Kore" entry; a null or
        // unknown voice gives -1 and selects the first entry.
        var voiceIdx = Array.FindIndex(GeminiVoices, v => string.Equals(v.Id, _settings.Tts.GeminiVoice, StringComparison.OrdinalIgnoreCase));
        CmbGeminiVoice.SelectedIndex = voiceIdx >= 0 ? voiceIdx : 0;

        // 라이선스
        TxtMachineId.Text = LicenseService.GetMachineId();
        // Called after the machine id is shown, so the license panel reflects the cached state
        // when the window opens.
        UpdateLicenseDisplay();
    }

    /// <summary>
    /// Switches the panel between the active look (key shown, input hidden, deactivate visible) and
    /// the unregistered look; only a cached status of exactly "active" counts, and a missing cache
    /// or any other status is unregistered.
    /// </summary>
    private void UpdateLicenseDisplay()
    {
        var cache = LicenseService.LoadCache();
        if (cache != null && cache.Status == "active")
        {
            TxtLicenseStatus.Text = "사용 중";
            TxtLicenseStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x16, 0xA3, 0x4A));
            LicenseDot.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x22, 0xC5, 0x5E));
            LicenseStatusBorder.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF0, 0xFD, 0xF4));
            TxtLicenseKey.Text = cache.LicenseKey;
            PanelLicenseInput.Visibility = Visibility.Collapsed;
            BtnDeactivate.Visibility = Visibility.Visible;
        }
        else
        {
            TxtLicenseStatus.Text = "미등록";
            TxtLicenseStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x6B, 0x72, 0x80));
            LicenseDot.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x9C, 0xA3, 0xAF));
            LicenseStatusBorder.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF9, 0xFA, 0xFB));
            TxtLicenseKey.Text = "-";
            PanelLicenseInput.Visibility = Visibility.Visible;
            BtnDeactivate.Visibility = Visibility.Collapsed;
        }
    }

    private async void BtnPreviewVoice_Click(object sender, RoutedEventArgs e)
    {
        // Guards against no selection (-1) before indexing GeminiVoices.
        if (CmbGeminiVoice.SelectedIndex < 0 || CmbGeminiVoice.SelectedIndex >= GeminiVoices.Length)
            return;

        var selected = GeminiVoices[CmbGeminiVoice.SelectedIndex];
        // Keeps the label text before the first '-', trimmed, so the preview speaks only the short
        // voice name and not its description.
        var displayName = selected.Label.Split('-')[0].Trim();
        var previewText = $"안녕하세요. {displayName} 음성입니다. 방송 시간이 되면, 이 목소리로 안내해 드릴게요.";

        // Stops and disposes any earlier preview so repeated clicks don't play two voices at once;
        // a new AudioService is created for each click.
        _previewAudio?.StopCurrent();
        _previewAudio?.Dispose();
        _previewAudio = new AudioService();

        // A standalone settings object turns the online voice on with the selected id and copies
        // endpoint, speed and license key from current settings, so an unsaved voice choice can be
        // heard without touching _settings.
        var previewSettings = new AppSettings
        {
            Tts = new TtsSettings
            {
                UseGeminiWhenOnline = true,
                GeminiEndpoint = _settings.Tts?.GeminiEndpoint ?? "https://voice-relay.example/api/tts",
                GeminiVoice = selected.Id,
                Speed = _settings.Tts?.Speed ?? 1.0,
            },
            LicenseKey = _settings.LicenseKey,
        };

        _previewAudio.ApplySettings(previewSettings);

        // Uses the saved device, not the current combo selection; an empty or non-numeric id skips
        // the call.
        if (int.TryParse(_settings.OutputDeviceId, out var dev))
            _previewAudio.SetOutputDevice(dev);

        _previewAudio.Volume = 0.8f;

        try
        {
            // Any exception from playback is discarded, so a failed preview leaves the window open
            // with no message.
            await _previewAudio.PlayTtsDetailedAsync(previewText);
        }
        catch { }
    }

    private async void BtnActivate_Click(object sender, RoutedEventArgs e)
    {
        // Trimmed so surrounding spaces in a pasted key are ignored; null or blank input stops
        // here with a prompt.
        var key = TxtLicenseInput.Text?.Trim();
        if (string.IsNullOrEmpty(key))
        {
            MessageBox.Show("라이선스 키를 입력하세요.", "입력 오류");
            return;
        }
        var result = await LicenseService.ActivateAsync(key);
        if (result.Ok)
        {
            // On success the key and this machine's id go into the shared settings straight away,
            // without waiting for Save.
            _settings.LicenseKey = key;
            _settings.MachineId = LicenseService.GetMachineId();
            MessageBox.Show("라이선스가 등록되었습니다.", "등록 완료", MessageBoxButton.OK, MessageBoxImage.Information);
            UpdateLicenseDisplay();
        }
        else
        {
            MessageBox.Show(result.Message ?? "라이선스 등록에 실패했습니다.", "등록 실패", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void BtnDeactivate_Click(object sender, RoutedEventArgs e)
    {
        // The key to release comes from the local cache, not from _settings.LicenseKey; with no
        // cache the click does nothing.
        var cache = LicenseService.LoadCache();
        if (cache == null) return;
        var result = MessageBox.Show(
            "이 PC에서 라이선스를 해제할까요?\n해제 후에는 다른 PC에서 다시 등록할 수 있습니다.",
            "라이선스 해제", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes) return;

        var r = await LicenseService.DeactivateAsync(cache.LicenseKey);
        if (r.Ok)
        {
            // Both fields are cleared only when the server call reports success; on failure the
            // settings keep the key.
            _settings.LicenseKey = null;
            _settings.MachineId = null;
            MessageBox.Show(r.Message ?? "해제가 완료되었습니다.", "해제 완료", MessageBoxButton.OK, MessageBoxImage.Information);
            UpdateLicenseDisplay();
        }
        else
        {
            MessageBox.Show(r.Message ?? "해제에 실패했습니다.", "해제 실패", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Device and voice are copied only for a valid selection, so with an empty device list the
    /// previous OutputDeviceId stays.
    /// </summary>
    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        if (CmbDevice.SelectedIndex >= 0 && CmbDevice.SelectedIndex < _devices.Count)
        {
            var dev = _devices[CmbDevice.SelectedIndex];
            _audioService.SetOutputDevice(dev.Number);
            _settings.OutputDeviceId = dev.Number.ToString();
        }

        _settings.AutoStart = ChkAutoStart.IsChecked == true;
        _settings.MinimizeToTray = ChkTray.IsChecked == true;

        // Checked again because Tts is dereferenced on the next lines.
        _settings.Tts ??= new TtsSettings();
        _settings.Tts.UseGeminiWhenOnline = ChkUseGemini.IsChecked == true;
        if (CmbGeminiVoice.SelectedIndex >= 0 && CmbGeminiVoice.SelectedIndex < GeminiVoices.Length)
        {
            _settings.Tts.GeminiVoice = GeminiVoices[CmbGeminiVoice.SelectedIndex].Id;
        }

        // Registry and audio changes are applied before DialogResult closes the dialog, so they
        // are already in effect when ShowDialog returns.
        SetAutoStart(_settings.AutoStart);
        _audioService.ApplySettings(_settings);
        DialogResult = true;
    }

    /// <summary>
    /// Becomes true only after every delete in BtnReset_Click succeeds, which lets a reset be told
    /// apart from a normal save, since both close with DialogResult true.
    /// </summary>
    public bool ResetRequested { get; private set; }

    private void BtnReset_Click(object sender, RoutedEventArgs e)
    {
        var r = MessageBox.Show(
            "모든 방송 일정, 프리셋, TTS 캐시가 삭제됩니다.\n이 작업은 되돌릴 수 없습니다.\n\n정말 초기화하시겠습니까?",
            "데이터 초기화", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        // Two confirmations are required; declining either one leaves all files untouched.
        if (r != MessageBoxResult.Yes) return;

        var r2 = MessageBox.Show("정말로 모든 데이터를 삭제합니까?", "최종 확인", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (r2 != MessageBoxResult.Yes) return;

        try
        {
            // Data lives in an "Evnoro" folder under the per-user local application data folder;
            // missing files or folders are skipped rather than treated as errors.
            var dataDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evnoro");
            var presetsFile = System.IO.Path.Combine(dataDir, "presets.json");
            var settingsFile = System.IO.Path.Combine(dataDir, "settings.json");
            if (System.IO.File.Exists(presetsFile)) System.IO.File.Delete(presetsFile);
            if (System.IO.File.Exists(settingsFile)) System.IO.File.Delete(settingsFile);

            var ttsCache = System.IO.Path.Combine(dataDir, "tts", "gemini", "cache");
            // The recursive delete also removes any subfolders of the cache.
            if (System.IO.Directory.Exists(ttsCache)) System.IO.Directory.Delete(ttsCache, true);

            // Reached only when no delete threw; an I/O error goes to the catch, which shows the
            // message and leaves the dialog open with ResetRequested false.
            ResetRequested = true;
            MessageBox.Show("초기화가 완료되었습니다.\n프로그램을 다시 시작합니다.", "초기화 완료", MessageBoxButton.OK, MessageBoxImage.Information);
            DialogResult = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show($"초기화 중 오류가 발생했습니다.\n{ex.Message}", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        // Stops a preview still playing before the dialog closes without saving.
        _previewAudio?.StopCurrent();
        _previewAudio?.Dispose();
        DialogResult = false;
    }

    protected override void OnClosed(EventArgs e)
    {
        // Covers closing through Save or the title bar, where the cancel handler doesn't run.
        _previewAudio?.Dispose();
        base.OnClosed(e);
    }

    /// <summary>
    /// Writes or removes the "Evnoro" value under HKCU Run; it returns quietly if the key can't be
    /// opened.
    /// </summary>
    internal static void SetAutoStart(bool enable)
    {
        // Opened writable under the current user's Run key; the value name "Evnoro" is used for
        // both writing and removing.
        var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
        if (key == null) return;
        if (enable)
        {
            // ProcessPath is the running executable's path; when it is null, enabling writes
            // nothing.
            var exePath = System.Environment.ProcessPath;
            if (exePath != null)
                key.SetValue("Evnoro", exePath);
        }
        else
        {
            // Passing false means disabling does nothing when the value was never set.
            key.DeleteValue("Evnoro", false);
        }
        key.Dispose();
    }
}
