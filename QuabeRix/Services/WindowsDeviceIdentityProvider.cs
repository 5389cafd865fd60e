/*
 * Works out a stable device ID and a display name once, when the provider is constructed. The ID
 * seed comes from the publisher-scoped system ID, read as bytes and hex-encoded. If that is
 * unavailable, it comes from a GUID kept in a local app-data file. If that file can't be read or
 * written, the machine and user names are used. Whichever seed wins is passed to
 * CloudDeviceIdentity.FromPlatformSeed.
 */
using System.IO;
using Windows.Security.Cryptography;
using Windows.System.Profile;
using ObnoRa.Core.Models;
using ObnoRa.Core.Services;

namespace QuabeRix.Services;

public sealed class WindowsDeviceIdentityProvider : IDeviceIdentityProvider
{
    public WindowsDeviceIdentityProvider()
    {
        // Both properties are set only here, so they stay fixed for the lifetime of the instance.
        DeviceId = ResolveDeviceId();
        DeviceName = string.IsNullOrWhiteSpace(Environment.MachineName) ? "这台 Windows 电脑" : Environment.MachineName;
    }

    public string DeviceId { get; }
    public string DeviceName { get; }

    private static string ResolveDeviceId()
    {
        string source;
        try
        {
            var identity = SystemIdentification.GetSystemIdForPublisher();
            // A null ID gives an empty seed, as does any exception in the catch below, and an
            // empty seed sends control to the file fallback.
            source = identity.Id is null ? string.Empty : CryptographicBuffer.EncodeToHexString(identity.Id);
        }
        catch
        {
            source = string.Empty;
        }

        if (string.IsNullOrWhiteSpace(source))
        {
            var path = Path.Combine(WindowsAppDataPaths.LocalDataDirectory, "device-id.txt");
            try
            {
                // An existing file's trimmed text is reused, so the ID survives restarts; a
                // missing or blank file gets a new GUID, which is then saved.
                source = File.Exists(path) ? File.ReadAllText(path).Trim() : string.Empty;
                if (string.IsNullOrWhiteSpace(source))
                {
                    source = Guid.NewGuid().ToString("D");
                    WindowsAppDataPaths.WriteAllTextAtomically(path, source);
                }
            }
            catch (IOException)
            {
                // Only IO and access errors lead here, giving a seed such as "HOST:user".
                source = $"{Environment.MachineName}:{Environment.UserName}";
            }
            catch (UnauthorizedAccessException)
            {
                source = $"{Environment.MachineName}:{Environment.UserName}";
            }
        }

        return CloudDeviceIdentity.FromPlatformSeed(source);
    }
}
