/*
 * Describes a text watermark: template text, placement, scale, opacity, rotation, tiling and
 * colours, and fills template placeholders for each output item.
 */
namespace ObnoRa.Core.Models;

public sealed record TextWatermarkOptions
{
    public string Text { get; init; } = "水铭印";
    public WatermarkAnchor Anchor { get; init; } = WatermarkAnchor.BottomRight;
    public double FontScale { get; init; } = 1.0;
    public double Opacity { get; init; } = 0.72;
    public double RotationDegrees { get; init; }
    public bool Repeated { get; init; }
    public double SpacingMultiplier { get; init; } = 2.6;
    public RgbaColor Foreground { get; init; } = new(255, 255, 255, 255);
    /// <summary>
    /// Nullable, so a background can be left unset; the default is black with partial alpha.
    /// </summary>
    public RgbaColor? Background { get; init; } = new(0, 0, 0, 107);

    /// <summary>
    /// Fills the first placeholder with the one-based item number in invariant culture (itemIndex 0
    /// gives "1") and then the second with sourceName, matching placeholders ordinally.
    /// </summary>
    public string Resolve(int itemIndex, string sourceName) => Text
        .Replace("{序号}", (itemIndex + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal)
        .Replace("{文件名}", sourceName, StringComparison.Ordinal);
}

/// <summary>
/// One of the nine places a single watermark stamp is laid on the canvas.
/// </summary>
public enum WatermarkAnchor
{
    TopLeft,
    Top,
    TopRight,
    Left,
    Center,
    Right,
    BottomLeft,
    Bottom,
    BottomRight
}
