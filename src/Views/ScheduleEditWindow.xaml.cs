/*
 * Runs the dialog that creates or edits a ScheduleItem, with a private AudioService used only to
 * preview the chime and TTS being edited. The constructor builds the built-in chime list first,
 * then copies the existing item's values into the controls, so a stored chime path can be matched
 * to a combo index. The selection handlers keep panels and the chosen chime source in step. Save
 * validates the time, copies every field back, and may await a TTS cache warmup. While any TTS
 * work is running, the shared _isTtsGenerating flag blocks saving, cancelling and closing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Threading.Tasks;
using Evnoro.Models;
using Evnoro.Services;
using Microsoft.Win32;

namespace Evnoro.Views
{
    /// <summary>
    /// 스케줄 추가/편집 창.
    /// 즉시 테스트: 차임 ▶ / TTS ▶ 버튼으로 편집 중인 설정을 바로 들어볼 수 있음.
    /// </summary>
    public partial class ScheduleEditWindow : Window
    {
        private readonly ScheduleItem? _existing;
        /// <summary>
        /// Owned by this window and disposed in OnClosed, so playback started here never outlives
        /// the dialog.
        /// </summary>
        private readonly AudioService _previewAudio; // 편집 중 테스트 전용
        /// <summary>
        /// Set while a preview or the save-time warmup is awaited; Save, Cancel and OnClosing all
        /// return early or cancel while it is true.
        /// </summary>
        private bool _isTtsGenerating;

        /// <summary>
        /// When editing, this ends up as the same object passed to the constructor, changed in
        /// place by Save.
        /// </summary>
        public ScheduleItem Result { get; private set; } = new();

        // 기본 차임 목록: (표시이름, 파일경로)
        private readonly List<(string Name, string Path)> _builtInChimes = new();

        public ScheduleEditWindow(ScheduleItem? existing = null)
        {
            InitializeComponent();
            _existing = existing;
            _previewAudio = new AudioService();
            // Preview playback takes the saved settings but then overrides the device and volume,
            // so tests do not depend on the schedule's output setup.
            var settings = new DataService().LoadSettings();
            _previewAudio.ApplySettings(settings);
            _previewAudio.SetOutputDevice(-1);
            _previewAudio.Volume = 0.8f;  // 테스트는 80%
            // Priming is started on the thread pool and not awaited, so the window opens without
            // waiting for the TTS engine.
            _ = Task.Run(() => _previewAudio.PrimeTtsEngineAsync());
            // Status events are marshalled through Dispatcher.Invoke in the handler, since they
            // may be raised off the UI thread.
            _previewAudio.TtsStatusChanged += OnPreviewTtsStatusChanged;

            // Must run before the edit block below, which looks the existing chime path up in
            // _builtInChimes.
            LoadBuiltInChimes();

            // 기존 항목 편집 시 값 채우기
            if (_existing != null)
            {
                TxtName.Text = _existing.Name;
                TxtHour.Text = _existing.Time.Hours.ToString("D2");
                TxtMinute.Text = _existing.Time.Minutes.ToString("D2");
                // Relies on the combo items being in the same order as the EventType values; Save
                // casts the index back the same way.
                CmbEventType.SelectedIndex = (int)_existing.EventType;

                // 음원 경로는 XAML TxtAudioPath에 표시
                TxtAudioPath.Text = _existing.AudioFilePath ?? "(없음)";

                // 음원 시간은 XAML TxtAudioDuration에 표시
                TxtAudioDuration.Text = _existing.AudioDurationSeconds.ToString();

                TxtTts.Text = _existing.TtsText ?? "";

                // 차임: 콤보에서 매칭 시도
                if (!string.IsNullOrEmpty(_existing.ChimeFilePath))
                {
                    // Exact string comparison of full paths, so a built-in chime saved from
                    // another install folder falls through to the custom-path branch.
                    var match = _builtInChimes.FindIndex(c => c.Path == _existing.ChimeFilePath);
                    if (match >= 0)
                    {
                        CmbChime.SelectedIndex = match;
                    }
                    else
                    {
                        // CmbChime keeps the index 0 chosen in LoadBuiltInChimes, but
                        // GetSelectedChimePath checks this visible text first, so the custom path
                        // still wins.
                        TxtChimePath.Text = _existing.ChimeFilePath;
                        TxtChimePath.Visibility = Visibility.Visible;
                    }
                }

                // 반복 모드
                CmbRepeat.SelectedIndex = _existing.Repeat switch
                {
                    RepeatMode.Daily => 0,
                    RepeatMode.Weekdays => 1,
                    RepeatMode.CustomDays => 2,
                    _ => 0
                };

                // Day checkboxes are only filled for CustomDays; for other modes they stay
                // unchecked.
                if (_existing.Repeat == RepeatMode.CustomDays)
                {
                    ChkMon.IsChecked = _existing.Days.Contains(DayOfWeek.Monday);
                    ChkTue.IsChecked = _existing.Days.Contains(DayOfWeek.Tuesday);
                    ChkWed.IsChecked = _existing.Days.Contains(DayOfWeek.Wednesday);
                    ChkThu.IsChecked = _existing.Days.Contains(DayOfWeek.Thursday);
                    ChkFri.IsChecked = _existing.Days.Contains(DayOfWeek.Friday);
                    ChkSat.IsChecked = _existing.Days.Contains(DayOfWeek.Saturday);
                    ChkSun.IsChecked = _existing.Days.Contains(DayOfWeek.Sunday);
                }
            }

            // Resets the preview area to idle, with the status hidden, the button enabled and no
            // result text.
            SetPreviewState(isLoading: false, "음성 만드는 중...");
            ShowPreviewResult(string.Empty);
            // The panel visibility is applied here once all named controls exist.
            UpdateFieldVisibility();
        }

        private void LoadBuiltInChimes()
        {
            var chimeNames = new Dictionary<string, string>
            {
                ["01_school_bell"] = "학교 종 (짧은)",
                ["02_dingdong"] = "안내 딩",
                ["03_high_bell"] = "도어 안내음",
                ["04_low_bell"] = "낮은 종",
                ["05_triple_chime"] = "트리플 차임",
                ["06_westminster_short"] = "웨스트민스터 (짧은)",
                ["07_soft_bell"] = "소프트 벨",
                ["08_power_chime"] = "파워 차임",
                ["09_church_bell"] = "교회 종",
                ["10_airplane"] = "비행기 차임",
                ["11_doorbell"] = "도어벨",
                ["12_tower_clock"] = "시계탑 종소리",
                ["13_victory"] = "승리 차임",
                ["14_subway"] = "지하철 차임",
                ["15_elevator"] = "엘리베이터 딩동",
                ["16_class_bell"] = "시작 차임 (10초)",
                ["17_school_melody_3"] = "오르골 멜로디 (15초)",
                ["18_school_melody_1"] = "종소리 멜로디 1 (18초)",
                ["19_school_melody_2"] = "종소리 멜로디 2 (20초)",
                ["20_dismissal_full"] = "종료 차임 (30초)"
            };

            var chimeDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "chimes");
            if (!Directory.Exists(chimeDir)) return;

            // The filter is case-sensitive and sorting is by full path, so numeric prefixes set
            // the order. For example, "01_school_bell.wav" is listed before "02_dingdong.mp3", and
            // "Bell.WAV" is skipped.
            foreach (var file in Directory.GetFiles(chimeDir).Where(f => f.EndsWith(".wav") || f.EndsWith(".mp3")).OrderBy(f => f))
            {
                var filename = Path.GetFileNameWithoutExtension(file);
                // A file with no entry in the map shows its bare name. For example, "bell.wav"
                // appears as "bell".
                var displayName = chimeNames.TryGetValue(filename, out var name) ? name : filename;
                _builtInChimes.Add((displayName, file));
                CmbChime.Items.Add(displayName);
            }

            // If the folder is missing or empty, the combo stays empty with no selection, and
            // GetSelectedChimePath can only return a custom path.
            if (_builtInChimes.Count > 0)
                CmbChime.SelectedIndex = 0;
        }

        private void SetPreviewState(bool isLoading, string message = "음성 만드는 중...")
        {
            // The null guard lets this be called before InitializeComponent has assigned these
            // controls.
            if (TtsPreviewStatusPanel == null || TxtTtsPreviewStatus == null || BtnPreviewTts == null)
                return;

            TtsPreviewStatusPanel.Visibility = isLoading ? Visibility.Visible : Visibility.Collapsed;
            TxtTtsPreviewStatus.Text = message;
            BtnPreviewTts.IsEnabled = !isLoading;
            // Lowering opacity alongside disabling gives the button a visible busy state while
            // generation runs.
            BtnPreviewTts.Opacity = isLoading ? 0.75 : 1.0;
        }

        private void ShowPreviewResult(string message, Brush? foreground = null)
        {
            if (TxtTtsPreviewResult == null)
                return;

            TxtTtsPreviewResult.Text = message;
            // An empty or whitespace message hides the result line instead of showing a blank row.
            TxtTtsPreviewResult.Visibility = string.IsNullOrWhiteSpace(message)
                ? Visibility.Collapsed
                : Visibility.Visible;
            TxtTtsPreviewResult.Foreground = foreground ?? new SolidColorBrush(Color.FromRgb(55, 65, 81));
        }

        /// <summary>
        /// This can overwrite the message that BtnPreviewTts_Click shows, so the last result to
        /// arrive is the one displayed.
        /// </summary>
        private void OnPreviewTtsStatusChanged(TtsPlaybackResult result)
        {
            Dispatcher.Invoke(() =>
            {
                SetPreviewState(isLoading: false);
                ShowPreviewResult(result.UiMessage, GetStatusBrush(result));
            });
        }

        /// <summary>
        /// The checks run in priority order: an error outranks a fallback, which outranks the
        /// UsedGemini flag, and anything else gets the default brush.
        /// </summary>
        private static Brush GetStatusBrush(TtsPlaybackResult result)
        {
            if (result.IsError) return new SolidColorBrush(Color.FromRgb(220, 38, 38));
            if (result.UsedFallback) return new SolidColorBrush(Color.FromRgb(234, 88, 12));
            if (result.UsedGemini) return new SolidColorBrush(Color.FromRgb(79, 70, 229));
            return new SolidColorBrush(Color.FromRgb(55, 65, 81));
        }

        private void UpdateFieldVisibility()
        {
            if (PanelChime == null || PanelAudio == null || PanelTts == null) return;

            // Like the constructor, this depends on the combo index order matching EventType.
            var eventType = (EventType)CmbEventType.SelectedIndex;

            // For example, ChimeThenTts shows the chime and TTS panels and hides the audio panel.
            // Hidden fields keep their values, and Save still stores them.
            var needsChime = eventType is EventType.ChimeOnly or EventType.ChimeThenAudioThenTts or EventType.ChimeThenTts;
            var needsAudio = eventType is EventType.AudioOnly or EventType.AudioThenTts or EventType.ChimeThenAudioThenTts;
            var needsTts = eventType is EventType.TtsOnly or EventType.ChimeThenTts or EventType.AudioThenTts or EventType.ChimeThenAudioThenTts;

            PanelChime.Visibility = needsChime ? Visibility.Visible : Visibility.Collapsed;
            PanelAudio.Visibility = needsAudio ? Visibility.Visible : Visibility.Collapsed;
            PanelTts.Visibility = needsTts ? Visibility.Visible : Visibility.Collapsed;

            // Clears any leftover preview status when the TTS panel disappears.
            if (!needsTts)
            {
                SetPreviewState(isLoading: false, "음성 만드는 중...");
                ShowPreviewResult(string.Empty);
            }
        }

        // ===== 이벤트 핸들러 =====

        private void CmbEventType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateFieldVisibility();
        }

        private void CmbRepeat_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Index 2 is CustomDays in both the constructor's and Save's mappings.
            if (DayPanel != null)
                DayPanel.Visibility = CmbRepeat.SelectedIndex == 2
                    ? Visibility.Visible
                    : Visibility.Collapsed;
        }

        private void CmbChime_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Picking a built-in chime discards a browsed path by hiding it and restoring the
            // "(없음)" placeholder that GetSelectedChimePath treats as no custom path.
            if (CmbChime.SelectedIndex >= 0 && TxtChimePath != null)
            {
                TxtChimePath.Visibility = Visibility.Collapsed;
                TxtChimePath.Text = "(없음)";
            }
        }

        // ===== 즉시 테스트 =====

        private void BtnPreviewChime_Click(object sender, RoutedEventArgs e)
        {
            // Stops earlier playback first, so repeated clicks restart the sound instead of
            // layering it.
            _previewAudio.StopCurrent();

            var path = GetSelectedChimePath();
            // A missing or deleted file is silently ignored.
            if (path == null || !File.Exists(path))
                return;

            _previewAudio.PlaySound(path);
        }

        private async void BtnPreviewTts_Click(object sender, RoutedEventArgs e)
        {
            var text = TxtTts.Text?.Trim();
            // Blank text or an already running generation makes the click a no-op, so only one
            // preview runs at a time.
            if (string.IsNullOrEmpty(text) || _isTtsGenerating) return;

            ShowPreviewResult(string.Empty);
            SetPreviewState(isLoading: true, "음성 만드는 중...");
            _isTtsGenerating = true;
            // Save is disabled during generation, in addition to the guard at the top of
            // BtnSave_Click.
            BtnSave.IsEnabled = false;
            BtnSave.Opacity = 0.5;

            try
            {
                var result = await _previewAudio.PlayTtsDetailedAsync(text);
                ShowPreviewResult(result.UiMessage, GetStatusBrush(result));
            }
            catch
            {
                SetPreviewState(isLoading: false);
                ShowPreviewResult("음성을 들려주지 못했어요", new SolidColorBrush(Color.FromRgb(220, 38, 38)));
            }
            finally
            {
                // Runs on both success and failure, so the busy state and the Save button are
                // always restored.
                SetPreviewState(isLoading: false);
                _isTtsGenerating = false;
                BtnSave.IsEnabled = true;
                BtnSave.Opacity = 1.0;
            }
        }

        // ===== 숫자 전용 입력 =====

        private void NumericOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Rejects the whole composed text if any character is not a digit.
            e.Handled = !e.Text.All(char.IsDigit);
        }

        private void TxtTts_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (TxtCharCount != null)
                TxtCharCount.Text = $"{TxtTts.Text?.Length ?? 0} / 200";
        }

        // ===== 찾아보기 =====

        private void BtnBrowseChime_Click(object sender, RoutedEventArgs e)
        {
            var path = BrowseAudioFile("차임 파일 직접 선택");
            if (path != null)
            {
                TxtChimePath.Text = path;
                TxtChimePath.Visibility = Visibility.Visible;
                // Setting the index to -1 fires CmbChime_SelectionChanged, but its >= 0 check
                // leaves the path just shown visible.
                CmbChime.SelectedIndex = -1;
            }
        }

        private void BtnBrowseAudio_Click(object sender, RoutedEventArgs e)
        {
            var path = BrowseAudioFile("음원 파일 선택");
            if (path != null)
            {
                TxtAudioPath.Text = path;
            }
        }

        private static string? BrowseAudioFile(string title)
        {
            var dlg = new OpenFileDialog
            {
                Title = title,
                Filter = "오디오 파일|*.mp3;*.wav;*.wma|모든 파일|*.*"
            };
            // ShowDialog returns a nullable bool, so comparing to true treats both cancel and null
            // as no selection.
            return dlg.ShowDialog() == true ? dlg.FileName : null;
        }

        private string? GetSelectedChimePath()
        {
            // A visible custom path takes precedence over the combo selection; the placeholder
            // text counts as no path.
            if (TxtChimePath.Visibility == Visibility.Visible && TxtChimePath.Text != "(없음)")
                return TxtChimePath.Text;

            // The bounds check covers an index of -1 and an empty chime list.
            if (CmbChime.SelectedIndex >= 0 && CmbChime.SelectedIndex < _builtInChimes.Count)
                return _builtInChimes[CmbChime.SelectedIndex].Path;

            return null;
        }

        // ===== 저장/취소 =====

        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            if (_isTtsGenerating) return;

            // TryParse accepts leading zeros, so "07" becomes 7. Empty text fails and shows the
            // error.
            if (!int.TryParse(TxtHour.Text, out var hour) || hour < 0 || hour > 23)
            {
                MessageBox.Show("시간은 0~23 사이의 숫자를 입력하세요.", "입력 오류");
                return;
            }
            if (!int.TryParse(TxtMinute.Text, out var minute) || minute < 0 || minute > 59)
            {
                MessageBox.Show("분은 0~59 사이의 숫자를 입력하세요.", "입력 오류");
                return;
            }

            // Editing mutates the caller's object directly; a new item is created only when
            // adding.
            var item = _existing ?? new ScheduleItem();
            item.Name = TxtName.Text;
            item.Time = new TimeSpan(hour, minute, 0);
            item.EventType = (EventType)CmbEventType.SelectedIndex;
            item.ChimeFilePath = GetSelectedChimePath();

            // 음원 경로는 XAML TxtAudioPath에서 읽기
            item.AudioFilePath = TxtAudioPath.Text == "(없음)" ? null : TxtAudioPath.Text;

            // 음원 시간은 XAML TxtAudioDuration에서 읽기
            item.AudioDurationSeconds = int.TryParse(TxtAudioDuration.Text, out var dur)
                ? Math.Max(0, dur)
                : 0;

            // Whitespace-only text becomes null, but other text is stored untrimmed.
            item.TtsText = string.IsNullOrWhiteSpace(TxtTts.Text) ? null : TxtTts.Text;

            item.Repeat = CmbRepeat.SelectedIndex switch
            {
                0 => RepeatMode.Daily,
                1 => RepeatMode.Weekdays,
                2 => RepeatMode.CustomDays,
                _ => RepeatMode.Daily
            };

            // Days is rebuilt only for CustomDays; other modes leave the item's existing Days list
            // as it was.
            if (item.Repeat == RepeatMode.CustomDays)
            {
                item.Days.Clear();
                if (ChkMon.IsChecked == true) item.Days.Add(DayOfWeek.Monday);
                if (ChkTue.IsChecked == true) item.Days.Add(DayOfWeek.Tuesday);
                if (ChkWed.IsChecked == true) item.Days.Add(DayOfWeek.Wednesday);
                if (ChkThu.IsChecked == true) item.Days.Add(DayOfWeek.Thursday);
                if (ChkFri.IsChecked == true) item.Days.Add(DayOfWeek.Friday);
                if (ChkSat.IsChecked == true) item.Days.Add(DayOfWeek.Saturday);
                if (ChkSun.IsChecked == true) item.Days.Add(DayOfWeek.Sunday);
            }

            _previewAudio.StopCurrent();
            // Result is set before the warmup, so it is already complete if the warmup fails.
            Result = item;

            // TTS가 있는 항목은 저장 전에 캐시를 미리 워밍업해 첫 실행 지연을 줄임
            if (!string.IsNullOrWhiteSpace(item.TtsText))
            {
                BtnSave.Content = "음성 저장 중...";
                BtnSave.IsEnabled = false;
                BtnSave.Opacity = 0.6;
                // Setting the flag makes repeated Save clicks, such as the Enter key through
                // IsDefault, return early while the warmup runs, and keeps Cancel and the title-bar
                // button from closing the window under it.
                _isTtsGenerating = true;

                try
                {
                    // Only the single text being saved is warmed.
                    await _previewAudio.WarmupTtsCacheAsync(new[] { item.TtsText });
                }
                catch
                {
                    // 예약은 캐시 워밍업 실패 후에도 저장되어야 함
                }
                finally
                {
                    // The flag must be cleared before DialogResult is set, or OnClosing would
                    // cancel the close that setting it triggers.
                    _isTtsGenerating = false;
                }
            }

            DialogResult = true;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancel does nothing while TTS work is awaited, matching the close guard below.
            if (_isTtsGenerating) return;
            _previewAudio.StopCurrent();
            DialogResult = false;
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // This blocks every kind of close, including the title-bar button, until the running
            // TTS work finishes.
            if (_isTtsGenerating) e.Cancel = true;
            base.OnClosing(e);
        }

        protected override void OnClosed(EventArgs e)
        {
            // The preview service is released only after the window has closed, when no handler
            // can use it anymore.
            _previewAudio.Dispose();
            base.OnClosed(e);
        }
    }
}
