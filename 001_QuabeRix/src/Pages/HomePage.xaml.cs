using System.Collections.ObjectModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using QuabeRix.Services;

namespace QuabeRix.Pages;

public sealed partial class HomePage : Page
{
    public ObservableCollection<AlbumViewModel> Albums => ((App)Application.Current).Services.Library.Albums;

    public HomePage()
    {
        InitializeComponent();
    }

    private void CollectionIdTextBox_KeyUp(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        if (e.Key == Windows.System.VirtualKey.Enter)
        {
            // The key event args are passed on as RoutedEventArgs, so pressing Enter takes exactly
            // the same path as clicking Join.
            JoinCollectionButton_Click(sender, e);
        }
    }

    private async void JoinCollectionButton_Click(object sender, RoutedEventArgs e)
    {
        var id = CollectionIdTextBox.Text;
        if (string.IsNullOrWhiteSpace(id))
        {
            ShowStatus("请输入合辑 ID", InfoBarSeverity.Warning);
            return;
        }

        // Both buttons are disabled while one operation runs, so a join and a clear cannot overlap
        // on the shared library.
        JoinCollectionButton.IsEnabled = false;
        ClearCollectionButton.IsEnabled = false;
        StatusInfoBar.IsOpen = false;

        var collection = await ((App)Application.Current).Services.Library.GetOrCreateCollectionAsync(id);
        // The box is emptied only after the collection is applied, so a typed ID stays visible
        // until then.
        CollectionIdTextBox.Text = "";
        ShowStatus($"已应用合辑 {collection.ShortCode}，此歌单的任何改动都会自动与合辑同步。请继续前往链接发现页面吧。", InfoBarSeverity.Success);

        JoinCollectionButton.IsEnabled = true;
        ClearCollectionButton.IsEnabled = true;
    }

    private async void ClearCollectionButton_Click(object sender, RoutedEventArgs e)
    {
        JoinCollectionButton.IsEnabled = false;
        ClearCollectionButton.IsEnabled = false;
        StatusInfoBar.IsOpen = false;

        await ((App)Application.Current).Services.Library.ClearCollectionAsync();
        ShowStatus("已清除当前合辑，此歌单回到个人状态。", InfoBarSeverity.Success);

        JoinCollectionButton.IsEnabled = true;
        ClearCollectionButton.IsEnabled = true;
    }

    private void ShowStatus(string message, InfoBarSeverity severity)
    {
        // Posting through the dispatcher keeps the InfoBar updates on the UI thread, even if this
        // is called after an await resumes elsewhere.
        DispatcherQueue.TryEnqueue(() =>
        {
            StatusInfoBar.Severity = severity;
            StatusInfoBar.Message = message;
            StatusInfoBar.IsOpen = true;
        });
    }
}
