/*
 * Hosts the app shell: a navigation pane, a frame that shows pages, and a custom title bar with a
 * theme toggle and account and membership buttons. Picking an item in the pane navigates the
 * frame. Each finished navigation then writes the title and selects the matching pane item, and
 * _isSynchronizingNavigation stops that selection from navigating again. The theme comes from the
 * ThemePreference setting and is applied to the root element, the toggle and the caption button
 * colors. The account button text follows the services' CurrentUserChanged event.
 */
using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using QuabeRix.Pages;
using QuabeRix.Services;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using ObnoRa.Core.Models;
using Windows.Graphics;
using Windows.UI;

namespace QuabeRix;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Taken from the running App; supplies settings, the current user and account restore.
    /// </summary>
    private readonly AppServices _services;
    /// <summary>
    /// True while code, not the user, sets the toggle, so AppearanceToggle_Click ignores the
    /// change; it starts true because the constructor sets the toggle before user clicks should
    /// count.
    /// </summary>
    private bool _isInitializingAppearance = true;
    /// <summary>
    /// Set only inside SynchronizeNavigationSelection, so a selection made to match the frame does
    /// not trigger another navigation.
    /// </summary>
    private bool _isSynchronizingNavigation;

    public MainWindow()
    {
        InitializeComponent();
        _services = ((App)Application.Current).Services;
        _services.CurrentUserChanged += CurrentUserChanged;
        RootLayout.Loaded += RootLayout_Loaded;
        // Unsubscribes on close, so the services object stops calling into a closed window.
        Closed += (_, _) => _services.CurrentUserChanged -= CurrentUserChanged;

        ExtendsContentIntoTitleBar = true;
        SetTitleBar(AppTitleBar);
        AppWindow.TitleBar.PreferredHeightOption = TitleBarHeightOption.Tall;
        AppWindow.TitleBar.ButtonBackgroundColor = Colors.Transparent;
        AppWindow.TitleBar.ButtonInactiveBackgroundColor = Colors.Transparent;
        AppWindow.SetIcon("Assets/AppIcon.ico");
        // Runs before the first navigation, so the window first appears at its display-relative
        // size.
        ResizeForCurrentDisplay();

        if (Content is FrameworkElement rootElement)
        {
            var preference = _services.Settings.ThemePreference;
            rootElement.RequestedTheme = preference switch
            {
                "Light" => ElementTheme.Light,
                "Dark" => ElementTheme.Dark,
                _ => ElementTheme.Default,
            };
            // Checked for "Dark", or for "System" when the resolved theme is dark; "Light" or an
            // unknown value leaves it unchecked.
            AppearanceToggle.IsChecked = preference == "Dark" || (preference == "System" && rootElement.ActualTheme == ElementTheme.Dark);
            UpdateAppearanceToggleVisual(AppearanceToggle.IsChecked == true);
            // An explicit theme sets the caption colors directly; Default falls back to the
            // resolved ActualTheme.
            ApplyCaptionButtonColors(rootElement.RequestedTheme == ElementTheme.Default ? rootElement.ActualTheme : rootElement.RequestedTheme);
            rootElement.ActualThemeChanged += Root_ActualThemeChanged;
        }
        _isInitializingAppearance = false;
        UpdateAccountButton(_services.CurrentUser);

        // NavFrame_Navigated then sets the title and selects the home pane item.
        NavFrame.Navigate(typeof(HomePage));
    }

    /// <summary>
    /// Runs once because the handler removes itself; any exception from the restore is discarded,
    /// so the window stays open either way.
    /// </summary>
    private async void RootLayout_Loaded(object sender, RoutedEventArgs e)
    {
        RootLayout.Loaded -= RootLayout_Loaded;
        try
        {
            await _services.RestoreAccountAsync();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Aims for 92% of the work area with a 980x640 minimum, clamped to the work area and centered.
    /// Example: a 1920x1040 area gives 1766x957 at x 77, y 41 (83/2 is integer division); a
    /// 900-wide area raises width to 980, then clamps it to 900 at x offset 0.
    /// </summary>
    private void ResizeForCurrentDisplay()
    {
        var displayArea = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary);
        if (displayArea is null)
        {
            return;
        }

        var workArea = displayArea.WorkArea;
        var width = Math.Max(980, (int)Math.Round(workArea.Width * 0.92));
        var height = Math.Max(640, (int)Math.Round(workArea.Height * 0.92));
        width = Math.Min(width, workArea.Width);
        height = Math.Min(height, workArea.Height);
        var x = workArea.X + ((workArea.Width - width) / 2);
        var y = workArea.Y + ((workArea.Height - height) / 2);
        AppWindow.MoveAndResize(new RectInt32(x, y, width, height));
    }

    private void TitleBar_PaneToggleRequested(TitleBar sender, object args)
    {
        NavView.IsPaneOpen = !NavView.IsPaneOpen;
    }

    private void TitleBar_BackRequested(TitleBar sender, object args)
    {
        if (NavFrame.CanGoBack)
        {
            NavFrame.GoBack();
        }
    }

    /// <summary>
    /// Settings and the fixed tags go to their pages; any other tag is parsed as a ToolId, with
    /// LinkMediaExtraction getting its own page and other tools the shared workspace page. A tag
    /// that matches nothing sets the title but does not navigate.
    /// </summary>
    private void NavView_SelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        if (_isSynchronizingNavigation)
        {
            return;
        }

        if (args.IsSettingsSelected)
        {
            NavFrame.Navigate(typeof(SettingsPage));
            return;
        }

        if (args.SelectedItem is not NavigationViewItem item)
        {
            return;
        }

        // Provisional title; NavFrame_Navigated overwrites it once the page loads.
        AppTitleBar.Title = item.Content?.ToString() ?? "水铭印";
        if (item.Tag is string navigationTag)
        {
            switch (navigationTag)
            {
                case "home":
                    NavFrame.Navigate(typeof(HomePage));
                    return;
                case "queue":
                    NavFrame.Navigate(typeof(QueuePage));
                    return;
                case "account":
                    NavFrame.Navigate(typeof(AccountPage));
                    return;
                case "settings":
                    NavFrame.Navigate(typeof(SettingsPage));
                    return;
                case "about":
                    NavFrame.Navigate(typeof(AboutPage));
                    return;
            }
        }

        var toolText = item.Tag?.ToString();
        if (Enum.TryParse<ToolId>(toolText, out var toolId))
        {
            var pageType = toolId == ToolId.LinkMediaExtraction
                ? typeof(LinkMediaPage)
                : typeof(ToolWorkspacePage);
            NavFrame.Navigate(pageType, toolId);
        }
    }

    /// <summary>
    /// Maps the loaded page to its title and pane tag. AccountPage maps to a null tag, so no pane
    /// item stays selected. Unknown pages get the fallback title. Back button visibility is
    /// refreshed on every navigation.
    /// </summary>
    private void NavFrame_Navigated(object sender, Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        var (title, selectedTag) = e.Content switch
        {
            HomePage => ("总览", "home"),
            QueuePage => ("任务队列", "queue"),
            SettingsPage => ("设置", "settings"),
            AboutPage => ("关于", "about"),
            AccountPage => ("账户与会员", null),
            LinkMediaPage => ("链接媒体提取", ToolId.LinkMediaExtraction.ToString()),
            ToolWorkspacePage page => (page.ViewModel.Tool.Title, page.ViewModel.Tool.Id.ToString()),
            _ => ("水铭印", null),
        };
        AppTitleBar.Title = title;
        AppTitleBar.IsBackButtonVisible = NavFrame.CanGoBack;
        SynchronizeNavigationSelection(selectedTag);
    }

    /// <summary>
    /// The toggle only switches between explicit Light and Dark; it cannot select "System".
    /// </summary>
    private void AppearanceToggle_Click(object sender, RoutedEventArgs e)
    {
        if (_isInitializingAppearance)
        {
            return;
        }

        ApplyThemePreference(AppearanceToggle.IsChecked == true ? "Dark" : "Light");
    }

    /// <summary>
    /// Saves the preference before checking the root element, so it is stored even when there is
    /// none. The toggle is updated under the flag so that setting it does not count as a click.
    /// </summary>
    public void ApplyThemePreference(string preference)
    {
        _services.Settings.ThemePreference = preference;
        if (Content is not FrameworkElement rootElement)
        {
            return;
        }

        rootElement.RequestedTheme = _services.Settings.ThemePreference switch
        {
            "Light" => ElementTheme.Light,
            "Dark" => ElementTheme.Dark,
            _ => ElementTheme.Default,
        };
        var effectiveTheme = rootElement.RequestedTheme == ElementTheme.Default
            ? rootElement.ActualTheme
            : rootElement.RequestedTheme;
        _isInitializingAppearance = true;
        AppearanceToggle.IsChecked = effectiveTheme == ElementTheme.Dark;
        _isInitializingAppearance = false;
        UpdateAppearanceToggleVisual(effectiveTheme == ElementTheme.Dark);
        ApplyCaptionButtonColors(effectiveTheme);
    }

    private void UpdateAppearanceToggleVisual(bool useDarkTheme)
    {
        AppearanceThumb.HorizontalAlignment = useDarkTheme ? HorizontalAlignment.Right : HorizontalAlignment.Left;
    }

    /// <summary>
    /// Under "System", the toggle follows OS theme changes. Under an explicit preference it stays
    /// as set, but the caption colors always follow the actual theme.
    /// </summary>
    private void Root_ActualThemeChanged(FrameworkElement sender, object args)
    {
        if (_services.Settings.ThemePreference == "System")
        {
            _isInitializingAppearance = true;
            AppearanceToggle.IsChecked = sender.ActualTheme == ElementTheme.Dark;
            _isInitializingAppearance = false;
            UpdateAppearanceToggleVisual(sender.ActualTheme == ElementTheme.Dark);
        }
        ApplyCaptionButtonColors(sender.ActualTheme);
    }

    /// <summary>
    /// Below 1040 pixels wide, the labels and mode icons collapse and the toggle's padding narrows
    /// from 9 to 5.
    /// </summary>
    private void RootLayout_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        var compact = e.NewSize.Width < 1040;
        LightModeIcon.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        DarkModeIcon.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        MembershipButtonText.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        AccountButtonText.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        AppearanceModeBorder.Padding = compact ? new Microsoft.UI.Xaml.Thickness(5, 3, 5, 3) : new Microsoft.UI.Xaml.Thickness(9, 3, 9, 3);
    }

    private void ApplyCaptionButtonColors(ElementTheme theme)
    {
        var dark = theme == ElementTheme.Dark;
        AppWindow.TitleBar.ButtonForegroundColor = dark ? Colors.White : Colors.Black;
        AppWindow.TitleBar.ButtonInactiveForegroundColor = dark ? Colors.LightGray : Colors.DimGray;
    }

    /// <summary>
    /// The event may arrive off the UI thread. The update runs directly when the UI thread already
    /// has access; otherwise it is queued, and the queue result is not checked.
    /// </summary>
    private void CurrentUserChanged(UserProfile? profile)
    {
        if (DispatcherQueue.HasThreadAccess)
        {
            UpdateAccountButton(profile);
            return;
        }
        DispatcherQueue.TryEnqueue(() => UpdateAccountButton(profile));
    }

    private void UpdateAccountButton(UserProfile? profile)
    {
        // A null profile shows the sign-in text; otherwise AccountDisplayFormatter builds the
        // name, which is also used as the accessible name.
        var title = profile is null ? "账号登录" : ObnoRa.Core.Services.AccountDisplayFormatter.DisplayName(profile);
        AccountButtonText.Text = title;
        AutomationProperties.SetName(AccountButton, title);
        ToolTipService.SetToolTip(AccountButton, profile is null ? "账号登录、设备与安全管理" : $"已登录：{title}；账号、设备与安全管理");
    }

    private void AccountButton_Click(object sender, RoutedEventArgs e) => NavigateAccount(false);

    private void MembershipButton_Click(object sender, RoutedEventArgs e) => NavigateAccount(true);

    /// <summary>
    /// When AccountPage is already shown, nothing navigates: the membership button only moves
    /// focus, and the account button does nothing. Otherwise the flag is passed to the page as its
    /// navigation parameter.
    /// </summary>
    private void NavigateAccount(bool focusMembership)
    {
        if (NavFrame.Content is AccountPage accountPage)
        {
            if (focusMembership)
            {
                accountPage.FocusMembership();
            }
            return;
        }
        NavFrame.Navigate(typeof(AccountPage), focusMembership);
    }

    public void NavigateHome()
    {
        NavFrame.Navigate(typeof(HomePage));
        // Navigate pushed the previous page onto the back stack and Navigated has already shown
        // the back button, so both are undone here.
        NavFrame.BackStack.Clear();
        AppTitleBar.IsBackButtonVisible = false;
    }

    /// <summary>
    /// Lets a page set its own title and pane item; a null tag clears the selection.
    /// </summary>
    public void ConfigurePage(string title, string? selectedTag = null)
    {
        AppTitleBar.Title = title;
        SynchronizeNavigationSelection(selectedTag);
    }

    /// <summary>
    /// Matches the tag string exactly (ordinal). No match gives null, which clears the selection.
    /// An unchanged selection is skipped, and the flag is reset in finally even if the setter
    /// throws.
    /// </summary>
    private void SynchronizeNavigationSelection(string? selectedTag)
    {
        var selectedItem = NavigationItems().FirstOrDefault(item =>
            string.Equals(item.Tag?.ToString(), selectedTag, StringComparison.Ordinal));
        if (ReferenceEquals(NavView.SelectedItem, selectedItem))
        {
            return;
        }

        _isSynchronizingNavigation = true;
        try
        {
            NavView.SelectedItem = selectedItem;
        }
        finally
        {
            _isSynchronizingNavigation = false;
        }
    }

    /// <summary>
    /// Searches only the top-level NavigationViewItem entries of the menu and footer lists; other
    /// entry types are skipped.
    /// </summary>
    private System.Collections.Generic.IEnumerable<NavigationViewItem> NavigationItems() =>
        NavView.MenuItems.OfType<NavigationViewItem>()
            .Concat(NavView.FooterMenuItems.OfType<NavigationViewItem>());
}
