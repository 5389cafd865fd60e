using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Windows.Storage.Pickers;
using ObnoRa.Core.Models;
using QuabeRix.Services;
using QuabeRix.ViewModels;
using QuabeRix.Views;
using WinRT.Interop;

namespace QuabeRix.Pages;

/// <summary>
/// Describes which tool a workspace page opens, the link it starts with, and whether processing
/// begins automatically.
/// </summary>
public sealed record ToolWorkspaceNavigationRequest(ToolId ToolId, string InitialLink, bool AutoStart);
