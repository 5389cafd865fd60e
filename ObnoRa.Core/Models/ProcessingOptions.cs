/*
 * Immutable option records carry the settings for image processing, GIF composition, template
 * rendering and video processing. Each property is init-only, so callers set values once at
 * construction or derive changed copies with a `with` expression. Unset numeric and enum
 * properties fall back to their type's default value unless an initializer supplies one.
 */
namespace ObnoRa.Core.Models;

public sealed record ImageProcessOptions
{
    public ToolId ToolId { get; init; }

    public ImageOutputFormat OutputFormat { get; init; }

    public double Quality { get; init; } = 0.9;

    public MetadataPolicy MetadataPolicy { get; init; } = MetadataPolicy.RemoveLocation;

    /// <summary>
    /// Nested option objects start as fresh instances, so they are non-null unless a caller
    /// explicitly assigns null.
    /// </summary>
    public RemovalOptions Removal { get; init; } = new();

    public TextWatermarkOptions Watermark { get; init; } = new();

    public ClarityOptions Clarity { get; init; } = new();

    /// <summary>
    /// Width and height have no initializer and therefore default to 0.
    /// </summary>
    public int ResizeWidth { get; init; }

    public int ResizeHeight { get; init; }

    public bool PreserveAspectRatio { get; init; } = true;

    public double EdgeEnhancement { get; init; } = 0.15;

    public double TargetAspectRatio { get; init; } = 1.0;

    public double ExpansionBlur { get; init; } = 0.65;

    public double ExpansionEdgeDetail { get; init; } = 0.76;

    public double ExpansionBlendExtent { get; init; } = 0.72;

    public PortraitStyle PortraitStyle { get; init; }

    public double PortraitIntensity { get; init; } = 0.7;

    /// <summary>
    /// Defaults to 160,000,000 pixels; for example, a 16000 by 10000 output reaches the limit
    /// exactly.
    /// </summary>
    public int MaximumOutputPixelCount { get; init; } = 160_000_000;
}

public sealed record GifCompositionOptions
{
    public double FrameDurationSeconds { get; init; } = 0.12;

    public int LoopCount { get; init; }

    public int MaximumPixelDimension { get; init; } = 1200;

    public GifPlaybackOrder PlaybackOrder { get; init; }

    public GifCanvasRatio CanvasRatio { get; init; }

    public GifContentMode ContentMode { get; init; }

    public GifCanvasBackground Background { get; init; }
}

public sealed record TemplateOptions
{
    public string Title { get; init; } = string.Empty;

    public string Subtitle { get; init; } = string.Empty;

    public string Body { get; init; } = string.Empty;

    /// <summary>
    /// Unlike the GIF options, the canvas ratio here is a free-form string such as "1:1", not an
    /// enum.
    /// </summary>
    public string CanvasRatio { get; init; } = "1:1";

    public string Style { get; init; } = "自然";
}

public sealed record VideoProcessOptions
{
    public ToolId ToolId { get; init; }

    public VideoContainer Container { get; init; }

    public VideoCodec Codec { get; init; }

    public bool PreserveAudio { get; init; } = true;

    public bool OptimizeForNetwork { get; init; } = true;

    public RemovalOptions Removal { get; init; } = new();

    public TextWatermarkOptions Watermark { get; init; } = new();
}
