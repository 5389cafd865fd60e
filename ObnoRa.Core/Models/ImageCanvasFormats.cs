/*
 * Output format and GIF canvas options. Enums marked with JsonStringEnumConverter serialize as
 * member names, so renaming their members changes the stored JSON. The two unmarked enums
 * serialize as numbers by default, so reordering their members changes the stored values.
 */
using System.Text.Json.Serialization;

namespace ObnoRa.Core.Models;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ImageOutputFormat
{
    Png,
    Jpeg,
    Heic,
    Gif
}

public enum GifCanvasBackground
{
    Transparent,
    White,
    Black
}

public enum GifContentMode
{
    Fit,
    Fill
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum GifPlaybackOrder
{
    Forward,
    Reverse,
    PingPong
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum GifCanvasRatio
{
    Automatic,
    Square,
    LandscapeFourThree,
    PortraitThreeFour,
    LandscapeSixteenNine,
    PortraitNineSixteen
}
