using ObnoRa.Core.Models;
using ObnoRa.Core.Services;

namespace ObnoRa.Core.Tests;

public sealed class LinkMediaClassifierTests
{
    [Fact]
    public void ShareTextYieldsTheFirstLinkWithItsProvider()
    {
        var douyin = LinkMediaClassifier.FirstClassification("看看这个 https://v.douyin.com/AbC123/）复制打开");
        Assert.Equal(LinkMediaProvider.Douyin, douyin.Provider);
        Assert.Equal("https://v.douyin.com/AbC123/", douyin.Url.AbsoluteUri);
        Assert.True(douyin.RequiresCloudResolution);

        var direct = LinkMediaClassifier.Classify(new Uri("https://cdn.example.com:443/clip.mp4#t=3"));
        Assert.Equal(LinkMediaProvider.DirectHttps, direct.Provider);
        Assert.Equal("https://cdn.example.com/clip.mp4", direct.Url.AbsoluteUri);
        Assert.False(direct.RequiresCloudResolution);
    }

    [Theory]
    [InlineData("http://example.com/a.mp4")]
    [InlineData("https://user:pass@example.com/a.mp4")]
    [InlineData("https://example.com:8443/a.mp4")]
    public void UnsafeLinksAreRefused(string url) =>
        Assert.Throws<ProcessingException>(() => LinkMediaClassifier.Classify(new Uri(url)));

    [Fact]
    public void TextWithoutAnHttpsLinkIsRefused() =>
        Assert.Equal("没有找到 HTTPS 链接。",
            Assert.Throws<ProcessingException>(() => LinkMediaClassifier.FirstClassification("http://a.example/x")).Message);
}

public sealed class SafeFileExportServiceTests : IDisposable
{
    private readonly TestFiles _files = new();
    private readonly SafeFileExportService _exporter = new();

    public void Dispose() => _files.Dispose();

    [Fact]
    public async Task NewFilesNeverOverwriteAndGetNumberedNames()
    {
        var requested = _files.PathOf("result.png");
        var first = await _exporter.WriteNewFileAsync(new byte[] { 1 }, requested);
        var second = await _exporter.WriteNewFileAsync(new byte[] { 2, 2 }, requested);

        var generated = _files.PathOf("generated.tmp");
        await File.WriteAllBytesAsync(generated, [3, 3, 3]);
        var third = await _exporter.CommitGeneratedFileAsync(generated, requested);

        Assert.False(first.RenamedToAvoidOverwrite);
        Assert.Equal(_files.PathOf("result (2).png"), second.DestinationPath);
        Assert.Equal(_files.PathOf("result (3).png"), third.DestinationPath);
        Assert.True(third.RenamedToAvoidOverwrite);
        Assert.Equal(new byte[] { 1 }, await File.ReadAllBytesAsync(requested));
        Assert.False(File.Exists(generated));
        Assert.Equal(3, Directory.GetFiles(_files.Root).Length);
    }

    [Fact]
    public async Task SelectedPathIsReplacedAndAMissingSourceRefused()
    {
        var source = _files.PathOf("source.bin");
        var selected = _files.PathOf("chosen.bin");
        await File.WriteAllBytesAsync(source, [9, 9]);
        await File.WriteAllBytesAsync(selected, [1]);

        var receipt = await _exporter.CopyToSelectedPathAsync(source, selected);

        Assert.False(receipt.RenamedToAvoidOverwrite);
        Assert.Equal(new byte[] { 9, 9 }, await File.ReadAllBytesAsync(selected));
        await Assert.ThrowsAsync<ProcessingException>(() => _exporter.CopyToSelectedPathAsync(_files.PathOf("none"), selected));
        await Assert.ThrowsAsync<ProcessingException>(() => _exporter.CommitGeneratedFileAsync(_files.PathOf("none"), selected));
    }
}

public sealed class BatchProcessorTests
{
    [Fact]
    public async Task OneFailureDoesNotStopTheBatch()
    {
        var reports = new List<BatchProgress>();
        var result = await new BatchProcessor().RunAsync(
            ["a.png", "b.png", "c.png"],
            (path, _) => path == "b.png" ? throw new ProcessingException("坏图") : Task.FromResult(path + ".out"),
            new SynchronousProgress<BatchProgress>(reports.Add));

        Assert.Equal(2, result.SuccessCount);
        Assert.Equal(1, result.FailureCount);
        Assert.Equal("坏图", result.Items[1].ErrorMessage);
        Assert.Equal("c.png.out", result.Items[2].DestinationPath);
        Assert.Equal(1.0, reports[^1].Fraction);
    }

    [Fact]
    public async Task CancellationStopsBeforeTheNextItem()
    {
        using var cancellation = new CancellationTokenSource();
        var processed = new List<string>();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new BatchProcessor().RunAsync(
            ["a", "b", "c"],
            (path, _) =>
            {
                processed.Add(path);
                cancellation.Cancel();
                return Task.FromResult(path);
            },
            cancellationToken: cancellation.Token));
        Assert.Equal(["a"], processed);
    }
}

public sealed class AccountRuleTests
{
    [Theory]
    [InlineData("13800138000", "+86 13800138000")]
    [InlineData("+86 138-0013-8000", "+86 13800138000")]
    [InlineData("0086 13800138000", "+86 13800138000")]
    public void MainlandPhonesAreNormalized(string input, string expected) =>
        Assert.Equal(expected, CloudBaseAuthService.NormalizeMainlandPhone(input));

    [Theory]
    [InlineData("+1 13800138000")]
    [InlineData("12800138000")]
    [InlineData("1380013800")]
    public void OtherPhonesAreRefused(string input) =>
        Assert.Equal("invalid_phone_number",
            Assert.Throws<CloudServiceException>(() => CloudBaseAuthService.NormalizeMainlandPhone(input)).Code);

    [Theory]
    [InlineData("short1a")]
    [InlineData("lettersonly")]
    [InlineData("12345678")]
    [InlineData("has space1")]
    public void WeakPasswordsAreRefused(string password) =>
        Assert.Throws<CloudServiceException>(() => CloudBaseAuthService.ValidatePassword(password));

    [Fact]
    public void AcceptedPasswordsAreWrappedTheSameWayEverywhere()
    {
        Assert.Equal("Sm!abc12345#9#", CloudBaseAuthService.CloudBasePassword("abc12345#"));
        Assert.Equal("p_13800138000", CloudBaseAuthService.UsernameForPhone("+86 13800138000"));
    }

    [Fact]
    public void DisplayNameMasksPhonesAndShortensLongNames()
    {
        Assert.Equal("账户与会员", AccountDisplayFormatter.DisplayName(null));
        Assert.Equal("138····8000", AccountDisplayFormatter.DisplayName(new UserProfile("sub", "p_x", "+86 13800138000", null, true)));
        Assert.Equal("abcdef…wxyz", AccountDisplayFormatter.DisplayName(new UserProfile("abcdefghijklmnopqrstuvwxyz", null, null, null, null)));
        Assert.Equal("short", AccountDisplayFormatter.DisplayName(new UserProfile("short", null, null, null, null)));
    }

    [Fact]
    public void PaymentReceiptNamesThePlanAmountAndExpiry()
    {
        var order = new PaymentOrder("o1", "six_months", 8700, "weixin://wxpay/x", PaymentOrderState.Paid, 0, 1);
        var expiry = new DateTimeOffset(2027, 6, 1, 8, 30, 0, TimeSpan.Zero).ToUnixTimeMilliseconds();

        var confirmed = PaymentSuccessReceipt.Create(order, expiry, TimeZoneInfo.Utc);
        var syncing = PaymentSuccessReceipt.Create(order with { PlanCode = "unknown", AmountFen = 12345 }, null);

        Assert.Equal(new PaymentSuccessReceipt("半年会员（6 个月）", "¥87", "2027-06-01 08:30", true), confirmed);
        Assert.Equal("unknown", syncing.PlanTitle);
        Assert.Equal("¥123.45", syncing.AmountText);
        Assert.False(syncing.HasConfirmedExpiration);
    }
}
