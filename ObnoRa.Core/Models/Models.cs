/*
 * Immutable records carrying the results of image processing, media probing, file export and batch
 * runs, plus an exception type for processing failures; batch results derive their totals from the
 * per-item success flags.
 */
namespace ObnoRa.Core.Models;

public sealed record ImageProcessResult(byte[] Data, string FileExtension, int PixelWidth, int PixelHeight, RemovalQualityReport? RemovalReport = null);

public sealed record ImagePixelSize(int Width, int Height)
{
    /// <summary>
    /// Width is widened to long before multiplying, so a 50000 by 50000 size gives 2,500,000,000,
    /// which fits here but would exceed the int range.
    /// </summary>
    public long PixelCount => checked((long)Width * Height);
}

/// <summary>
/// The codec and pixel-format fields default to empty strings, so a probe that omits them never
/// qualifies for the native preview.
/// </summary>
public sealed record MediaProbeResult(
    bool HasVideo,
    bool HasAudio,
    int Width,
    int Height,
    double DurationSeconds,
    string FormatName,
    string VideoCodecName = "",
    string VideoPixelFormat = "",
    string AudioCodecName = "")
{
    // Only MP4 files with H.264 video and AAC or MP3 audio (or no audio) qualify for the native Windows preview.
    public bool CanUseAsNativeWindowsPreview =>
        HasVideo
        && VideoCodecName.Equals("h264", StringComparison.OrdinalIgnoreCase)
        && VideoPixelFormat is "yuv420p" or "yuvj420p" or "nv12"
        && FormatName.Contains("mp4", StringComparison.OrdinalIgnoreCase)
        && (!HasAudio || AudioCodecName.Equals("aac", StringComparison.OrdinalIgnoreCase) || AudioCodecName.Equals("mp3", StringComparison.OrdinalIgnoreCase));
}

public sealed record ExportReceipt(string DestinationPath, long ByteCount, bool RenamedToAvoidOverwrite);
public sealed record BatchItemResult(string SourcePath, string? DestinationPath, bool Succeeded, string? ErrorMessage);

public sealed record BatchResult(IReadOnlyList<BatchItemResult> Items)
{
    /// <summary>
    /// Both counts are recomputed from Items on every access; for 5 items with 3 succeeded,
    /// SuccessCount is 3 and FailureCount is 5 minus 3, which is 2, while an empty list yields 0
    /// for both.
    /// </summary>
    public int SuccessCount => Items.Count(item => item.Succeeded);
    public int FailureCount => Items.Count - SuccessCount;
}

public sealed class ProcessingException : Exception
{
    public ProcessingException(string message) : base(message)
    {
    }

    public ProcessingException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
