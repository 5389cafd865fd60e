using System.Security.Cryptography;
using System.Text;

namespace ObnoRa.Core.Services;

/// <summary>
/// Derives a stable, privacy-preserving device identifier accepted by the shared CloudBase
/// membership contract from a platform-protected local seed.
/// </summary>
public static class CloudDeviceIdentity
{
    /// <summary>
    /// Trimming and lower-casing first means seeds differing only in case or surrounding whitespace
    /// map to the same identifier; the raw seed never leaves the process, only its SHA-256 digest.
    /// </summary>
    public static string FromPlatformSeed(string seed)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(seed);
        string normalized = seed.Trim().ToLowerInvariant();
        byte[] payload = Encoding.UTF8.GetBytes("obnora-membership-device:" + normalized);
        return "mac-" + Convert.ToHexString(SHA256.HashData(payload)).ToLowerInvariant();
    }

    /// <summary>
    /// 68 = "mac-" (4) + 64 lowercase hex digits of a SHA-256 digest; uppercase hex is rejected.
    /// </summary>
    public static bool IsBackendCompatible(string value) =>
        value.Length == 68
        && value.StartsWith("mac-", StringComparison.Ordinal)
        && value.AsSpan(4).IndexOfAnyExcept("0123456789abcdef") < 0;
}
