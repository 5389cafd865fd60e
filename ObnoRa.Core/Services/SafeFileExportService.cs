/*
 * Writes exported media to disk by producing a hidden temporary file beside the target and then
 * moving it into place, so a partly written file never appears under the final name.
 * CopyToSelectedPathAsync replaces whatever sits at the chosen path. WriteNewFileAsync and
 * CommitGeneratedFileAsync instead take a free name from GetAvailablePath and refuse to overwrite.
 * On failure the temporary or generated file is removed through TryDelete and the exception is
 * rethrown. Each method returns an ExportReceipt with the final path, its size and whether a
 * numbered name was used.
 */
using ObnoRa.Core.Models;

namespace ObnoRa.Core.Services;

public sealed class SafeFileExportService
{
    public async Task<ExportReceipt> CopyToSelectedPathAsync(
        string sourcePath,
        string selectedPath,
        CancellationToken cancellationToken = default)
    {
        // The source is checked before the target path, so a missing source is reported even when
        // the target is also invalid.
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            throw new ProcessingException("无法读取待保存的媒体文件。");
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(selectedPath);
        string destination = Path.GetFullPath(selectedPath);
        string directory = Path.GetDirectoryName(destination)
            ?? throw new ProcessingException("无法确定保存目录。");
        // The folder is created first so that both the temporary file and the final move have a
        // directory to land in.
        Directory.CreateDirectory(directory);
        // Naming matches CreateTemporaryPathBeside: a leading dot, the target file name and a
        // 32-character hex GUID, kept in the target folder so the move stays on one volume.
        string temporary = Path.Combine(
            directory,
            "." + Path.GetFileName(destination) + "." + Guid.NewGuid().ToString("N") + ".tmp");

        try
        {
            // The streams live in their own block so both are disposed, and the temporary file
            // closed, before it is moved; CreateNew makes the open fail rather than reuse an
            // existing file.
            await using (var source = new FileStream(
                sourcePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                131072,
                FileOptions.SequentialScan | FileOptions.Asynchronous))
            await using (var output = new FileStream(
                temporary,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                131072,
                FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await source.CopyToAsync(output, 131072, cancellationToken).ConfigureAwait(false);
                await output.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            // overwrite: true replaces an existing file at the chosen path, which is why the
            // receipt always reports renamed as false.
            File.Move(temporary, destination, overwrite: true);
            // The size is read from the file after the move rather than from the stream.
            var sizeBytes = new FileInfo(destination).Length;
            return new ExportReceipt(destination, sizeBytes, false);
        }
        catch
        {
            // This also runs on cancellation, so an interrupted copy leaves no hidden temporary
            // file behind.
            TryDelete(temporary);
            throw;
        }
    }

    public async Task<ExportReceipt> WriteNewFileAsync(
        ReadOnlyMemory<byte> data,
        string requestedPath,
        CancellationToken cancellationToken = default)
    {
        // The free name is chosen first and the temporary file is placed beside it, so the later
        // rename targets that exact name.
        string destination = GetAvailablePath(requestedPath, out bool renamed);
        string temporary = CreateTemporaryPathBeside(destination);

        try
        {
            await using (var stream = new FileStream(
                temporary,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                128 * 1024,
                FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await stream.WriteAsync(data, cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            // overwrite: false means an existing file is never replaced; if one is found, the
            // IOException propagates after the temporary file is deleted.
            File.Move(temporary, destination, overwrite: false);
            // The size reported is the length of the supplied buffer, not a value read back from
            // disk.
            return new ExportReceipt(destination, data.Length, renamed);
        }
        catch
        {
            TryDelete(temporary);
            throw;
        }
    }

    public Task<ExportReceipt> CommitGeneratedFileAsync(
        string generatedPath,
        string requestedPath,
        CancellationToken cancellationToken = default)
    {
        // Cancellation is checked only here; the move itself runs to completion once started.
        cancellationToken.ThrowIfCancellationRequested();
        if (!File.Exists(generatedPath))
        {
            throw new ProcessingException("处理器没有生成可导出的真实文件。");
        }

        string destination = GetAvailablePath(requestedPath, out bool renamed);
        // The generated file may live in another folder, so the destination folder is created
        // before the move.
        Directory.CreateDirectory(Path.GetDirectoryName(destination)
            ?? throw new ProcessingException("无法确定输出目录。"));
        try
        {
            // The generated file is moved, not copied, so a successful commit consumes it.
            File.Move(generatedPath, destination, overwrite: false);
            long sizeBytes = new FileInfo(destination).Length;
            return Task.FromResult(new ExportReceipt(destination, sizeBytes, renamed));
        }
        catch
        {
            // On failure the generated file is deleted as well, so the caller cannot retry with
            // it.
            TryDelete(generatedPath);
            throw;
        }
    }

    /// <summary>
    /// A name counts as taken if a file or a directory has it. For example, if "out.png" exists,
    /// the method tries "out (2).png", then "out (3).png", and so on, and sets renamed to true.
    /// </summary>
    public static string GetAvailablePath(string requestedPath, out bool renamed)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(requestedPath);
        string candidate = Path.GetFullPath(requestedPath);
        if (!File.Exists(candidate) && !Directory.Exists(candidate))
        {
            renamed = false;
            return candidate;
        }

        // GetDirectoryName returns null for a root path; an empty directory then makes
        // Path.Combine yield bare file names.
        string directory = Path.GetDirectoryName(candidate) ?? string.Empty;
        string stem = Path.GetFileNameWithoutExtension(candidate);
        string extension = Path.GetExtension(candidate);
        for (int attempt = 2; attempt < 10_000; attempt++)
        {
            string next = Path.Combine(directory, stem + " (" + attempt.ToString() + ")" + extension);
            if (!File.Exists(next) && !Directory.Exists(next))
            {
                renamed = true;
                return next;
            }
        }

        // Reached only after the original name and every numbered form from 2 to 9999 are all
        // taken.
        throw new IOException("输出目录中存在过多同名文件，请更改文件名。");
    }

    /// <summary>
    /// A hidden, uniquely named path beside <paramref name="destinationPath"/> (its folder is
    /// created), so a file written there can be moved into place on the same volume.
    /// </summary>
    public static string CreateTemporaryPathBeside(string destinationPath)
    {
        string destination = Path.GetFullPath(destinationPath);
        string directory = Path.GetDirectoryName(destination)
            ?? throw new ProcessingException("无法确定输出目录。");
        Directory.CreateDirectory(directory);
        return Path.Combine(directory, "." + Path.GetFileName(destination) + "." + Guid.NewGuid().ToString("N") + ".tmp");
    }

    public static void TryDelete(string? path)
    {
        // Null or blank paths are ignored, so callers can pass a path that was never assigned.
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        // Only I/O and access errors are swallowed; any other exception from the file calls still
        // propagates.
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
            // Cleanup is best-effort.
        }
        catch (UnauthorizedAccessException)
        {
            // Cleanup is best-effort.
        }
    }
}
