/*
 * Turns an accent name into WinUI brushes and maps each tool category to an icon glyph and an
 * accent name. Every brush starts from one opaque base colour in the shared table and changes only
 * its alpha. CategoryAccent returns names that are all keys of that table, so its result can be
 * passed straight to the brush methods. Unknown accent names fall back to Blue.
 */
using Microsoft.UI.Xaml.Media;
using ObnoRa.Core.Models;
using System;
using System.Collections.Generic;
using Windows.UI;

namespace QuabeRix.Design;

public static class RainbowPalette
{
    /// <summary>
    /// Lookup ignores case, so "blue" and "BLUE" both match the same entry.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Color> Colors = new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase)
    {
        ["Blue"] = Color.FromArgb(255, 64, 117, 240),
        ["Cyan"] = Color.FromArgb(255, 20, 161, 204),
        ["Mint"] = Color.FromArgb(255, 26, 168, 128),
        ["Amber"] = Color.FromArgb(255, 219, 133, 26),
        ["Coral"] = Color.FromArgb(255, 224, 74, 102),
        ["Violet"] = Color.FromArgb(255, 125, 79, 219)
    };

    public static SolidColorBrush Accent(string accent)
    {
        return new SolidColorBrush(GetColor(accent));
    }

    public static SolidColorBrush IconBackground(string accent)
    {
        var source = GetColor(accent);
        // Alpha 34 of 255 is about 13% opacity, a faint tint of the accent.
        return new SolidColorBrush(Color.FromArgb(34, source.R, source.G, source.B));
    }

    public static SolidColorBrush Border(string accent)
    {
        var source = GetColor(accent);
        // Alpha 44 is about 17% opacity, slightly stronger than the icon background.
        return new SolidColorBrush(Color.FromArgb(44, source.R, source.G, source.B));
    }

    public static LinearGradientBrush SoftGradient(string accent)
    {
        var source = GetColor(accent);
        // Diagonal fade from top-left to bottom-right, alpha 54 (about 21%) down to 18 (about 7%).
        return new LinearGradientBrush
        {
            StartPoint = new Windows.Foundation.Point(0, 0),
            EndPoint = new Windows.Foundation.Point(1, 1),
            GradientStops =
            {
                new GradientStop { Color = Color.FromArgb(54, source.R, source.G, source.B), Offset = 0 },
                new GradientStop { Color = Color.FromArgb(18, source.R, source.G, source.B), Offset = 1 }
            }
        };
    }

    public static string CategoryGlyph(ToolCategory category)
    {
        return category switch
        {
            ToolCategory.RemovalRepair => "\uE75E",
            ToolCategory.AddProtect => "\uE83D",
            ToolCategory.ConvertExtract => "\uE895",
            ToolCategory.SmartCreate => "\uE771",
            _ => "\uE80F"
        };
    }

    /// <summary>
    /// Unlisted categories fall back to Blue, matching the default glyph branch above.
    /// </summary>
    public static string CategoryAccent(ToolCategory category)
    {
        return category switch
        {
            ToolCategory.RemovalRepair => "Blue",
            ToolCategory.AddProtect => "Mint",
            ToolCategory.ConvertExtract => "Cyan",
            ToolCategory.SmartCreate => "Violet",
            _ => "Blue"
        };
    }

    private static Color GetColor(string accent)
    {
        // Any name not in the table, such as "Red", yields the Blue colour.
        return Colors.TryGetValue(accent, out var color) ? color : Colors["Blue"];
    }
}
