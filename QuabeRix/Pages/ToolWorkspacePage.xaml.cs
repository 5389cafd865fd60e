/*
 * Hosts one tool's workspace, backed by a ToolWorkspaceViewModel taken from the app's services:
 * image removal by default, replaced on navigation by a ToolId or a navigation request. Inputs
 * arrive by file picker, clipboard or drag and drop and go through ViewModel.AddInputs, after
 * which the first input is previewed. Processing runs through ProcessAsync, and SelectFirstResult
 * then drives the result preview through the list's selection change. On the input preview,
 * pointer drags become a removal region in percent of the fitted content rectangle. That rectangle
 * comes from an aspect ratio taken from the opened image or the video's natural size, and
 * view-model changes redraw the overlay. Layout switches between side and stacked arrangements by
 * width thresholds.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Windows.Storage.Pickers;
using ObnoRa.Core.Models;
using ObnoRa.Core.Services;
using QuabeRix.Services;
using QuabeRix.ViewModels;
using QuabeRix.Design;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Storage;
using Windows.Storage.Streams;

namespace QuabeRix.Pages;

public sealed partial class ToolWorkspacePage : Page
{
    /// <summary>
    /// Page width at or above this moves the configuration panel into a side column. The two
    /// thresholds below are compared with the main content width, which is the page width minus
    /// that column.
    /// </summary>
    private const double SideConfigurationBreakpoint = 1180;
    private const double StackedHeaderBreakpoint = 680;
    private const double StackedContentBreakpoint = 760;

    /// <summary>
    /// Set from a navigation request's AutoStart and consumed at most once in the Loaded handler.
    /// </summary>
    private bool _startAfterLoad;
    /// <summary>
    /// Shared by the import and reference-image handlers, so only one picker dialog can be open at
    /// a time.
    /// </summary>
    private bool _isFilePickerOpen;
    /// <summary>
    /// Remembered so ApplyToolPresentation can lay out results with the last measured width; it
    /// stays 0 until the first layout pass.
    /// </summary>
    private double _lastWorkspaceWidth;
    /// <summary>
    /// The instance whose PropertyChanged currently has this page's handler attached; it can differ
    /// from ViewModel until ObserveViewModel runs.
    /// </summary>
    private ToolWorkspaceViewModel? _observedViewModel;
    private MediaPlaybackSession? _inputPlaybackSession;
    /// <summary>
    /// Width divided by height of the current input. 0 means unknown, and content bounds then fall
    /// back to the whole preview surface.
    /// </summary>
    private double _inputPreviewAspectRatio;
    private bool _isSelectingRemovalRegion;
    private uint _removalSelectionPointerId;
    /// <summary>
    /// Drag start stored in percent of the content bounds, not in pixels, so it stays valid if the
    /// surface resizes mid-drag.
    /// </summary>
    private Point _removalSelectionStart;

    public ToolWorkspaceViewModel ViewModel { get; private set; }

    public ToolWorkspacePage()
    {
        // Default workspace for construction; OnNavigatedTo may replace it before Loaded runs.
        ViewModel = ((App)Application.Current).Services.GetToolWorkspace(ToolId.ImageRemoval);
        InitializeComponent();
        DataContext = ViewModel;
        // Passing true as the last argument makes these handlers run even for pointer events that
        // inner elements have already marked handled.
        InputPreviewSurface.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler(RemovalSelection_PointerPressed), true);
        InputPreviewSurface.AddHandler(UIElement.PointerMovedEvent, new PointerEventHandler(RemovalSelection_PointerMoved), true);
        InputPreviewSurface.AddHandler(UIElement.PointerReleasedEvent, new PointerEventHandler(RemovalSelection_PointerReleased), true);
        InputPreviewSurface.AddHandler(UIElement.PointerCanceledEvent, new PointerEventHandler(RemovalSelection_PointerCanceled), true);
        // A lost capture ends the drag the same way as a cancel.
        InputPreviewSurface.AddHandler(UIElement.PointerCaptureLostEvent, new PointerEventHandler(RemovalSelection_PointerCanceled), true);
        Loaded += ToolWorkspacePage_Loaded;
    }

    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // A plain ToolId only switches the workspace, while a request can also prefill the link
        // text and ask for processing to start once the page has loaded.
        if (e.Parameter is ToolId toolId)
        {
            ViewModel = ((App)Application.Current).Services.GetToolWorkspace(toolId);
            DataContext = ViewModel;
        }
        else if (e.Parameter is ToolWorkspaceNavigationRequest request)
        {
            ViewModel = ((App)Application.Current).Services.GetToolWorkspace(request.ToolId);
            if (!string.IsNullOrWhiteSpace(request.InitialLink))
            {
                ViewModel.LinkText = request.InitialLink;
            }
            _startAfterLoad = request.AutoStart;
            DataContext = ViewModel;
        }
        // ObserveViewModel returns early when the instance has not changed, so re-running both
        // steps on every navigation is harmless.
        ObserveViewModel();
        ApplyToolPresentation();
    }

    protected override void OnNavigatedFrom(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        // Detaching here stops later view-model changes from redrawing this page's overlay after
        // it is left.
        if (_observedViewModel is not null)
        {
            _observedViewModel.PropertyChanged -= ViewModel_PropertyChanged;
        }

        _observedViewModel = null;
        DetachInputPlaybackSession();
        // Clearing all three player sources stops any preview that is still playing once the page
        // is left.
        InputPreviewPlayer.Source = null;
        OriginalPreviewPlayer.Source = null;
        PreviewPlayer.Source = null;
    }

    private async void ToolWorkspacePage_Loaded(object sender, RoutedEventArgs e)
    {
        App.MainWindow.ConfigurePage(ViewModel.Tool.Title, ViewModel.Tool.Id.ToString());
        UpdateWorkspaceLayout(ActualWidth, ActualHeight);
        RefreshInputPreview();
        UpdateRemovalSelectionVisual();
        await RefreshReferenceImagePreviewAsync();
        // Restores a result preview when coming back to a workspace that already holds results.
        if (ViewModel.Results.Count > 0)
        {
            SelectFirstResult();
        }

        // The flag is cleared before awaiting ProcessAsync, so a later Loaded event cannot start
        // processing a second time; if CanStart is false, the flag is left set.
        if (!_startAfterLoad || !ViewModel.CanStart)
        {
            return;
        }

        _startAfterLoad = false;
        await ViewModel.ProcessAsync();
        SelectFirstResult();
    }

    private void ToolWorkspacePage_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateWorkspaceLayout(e.NewSize.Width, e.NewSize.Height);
    }

    private void ObserveViewModel()
    {
        // If the same instance is already observed, it is not subscribed twice.
        if (ReferenceEquals(_observedViewModel, ViewModel))
        {
            return;
        }

        if (_observedViewModel is not null)
        {
            _observedViewModel.PropertyChanged -= ViewModel_PropertyChanged;
        }

        _observedViewModel = ViewModel;
        _observedViewModel.PropertyChanged += ViewModel_PropertyChanged;
    }

    private void ViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only the region coordinates and HasInputs affect the selection overlay; every other
        // property change is ignored here.
        if (e.PropertyName is nameof(ToolWorkspaceViewModel.RegionX)
            or nameof(ToolWorkspaceViewModel.RegionY)
            or nameof(ToolWorkspaceViewModel.RegionWidth)
            or nameof(ToolWorkspaceViewModel.RegionHeight)
            or nameof(ToolWorkspaceViewModel.HasInputs))
        {
            UpdateRemovalSelectionVisual();
        }
    }

    private void UpdateWorkspaceLayout(double pageWidth, double pageHeight)
    {
        // The width is 0 before the first measure pass, and the named XAML elements are null until
        // InitializeComponent has run.
        if (pageWidth <= 0 || ConfigPanel is null)
        {
            return;
        }

        _lastWorkspaceWidth = pageWidth;
        var useSideConfiguration = pageWidth >= SideConfigurationBreakpoint;
        // The side column takes 23.5% of the page width, kept within 320 to 360: 1400 gives 329,
        // 1300 gives 305.5 and is raised to 320, and 1600 gives 376 and is capped at 360.
        var configWidth = useSideConfiguration
            ? Math.Clamp(pageWidth * 0.235, 320, 360)
            : 0;

        ConfigColumn.Width = new GridLength(configWidth);
        ConfigRow.Height = useSideConfiguration ? new GridLength(0) : GridLength.Auto;
        Grid.SetRow(ConfigPanel, useSideConfiguration ? 0 : 1);
        Grid.SetColumn(ConfigPanel, useSideConfiguration ? 1 : 0);

        // In stacked mode the panel may use 48% of the page height, kept within 168 to 420. For
        // example, 800 gives 384 and 300 gives 144, raised to 168. A non-finite or zero height
        // uses 320.
        var configViewportHeight = double.IsFinite(pageHeight) && pageHeight > 0
            ? Math.Clamp(pageHeight * 0.48, 168, 420)
            : 320;
        // In side mode 10,000 works as no practical limit, so the column runs the full height.
        ConfigPanel.MaxHeight = useSideConfiguration ? 10_000 : configViewportHeight;
        ConfigPanel.BorderThickness = useSideConfiguration
            ? new Thickness(1, 0, 0, 0)
            : new Thickness(0, 1, 0, 0);

        // For example, a 1400-wide page leaves 1071 for the main content, while a 1000-wide page
        // has no side column and keeps all 1000.
        var mainWidth = Math.Max(0, pageWidth - configWidth);
        MainContentStack.Padding = mainWidth < 720
            ? new Thickness(14, 16, 14, 32)
            : new Thickness(24, 20, 24, 44);

        // Below 680 the header actions drop under their titles, and below 760 the reference
        // preview moves beneath its neighbour.
        var headerActionsStack = mainWidth < StackedHeaderBreakpoint;
        PlaceTrailingAction(ImportedMaterialsActions, headerActionsStack);
        PlaceTrailingAction(PastePromptButton, headerActionsStack);

        var referenceStack = mainWidth < StackedContentBreakpoint;
        Grid.SetRow(ReferencePreviewBorder, referenceStack ? 1 : 0);
        Grid.SetColumn(ReferencePreviewBorder, referenceStack ? 0 : 1);
        Grid.SetColumnSpan(ReferencePreviewBorder, referenceStack ? 2 : 1);

        UpdateResultLayout(mainWidth);
    }

    /// <summary>
    /// Moves the element between row 0, column 1 (aligned right) and row 1 spanning both columns
    /// (aligned left).
    /// </summary>
    private static void PlaceTrailingAction(FrameworkElement action, bool stacked)
    {
        Grid.SetRow(action, stacked ? 1 : 0);
        Grid.SetColumn(action, stacked ? 0 : 1);
        Grid.SetColumnSpan(action, stacked ? 2 : 1);
        action.HorizontalAlignment = stacked
            ? HorizontalAlignment.Left
            : HorizontalAlignment.Right;
    }

    private void UpdateResultLayout(double mainWidth)
    {
        // ID photo and prompt tools have no file list, so their preview always takes both columns
        // and never stacks.
        var hideFileList = ViewModel.ShowsIdPhoto || ViewModel.IsPromptTool;
        var stackResult = !hideFileList && mainWidth < StackedContentBreakpoint;

        ResultsList.Visibility = hideFileList ? Visibility.Collapsed : Visibility.Visible;
        ResultListColumn.Width = hideFileList ? new GridLength(0) : new GridLength(210);
        // When stacked, the list sits above the previews, so its height is capped lower to keep
        // the previews on screen.
        ResultsList.MaxHeight = stackResult ? 150 : 520;

        Grid.SetRow(ResultsList, 0);
        Grid.SetColumn(ResultsList, 0);
        Grid.SetColumnSpan(ResultsList, stackResult ? 2 : 1);

        Grid.SetRow(PreviewPairGrid, stackResult ? 1 : 0);
        Grid.SetColumn(PreviewPairGrid, hideFileList || stackResult ? 0 : 1);
        Grid.SetColumnSpan(PreviewPairGrid, hideFileList || stackResult ? 2 : 1);
    }

    private async void ImportButton_Click(object sender, RoutedEventArgs e)
    {
        // The flag and the disabled button both guard against reopening; the finally block clears
        // the flag and re-enables the button even when the picker throws.
        if (_isFilePickerOpen)
        {
            return;
        }

        _isFilePickerOpen = true;
        var actionButton = sender as Button;
        if (actionButton is not null)
        {
            actionButton.IsEnabled = false;
        }

        try
        {
            var picker = CreateFileOpenPicker();
            IEnumerable<string> paths;

            // Batch-capable tools allow multi-select. A cancelled single pick yields an empty
            // sequence rather than a null path.
            if (ViewModel.SupportsBatch)
            {
                var files = await picker.PickMultipleFilesAsync();
                paths = files.Select(file => file.Path);
            }
            else
            {
                var file = await picker.PickSingleFileAsync();
                paths = file is null ? [] : [file.Path];
            }

            ViewModel.AddInputs(paths);
            RefreshInputPreview();
        }
        catch (Exception exception)
        {
            await ShowMessageAsync("无法打开文件选择窗口：" + exception.Message);
        }
        finally
        {
            if (sender is Button button)
            {
                button.IsEnabled = true;
            }

            _isFilePickerOpen = false;
        }
    }

    private async void ClipboardButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The checks run in order: text first for link and prompt tools, then files, then a
            // bitmap. A package with both text and files therefore fills the link or prompt field
            // for those tools.
            var package = Clipboard.GetContent();
            if (ViewModel.IsLinkTool && package.Contains(StandardDataFormats.Text))
            {
                ViewModel.LinkText = await package.GetTextAsync();
            }
            else if (ViewModel.IsPromptTool && package.Contains(StandardDataFormats.Text))
            {
                ViewModel.Prompt = await package.GetTextAsync();
            }
            else if (package.Contains(StandardDataFormats.StorageItems))
            {
                var files = (await package.GetStorageItemsAsync()).OfType<StorageFile>().ToArray();
                // A prompt tool takes only the first pasted file, as its reference image, and
                // ignores the rest.
                if (ViewModel.IsPromptTool && files.FirstOrDefault() is { } referenceImage)
                {
                    await ViewModel.SetReferenceImageAsync(referenceImage.Path);
                    await RefreshReferenceImagePreviewAsync();
                }
                else
                {
                    ViewModel.AddInputs(files.Select(file => file.Path));
                }

                RefreshInputPreview();
            }
            else if (package.Contains(StandardDataFormats.Bitmap))
            {
                var bitmap = await package.GetBitmapAsync();
                using var sourceStream = await bitmap.OpenReadAsync();
                // Only the generated file name is kept. The file is created in the clipboard
                // folder with ReplaceExisting, so a name collision overwrites the older file
                // instead of failing.
                var path = WindowsAppDataPaths.CreateCacheFilePath(WindowsAppDataPaths.ClipboardDirectory, "clipboard", ".png");
                var folder = await StorageFolder.GetFolderFromPathAsync(WindowsAppDataPaths.ClipboardDirectory);
                var file = await folder.CreateFileAsync(Path.GetFileName(path), CreationCollisionOption.ReplaceExisting);
                // The copy is flushed and the file closed before the tool reads it.
                using (var outputStream = await file.OpenAsync(FileAccessMode.ReadWrite))
                {
                    await RandomAccessStream.CopyAsync(sourceStream, outputStream);
                    await outputStream.FlushAsync();
                }
                if (ViewModel.IsPromptTool)
                {
                    await ViewModel.SetReferenceImageAsync(file.Path);
                    await RefreshReferenceImagePreviewAsync();
                }
                else
                {
                    ViewModel.AddInputs([file.Path]);
                }
                RefreshInputPreview();
            }
            else
            {
                await ShowMessageAsync("剪贴板中没有可导入的文件、图片或链接。");
            }
        }
        catch (Exception exception)
        {
            await ShowMessageAsync(exception.Message);
        }
    }

    private void ImportArea_DragOver(object sender, DragEventArgs e)
    {
        // Every drag is offered as a copy regardless of its content; the Drop handler filters it
        // afterwards.
        e.AcceptedOperation = DataPackageOperation.Copy;
        e.DragUIOverride.Caption = "导入到水铭印";
    }

    private async void ImportArea_Drop(object sender, DragEventArgs e)
    {
        try
        {
            // Drops that carry no storage items, such as plain text, are ignored without a
            // message.
            if (e.DataView.Contains(StandardDataFormats.StorageItems))
            {
                // OfType<StorageFile> drops folders from the dropped items.
                var files = (await e.DataView.GetStorageItemsAsync()).OfType<StorageFile>();
                ViewModel.AddInputs(files.Select(file => file.Path));
                RefreshInputPreview();
            }
        }
        catch (Exception exception)
        {
            await ShowMessageAsync(exception.Message);
        }
    }

    private async void StartButton_Click(object sender, RoutedEventArgs e)
    {
        await ViewModel.ProcessAsync();
        // Runs after processing completes, so the first new result is shown.
        SelectFirstResult();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.Cancel();
    }

    private void ClearButton_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.ClearWorkspace();
        RefreshInputPreview();
        ClearReferenceImagePreview();
        ClearResultPreview();
    }

    private void QueueButton_Click(object sender, RoutedEventArgs e)
    {
        Frame.Navigate(typeof(QueuePage));
    }

    private void ClarityPresetButton_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.ResetClarityPreset();
    }

    private void ResetRecommendedButton_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.ResetRecommendedSettings();
    }

    private void RemovalTopButton_Click(object sender, RoutedEventArgs e)
    {
        // The three removal presets pass fixed position labels unchanged to the view model.
        ViewModel.ApplyRemovalPreset("顶部");
    }

    private void RemovalCenterButton_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.ApplyRemovalPreset("居中");
    }

    private void RemovalBottomButton_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.ApplyRemovalPreset("底部");
    }

    private void ResizeHalfButton_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.ApplyResizeScale(0.5);
    }

    private void ResizeOriginalButton_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.ApplyResizeScale(1);
    }

    private void ResizeDoubleButton_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.ApplyResizeScale(2);
    }

    private void CompressionHighButton_Click(object sender, RoutedEventArgs e)
    {
        // The three compression buttons pass fixed quality levels: 88, 70 and 48.
        ViewModel.ApplyCompressionQuality(88);
    }

    private void CompressionBalancedButton_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.ApplyCompressionQuality(70);
    }

    private void CompressionSmallButton_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.ApplyCompressionQuality(48);
    }

    private async void IdPhotoTransparentButton_Click(object sender, RoutedEventArgs e)
    {
        // The output mode is set before processing starts, so the chosen mode applies to this run.
        ViewModel.IdPhotoOutputMode = "透明抠图";
        await ViewModel.ProcessAsync();
        SelectFirstResult();
    }

    private async void IdPhotoBackgroundButton_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.IdPhotoOutputMode = "带背景";
        await ViewModel.ProcessAsync();
        SelectFirstResult();
    }

    private void RemoveReferenceImageButton_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.RemoveReferenceImage();
        ClearReferenceImagePreview();
    }

    private async void ReferenceImageButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isFilePickerOpen)
        {
            return;
        }

        _isFilePickerOpen = true;
        var actionButton = sender as Button;
        if (actionButton is not null)
        {
            actionButton.IsEnabled = false;
        }

        try
        {
            var picker = CreateFileOpenPicker();
            var file = await picker.PickSingleFileAsync();
            if (file is not null)
            {
                await ViewModel.SetReferenceImageAsync(file.Path);
                await RefreshReferenceImagePreviewAsync();
            }
        }
        catch (Exception exception)
        {
            await ShowMessageAsync("无法打开图片选择窗口：" + exception.Message);
        }
        finally
        {
            if (sender is Button button)
            {
                button.IsEnabled = true;
            }

            _isFilePickerOpen = false;
        }
    }

    private async void ExportButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await SaveSelectedResultAsync();
        }
        catch (Exception exception)
        {
            await ShowMessageAsync(exception.Message);
        }
    }

    private async void ExportAllButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // A cancelled folder dialog returns null, and nothing is written.
            var folder = await new FolderPicker(App.MainWindow.AppWindow.Id).PickSingleFolderAsync();
            // A cancelled folder dialog returns null, and nothing is written.
            if (folder is null) return;
            await ViewModel.ExportAllAsync(folder.Path);
        }
        catch (Exception exception)
        {
            await ShowMessageAsync(exception.Message);
        }
    }

    private async Task SaveSelectedResultAsync()
    {
        try
        {
            // Prompt tools use their own results list. With nothing selected, the first result is
            // exported.
            var list = ViewModel.IsPromptTool ? PromptResultsList : ResultsList;
            var selected = (list.SelectedItem as WorkspaceResultViewModel) ?? ViewModel.Results.FirstOrDefault();
            var exportKind = ViewModel.ExportKind;
            // A Media export resolves to Video or Audio from the selected item's MediaKind. That
            // choice then sets the extension rules, the picker's start folder and the button text.
            if (ViewModel.ExportKind == WorkspaceExportKind.Media && selected?.MediaKind == LinkMediaKind.Video)
            {
                exportKind = WorkspaceExportKind.Video;
            }
            else if (ViewModel.ExportKind == WorkspaceExportKind.Media && selected?.MediaKind == LinkMediaKind.Audio)
            {
                exportKind = WorkspaceExportKind.Audio;
            }

            var isVideo = exportKind == WorkspaceExportKind.Video;
            var isAudio = exportKind == WorkspaceExportKind.Audio;
            var isText = exportKind == WorkspaceExportKind.Text;
            var isGif = exportKind == WorkspaceExportKind.Gif;
            var actionTitle = ViewModel.IsPromptTool || ViewModel.ShowsIdPhoto ? "保存" : "导出";
            var kindTitle = exportKind switch
            {
                WorkspaceExportKind.Video => "视频",
                WorkspaceExportKind.Audio => "音频",
                WorkspaceExportKind.Text => "文字",
                WorkspaceExportKind.Gif => "GIF",
                WorkspaceExportKind.Media => "媒体",
                _ => "图片"
            };

            // A result whose staging file is missing is reported like an empty selection.
            if (selected is null || !File.Exists(selected.StagingPath))
            {
                await ShowMessageAsync($"当前没有可以{actionTitle}的{kindTitle}。");
                return;
            }

            // The staged file's extension is kept when it fits the kind, and otherwise replaced
            // with a default. For example, a video staged as .ts becomes .mp4, audio as .opus
            // becomes .flac, and an image as .avif becomes .png; GIF output is always .gif.
            var extension = Path.GetExtension(selected.StagingPath).ToLowerInvariant();
            if (isVideo)
            {
                var videoExtensions = new[] { ".mp4", ".mov", ".m4v", ".mkv", ".webm" };
                if (!videoExtensions.Contains(extension))
                {
                    extension = ".mp4";
                }
            }
            else if (isAudio)
            {
                var audioExtensions = new[] { ".flac", ".wav", ".m4a", ".mp3", ".aac", ".ogg" };
                if (!audioExtensions.Contains(extension))
                {
                    extension = ".flac";
                }
            }
            else if (isText)
            {
                var textExtensions = new[] { ".txt", ".md", ".json" };
                if (!textExtensions.Contains(extension))
                {
                    extension = ".txt";
                }
            }
            else if (isGif)
            {
                extension = ".gif";
            }
            else if (extension is not ".png" and not ".jpg" and not ".jpeg" and not ".bmp" and not ".tif" and not ".tiff" and not ".webp" and not ".heic" and not ".gif")
            {
                extension = ".png";
            }

            var suggestedName = Path.GetFileNameWithoutExtension(selected.SuggestedFileName).Trim();
            // A blank suggested name falls back to a name chosen by tool id, and then to a prefix
            // followed by the tool title.
            if (string.IsNullOrWhiteSpace(suggestedName))
            {
                suggestedName = ViewModel.Tool.Id == ToolId.ImageRemoval ? "水铭印-图片去水印" :
                    ViewModel.Tool.Id == ToolId.VideoRemoval ? "水铭印-视频去水印" :
                    ViewModel.Tool.Id == ToolId.IdPhoto ? "水铭印-证件照" :
                    ViewModel.Tool.Id == ToolId.TextToImage ? "水铭印-文生图" :
                    "水铭印-" + ViewModel.Tool.Title;
            }
            var commitButtonText = actionTitle + kindTitle;
            var picker = new FileSavePicker(App.MainWindow.AppWindow.Id)
            {
                SuggestedStartLocation = isVideo ? PickerLocationId.VideosLibrary :
                                         isAudio ? PickerLocationId.MusicLibrary :
                                         isText ? PickerLocationId.DocumentsLibrary :
                                                  PickerLocationId.PicturesLibrary,
                SuggestedFileName = suggestedName,
                DefaultFileExtension = extension,
                CommitButtonText = commitButtonText
            };
            // Only one type choice is registered, so the dialog saves with just the extension
            // chosen above.
            picker.FileTypeChoices.Add(kindTitle, [extension]);

            var target = await picker.PickSaveFileAsync();
            // A cancelled save dialog returns null and nothing is exported.
            if (target is null)
            {
                return;
            }

            await ViewModel.ExportResultToSelectedPathAsync(selected, target.Path);
        }
        catch (Exception exception)
        {
            await ShowMessageAsync(exception.Message);
        }
    }

    private void ResultsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Clearing the selection (SelectedIndex -1) does not reach the preview code, so the
        // previous preview stays until a new item is selected.
        if (sender is not ListView { SelectedItem: WorkspaceResultViewModel item })
        {
            return;
        }

        // The panes are reset to the default two-column layout before this item's layout is
        // applied.
        ClearResultPreview();
        SelectedResultNameHeader.Text = ViewModel.ShowsIdPhoto ? Path.GetFileNameWithoutExtension(item.DisplayName) : item.DisplayName;

        // The original pane appears only when the source file still exists; otherwise the result
        // pane spans both columns.
        var hasOriginal = File.Exists(item.SourcePath);
        OriginalPreviewPanel.Visibility = hasOriginal ? Visibility.Visible : Visibility.Collapsed;
        if (hasOriginal)
        {
            Grid.SetColumn(ResultPreviewPanel, 1);
            Grid.SetColumnSpan(ResultPreviewPanel, 1);

            var sourceExtension = Path.GetExtension(item.SourcePath).ToLowerInvariant();
            // Whether the source is a video is judged only by its extension, using the same list
            // the input picker offers for video tools.
            var sourceIsVideo = sourceExtension is ".mp4" or ".mov" or ".m4v" or ".mkv" or ".webm";
            if (sourceIsVideo)
            {
                OriginalPreviewImage.Visibility = Visibility.Collapsed;
                OriginalPreviewPlayer.Visibility = Visibility.Visible;
                OriginalPreviewPlayer.Source = MediaSource.CreateFromUri(new Uri(item.SourcePath));
            }
            else
            {
                OriginalPreviewImage.Visibility = Visibility.Visible;
                OriginalPreviewImage.Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(item.SourcePath));
            }
        }
        else
        {
            Grid.SetColumn(ResultPreviewPanel, 0);
            Grid.SetColumnSpan(ResultPreviewPanel, 2);
        }

        // An item with a media kind plays in the player, and an image is shown in the image
        // control. Anything else hides the result pane and widens the original pane to both
        // columns.
        if (item.MediaKind is not null && item.PreviewUri is { } mediaUri)
        {
            PreviewImage.Source = null;
            PreviewImage.Visibility = Visibility.Collapsed;
            PreviewPlayer.Visibility = Visibility.Visible;
            PreviewPlayer.Source = MediaSource.CreateFromUri(mediaUri);
        }
        else if (item.IsImage && item.PreviewUri is { } imageUri)
        {
            PreviewPlayer.Source = null;
            PreviewPlayer.Visibility = Visibility.Collapsed;
            PreviewImage.Visibility = Visibility.Visible;
            PreviewImage.Source = new BitmapImage(imageUri);
        }
        else
        {
            ResultPreviewPanel.Visibility = Visibility.Collapsed;
            if (hasOriginal)
            {
                Grid.SetColumnSpan(OriginalPreviewPanel, 2);
            }
        }
    }

    private void RefreshInputPreview()
    {
        // Every refresh starts from an image layout with an unknown aspect ratio, which stays 0
        // until the image opens or the video size is known.
        DetachInputPlaybackSession();
        _inputPreviewAspectRatio = 0;
        InputPreviewImage.Source = null;
        InputPreviewPlayer.Source = null;
        InputPreviewImage.Visibility = Visibility.Visible;
        InputPreviewPlayer.Visibility = Visibility.Collapsed;

        // Only the first input is previewed, and a missing file leaves the preview empty.
        var inputFile = ViewModel.Inputs.FirstOrDefault();

        if (inputFile is null || !File.Exists(inputFile))
        {
            UpdateRemovalSelectionVisual();
            return;
        }

        // The preview type follows the tool's input kind, not the file's extension.
        if (ViewModel.Tool.InputKind == ToolInputKind.Video)
        {
            InputPreviewImage.Visibility = Visibility.Collapsed;
            InputPreviewPlayer.Visibility = Visibility.Visible;
            InputPreviewPlayer.Source = MediaSource.CreateFromUri(new Uri(inputFile));
            // Attaching after the source is set observes the session of the player now holding
            // that source.
            AttachInputPlaybackSession();
        }
        else
        {
            InputPreviewImage.Source = new BitmapImage(new Uri(inputFile));
        }
        UpdateRemovalSelectionVisual();
    }

    private void InputPreviewImage_ImageOpened(object sender, RoutedEventArgs e)
    {
        if (InputPreviewImage.Source is BitmapImage bitmap
            && bitmap.PixelWidth > 0
            && bitmap.PixelHeight > 0)
        {
            // For example, a 1920 by 1080 image gives 1.777…, which GetInputPreviewContentBounds
            // uses to fit the content rectangle.
            _inputPreviewAspectRatio = (double)bitmap.PixelWidth / bitmap.PixelHeight;
        }

        UpdateRemovalSelectionVisual();
    }

    private void InputPreviewSurface_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateRemovalSelectionVisual();
    }

    private void AttachInputPlaybackSession()
    {
        var session = InputPreviewPlayer.MediaPlayer?.PlaybackSession;
        // If the player's session has not changed, no handler is added a second time.
        if (ReferenceEquals(_inputPlaybackSession, session))
        {
            return;
        }

        DetachInputPlaybackSession();
        _inputPlaybackSession = session;
        if (_inputPlaybackSession is null)
        {
            return;
        }

        _inputPlaybackSession.NaturalVideoSizeChanged += InputPlaybackSession_NaturalVideoSizeChanged;
        // Called once at attach time, because the size may already be known before any change
        // event fires.
        UpdateVideoAspectRatio(_inputPlaybackSession);
    }

    private void DetachInputPlaybackSession()
    {
        if (_inputPlaybackSession is not null)
        {
            _inputPlaybackSession.NaturalVideoSizeChanged -= InputPlaybackSession_NaturalVideoSizeChanged;
        }

        _inputPlaybackSession = null;
    }

    private void InputPlaybackSession_NaturalVideoSizeChanged(MediaPlaybackSession sender, object args)
    {
        // The session event can arrive off the UI thread, so the update is queued onto the page's
        // dispatcher before it touches layout.
        DispatcherQueue.TryEnqueue(() => UpdateVideoAspectRatio(sender));
    }

    private void UpdateVideoAspectRatio(MediaPlaybackSession session)
    {
        // The width and height stay 0 until the video's size is known, and the old ratio is kept
        // in that case.
        if (session.NaturalVideoWidth > 0 && session.NaturalVideoHeight > 0)
        {
            _inputPreviewAspectRatio = (double)session.NaturalVideoWidth / session.NaturalVideoHeight;
        }

        UpdateRemovalSelectionVisual();
    }

    private void RemovalSelection_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        // A drag starts only for region tools that have an input, with the left button, and inside
        // the fitted content rectangle; presses on the letterbox bars are ignored.
        if (!ViewModel.ShowsRemovalRegion || !ViewModel.HasInputs)
        {
            return;
        }

        var point = e.GetCurrentPoint(InputPreviewSurface);
        if (!point.Properties.IsLeftButtonPressed)
        {
            return;
        }

        var bounds = GetInputPreviewContentBounds();
        if (!Contains(bounds, point.Position))
        {
            return;
        }

        _isSelectingRemovalRegion = true;
        _removalSelectionPointerId = e.Pointer.PointerId;
        _removalSelectionStart = ToPreviewPercent(point.Position, bounds);
        // Capture keeps move and release events coming even if the pointer leaves the surface
        // during the drag.
        InputPreviewSurface.CapturePointer(e.Pointer);
        // A 0.1 by 0.1 region marks the start point at once, without announcing it until release.
        ViewModel.SetRemovalRegionFromPreview(_removalSelectionStart.X, _removalSelectionStart.Y, 0.1, 0.1, announce: false);
        e.Handled = true;
    }

    private void RemovalSelection_PointerMoved(object sender, PointerRoutedEventArgs e)
    {
        // Events from any other pointer, such as a second touch, are ignored during the drag.
        if (!_isSelectingRemovalRegion || e.Pointer.PointerId != _removalSelectionPointerId)
        {
            return;
        }

        UpdateRemovalRegionFromPointer(e.GetCurrentPoint(InputPreviewSurface).Position, announce: false);
        e.Handled = true;
    }

    private void RemovalSelection_PointerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (!_isSelectingRemovalRegion || e.Pointer.PointerId != _removalSelectionPointerId)
        {
            return;
        }

        // The release applies the final rectangle with announce set, and only then ends the drag
        // and releases capture.
        UpdateRemovalRegionFromPointer(e.GetCurrentPoint(InputPreviewSurface).Position, announce: true);
        _isSelectingRemovalRegion = false;
        InputPreviewSurface.ReleasePointerCapture(e.Pointer);
        e.Handled = true;
    }

    private void RemovalSelection_PointerCanceled(object sender, PointerRoutedEventArgs e)
    {
        if (!_isSelectingRemovalRegion || e.Pointer.PointerId != _removalSelectionPointerId)
        {
            return;
        }

        // A cancel ends the drag without an announced update; the overlay is redrawn from whatever
        // region the last move stored.
        _isSelectingRemovalRegion = false;
        UpdateRemovalSelectionVisual();
    }

    private void UpdateRemovalRegionFromPointer(Point pointerPosition, bool announce)
    {
        var current = ToPreviewPercent(pointerPosition, GetInputPreviewContentBounds());
        // Dragging in any direction gives a normalized rectangle. For example, a start of (60, 40)
        // and a current point of (20, 70) give x 20, y 40, width 40 and height 30.
        var x = Math.Min(_removalSelectionStart.X, current.X);
        var y = Math.Min(_removalSelectionStart.Y, current.Y);
        var width = Math.Abs(current.X - _removalSelectionStart.X);
        var height = Math.Abs(current.Y - _removalSelectionStart.Y);

        // A simple click creates a small target that is easy to nudge with the pointer instead of an invisible 0.1% marker.
        if (announce && width < 0.8 && height < 0.8)
        {
            // The 8-unit square is centred on the click and clamped inside the frame. For example,
            // a click at (98, 2) gives x = min(94, 92) = 92 and y = max(-2, 0) = 0.
            x = Math.Clamp(current.X - 4, 0, 92);
            y = Math.Clamp(current.Y - 4, 0, 92);
            width = 8;
            height = 8;
        }

        // A width or height below 0.1 is raised to 0.1, so a zero-area region is never stored.
        ViewModel.SetRemovalRegionFromPreview(x, y, Math.Max(0.1, width), Math.Max(0.1, height), announce);
    }

    private Rect GetInputPreviewContentBounds()
    {
        var surfaceWidth = Math.Max(0, InputPreviewSurface.ActualWidth);
        var surfaceHeight = Math.Max(0, InputPreviewSurface.ActualHeight);
        // With no size or no known aspect ratio, the whole surface counts as content.
        if (surfaceWidth <= 0 || surfaceHeight <= 0 || _inputPreviewAspectRatio <= 0)
        {
            return new Rect(0, 0, surfaceWidth, surfaceHeight);
        }

        var width = surfaceWidth;
        // The content is fitted by width first, then by height if it would overflow, and centred.
        // For example, an 800 by 600 surface at 16:9 gives (0, 75, 800, 450), and at ratio 0.5 the
        // 1600 height is too tall, giving (250, 0, 300, 600).
        var height = width / _inputPreviewAspectRatio;
        if (height > surfaceHeight)
        {
            height = surfaceHeight;
            width = height * _inputPreviewAspectRatio;
        }

        return new Rect((surfaceWidth - width) / 2, (surfaceHeight - height) / 2, width, height);
    }

    private void UpdateRemovalSelectionVisual()
    {
        if (!ViewModel.ShowsRemovalRegion || !ViewModel.HasInputs)
        {
            return;
        }

        var bounds = GetInputPreviewContentBounds();
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            return;
        }

        // The stored region is clamped so the overlay never leaves the content. For example, x 95
        // with width 20 draws only 5 wide.
        var x = Math.Clamp(ViewModel.RegionX, 0, 99.9);
        var y = Math.Clamp(ViewModel.RegionY, 0, 99.9);
        var width = Math.Clamp(ViewModel.RegionWidth, 0.1, 100 - x);
        var height = Math.Clamp(ViewModel.RegionHeight, 0.1, 100 - y);

        // Percent becomes pixels inside the fitted bounds. With bounds (0, 75, 800, 450), x 10
        // gives left 80 and y 20 gives top 75 + 90 = 165.
        Canvas.SetLeft(RemovalSelectionBorder, bounds.X + bounds.Width * x / 100);
        Canvas.SetTop(RemovalSelectionBorder, bounds.Y + bounds.Height * y / 100);
        // At least one pixel, so a tiny region stays visible.
        RemovalSelectionBorder.Width = Math.Max(1, bounds.Width * width / 100);
        RemovalSelectionBorder.Height = Math.Max(1, bounds.Height * height / 100);
    }

    private static Point ToPreviewPercent(Point point, Rect bounds)
    {
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            // Empty bounds map every point to (0, 0).
            return default;
        }

        // For example, point (250, 150) in bounds (0, 75, 800, 450) gives (31.25, 16.67); points
        // outside the bounds clamp to 0 or 100.
        return new Point(
            Math.Clamp((point.X - bounds.X) / bounds.Width * 100, 0, 100),
            Math.Clamp((point.Y - bounds.Y) / bounds.Height * 100, 0, 100));
    }

    private static bool Contains(Rect bounds, Point point)
    {
        // The edges are inclusive, so a press exactly on the content border still starts a
        // selection.
        return point.X >= bounds.X
            && point.X <= bounds.X + bounds.Width
            && point.Y >= bounds.Y
            && point.Y <= bounds.Y + bounds.Height;
    }

    private async Task RefreshReferenceImagePreviewAsync()
    {
        try
        {
            // The placeholder is restored first, so missing or empty data leaves it showing.
            ClearReferenceImagePreview();
            var image = ViewModel.ReferenceImageJpegData;
            if (image is null || image.Length <= 0)
            {
                return;
            }

            using var stream = new InMemoryRandomAccessStream();
            using var writer = new DataWriter(stream.GetOutputStreamAt(0));
            writer.WriteBytes(image);
            await writer.StoreAsync();
            await writer.FlushAsync();
            // Detaching stops the writer's disposal from closing the stream, and seeking back to 0
            // lets the decoder read from the start.
            writer.DetachStream();
            stream.Seek(0);

            var bitmap = new BitmapImage();
            await bitmap.SetSourceAsync(stream);
            ReferenceImagePreview.Source = bitmap;
            ReferenceImagePreview.Visibility = Visibility.Visible;
            ReferenceImagePreviewEmpty.Visibility = Visibility.Collapsed;
        }
        catch
        {
            // Any write or decode failure falls back to the empty placeholder instead of raising
            // an error.
            ClearReferenceImagePreview();
        }
    }

    private void ClearReferenceImagePreview()
    {
        ReferenceImagePreview.Source = null;
        ReferenceImagePreview.Visibility = Visibility.Collapsed;
        ReferenceImagePreviewEmpty.Visibility = Visibility.Visible;
    }

    private void SelectFirstResult()
    {
        if (ViewModel.Results.Count == 0)
        {
            return;
        }

        var list = ViewModel.IsPromptTool ? PromptResultsList : ResultsList;
        // Clearing to -1 before selecting 0 forces SelectionChanged even when index 0 was already
        // selected, so new results replace the old preview.
        list.SelectedIndex = -1;
        list.SelectedIndex = 0;
    }

    private void ClearResultPreview()
    {
        OriginalPreviewImage.Source = null;
        // Puts back the default two-pane layout that ResultsList_SelectionChanged adjusts per
        // item.
        OriginalPreviewPlayer.Source = null;
        PreviewImage.Source = null;
        PreviewPlayer.Source = null;
        OriginalPreviewImage.Visibility = Visibility.Visible;
        OriginalPreviewPlayer.Visibility = Visibility.Collapsed;
        PreviewImage.Visibility = Visibility.Visible;
        PreviewPlayer.Visibility = Visibility.Collapsed;
        OriginalPreviewPanel.Visibility = Visibility.Visible;
        ResultPreviewPanel.Visibility = Visibility.Visible;
        Grid.SetColumnSpan(OriginalPreviewPanel, 1);
        Grid.SetColumn(ResultPreviewPanel, 1);
        Grid.SetColumnSpan(ResultPreviewPanel, 1);
        SelectedResultNameHeader.Text = string.Empty;
    }

    private void ApplyToolPresentation()
    {
        var tool = ViewModel.Tool;
        ToolHeaderIcon.Glyph = tool.Glyph;
        // Header, drop zone, empty preview and start button all take their colors from the tool's
        // accent.
        ToolHeaderBadge.Background = RainbowPalette.Accent(tool.Accent);
        DropZoneIcon.Glyph = tool.Glyph;
        DropZoneIcon.Foreground = RainbowPalette.Accent(tool.Accent);
        DropZoneIconBadge.Background = RainbowPalette.IconBackground(tool.Accent);
        FileDropOutline.Stroke = RainbowPalette.Border(tool.Accent);
        EmptyPreviewSurface.Background = RainbowPalette.SoftGradient(tool.Accent);
        StartButton.Background = RainbowPalette.Accent(tool.Accent);
        var showsResultName = tool.Id == ToolId.IdPhoto;
        SelectedResultNameHeader.Visibility = showsResultName ? Visibility.Visible : Visibility.Collapsed;
        // Before any size change has been recorded, ActualWidth is used instead.
        UpdateResultLayout(_lastWorkspaceWidth > 0 ? _lastWorkspaceWidth : ActualWidth);
    }

    private IReadOnlyList<string> AcceptedExtensions()
    {
        if (ViewModel.Tool.InputKind == ToolInputKind.Video)
        {
            return [".mp4", ".mov", ".m4v", ".mkv", ".webm"];
        }

        var extensions = new List<string> { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".tif", ".tiff", ".webp" };
        // HEIC inputs are offered only when the image service reports HEIC support.
        if (ImageProcessingService.SupportsOutputFormat(ImageOutputFormat.Heic))
        {
            extensions.Add(".heic");
        }

        return extensions;
    }

    private FileOpenPicker CreateFileOpenPicker()
    {
        // The start folder and the allowed file types both follow the tool's input kind.
        var picker = new FileOpenPicker(App.MainWindow.AppWindow.Id)
        {
            SuggestedStartLocation = ViewModel.Tool.InputKind == ToolInputKind.Video
                ? PickerLocationId.VideosLibrary
                : PickerLocationId.PicturesLibrary,
            ViewMode = PickerViewMode.Thumbnail,
            CommitButtonText = "选择"
        };
        foreach (var extension in AcceptedExtensions())
        {
            picker.FileTypeFilter.Add(extension);
        }
        return picker;
    }

    private async Task ShowMessageAsync(string message)
    {
        var dialog = new ContentDialog
        {
            Title = "水铭印",
            Content = message,
            CloseButtonText = "知道了",
            XamlRoot = XamlRoot
        };
        await dialog.ShowAsync();
    }
}
