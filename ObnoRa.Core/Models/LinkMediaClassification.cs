namespace ObnoRa.Core.Models;

public sealed record LinkMediaClassification(Uri Url, LinkMediaProvider Provider)
{
/// <summary>
/// Every provider except DirectHttps needs the cloud service to resolve the link.
/// </summary>
public bool RequiresCloudResolution => Provider != LinkMediaProvider.DirectHttps;
}
