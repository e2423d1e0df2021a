/*
 * A dialog that maps each weekday and a holiday slot to a schedule preset and toggles the weekly
 * schedule and holiday skip flags. The constructor loads both flags and preselects each combo from
 * WeeklyPresetMap. Save rebuilds that map from the combos, then sets DialogResult true; cancel
 * only sets it false.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Evnoro.Models;

namespace Evnoro.Views;

public partial class WeeklyScheduleWindow : Window
{
    /// <summary>
    /// The order must match _dayCombos, since the same index links a key to its combo.
    /// </summary>
    private static readonly string[] DayKeys = { "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "Sunday" };

    private readonly System.Collections.Generic.List<SchedulePreset> _presets;
    private readonly AppSettings _settings;
    private readonly ComboBox[] _dayCombos;

    public WeeklyScheduleWindow(AppSettings settings, System.Collections.Generic.List<SchedulePreset> presets)
    {
        InitializeComponent();
        _settings = settings;
        _presets = presets;
        _dayCombos = new[] { CmbMon, CmbTue, CmbWed, CmbThu, CmbFri, CmbSat, CmbSun };

        // 프리셋 목록 채우기
        foreach (var combo in _dayCombos.Concat(new[] { CmbHoliday }))
        {
            // Index 0 is the no-change entry, so each preset sits at its list index plus one.
            combo.Items.Add("(변경 안 함)");
            foreach (var p in _presets)
                combo.Items.Add(p.Name);
            combo.SelectedIndex = 0;
        }

        ChkEnabled.IsChecked = settings.WeeklyScheduleEnabled;
        ChkHoliday.IsChecked = settings.HolidaySkipEnabled;

        // 기존 매핑 반영
        for (int i = 0; i < DayKeys.Length; i++)
        {
            if (settings.WeeklyPresetMap.TryGetValue(DayKeys[i], out var presetId))
            {
                int idx = _presets.FindIndex(p => p.Id == presetId);
                // A stored id with no matching preset gives -1, leaving the combo on no-change.
                if (idx >= 0) _dayCombos[i].SelectedIndex = idx + 1;
            }
        }
        if (settings.WeeklyPresetMap.TryGetValue("Holiday", out var holidayId))
        {
            int idx = _presets.FindIndex(p => p.Id == holidayId);
            if (idx >= 0) CmbHoliday.SelectedIndex = idx + 1;
        }
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        _settings.WeeklyScheduleEnabled = ChkEnabled.IsChecked ?? false;
        _settings.HolidaySkipEnabled = ChkHoliday.IsChecked ?? false;

        // The map is cleared first, so any day set back to no-change ends with no entry. For
        // example, Tuesday at index 2 stores _presets[1].Id.
        _settings.WeeklyPresetMap.Clear();
        for (int i = 0; i < DayKeys.Length; i++)
        {
            if (_dayCombos[i].SelectedIndex > 0)
                _settings.WeeklyPresetMap[DayKeys[i]] = _presets[_dayCombos[i].SelectedIndex - 1].Id;
        }
        if (CmbHoliday.SelectedIndex > 0)
            _settings.WeeklyPresetMap["Holiday"] = _presets[CmbHoliday.SelectedIndex - 1].Id;

        DialogResult = true;
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
