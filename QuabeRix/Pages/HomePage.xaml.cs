/*
 * Code-behind for the home page that rearranges its hero and featured tool buttons as the page
 * width changes, sizes the tool grid's wrap panel to 1, 2 or 4 columns, and routes clicks to tool
 * pages through Frame navigation. Hero buttons carry a ToolId name in their Tag, and tool grid
 * items are ToolCardViewModel instances. The paste button reads clipboard text and opens
 * LinkMediaPage with an auto-start request. Clipboard problems are reported in a ContentDialog.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using QuabeRix.ViewModels;
using ObnoRa.Core.Models;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace QuabeRix.Pages;

public sealed partial class HomePage : Page
{
    /// <summary>
    /// Fixed height given to every tool card by the wrap panel, whatever the column count.
    /// </summary>
    private const double ToolCardHeight = 168;

    public HomePage()
    {
        InitializeComponent();
    }

    public HomeViewModel ViewModel { get; } = new();

    private void HomePage_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The size event can arrive while named elements are still null, so the whole layout pass
        // is skipped until every one exists.
        if (ImageRemovalHeroButton is null || HeroArt is null || HeroArtColumn is null ||
            ParseVideoHeroButton is null || PasteLinkHeroButton is null ||
            TextToImageFeaturedButton is null || IdPhotoFeaturedButton is null || VideoRemovalFeaturedButton is null)
        {
            return;
        }

        // There are three hero layouts. Below 620 the actions stack in rows 0–2, each spanning
        // three columns. From 620 to 819, parse and paste share row 0 and image removal moves to
        // row 1, spanning two columns. From 820 up, all three sit in row 0, columns 0–2. For
        // example, width 700 gives image removal row 1, column 0, span 2.
        var compactHero = e.NewSize.Width < 620;
        var mediumHero = e.NewSize.Width < 820;
        PlaceHeroAction(
            ParseVideoHeroButton,
            0,
            0,
            compactHero ? 3 : 1);
        PlaceHeroAction(
            PasteLinkHeroButton,
            compactHero ? 1 : 0,
            compactHero ? 0 : 1,
            compactHero ? 3 : 1);
        PlaceHeroAction(
            ImageRemovalHeroButton,
            compactHero ? 2 : mediumHero ? 1 : 0,
            compactHero || mediumHero ? 0 : 2,
            compactHero ? 3 : mediumHero ? 2 : 1);

        // Below 700 the art is collapsed and its column is set to zero width, so no empty
        // 220-pixel strip stays reserved.
        var hideArt = e.NewSize.Width < 700;
        HeroArt.Visibility = hideArt ? Visibility.Collapsed : Visibility.Visible;
        HeroArtColumn.Width = hideArt ? new GridLength(0) : new GridLength(220);

        // Uses the same 700 threshold. Narrow pages stack the three featured buttons in rows 0–2,
        // each spanning all three columns.
        var compactTools = e.NewSize.Width < 700;
        Grid.SetRow(TextToImageFeaturedButton, 0);
        Grid.SetColumn(TextToImageFeaturedButton, 0);
        Grid.SetColumnSpan(TextToImageFeaturedButton, compactTools ? 3 : 1);
        Grid.SetRow(IdPhotoFeaturedButton, compactTools ? 1 : 0);
        Grid.SetColumn(IdPhotoFeaturedButton, compactTools ? 0 : 1);
        Grid.SetColumnSpan(IdPhotoFeaturedButton, compactTools ? 3 : 1);
        Grid.SetRow(VideoRemovalFeaturedButton, compactTools ? 2 : 0);
        Grid.SetColumn(VideoRemovalFeaturedButton, compactTools ? 0 : 2);
        Grid.SetColumnSpan(VideoRemovalFeaturedButton, compactTools ? 3 : 1);
    }

    private static void PlaceHeroAction(FrameworkElement action, int row, int column, int columnSpan)
    {
        Grid.SetRow(action, row);
        Grid.SetColumn(action, column);
        Grid.SetColumnSpan(action, columnSpan);
        // An action that spans columns stretches to fill them. A single-column action keeps its
        // natural width, aligned left.
        action.HorizontalAlignment = columnSpan > 1 ? HorizontalAlignment.Stretch : HorizontalAlignment.Left;
    }

    private void ToolGrid_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is ToolCardViewModel tool)
        {
            NavigateToTool(tool.Id);
        }
    }

    private void ToolGrid_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is GridView toolGrid)
        {
            UpdateToolGridLayout(toolGrid);
        }
    }

    private void ToolGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (sender is GridView toolGrid)
        {
            UpdateToolGridLayout(toolGrid);
        }
    }

    private void UpdateToolGridLayout(GridView toolGrid)
    {
        // Both Loaded and SizeChanged call this, but it does nothing until the grid has a positive
        // width and its items panel is an ItemsWrapGrid.
        if (toolGrid.ActualWidth <= 0 || toolGrid.ItemsPanelRoot is not ItemsWrapGrid wrapGrid)
        {
            return;
        }

        // Width 900 gives 4 columns of Floor(225) = 225. Width 600 gives 2 columns of 300. Width
        // 430 gives 1 column of 430. Flooring keeps the total item width at or below the grid
        // width, so a row does not wrap early.
        var columns = toolGrid.ActualWidth >= 820 ? 4 :
            toolGrid.ActualWidth >= 440 ? 2 :
            1;
        var itemWidth = Math.Floor(toolGrid.ActualWidth / columns);

        wrapGrid.MaximumRowsOrColumns = columns;
        wrapGrid.ItemWidth = itemWidth;
        wrapGrid.ItemHeight = ToolCardHeight;
    }

    private void HeroToolButton_Click(object sender, RoutedEventArgs e)
    {
        // A missing Tag, or one that does not parse as a ToolId, makes the click do nothing.
        if (sender is Button { Tag: not null } button &&
            Enum.TryParse<ToolId>(button.Tag.ToString(), out var toolId))
        {
            NavigateToTool(toolId);
        }
    }

    private async void PasteLinkButton_Click(object sender, RoutedEventArgs e)
    {
        // Clipboard access can throw. The async void handler catches the exception and shows its
        // message in a dialog instead.
        try
        {
            var content = Windows.ApplicationModel.DataTransfer.Clipboard.GetContent();
            if (!content.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.Text))
            {
                await ShowMessageAsync("剪贴板中没有可识别的视频分享文案或链接。");
                return;
            }

            // The trimmed text is handed over with AutoStart so the parser page starts on it
            // immediately.
            var text = (await content.GetTextAsync()).Trim();
            if (string.IsNullOrWhiteSpace(text))
            {
                await ShowMessageAsync("剪贴板中的文字为空，请先复制视频分享文案或链接。");
                return;
            }

            Frame.Navigate(typeof(LinkMediaPage), new ToolWorkspaceNavigationRequest(ToolId.LinkMediaExtraction, text, AutoStart: true));
        }
        catch (Exception ex)
        {
            await ShowMessageAsync($"读取剪贴板失败：{ex.Message}");
        }
    }

    private void NavigateToTool(ToolId toolId)
    {
        // LinkMediaExtraction has its own page. Every other tool shares the workspace page, keyed by
        // the ToolId parameter.
        var pageType = toolId == ToolId.LinkMediaExtraction ? typeof(LinkMediaPage) : typeof(ToolWorkspacePage);
        // The ToolId travels as the navigation parameter, so the target page learns which tool to
        // open.
        Frame.Navigate(pageType, toolId);
    }

    private async Task ShowMessageAsync(string message)
    {
        // XamlRoot is required to host the dialog in this page's window. Every message shares the
        // same fixed title and close text.
        var dialog = new ContentDialog
        {
            Title = "链接媒体提取",
            Content = message,
            CloseButtonText = "知道了",
            XamlRoot = XamlRoot,
        };

        await dialog.ShowAsync();
    }
}
