/*
 * Names the kinds of content a workspace export can produce, one enum value each.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Xaml.Media;
using ObnoRa.Core.Models;
using ObnoRa.Core.Services;

namespace QuabeRix.ViewModels;

public enum WorkspaceExportKind
{
    Image,
    Video,
    Audio,
    Text,
    Gif,
    Media
}
