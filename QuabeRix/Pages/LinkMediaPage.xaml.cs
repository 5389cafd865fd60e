namespace QuabeRix.Pages
{
    using System;
    using System.IO;
    using System.Linq;
    using QuabeRix.ViewModels;
    using WinRT;

    public sealed partial class LinkMediaPage : global::Microsoft.UI.Xaml.Controls.Page
    {
        private bool _startAfterLoad;
        private string? _lastSavedPath;
    
        public global::QuabeRix.ViewModels.ToolWorkspaceViewModel ViewModel { get; private set; }
        public LinkMediaPage()
        {
            ViewModel = ((App)global::Microsoft.UI.Xaml.Application.Current).Services.GetToolWorkspace(global::ObnoRa.Core.Models.ToolId.LinkMediaExtraction);
            this.InitializeComponent();
            DataContext = ViewModel;
            Loaded += LinkMediaPage_Loaded;
        }
    
        protected override void OnNavigatedTo(global::Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            if (e.Parameter is ToolWorkspaceNavigationRequest request)
            {
                if (!string.IsNullOrWhiteSpace(request.InitialLink))
                {
                    ViewModel.LinkText = request.InitialLink;
                }
                _startAfterLoad = request.AutoStart;
            }
        }
    
        protected override void OnNavigatedFrom(global::Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
        {
            LinkPreviewPlayer.Source = null;
            base.OnNavigatedFrom(e);
        }
    
        private async void LinkMediaPage_Loaded(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            App.MainWindow.ConfigurePage("链接媒体提取", global::ObnoRa.Core.Models.ToolId.LinkMediaExtraction.ToString());
            UpdateLinkMediaLayout(ActualWidth);
            await ShowFirstResultAsync();
            if (!_startAfterLoad || !ViewModel.CanStart)
            {
                return;
            }
            _startAfterLoad = false;
            await ProcessAndPromptToSaveAsync();
        }
    
        private void LinkMediaPage_SizeChanged(object sender, global::Microsoft.UI.Xaml.SizeChangedEventArgs e)
        {
            UpdateLinkMediaLayout(e.NewSize.Width);
        }
    
        private void UpdateLinkMediaLayout(double availableWidth)
        {
            if (ContentStack is null)
            {
                return;
            }
            var width = Math.Max(0, availableWidth);
            ContentStack.Width = Math.Min(1180, width);
            ContentStack.Padding = width < 720
                ? new global::Microsoft.UI.Xaml.Thickness(16, 16, 16, 32)
                : width < 1000
                    ? new global::Microsoft.UI.Xaml.Thickness(22, 20, 22, 38)
                    : new global::Microsoft.UI.Xaml.Thickness(30, 24, 30, 44);
            var stackTrailingActions = width < 760;
            PlaceTrailingAction(PasteLinkButton, stackTrailingActions, 1, 2);
            PlaceTrailingAction(LinkActions, stackTrailingActions, 1, 2);
            PlaceTrailingAction(ResultActions, width < 900, 2, 3);
            UpdateMetadataLayout(width < 760);
        }
    
        private static void PlaceTrailingAction(
            global::Microsoft.UI.Xaml.FrameworkElement action,
            bool stacked,
            int normalColumn,
            int totalColumnSpan)
        {
            global::Microsoft.UI.Xaml.Controls.Grid.SetRow(action, stacked ? 1 : 0);
            global::Microsoft.UI.Xaml.Controls.Grid.SetColumn(action, stacked ? 0 : normalColumn);
            global::Microsoft.UI.Xaml.Controls.Grid.SetColumnSpan(action, stacked ? totalColumnSpan : 1);
            action.HorizontalAlignment = stacked
                ? global::Microsoft.UI.Xaml.HorizontalAlignment.Left
                : global::Microsoft.UI.Xaml.HorizontalAlignment.Right;
        }
    
        private void UpdateMetadataLayout(bool stacked)
        {
            MetadataSecondLabelColumn.Width = stacked
                ? new global::Microsoft.UI.Xaml.GridLength(0)
                : global::Microsoft.UI.Xaml.GridLength.Auto;
            MetadataSecondValueColumn.Width = stacked
                ? new global::Microsoft.UI.Xaml.GridLength(0)
                : new global::Microsoft.UI.Xaml.GridLength(1, global::Microsoft.UI.Xaml.GridUnitType.Star);
            for (var i = 0; i < MetadataGrid.Children.Count; i++)
            {
                if (MetadataGrid.Children[i] is not global::Microsoft.UI.Xaml.FrameworkElement element)
                {
                    continue;
                }
                var pair = i / 2;
                global::Microsoft.UI.Xaml.Controls.Grid.SetRow(element, stacked ? pair : pair / 2);
                global::Microsoft.UI.Xaml.Controls.Grid.SetColumn(element, stacked ? i % 2 : ((pair % 2) * 2) + (i % 2));
            }
        }
    
        private async void ClipboardButton_Click(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            try
            {
                var dataPackage = global::Windows.ApplicationModel.DataTransfer.Clipboard.GetContent();
                if (!dataPackage.Contains(global::Windows.ApplicationModel.DataTransfer.StandardDataFormats.Text))
                {
                    await ShowMessageAsync("剪贴板中没有可识别的视频分享文案或 HTTPS 链接。");
                    return;
                }
    
                var viewModel = ViewModel;
                var text = await dataPackage.GetTextAsync();
                viewModel.LinkText = text.Trim();
            }
            catch (global::System.Exception ex)
            {
                await ShowMessageAsync($"读取剪贴板失败：{ex.Message}");
            }
        }
    
        private async void StartButton_Click(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            await ProcessAndPromptToSaveAsync();
        }
    
        private void CancelButton_Click(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            ViewModel.Cancel();
        }
    
        private void ClearButton_Click(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            ViewModel.ClearWorkspace();
            _lastSavedPath = null;
            LinkPreviewPlayer.Source = null;
            LinkPreviewPlayer.Visibility = global::Microsoft.UI.Xaml.Visibility.Visible;
            AudioPlaceholder.Visibility = global::Microsoft.UI.Xaml.Visibility.Collapsed;
            VideoPreviewUnavailablePlaceholder.Visibility = global::Microsoft.UI.Xaml.Visibility.Collapsed;
        }
    
        private async void ExportButton_Click(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            try
            {
                var result = ViewModel.Results.FirstOrDefault();
                if (result is null || !File.Exists(result.StagingPath))
                {
                    await ShowMessageAsync("当前没有可以保存的媒体文件。");
                    return;
                }
                await SaveMediaAsync(result);
            }
            catch (global::System.Exception ex)
            {
                await ShowMessageAsync(ex.Message);
            }
        }
    
        private async global::System.Threading.Tasks.Task ProcessAndPromptToSaveAsync()
        {
            _lastSavedPath = null;
            var previousResult = ViewModel.Results.FirstOrDefault();
            await ViewModel.ProcessAsync();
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
            catch (global::System.Exception ex)
            {
                await ShowMessageAsync(ex.Message);
            }
        }
    
        private async global::System.Threading.Tasks.Task SaveMediaAsync(WorkspaceResultViewModel result)
        {
            var extension = Path.GetExtension(result.StagingPath).ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(extension))
            {
                extension = result.MediaKind == ObnoRa.Core.Models.LinkMediaKind.Audio ? ".m4a" : ".mp4";
            }
            var suggestedName = Path.GetFileNameWithoutExtension(result.SuggestedFileName).Trim();
            if (string.IsNullOrWhiteSpace(suggestedName))
            {
                suggestedName = result.MediaKind == ObnoRa.Core.Models.LinkMediaKind.Audio
                    ? "水铭印-音频"
                    : "水铭印-视频";
            }
            var picker = new global::Microsoft.Windows.Storage.Pickers.FileSavePicker(App.MainWindow.AppWindow.Id)
            {
                SuggestedStartLocation = result.MediaKind == ObnoRa.Core.Models.LinkMediaKind.Audio
                    ? global::Microsoft.Windows.Storage.Pickers.PickerLocationId.MusicLibrary
                    : global::Microsoft.Windows.Storage.Pickers.PickerLocationId.VideosLibrary,
                SuggestedFileName = suggestedName,
                DefaultFileExtension = extension,
                CommitButtonText = "保存"
            };
            picker.FileTypeChoices.Add(
                result.MediaKind == ObnoRa.Core.Models.LinkMediaKind.Audio ? "音频" : "视频",
                new System.Collections.Generic.List<string>() { extension });
            var savedFile = await picker.PickSaveFileAsync();
            if (savedFile is not null)
            {
                var receipt = await ViewModel.ExportResultToSelectedPathAsync(result, savedFile.Path);
                _lastSavedPath = receipt.DestinationPath;
            }
        }
    
        private async void ShowInExplorerButton_Click(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            var result = ViewModel.Results.FirstOrDefault();
            if (result is null || !File.Exists(result.StagingPath))
            {
                return;
            }
            try
            {
                var selectedPath = !string.IsNullOrWhiteSpace(_lastSavedPath) && File.Exists(_lastSavedPath)
                    ? _lastSavedPath
                    : result.StagingPath;
                global::System.Diagnostics.Process.Start(new global::System.Diagnostics.ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = $"/select,\"{selectedPath}\"",
                    UseShellExecute = true
                });
            }
            catch (global::System.Exception ex)
            {
                await ShowMessageAsync(ex.Message);
            }
        }
    
        private async global::System.Threading.Tasks.Task ShowFirstResultAsync()
        {
            var result = ViewModel.Results.FirstOrDefault();
            if (result is null || !File.Exists(result.StagingPath))
            {
                return;
            }
            ResultKindBadge.Text = result.MediaKind == ObnoRa.Core.Models.LinkMediaKind.Audio ? "AUDIO" : "VIDEO";
            AudioPlaceholder.Visibility = result.MediaKind == ObnoRa.Core.Models.LinkMediaKind.Audio
                ? global::Microsoft.UI.Xaml.Visibility.Visible
                : global::Microsoft.UI.Xaml.Visibility.Collapsed;
            VideoPreviewUnavailablePlaceholder.Visibility = global::Microsoft.UI.Xaml.Visibility.Collapsed;
    
            LinkPreviewPlayer.Source = null;
            if (result.MediaKind == ObnoRa.Core.Models.LinkMediaKind.Video
                && (string.IsNullOrWhiteSpace(result.PreviewPath) || !File.Exists(result.PreviewPath)))
            {
                LinkPreviewPlayer.Visibility = global::Microsoft.UI.Xaml.Visibility.Collapsed;
                VideoPreviewUnavailablePlaceholder.Visibility = global::Microsoft.UI.Xaml.Visibility.Visible;
                return;
            }
            LinkPreviewPlayer.Visibility = global::Microsoft.UI.Xaml.Visibility.Visible;
            if (string.IsNullOrWhiteSpace(result.PreviewPath) || !File.Exists(result.PreviewPath))
            {
                return;
            }
            try
            {
                var file = await global::Windows.Storage.StorageFile.GetFileFromPathAsync(result.PreviewPath);
                LinkPreviewPlayer.Source = global::Windows.Media.Core.MediaSource.CreateFromStorageFile(file);
            }
            catch
            {
                LinkPreviewPlayer.Source = null;
                LinkPreviewPlayer.Visibility = global::Microsoft.UI.Xaml.Visibility.Collapsed;
                VideoPreviewUnavailablePlaceholder.Visibility = global::Microsoft.UI.Xaml.Visibility.Visible;
            }
        }
    
        private async global::System.Threading.Tasks.Task ShowMessageAsync(string message)
        {
            var dialog = new global::Microsoft.UI.Xaml.Controls.ContentDialog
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
