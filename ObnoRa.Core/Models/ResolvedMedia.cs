/*
 * Request result: media URLs, plus optional title, cover URL and remaining quota.
 */
namespace ObnoRa.Core.Models;

public sealed record ResolvedMedia(Guid RequestId,
IReadOnlyList<Uri> MediaUrls,
string? Title,
Uri? CoverUrl,
int? QuotaRemaining);
