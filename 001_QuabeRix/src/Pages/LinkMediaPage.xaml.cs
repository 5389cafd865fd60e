using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using QuabeRix.Services;
using ObnoRa.Core;

namespace QuabeRix.Pages;

public sealed partial class LinkMediaPage : Page
{
    public LinkMediaPage()
    {
        InitializeComponent();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        CheckStatus();
    }

    private void CheckStatus()
    {
        var lib = ((App)Application.Current).Services.Library;
        var album = lib.LinkLatestAlbum;
        // There is nothing to fetch for an official album or when nothing is linked, so all three
        // fetch buttons are disabled.
        if (album == null || album.IsOfficial)
        {
            StatusTextBlock.Text = "请先到主页搜索并关联歌单，再执行此操作。";
            FetchCoverButton.IsEnabled = false;
            FetchLyricsButton.IsEnabled = false;
            FetchVideoButton.IsEnabled = false;
            return;
        }

        var pid = album.PlatformInfo.PlatformId;
        // Every platform other than NetEase is labelled as QQ Music.
        var platform = pid == SupportedPlatforms.NetEase ? "网易云歌单" : "QQ音乐歌单";
        var coverStatus = album.AlbumCoverPath != null ? "✅ 已设置" : "❌ 未设置";
        var lyricsStatus = album.LyricsPath != null ? "✅ 已下载" : "❌ 未下载";
        var videoStatus = album.VideoPath != null ? "✅ 已下载" : "❌ 未下载";

        var coverHint = album.AlbumCoverPath == null ? "\n⚠ 你还没有设置封面，你可能希望先到调整页面设置封面。" : "";
        var lyricsHint = album.LyricsPath == null ? "\n⚠ 你还没有关联歌词，你可能希望先下载。" : "";
        var videoHint = album.VideoPath == null ? "\n⚠ 你还没有关联视频，你可能希望先下载。" : "";

        StatusTextBlock.Text = $"当前关联：{album.Title}（{platform}）\n封面：{coverStatus}{coverHint}\n歌词：{lyricsStatus}{lyricsHint}\n视频：{videoStatus}{videoHint}";
        FetchCoverButton.IsEnabled = true;
        FetchLyricsButton.IsEnabled = true;
        FetchVideoButton.IsEnabled = true;
    }

    private async void FetchCover_Click(object sender, RoutedEventArgs e)
    {
        var lib = ((App)Application.Current).Services.Library;
        var album = lib.LinkLatestAlbum;
        // This re-checks the linked album on click, because it can change after CheckStatus last
        // enabled the buttons.
        if (album == null || album.IsOfficial) return;

        // AddLog serves as the progress sink. A null path means no file is available, so nothing
        // is stored and the status is left unchanged.
        var path = await lib.StartDownloadAndWaitAsync(album, MediaType.Cover, AddLog);
        if (path != null)
        {
            lib.SetLinkedAlbumCover(album, path);
            AddLog("封面已更新");
            // The status is rebuilt so the new path shows as set and its warning hint disappears.
            CheckStatus();
        }
    }

    private async void FetchLyrics_Click(object sender, RoutedEventArgs e)
    {
        var lib = ((App)Application.Current).Services.Library;
        var album = lib.LinkLatestAlbum;
        if (album == null || album.IsOfficial) return;

        var path = await lib.StartDownloadAndWaitAsync(album, MediaType.Lyrics, AddLog);
        if (path != null)
        {
            lib.SetLinkedAlbumLyrics(album, path);
            AddLog("歌词下载完成");
            CheckStatus();
        }
    }

    private async void FetchVideo_Click(object sender, RoutedEventArgs e)
    {
        var lib = ((App)Application.Current).Services.Library;
        var album = lib.LinkLatestAlbum;
        if (album == null || album.IsOfficial) return;

        var path = await lib.StartDownloadAndWaitAsync(album, MediaType.Video, AddLog);
        if (path != null)
        {
            lib.SetLinkedAlbumVideo(album, path);
            AddLog("视频下载完成");
            CheckStatus();
        }
    }

    private void AddLog(string message)
    {
        // Progress messages may arrive off the UI thread, so each one is queued onto the
        // dispatcher before it touches LogList.
        DispatcherQueue.TryEnqueue(() =>
        {
            // The time is taken when the entry is added on the UI thread, not when the message was
            // reported.
            var time = DateTimeOffset.Now.ToString("HH:mm:ss");
            LogList.Items.Add($"[{time}] {message}");
        });
    }
}
