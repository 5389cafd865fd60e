using System.Text.Json;

namespace QuabeRix.Services;

/// <summary>
/// The user's settings, kept between runs as a small JSON file under the app data folder; every
/// change is written at once.
/// </summary>
public sealed class AppSettingsService
{
    private static string FilePath => Path.Combine(WindowsAppDataPaths.LocalDataDirectory, "settings.json");
    private readonly SettingsData _data;

    public AppSettingsService()
    {
        try
        {
            _data = File.Exists(FilePath)
                ? JsonSerializer.Deserialize<SettingsData>(File.ReadAllText(FilePath)) ?? new()
                : new();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // An unreadable file starts from the defaults rather than stopping the app.
            _data = new();
        }
        ApplyFfmpegPath();
    }

    /// <summary>"System", "Light" or "Dark".</summary>
    public string ThemePreference
    {
        get => _data.ThemePreference;
        set { _data.ThemePreference = value; Save(); }
    }

    public bool ForceRemoveImageMetadata
    {
        get => _data.ForceRemoveImageMetadata;
        set { _data.ForceRemoveImageMetadata = value; Save(); }
    }

    public string FfmpegPath
    {
        get => _data.FfmpegPath;
        set { _data.FfmpegPath = value; ApplyFfmpegPath(); Save(); }
    }

    /// <summary>
    /// FfmpegLocator reads OBNORA_FFMPEG, so the path chosen here is handed to it through this
    /// process's environment; without a chosen path the variable is left as it came.
    /// </summary>
    private void ApplyFfmpegPath()
    {
        if (!string.IsNullOrWhiteSpace(_data.FfmpegPath))
            Environment.SetEnvironmentVariable("OBNORA_FFMPEG", _data.FfmpegPath);
    }

    private void Save()
    {
        try
        {
            WindowsAppDataPaths.WriteAllTextAtomically(FilePath, JsonSerializer.Serialize(_data));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The change still holds for this run.
        }
    }

    private sealed class SettingsData
    {
        public string ThemePreference { get; set; } = "System";
        public bool ForceRemoveImageMetadata { get; set; }
        public string FfmpegPath { get; set; } = string.Empty;
    }
}
