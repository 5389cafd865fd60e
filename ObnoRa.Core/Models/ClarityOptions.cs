/*
 * Immutable record of clarity-processing settings; every property has a default, so callers
 * override only what they need through init setters or with-expressions.
 */
namespace ObnoRa.Core.Models;

public sealed record ClarityOptions
{
    public ClarityMode Mode { get; init; } = ClarityMode.General;
    public double NoiseReduction { get; init; } = 0.22;
    public double DetailEnhancement { get; init; } = 0.66;
    public double Contrast { get; init; } = 1.07;
    public double TextureSuppression { get; init; } = 0.16;
    public double SpotReduction { get; init; } = 0.10;
    public double FadeCorrection { get; init; } = 0.18;
    public bool MonochromeCleanup { get; init; }
}
