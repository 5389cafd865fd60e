/*
 * Code-behind for an about page whose button opens a bundled third-party notices text file from
 * the app's install folder with the default Windows handler. A missing file, a launch that returns
 * false, or any exception is reported in a modal dialog.
 */
using Microsoft.Windows.Storage.Pickers;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using System;
using Windows.Storage;
using Windows.System;

namespace QuabeRix.Pages;

public sealed partial class AboutPage : Page
{
    public AboutPage()
    {
        InitializeComponent();
    }

    private async void ThirdPartyNoticesButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var path = System.IO.Path.Combine(AppContext.BaseDirectory, "ThirdPartyNotices.txt");
            // Checking first gives a missing file its own message instead of the generic exception
            // text.
            if (!System.IO.File.Exists(path))
            {
                await ShowNoticeErrorAsync("安装目录中缺少 ThirdPartyNotices.txt。请重新安装完整版本。");
                return;
            }

            var file = await StorageFile.GetFileFromPathAsync(path);
            // LaunchFileAsync returns false when Windows could not open the file.
            if (!await Launcher.LaunchFileAsync(file))
            {
                await ShowNoticeErrorAsync("Windows 无法打开第三方许可文件，请检查默认文本编辑器设置。");
            }
        }
        catch (Exception ex)
        {
            // The handler is async void, so exceptions are caught here rather than left to escape
            // onto the UI thread.
            await ShowNoticeErrorAsync($"打开第三方许可文件失败：{ex.Message}");
        }
    }

    private async System.Threading.Tasks.Task ShowNoticeErrorAsync(string message)
    {
        // WinUI needs XamlRoot set from this page before a ContentDialog can be shown.
        var dialog = new ContentDialog
        {
            Title = "无法查看第三方许可",
            Content = message,
            CloseButtonText = "确定",
            XamlRoot = XamlRoot,
        };
        await dialog.ShowAsync();
    }
}
