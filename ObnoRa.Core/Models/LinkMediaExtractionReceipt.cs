/*
 * Immutable record of one link media extraction's source, destination, kind, type, size and
 * verification text.
 */
namespace ObnoRa.Core.Models;

public sealed record LinkMediaExtractionReceipt(
Uri SourceUrl,
Uri FinalRemoteUrl,
string DestinationPath,
LinkMediaKind Kind,
string MimeType,
long ByteCount,
bool RenamedToAvoidOverwrite,
string Verification);
