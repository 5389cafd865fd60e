using ObnoRa.Core.Models;

namespace QuabeRix.ViewModels;

/// <summary>
/// One staged result of a workspace run: the input it came from, the staged file that is
/// exported, and the file the preview shows (the staged file itself unless another was made).
/// </summary>
public sealed class WorkspaceResultViewModel(
    string sourcePath,
    string stagingPath,
    string suggestedFileName,
    LinkMediaKind? mediaKind,
    string? previewPath,
    bool disablePreview)
{
    public string SourcePath { get; } = sourcePath;
    public string StagingPath { get; } = stagingPath;
    public string SuggestedFileName { get; } = suggestedFileName;
    public LinkMediaKind? MediaKind { get; } = mediaKind;

    /// <summary>Null when the preview is disabled, so the pages show their placeholder.</summary>
    public string? PreviewPath { get; } = disablePreview ? null : previewPath ?? stagingPath;

    public string DisplayName => SuggestedFileName;

    public bool IsImage => MediaKind is null && Path.GetExtension(StagingPath).ToLowerInvariant()
        is ".png" or ".jpg" or ".jpeg" or ".gif" or ".heic" or ".webp" or ".bmp" or ".tif" or ".tiff";

    public Uri? PreviewUri => PreviewPath is null ? null : new Uri(PreviewPath);
}
