namespace QuabeRix.Pages
{
    using System;
    using System.IO;
    using System.Linq;
    using QuabeRix.ViewModels;
    using WinRT;

    [global::WinRT.WinRTRuntimeClassNameAttribute("Microsoft.UI.Xaml.IUIElementOverrides")]
    [global::WinRT.WinRTExposedTypeAttribute(typeof(global::WinRT.QuabeRixVtableClasses.QuabeRix_Pages_LinkMediaPageWinRTTypeDetails))]
    public sealed class LinkMediaPage : global::Microsoft.UI.Xaml.Controls.Page, global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        private bool _startAfterLoad;
        private string _lastSavedPath;
    
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        private global::Microsoft.UI.Xaml.Controls.StackPanel ContentStack;
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        private global::Microsoft.UI.Xaml.Controls.Border ResultCard;
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        private global::Microsoft.UI.Xaml.Controls.Border EmptyCard;
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        private global::Microsoft.UI.Xaml.Controls.Grid ResultHeaderGrid;
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        private global::Microsoft.UI.Xaml.Controls.Grid MetadataGrid;
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        private global::Microsoft.UI.Xaml.Controls.ColumnDefinition MetadataLabelColumn;
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        private global::Microsoft.UI.Xaml.Controls.ColumnDefinition MetadataValueColumn;
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        private global::Microsoft.UI.Xaml.Controls.ColumnDefinition MetadataSecondLabelColumn;
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        private global::Microsoft.UI.Xaml.Controls.ColumnDefinition MetadataSecondValueColumn;
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        private global::Microsoft.UI.Xaml.Controls.MediaPlayerElement LinkPreviewPlayer;
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        private global::Microsoft.UI.Xaml.Controls.StackPanel AudioPlaceholder;
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        private global::Microsoft.UI.Xaml.Controls.StackPanel VideoPreviewUnavailablePlaceholder;
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        private global::Microsoft.UI.Xaml.Controls.StackPanel ResultActions;
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        private global::Microsoft.UI.Xaml.Controls.TextBlock ResultKindBadge;
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        private global::Microsoft.UI.Xaml.Controls.Grid InputHeaderGrid;
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        private global::Microsoft.UI.Xaml.Controls.Grid LinkActionGrid;
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        private global::Microsoft.UI.Xaml.Controls.StackPanel LinkActions;
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        private global::Microsoft.UI.Xaml.Controls.Button PasteLinkButton;
    
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        private bool _contentLoaded;
    
        public global::QuabeRix.ViewModels.ToolWorkspaceViewModel ViewModel { get; private set; }
        public LinkMediaPage()
        {
            ViewModel = ((App)global::Microsoft.UI.Xaml.Application.Current).Services.GetToolWorkspace(global::ObnoRa.Core.Models.ToolId.LinkMedia);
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
            App.MainWindow.ConfigurePage("链接媒体提取", global::ObnoRa.Core.Models.ToolId.LinkMedia.ToString());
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
                extension = result.MediaKind == ObnoRa.Core.Models.LinkMediaKind.AudioExtraction ? ".m4a" : ".mp4";
            }
            var suggestedName = Path.GetFileNameWithoutExtension(result.SuggestedFileName).Trim();
            if (string.IsNullOrWhiteSpace(suggestedName))
            {
                suggestedName = result.MediaKind == ObnoRa.Core.Models.LinkMediaKind.AudioExtraction
                    ? "水铭印-音频"
                    : "水铭印-视频";
            }
            var picker = new global::Microsoft.Windows.Storage.Pickers.FileSavePicker(App.MainWindow.AppWindow.Id)
            {
                SuggestedStartLocation = result.MediaKind == ObnoRa.Core.Models.LinkMediaKind.AudioExtraction
                    ? global::Microsoft.Windows.Storage.Pickers.PickerLocationId.MusicLibrary
                    : global::Microsoft.Windows.Storage.Pickers.PickerLocationId.VideosLibrary,
                SuggestedFileName = suggestedName,
                DefaultFileExtension = extension,
                CommitButtonText = "保存"
            };
            picker.FileTypeChoices.Add(
                result.MediaKind == ObnoRa.Core.Models.LinkMediaKind.AudioExtraction ? "音频" : "视频",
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
            ResultKindBadge.Text = result.MediaKind == ObnoRa.Core.Models.LinkMediaKind.AudioExtraction ? "AUDIO" : "VIDEO";
            AudioPlaceholder.Visibility = result.MediaKind == ObnoRa.Core.Models.LinkMediaKind.AudioExtraction
                ? global::Microsoft.UI.Xaml.Visibility.Visible
                : global::Microsoft.UI.Xaml.Visibility.Collapsed;
            VideoPreviewUnavailablePlaceholder.Visibility = global::Microsoft.UI.Xaml.Visibility.Collapsed;
    
            LinkPreviewPlayer.Source = null;
            if (result.MediaKind == ObnoRa.Core.Models.LinkMediaKind.VideoExtraction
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
    
        /// <summary>
        /// InitializeComponent
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public void InitializeComponent()
        {
            if (_contentLoaded == false)
            {
                _contentLoaded = true;
    
                // Load the XAML resources for this component
                global::System.Uri resourceLocator = new global::System.Uri("ms-appx:///Pages/LinkMediaPage.xaml");
                global::Microsoft.UI.Xaml.Application.LoadComponent(this, resourceLocator, global::Microsoft.UI.Xaml.Controls.Primitives.ComponentResourceLocation.Application);
            }
        }
        /// <summary>
        /// Connect()
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public void Connect(int connectionId, object target)
        {
            switch(connectionId)
            {
            case 1:
                {
                    var element1 = target.As<global::Microsoft.UI.Xaml.Controls.Page>();
                    element1.SizeChanged += LinkMediaPage_SizeChanged;
                }
                break;
            case 2:
                {
                    this.ContentStack = target.As<global::Microsoft.UI.Xaml.Controls.StackPanel>();
                }
                break;
            case 3:
                {
                    this.ResultCard = target.As<global::Microsoft.UI.Xaml.Controls.Border>();
                }
                break;
            case 4:
                {
                    this.EmptyCard = target.As<global::Microsoft.UI.Xaml.Controls.Border>();
                }
                break;
            case 5:
                {
                    this.ResultHeaderGrid = target.As<global::Microsoft.UI.Xaml.Controls.Grid>();
                }
                break;
            case 6:
                {
                    this.MetadataGrid = target.As<global::Microsoft.UI.Xaml.Controls.Grid>();
                }
                break;
            case 7:
                {
                    this.MetadataLabelColumn = target.As<global::Microsoft.UI.Xaml.Controls.ColumnDefinition>();
                }
                break;
            case 8:
                {
                    this.MetadataValueColumn = target.As<global::Microsoft.UI.Xaml.Controls.ColumnDefinition>();
                }
                break;
            case 9:
                {
                    this.MetadataSecondLabelColumn = target.As<global::Microsoft.UI.Xaml.Controls.ColumnDefinition>();
                }
                break;
            case 10:
                {
                    this.MetadataSecondValueColumn = target.As<global::Microsoft.UI.Xaml.Controls.ColumnDefinition>();
                }
                break;
            case 11:
                {
                    this.LinkPreviewPlayer = target.As<global::Microsoft.UI.Xaml.Controls.MediaPlayerElement>();
                }
                break;
            case 12:
                {
                    this.AudioPlaceholder = target.As<global::Microsoft.UI.Xaml.Controls.StackPanel>();
                }
                break;
            case 13:
                {
                    this.VideoPreviewUnavailablePlaceholder = target.As<global::Microsoft.UI.Xaml.Controls.StackPanel>();
                }
                break;
            case 14:
                {
                    this.ResultActions = target.As<global::Microsoft.UI.Xaml.Controls.StackPanel>();
                }
                break;
            case 15:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element15 = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Button)element15).Click += this.ExportButton_Click;
                }
                break;
            case 16:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element16 = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Button)element16).Click += this.ShowInExplorerButton_Click;
                }
                break;
            case 17:
                {
                    this.ResultKindBadge = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                }
                break;
            case 18:
                {
                    this.InputHeaderGrid = target.As<global::Microsoft.UI.Xaml.Controls.Grid>();
                }
                break;
            case 19:
                {
                    this.LinkActionGrid = target.As<global::Microsoft.UI.Xaml.Controls.Grid>();
                }
                break;
            case 20:
                {
                    this.LinkActions = target.As<global::Microsoft.UI.Xaml.Controls.StackPanel>();
                }
                break;
            case 21:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element21 = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Button)element21).Click += this.StartButton_Click;
                }
                break;
            case 22:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element22 = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Button)element22).Click += this.CancelButton_Click;
                }
                break;
            case 23:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element23 = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Button)element23).Click += this.ClearButton_Click;
                }
                break;
            case 24:
                {
                    this.PasteLinkButton = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                    ((global::Microsoft.UI.Xaml.Controls.Button)this.PasteLinkButton).Click += this.ClipboardButton_Click;
                }
                break;
            default:
                break;
            }
            _contentLoaded = true;
        }
    
        /// <summary>
        /// GetBindingConnector(int connectionId, object target)
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
        {
            return null;
        }
    }
}
