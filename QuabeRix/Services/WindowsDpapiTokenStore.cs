/*
 * Keeps authentication tokens in a local app-data file, encrypted for the current Windows user.
 * SaveAsync serializes the tokens to UTF-8 JSON, protects them and writes them through the atomic
 * write helper. LoadAsync reverses those steps. RemoveAsync deletes the file. When loading, a
 * missing file, a missing directory or an access error counts as no session. Other failures are
 * wrapped in a CloudServiceException with code "secure_storage_failed".
 */
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Text.Json;
using ObnoRa.Core.Models;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.DataProtection;

namespace QuabeRix.Services;

public sealed class WindowsDpapiTokenStore : ITokenStore
{
    private const string FileName = "cloudbase-session-v2.dat";
    private static string FilePath => Path.Combine(WindowsAppDataPaths.LocalDataDirectory, FileName);

    public async Task<AuthTokens?> LoadAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            // No file means no saved session, so the caller gets null rather than an error.
            if (!File.Exists(FilePath)) return null;
            var protectedBytes = await File.ReadAllBytesAsync(FilePath, cancellationToken);
            var protectedBuffer = CryptographicBuffer.CreateFromByteArray(protectedBytes);
            // Decryption uses the parameterless provider because the protected blob records the
            // descriptor it was sealed with, so "LOCAL=user" need not be repeated here.
            var provider = new DataProtectionProvider();
            var unprotected = await provider.UnprotectAsync(protectedBuffer);
            var json = CryptographicBuffer.ConvertBinaryToString(BinaryStringEncoding.Utf8, unprotected);
            // A file whose JSON is the literal null also yields null.
            return JsonSerializer.Deserialize<AuthTokens>(json);
        }
        catch (FileNotFoundException)
        {
            return null;
        }
        catch (DirectoryNotFoundException)
        {
            return null;
        }
        catch (UnauthorizedAccessException)
        {
            return null;
        }
        catch (Exception ex)
        {
            // Every other failure lands here, including a blob that can't be decrypted and JSON
            // that doesn't parse.
            throw new CloudServiceException("secure_storage_failed", "无法读取 Windows 加密登录状态。", ex);
        }
    }

    public async Task SaveAsync(AuthTokens tokens, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            var json = JsonSerializer.Serialize(tokens);
            var buffer = CryptographicBuffer.ConvertStringToBinary(json, BinaryStringEncoding.Utf8);
            // "LOCAL=user" ties decryption to the current Windows user on this machine.
            var provider = new DataProtectionProvider("LOCAL=user");
            var protectedBuffer = await provider.ProtectAsync(buffer);
            CryptographicBuffer.CopyToByteArray(protectedBuffer, out var protectedBytes);
            await WindowsAppDataPaths.WriteAllBytesAtomicallyAsync(FilePath, protectedBytes, cancellationToken);
        }
        catch (Exception ex)
        {
            throw new CloudServiceException("secure_storage_failed", "无法使用 Windows DPAPI 保存登录状态。", ex);
        }
    }

    public Task RemoveAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            // Removing a session that is already gone is not treated as an error, while permission
            // and file-in-use failures are reported with separate messages so that sign-out
            // doesn't silently keep the tokens.
            File.Delete(FilePath);
        }
        catch (FileNotFoundException)
        {
        }
        catch (DirectoryNotFoundException)
        {
        }
        catch (UnauthorizedAccessException exception)
        {
            throw new CloudServiceException("secure_storage_failed", "退出登录时无法清除 Windows 加密登录状态，请检查当前用户权限后重试。", exception);
        }
        catch (IOException exception)
        {
            throw new CloudServiceException("secure_storage_failed", "退出登录时无法清除 Windows 加密登录状态，请关闭占用文件的程序后重试。", exception);
        }
        // All the work is synchronous, so a completed task is returned.
        return Task.CompletedTask;
    }
}
