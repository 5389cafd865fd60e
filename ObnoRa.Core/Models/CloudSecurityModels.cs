/*
 * Contracts for cloud sign-in: one supplies an authenticated context, one exposes a device id and
 * name, and one stores tokens. The token store's load result is nullable, so callers must handle
 * having no stored tokens. Every async member takes an optional cancellation token.
 */
namespace ObnoRa.Core.Models;

public interface IAuthContextProvider
{
    Task<AuthContext> GetAuthenticatedContextAsync(CancellationToken cancellationToken = default);
}

public interface IDeviceIdentityProvider
{
    string DeviceId { get; }
    string DeviceName { get; }
}

public interface ITokenStore
{
    Task<AuthTokens?> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(AuthTokens tokens, CancellationToken cancellationToken = default);
    Task RemoveAsync(CancellationToken cancellationToken = default);
}
