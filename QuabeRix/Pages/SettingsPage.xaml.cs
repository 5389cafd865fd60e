/*
 * Binds app settings to the settings page controls. The constructor reads the settings service
 * once to fill the metadata toggle, FFmpeg path box and theme picker. Each change is then written
 * straight back to that service. The theme choice is the exception: it goes to the main window's
 * ApplyThemePreference. The FFmpeg path can be chosen with a file picker, and a separate check
 * resolves both ffmpeg and ffprobe and reports the outcome in an info bar.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Windows.Storage.Pickers;
using ObnoRa.Core.Services;
using QuabeRix.Services;

namespace QuabeRix.Pages;

public sealed partial class SettingsPage : Page
{
    private readonly AppSettingsService _settings;

    public SettingsPage()
    {
        _settings = ((App)Application.Current).Services.Settings;
        InitializeComponent();

        RemoveMetadataToggle.IsOn = _settings.ForceRemoveImageMetadata;
        FfmpegPathTextBox.Text = _settings.FfmpegPath;
        // Maps the stored preference to a picker index: "Light" gives 1, "Dark" gives 2, and any
        // other value, including null, gives 0.
        ThemePicker.SelectedIndex = _settings.ThemePreference switch
        {
            "Light" => 1,
            "Dark" => 2,
            _ => 0
        };
    }

    private void RemoveMetadataToggle_Toggled(object sender, RoutedEventArgs e)
    {
        _settings.ForceRemoveImageMetadata = RemoveMetadataToggle.IsOn;
    }

    private void ThemePicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectedItem can be null or not a ComboBoxItem; nothing is applied then.
        if (ThemePicker.SelectedItem is not ComboBoxItem item)
        {
            return;
        }

        // The item's Tag carries the preference string, and a missing Tag falls back to "System".
        App.MainWindow.ApplyThemePreference(item.Tag?.ToString() ?? "System");
    }

    private async void ChooseFfmpegButton_Click(object sender, RoutedEventArgs e)
    {
        // The main window's id parents the dialog, and only .exe files are offered.
        var picker = new FileOpenPicker(App.MainWindow.AppWindow.Id)
        {
            SuggestedStartLocation = PickerLocationId.ComputerFolder,
            CommitButtonText = "选择 ffmpeg.exe",
            FileTypeFilter = { ".exe" }
        };

        var file = await picker.PickSingleFileAsync();
        // A cancelled dialog returns null, which leaves both the setting and the text box
        // unchanged.
        if (file is null)
        {
            return;
        }

        _settings.FfmpegPath = file.Path;
        FfmpegPathTextBox.Text = file.Path;
    }

    private void VerifyFfmpegButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // A failure from either resolve lands in the catch, and the exception text becomes the
            // info bar message; the bar opens in both outcomes.
            var locator = new FfmpegLocator();
            var ffmpeg = locator.ResolveFfmpeg();
            var ffprobe = locator.ResolveFfprobe();
            FfmpegStatus.Severity = InfoBarSeverity.Success;
            FfmpegStatus.Message = $"已找到 FFmpeg：{ffmpeg}\n已找到 ffprobe：{ffprobe}";
        }
        catch (Exception ex)
        {
            FfmpegStatus.Severity = InfoBarSeverity.Error;
            FfmpegStatus.Message = ex.Message;
        }

        FfmpegStatus.IsOpen = true;
    }
}
