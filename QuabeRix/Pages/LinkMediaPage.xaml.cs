/*
 * Drives a WinUI page that pulls media from a pasted link and previews and saves the first result.
 * The page takes its tool workspace view model from the app services, and a navigation request may
 * preset the link and ask for an automatic start. On load it lays out the page, shows any result
 * the view model already holds, and may then process right away. After processing, a new first
 * result with an existing staged file opens a save picker, and the export's destination is
 * remembered so Explorer can highlight it. Width changes move the action controls into a second
 * grid row and fold the metadata grid from four columns to two.
 */
namespace QuabeRix.Pages
{
    using System;
    using System.IO;
    using System.Linq;
    using Microsoft.UI.Xaml;
    using Microsoft.UI.Xaml.Controls;
    using Microsoft.Windows.Storage.Pickers;
    using ObnoRa.Core.Models;
    using QuabeRix.ViewModels;

    public sealed partial class LinkMediaPage : Page
    {
        /// <summary>
        /// Set in OnNavigatedTo and read once by the Loaded handler, which clears it before
        /// starting so a repeated Loaded does not process again.
        /// </summary>
        private bool _startAfterLoad;
        /// <summary>
        /// Destination of the last successful export. It is cleared when processing starts or the
        /// workspace is cleared, and preferred by the Explorer button while that file still exists.
        /// </summary>
        private string? _lastSavedPath;
    
        public ToolWorkspaceViewModel ViewModel { get; private set; }
        public LinkMediaPage()
        {
            // Assigned before InitializeComponent so ViewModel is already set when the XAML
            // content is built and when DataContext is assigned.
            ViewModel = ((App)Application.Current).Services.GetToolWorkspace(ToolId.LinkMediaExtraction);
            this.InitializeComponent();
            DataContext = ViewModel;
            Loaded += LinkMediaPage_Loaded;
        }
    
        protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            if (e.Parameter is ToolWorkspaceNavigationRequest request)
            {
                // A blank link keeps the view model's current text, but AutoStart is still copied
                // below.
                if (!string.IsNullOrWhiteSpace(request.InitialLink))
                {
                    ViewModel.LinkText = request.InitialLink;
                }
                _startAfterLoad = request.AutoStart;
            }
        }
    
        protected override void OnNavigatedFrom(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
        {
            // Dropping the source stops preview playback when the page is left.
            LinkPreviewPlayer.Source = null;
            base.OnNavigatedFrom(e);
        }
    
        private async void LinkMediaPage_Loaded(object sender, RoutedEventArgs e)
        {
            App.MainWindow.ConfigurePage("链接媒体提取", ToolId.LinkMediaExtraction.ToString());
            // Applies the layout once for the current width; later changes arrive through
            // SizeChanged.
            UpdateLinkMediaLayout(ActualWidth);
            // Shows any result the view model already holds before deciding on auto-start.
            await ShowFirstResultAsync();
            if (!_startAfterLoad || !ViewModel.CanStart)
            {
                return;
            }
            // Cleared before the await so the request is used at most once.
            _startAfterLoad = false;
            await ProcessAndPromptToSaveAsync();
        }
    
        private void LinkMediaPage_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateLinkMediaLayout(e.NewSize.Width);
        }
    
        private void UpdateLinkMediaLayout(double availableWidth)
        {
            if (ContentStack is null)
            {
                return;
            }
            // Negative widths count as 0. For example, at width 850 the content is 850 wide with
            // the middle padding, link actions stay inline (850 ≥ 760), and result actions stack
            // (850 < 900).
            var width = Math.Max(0, availableWidth);
            ContentStack.Width = Math.Min(1180, width);
            ContentStack.Padding = width < 720
                ? new Thickness(16, 16, 16, 32)
                : width < 1000
                    ? new Thickness(22, 20, 22, 38)
                    : new Thickness(30, 24, 30, 44);
            var stackTrailingActions = width < 760;
            // The paste button and link actions sit in column 1 of a two-column row; result
            // actions sit in column 2 of three.
            PlaceTrailingAction(PasteLinkButton, stackTrailingActions, 1, 2);
            PlaceTrailingAction(LinkActions, stackTrailingActions, 1, 2);
            PlaceTrailingAction(ResultActions, width < 900, 2, 3);
            UpdateMetadataLayout(width < 760);
        }
    
        /// <summary>
        /// When stacked, the element moves to row 1, column 0, spans every column and aligns left;
        /// otherwise it stays in row 0 in its own column, aligned right.
        /// </summary>
        private static void PlaceTrailingAction(
            FrameworkElement action,
            bool stacked,
            int normalColumn,
            int totalColumnSpan)
        {
            Grid.SetRow(action, stacked ? 1 : 0);
            Grid.SetColumn(action, stacked ? 0 : normalColumn);
            Grid.SetColumnSpan(action, stacked ? totalColumnSpan : 1);
            action.HorizontalAlignment = stacked
                ? HorizontalAlignment.Left
                : HorizontalAlignment.Right;
        }
    
        /// <summary>
        /// Treats the grid's children as label/value pairs in order. When stacked, the second pair
        /// of columns is collapsed to zero width.
        /// </summary>
        private void UpdateMetadataLayout(bool stacked)
        {
            MetadataSecondLabelColumn.Width = stacked
                ? new GridLength(0)
                : GridLength.Auto;
            MetadataSecondValueColumn.Width = stacked
                ? new GridLength(0)
                : new GridLength(1, GridUnitType.Star);
            for (var i = 0; i < MetadataGrid.Children.Count; i++)
            {
                // Children that are not FrameworkElements are skipped but still advance the index,
                // which shifts the pairing.
                if (MetadataGrid.Children[i] is not FrameworkElement element)
                {
                    continue;
                }
                // Index i belongs to pair i/2. Stacked: i=5 gives row 2, column 1. Wide: two pairs
                // share a row, so i=5 (pair 2) gives row 1, column 1, and i=6 (pair 3) gives row
                // 1, column 2.
                var pair = i / 2;
                Grid.SetRow(element, stacked ? pair : pair / 2);
                Grid.SetColumn(element, stacked ? i % 2 : ((pair % 2) * 2) + (i % 2));
            }
        }
    
        private async void ClipboardButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dataPackage = Windows.ApplicationModel.DataTransfer.Clipboard.GetContent();
                // Only plain text is accepted; it is trimmed before becoming the link. Any
                // clipboard failure is shown in a dialog.
                if (!dataPackage.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.Text))
                {
                    await ShowMessageAsync("剪贴板中没有可识别的视频分享文案或 HTTPS 链接。");
                    return;
                }
    
                var text = await dataPackage.GetTextAsync();
                ViewModel.LinkText = text.Trim();
            }
            catch (Exception ex)
            {
                await ShowMessageAsync($"读取剪贴板失败：{ex.Message}");
            }
        }
    
        private async void StartButton_Click(object sender, RoutedEventArgs e)
        {
            await ProcessAndPromptToSaveAsync();
        }
    
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.Cancel();
        }
    
        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            // Resets the preview area to its empty state: player visible with no source and both
            // placeholders hidden.
            ViewModel.ClearWorkspace();
            _lastSavedPath = null;
            LinkPreviewPlayer.Source = null;
            LinkPreviewPlayer.Visibility = Visibility.Visible;
            AudioPlaceholder.Visibility = Visibility.Collapsed;
            VideoPreviewUnavailablePlaceholder.Visibility = Visibility.Collapsed;
        }
    
        private async void ExportButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var result = ViewModel.Results.FirstOrDefault();
                // Only the first result can be exported, and only while its staged file is still
                // on disk.
                if (result is null || !File.Exists(result.StagingPath))
                {
                    await ShowMessageAsync("当前没有可以保存的媒体文件。");
                    return;
                }
                await SaveMediaAsync(result);
            }
            catch (Exception ex)
            {
                await ShowMessageAsync(ex.Message);
            }
        }
    
        private async Task ProcessAndPromptToSaveAsync()
        {
            _lastSavedPath = null;
            // Captured so the save prompt appears only when processing yields a different result
            // instance. If the first result is unchanged after ProcessAsync, nothing is offered.
            var previousResult = ViewModel.Results.FirstOrDefault();
            await ViewModel.ProcessAsync();
            // The preview is refreshed whether or not a save prompt follows.
            await ShowFirstResultAsync();
            var result = ViewModel.Results.FirstOrDefault();
            if (result is null || ReferenceEquals(result, previousResult) || !File.Exists(result.StagingPath))
            {
                return;
            }
            try
            {
                await SaveMediaAsync(result);
            }
            catch (Exception ex)
            {
                await ShowMessageAsync(ex.Message);
            }
        }
    
        private async Task SaveMediaAsync(WorkspaceResultViewModel result)
        {
            // The staged file's extension, lowercased (for example ".MP4" becomes ".mp4"), is the
            // picker's only choice. Without one, it falls back by media kind.
            var extension = Path.GetExtension(result.StagingPath).ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(extension))
            {
                extension = result.MediaKind == LinkMediaKind.Audio ? ".m4a" : ".mp4";
            }
            // Any extension is stripped from the suggested name so the picker adds the chosen one.
            // A blank name is replaced by a default for the media kind.
            var suggestedName = Path.GetFileNameWithoutExtension(result.SuggestedFileName).Trim();
            if (string.IsNullOrWhiteSpace(suggestedName))
            {
                suggestedName = result.MediaKind == LinkMediaKind.Audio
                    ? "水铭印-音频"
                    : "水铭印-视频";
            }
            // The picker is tied to the main window through its AppWindow id.
            var picker = new FileSavePicker(App.MainWindow.AppWindow.Id)
            {
                SuggestedStartLocation = result.MediaKind == LinkMediaKind.Audio
                    ? PickerLocationId.MusicLibrary
                    : PickerLocationId.VideosLibrary,
                SuggestedFileName = suggestedName,
                DefaultFileExtension = extension,
                CommitButtonText = "保存"
            };
            picker.FileTypeChoices.Add(
                result.MediaKind == LinkMediaKind.Audio ? "音频" : "视频",
                new System.Collections.Generic.List<string>() { extension });
            var savedFile = await picker.PickSaveFileAsync();
            // A null file means the user cancelled, so nothing is exported and _lastSavedPath
            // keeps its value.
            if (savedFile is not null)
            {
                var receipt = await ViewModel.ExportResultToSelectedPathAsync(result, savedFile.Path);
                // The path is taken from the export receipt rather than from the picker.
                _lastSavedPath = receipt.DestinationPath;
            }
        }
    
        private async void ShowInExplorerButton_Click(object sender, RoutedEventArgs e)
        {
            var result = ViewModel.Results.FirstOrDefault();
            if (result is null || !File.Exists(result.StagingPath))
            {
                return;
            }
            try
            {
                // Highlights the saved copy if it still exists; otherwise it highlights the staged
                // file.
                var selectedPath = !string.IsNullOrWhiteSpace(_lastSavedPath) && File.Exists(_lastSavedPath)
                    ? _lastSavedPath
                    : result.StagingPath;
                // explorer.exe with "/select," opens the containing folder with the file selected.
                // The quotes keep paths with spaces intact.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = $"/select,\"{selectedPath}\"",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                await ShowMessageAsync(ex.Message);
            }
        }
    
        private async Task ShowFirstResultAsync()
        {
            var result = ViewModel.Results.FirstOrDefault();
            // With no result or a missing staged file, the preview area is left as it is.
            if (result is null || !File.Exists(result.StagingPath))
            {
                return;
            }
            ResultKindBadge.Text = result.MediaKind == LinkMediaKind.Audio ? "AUDIO" : "VIDEO";
            AudioPlaceholder.Visibility = result.MediaKind == LinkMediaKind.Audio
                ? Visibility.Visible
                : Visibility.Collapsed;
            VideoPreviewUnavailablePlaceholder.Visibility = Visibility.Collapsed;
    
            // The old source is dropped before a new one is chosen, so a stale clip does not keep
            // playing.
            LinkPreviewPlayer.Source = null;
            // A video without a usable preview file hides the player and shows the unavailable
            // placeholder instead.
            if (result.MediaKind == LinkMediaKind.Video
                && (string.IsNullOrWhiteSpace(result.PreviewPath) || !File.Exists(result.PreviewPath)))
            {
                LinkPreviewPlayer.Visibility = Visibility.Collapsed;
                VideoPreviewUnavailablePlaceholder.Visibility = Visibility.Visible;
                return;
            }
            LinkPreviewPlayer.Visibility = Visibility.Visible;
            // Audio without a preview file leaves the player visible but empty beside the audio
            // placeholder.
            if (string.IsNullOrWhiteSpace(result.PreviewPath) || !File.Exists(result.PreviewPath))
            {
                return;
            }
            try
            {
                var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(result.PreviewPath);
                LinkPreviewPlayer.Source = Windows.Media.Core.MediaSource.CreateFromStorageFile(file);
            }
            catch
            {
                LinkPreviewPlayer.Source = null;
                LinkPreviewPlayer.Visibility = Visibility.Collapsed;
                VideoPreviewUnavailablePlaceholder.Visibility = Visibility.Visible;
            }
        }
    
        private async Task ShowMessageAsync(string message)
        {
            // The dialog needs the page's XamlRoot to appear in this window.
            var dialog = new ContentDialog
            {
                Title = "链接媒体提取",
                Content = message,
                CloseButtonText = "知道了",
                XamlRoot = XamlRoot
            };
            await dialog.ShowAsync();
        }
    }
}
