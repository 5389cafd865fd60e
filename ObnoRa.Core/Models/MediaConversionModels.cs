/*
 * Video container, codec and audio format choices, all serialized by member name. MetadataPolicy
 * has no converter attribute, so it serializes as a number by default.
 */
using System.Text.Json.Serialization;

namespace ObnoRa.Core.Models;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum VideoContainer
{
    Mp4,
    Mov
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum VideoCodec
{
    H264,
    Hevc,
    ProRes422
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum AudioOutputFormat
{
    Flac,
    Wav
}

public enum MetadataPolicy
{
    Preserve,
    RemoveLocation,
    RemoveAll
}
