namespace ObnoRa.Core.Models;

/// <summary>
/// Normalized rectangle whose values are fractions in the range 0.0 to 1.0.
/// </summary>
public readonly record struct NormalizedRect(double X, double Y, double Width, double Height)
{
    /// <summary>Returns the rectangle with non-negative size, clipped to the 0.0-1.0 range.</summary>
    public NormalizedRect Clamp()
    {
        // Min/Max of both edges lets a negative Width or Height flip the rectangle, e.g. X=0.8,
        // Width=-0.3 gives 0.5 to 0.8.
        var x0 = Math.Clamp(Math.Min(X, X + Width), 0, 1);
        var y0 = Math.Clamp(Math.Min(Y, Y + Height), 0, 1);
        var x1 = Math.Clamp(Math.Max(X, X + Width), 0, 1);
        var y1 = Math.Clamp(Math.Max(Y, Y + Height), 0, 1);
        // Sizes come from the clipped edges, so a rectangle wholly outside 0-1 becomes zero-sized.
        return new NormalizedRect(x0, y0, Math.Max(0, x1 - x0), Math.Max(0, y1 - y0));
    }

    public bool IsUsable
    {
        get
        {
            var clamped = Clamp();
            // Under 0.001 of the image in either direction counts as unusable, including
            // zero-sized rectangles.
            return clamped.Width >= 0.001 && clamped.Height >= 0.001;
        }
    }
}

/// <summary>RGBA color with 8-bit channels.</summary>
public readonly record struct RgbaColor(byte Red, byte Green, byte Blue, byte Alpha = 255)
{
    /// <summary>#RRGGBB form of the color.</summary>
    public string HexRgb => $"#{Red:X2}{Green:X2}{Blue:X2}";
}
