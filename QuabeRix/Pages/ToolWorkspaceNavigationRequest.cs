using ObnoRa.Core.Models;

namespace QuabeRix.Pages;

/// <summary>
/// Describes which tool a workspace page opens, the link it starts with, and whether processing
/// begins automatically.
/// </summary>
public sealed record ToolWorkspaceNavigationRequest(ToolId ToolId, string InitialLink, bool AutoStart);
