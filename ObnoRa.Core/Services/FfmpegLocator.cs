/*
 * Finds ffmpeg in a fixed order: the OBNORA_FFMPEG variable, then Tools folders under the
 * application base directory, then each PATH directory, throwing ProcessingException when none
 * match. ResolveFfprobe builds on ResolveFfmpeg: it looks beside the chosen ffmpeg first and falls
 * back to PATH.
 */
using ObnoRa.Core.Models;

namespace ObnoRa.Core.Services;

/// <summary>
/// Determines whether an explicitly installed FFmpeg executable has been placed on PATH or beside
/// the application. The executable may be GPL-licensed, so this application never downloads or
/// bundles it automatically.
/// </summary>
public sealed class FfmpegLocator
{
    public string ResolveFfmpeg()
    {
        string? overridePath = Environment.GetEnvironmentVariable("OBNORA_FFMPEG");
        // The override is used only when it names an existing file; otherwise the search continues
        // without warning, and a relative value is resolved against the current directory.
        if (!string.IsNullOrWhiteSpace(overridePath) && File.Exists(overridePath)) return Path.GetFullPath(overridePath);

        // On Windows the .exe suffix must be included because File.Exists does no extension
        // lookup.
        string executable = OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg";
        foreach (var candidate in CandidatePaths(executable))
        {
            if (File.Exists(candidate)) return candidate;
        }

        return FindOnPath(executable) ?? throw new ProcessingException("未找到 FFmpeg。请安装经过许可审查的官方/可信发行版，或设置 OBNORA_FFMPEG 指向 ffmpeg.exe。");
    }

    public string ResolveFfprobe()
    {
        string executable = OperatingSystem.IsWindows() ? "ffprobe.exe" : "ffprobe";
        // ResolveFfmpeg throws when ffmpeg is missing, so ffprobe cannot be resolved without it,
        // even when ffprobe is on PATH.
        string directory = Path.GetDirectoryName(ResolveFfmpeg())!;
        string sibling = Path.Combine(directory, executable);
        return File.Exists(sibling) ? sibling
            : FindOnPath(executable) ?? throw new ProcessingException("FFmpeg 目录中缺少 ffprobe，无法验证媒体结果。");
    }

    private static IEnumerable<string> CandidatePaths(string executable)
    {
        string baseDirectory = AppContext.BaseDirectory;
        yield return Path.Combine(baseDirectory, "Tools", "ffmpeg", "bin", executable);
        yield return Path.Combine(baseDirectory, "Tools", "ffmpeg", executable);
    }

    private static string? FindOnPath(string executable)
    {
        string pathValue = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        // Empty segments are dropped and each entry is trimmed, so on Windows a PATH of "a;;b"
        // checks only a and b.
        foreach (var directory in pathValue.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                string candidate = Path.Combine(directory.Trim(), executable);
                if (File.Exists(candidate)) return candidate;
            }
            catch (ArgumentException)
            {
                // Ignore invalid PATH entries from the parent environment.
            }
        }
        return null;
    }
}
