using System.Net;
using System.Text;
using ObnoRa.Core.Models;
using ObnoRa.Core.Services;

namespace ObnoRa.Core.Tests;

public sealed class LinkMediaExtractionServiceTests : IDisposable
{
    private static readonly byte[] Mp4 = [0, 0, 0, 0x18, .. "ftypisom"u8, 0, 0, 2, 0, .. "isomiso2"u8, .. new byte[2000]];
    private readonly TestFiles _files = new();
    private readonly Dictionary<string, Func<HttpResponseMessage>> _routes = new();

    public void Dispose() => _files.Dispose();

    /// <summary>Serves the routes the test sets; any other address is a 404.</summary>
    private sealed class RouteHandler(Dictionary<string, Func<HttpResponseMessage>> routes) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(routes.TryGetValue(request.RequestUri!.AbsoluteUri, out var respond)
                ? respond()
                : new HttpResponseMessage(HttpStatusCode.NotFound));
    }

    private LinkMediaExtractionService Service() => new(new HttpClient(new RouteHandler(_routes)));

    private void Serve(string url, byte[] body, string type = "application/octet-stream") => _routes[url] = () =>
        new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) { Headers = { { "Content-Type", type } } } };

    private void Redirect(string from, string to) => _routes[from] = () =>
        new HttpResponseMessage(HttpStatusCode.Found) { Headers = { Location = new Uri(to, UriKind.RelativeOrAbsolute) } };

    [Fact]
    public async Task DirectLinkIsFollowedDownloadedAndVerified()
    {
        Redirect("https://share.example.com/v/1", "/media/clip.mp4");
        Serve("https://share.example.com/media/clip.mp4", Mp4);
        var progress = new List<double>();
        var destination = _files.PathOf("clip.mp4");
        await File.WriteAllTextAsync(destination, "older");

        var receipt = await Service().ExtractVerifiedAsync(new Uri("https://share.example.com/v/1"), destination,
            progress: new SynchronousProgress<double>(progress.Add));

        Assert.Equal("https://share.example.com/media/clip.mp4", receipt.FinalRemoteUrl.AbsoluteUri);
        Assert.Equal((LinkMediaKind.Video, "video/mp4", (long)Mp4.Length), (receipt.Kind, receipt.MimeType, receipt.ByteCount));
        Assert.True(receipt.RenamedToAvoidOverwrite);
        Assert.Equal(Mp4, await File.ReadAllBytesAsync(receipt.DestinationPath));
        Assert.Contains("MP4", receipt.Verification);
        Assert.Equal(1, progress[^1]);
    }

    [Fact]
    public async Task AudioOnlyFileIsRecognisedAsAudio()
    {
        Serve("https://cdn.example.com/song", [.. "ID3"u8, 4, 0, 0, 0, 0, 0, 0, .. new byte[100]]);
        var receipt = await Service().ExtractVerifiedAsync(new Uri("https://cdn.example.com/song"), _files.PathOf("song.mp4"));
        Assert.Equal((LinkMediaKind.Audio, "audio/mpeg"), (receipt.Kind, receipt.MimeType));
    }

    [Fact]
    public async Task PagesAreRefusedEvenWhenTheCloudVouchesForTheAddress()
    {
        var page = Encoding.UTF8.GetBytes("<!doctype html><html><body>登录后观看</body></html>");
        Serve("https://cdn.example.com/page.mp4", page, "video/mp4");
        Serve("https://cdn.example.com/blob.mp4", [1, 2, 3, 4, 5, 6, 7, 8, 9]);

        await Assert.ThrowsAsync<ProcessingException>(() => Service().ExtractVerifiedAsync(
            new Uri("https://cdn.example.com/page.mp4"), _files.PathOf("a.mp4"), allowUrlMediaFallback: true));
        await Assert.ThrowsAsync<ProcessingException>(() => Service().ExtractVerifiedAsync(
            new Uri("https://cdn.example.com/blob.mp4"), _files.PathOf("b.mp4")));
        var vouched = await Service().ExtractVerifiedAsync(
            new Uri("https://cdn.example.com/blob.mp4"), _files.PathOf("c.mp4"), allowUrlMediaFallback: true);

        Assert.Equal(LinkMediaKind.Video, vouched.Kind);
        Assert.Equal(["c.mp4"], Directory.GetFiles(_files.Root).Select(Path.GetFileName));
    }

    [Fact]
    public async Task PlainHttpIsRefusedInARedirect()
    {
        Redirect("https://share.example.com/v/2", "http://cdn.example.com/clip.mp4");
        Serve("http://cdn.example.com/clip.mp4", Mp4);

        var redirected = await Assert.ThrowsAsync<ProcessingException>(() => Service().ExtractVerifiedAsync(
            new Uri("https://share.example.com/v/2"), _files.PathOf("b.mp4")));
        Assert.Equal("媒体链接必须使用 HTTPS。", redirected.Message);
        Assert.Empty(Directory.GetFiles(_files.Root));
    }

    [Fact]
    public async Task OversizeBodyIsRefusedAndLeavesNoFile()
    {
        // Streamed without a declared length, so the limit has to hold while reading.
        _routes["https://cdn.example.com/big.mp4"] = () => new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new StreamContent(new MemoryStream(Mp4), 64) { Headers = { ContentLength = null } }
        };
        var error = await Assert.ThrowsAsync<ProcessingException>(() => Service().ExtractVerifiedAsync(
            new Uri("https://cdn.example.com/big.mp4"), _files.PathOf("big.mp4"), presentedByteCount: 1000));
        Assert.Contains("下载上限", error.Message);
        Assert.Empty(Directory.GetFiles(_files.Root));
    }
}
