/*
 * Runs a caller-supplied async step over each source path in order and collects one result per
 * path. Progress is reported before and after each item, so a bar moves from i/Total to
 * (i+1)/Total. A failing item becomes a result carrying a user message. Only cancellation through
 * the supplied token stops the loop and propagates.
 */
using ObnoRa.Core.Models;

namespace ObnoRa.Core.Services;

/// <summary>批量进度快照。<see cref="Fraction"/> 用于进度条。</summary>
public sealed record BatchProgress(int Completed, int Total, string CurrentFile)
{
    /// <summary>
    /// An empty batch gives 0 instead of dividing by zero; 3 of 4 done gives 0.75.
    /// </summary>
    public double Fraction => Total == 0 ? 0 : (double)Completed / Total;
}

/// <summary>
/// 批量处理：
/// <list type="bullet">
///   <item>顺序处理——一张一张来，不并发；</item>
///   <item>失败隔离——单张失败记下来继续下一张，不中止整批；</item>
///   <item>取消——下一张开始前检查取消令牌。</item>
/// </list>
/// </summary>
public sealed class BatchProcessor
{
    /// <summary>
    /// 顺序并隔离失败地处理整批源路径。
    /// </summary>
    public async Task<Models.BatchResult> RunAsync(
        IReadOnlyList<string> sourcePaths,
        Func<string, CancellationToken, Task<string>> processOneAsync,
        IProgress<BatchProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(sourcePaths);
        ArgumentNullException.ThrowIfNull(processOneAsync);

        var results = new List<BatchItemResult>(sourcePaths.Count);
        for (int i = 0; i < sourcePaths.Count; i++)
        {
            // Cancellation is checked here before each item; a running step stops early only if it
            // watches the token itself.
            cancellationToken.ThrowIfCancellationRequested();
            string source = sourcePaths[i];
            progress?.Report(new BatchProgress(i, sourcePaths.Count, Path.GetFileName(source)));
            try
            {
                string output = await processOneAsync(source, cancellationToken).ConfigureAwait(false);
                results.Add(new BatchItemResult(source, output, true, null));
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // 取消不算单张失败，向上抛出。
                throw;
            }
            catch (Exception exception)
            {
                // An OperationCanceledException thrown while the token is not cancelled lands here
                // and counts as an ordinary item failure.
                results.Add(new BatchItemResult(source, null, false, ToUserMessage(exception)));
            }
            progress?.Report(new BatchProgress(i + 1, sourcePaths.Count, Path.GetFileName(source)));
        }
        return new Models.BatchResult(results);
    }

    /// <summary>
    /// ProcessingException messages pass through unchanged; permission and IO errors get fixed
    /// prefixes; anything else falls to the catch-all.
    /// </summary>
    private static string ToUserMessage(Exception exception) => exception switch
    {
        ProcessingException processingException => processingException.Message,
        UnauthorizedAccessException => "没有权限读取输入文件或写入输出目录。",
        IOException ioException => "文件读写失败：" + ioException.Message,
        _ => "处理失败：" + exception.Message
    };
}
