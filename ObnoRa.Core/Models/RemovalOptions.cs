/*
 * Holds object-removal settings with defaults, plus a record reporting a removal's risk, selected
 * area ratio, boundary variation and whether it touches the image edge.
 */
namespace ObnoRa.Core.Models;

public sealed record RemovalOptions
{
    public NormalizedRect Region { get; init; } = new(0.62, 0.72, 0.30, 0.18);
    public RemovalMode Mode { get; init; } = RemovalMode.Balanced;
    public double FeatherPixels { get; init; } = 18;
    public double SamplingOffsetPixels { get; init; } = 6;
}

public sealed record RemovalQualityReport(
    RemovalRisk Risk,
    double SelectedAreaRatio,
    double BoundaryVariation,
    bool TouchesImageEdge);
