using ImageMagick;
using ObnoRa.Core.Models;
using ObnoRa.Core.Services;

namespace ObnoRa.Core.Tests;

public sealed class ImageProcessingServiceTests : IDisposable
{
    private readonly TestFiles _files = new();
    private readonly ImageProcessingService _service = new();

    public void Dispose() => _files.Dispose();

    private static double Distance(IMagickColor<byte> a, IMagickColor<byte> b) =>
        Math.Abs(a.R - b.R) + Math.Abs(a.G - b.G) + Math.Abs(a.B - b.B);

    [Fact]
    public void WatermarkRemovalFillsTheBoxFromItsSurroundings()
    {
        var source = _files.Image("mark.png", 100, 100, "#808080", (40, 40, 20, 20, "#FFFFFF"));
        var result = _service.Process(source, new ImageProcessOptions
        {
            ToolId = ToolId.ImageRemoval,
            Removal = new RemovalOptions { Region = new NormalizedRect(0.38, 0.38, 0.24, 0.24), FeatherPixels = 2 }
        });

        var gray = new MagickColor("#808080");
        Assert.True(Distance(TestFiles.PixelAt(result.Data, 50, 50), gray) < 30);
        Assert.Equal(gray, TestFiles.PixelAt(result.Data, 5, 5));
        Assert.NotNull(result.RemovalReport);

        // A box spanning the full height is filled from its left and right sides alone.
        var bar = _files.Image("bar.png", 100, 100, "#808080", (40, 0, 20, 100, "#FFFFFF"));
        var strip = _service.Process(bar, new ImageProcessOptions
        {
            ToolId = ToolId.ImageRemoval,
            Removal = new RemovalOptions { Region = new NormalizedRect(0.38, 0, 0.24, 1), FeatherPixels = 2 }
        });
        Assert.True(Distance(TestFiles.PixelAt(strip.Data, 50, 50), gray) < 30);
    }

    [Fact]
    public void SubjectCutoutMakesTheBackgroundTransparent()
    {
        var source = _files.Image("subject.png", 80, 80, "#FFFFFF", (25, 25, 30, 30, "#D02020"));
        var result = _service.Process(source, new ImageProcessOptions { ToolId = ToolId.SubjectCutout });

        Assert.Equal("png", result.FileExtension);
        Assert.True(TestFiles.PixelAt(result.Data, 2, 2).A < 40);
        Assert.True(TestFiles.PixelAt(result.Data, 40, 40).A > 200);
    }

    [Fact]
    public void ClarityRepairChangesPixelsAndKeepsTheSize()
    {
        var source = _files.Image("soft.png", 60, 40, "#707070", (20, 10, 20, 20, "#909090"));
        var result = _service.Process(source, new ImageProcessOptions
        {
            ToolId = ToolId.ImageClarity,
            Clarity = new ClarityOptions { Mode = ClarityMode.OldPhoto }
        });

        Assert.Equal((60, 40), (result.PixelWidth, result.PixelHeight));
        using var before = new MagickImage(source);
        using var after = new MagickImage(result.Data);
        Assert.True(before.Compare(after, ErrorMetric.RootMeanSquared) > 0.001);
    }

    [Fact]
    public void UpscaleKeepsOrIgnoresTheAspectRatioAsAsked()
    {
        var source = _files.Image("small.png", 40, 20, "#336699");

        var kept = _service.Process(source, new ImageProcessOptions { ToolId = ToolId.ImageUpscale, ResizeWidth = 100, ResizeHeight = 100 });
        var stretched = _service.Process(source, new ImageProcessOptions
        {
            ToolId = ToolId.ImageUpscale, ResizeWidth = 30, ResizeHeight = 30, PreserveAspectRatio = false
        });

        Assert.Equal((100, 50), (kept.PixelWidth, kept.PixelHeight));
        Assert.Equal((30, 30), (stretched.PixelWidth, stretched.PixelHeight));
    }

    [Fact]
    public void ExpansionWidensTheCanvasToTheTargetRatio()
    {
        var source = _files.Image("wide.png", 40, 20, "#CC8844", (0, 0, 40, 4, "#2040A0"));
        ImageProcessResult Expand(double blendExtent) => _service.Process(source, new ImageProcessOptions
        {
            ToolId = ToolId.ImageExpansion, TargetAspectRatio = 1.0, ExpansionBlendExtent = blendExtent
        });
        var result = Expand(0.72);

        Assert.Equal((40, 40), (result.PixelWidth, result.PixelHeight));
        Assert.True(TestFiles.PixelAt(result.Data, 20, 2).A > 200);
        // The blend reaches into the margin only as far as asked; the original stays as it was.
        using var seamOnly = new MagickImage(Expand(0).Data);
        using var wholeMargin = new MagickImage(Expand(1).Data);
        using (var top0 = seamOnly.CloneArea(0, 0, 40, 10))
        using (var top1 = wholeMargin.CloneArea(0, 0, 40, 10)) Assert.True(top0.Compare(top1, ErrorMetric.RootMeanSquared) > 0.01);
        using (var centre0 = seamOnly.CloneArea(0, 10, 40, 20))
        using (var centre1 = wholeMargin.CloneArea(0, 10, 40, 20)) Assert.Equal(0, centre0.Compare(centre1, ErrorMetric.RootMeanSquared));
    }

    [Fact]
    public void TextWatermarkIsDrawnAtItsAnchorOnly()
    {
        var source = _files.Image("plain.png", 300, 300, "#000000");
        var result = _service.Process(source, new ImageProcessOptions
        {
            ToolId = ToolId.ImageWatermark,
            Watermark = new TextWatermarkOptions { Text = "水铭印 {序号}", Anchor = WatermarkAnchor.BottomRight, FontScale = 2 }
        });

        using var image = new MagickImage(result.Data);
        using var topLeft = image.CloneArea(0, 0, 150, 150);
        using var bottomRight = image.CloneArea(150, 150, 150, 150);
        Assert.Equal(0, topLeft.Statistics().GetChannel(PixelChannel.Red)!.Maximum);
        Assert.True(bottomRight.Statistics().GetChannel(PixelChannel.Red)!.Maximum > 120);
    }

    [Fact]
    public void ConversionWritesTheChosenFormatWithoutTheLocation()
    {
        var source = _files.PathOf("photo.jpg");
        using (var photo = new MagickImage(new MagickColor("#4080C0"), 32, 32))
        {
            var exif = new ExifProfile();
            exif.SetValue(ExifTag.Make, "Canon");
            exif.SetValue(ExifTag.GPSLatitude, [new Rational(31, 1), new Rational(14, 1), new Rational(0, 1)]);
            exif.SetValue(ExifTag.GPSLongitude, [new Rational(121, 1), new Rational(28, 1), new Rational(0, 1)]);
            photo.SetProfile(exif);
            photo.Write(source);
        }
        var result = _service.Process(source, new ImageProcessOptions { ToolId = ToolId.ImageConversion, OutputFormat = ImageOutputFormat.Jpeg });

        Assert.Equal("jpg", result.FileExtension);
        Assert.Equal(new byte[] { 0xFF, 0xD8, 0xFF }, result.Data[..3]);
        var kept = new MagickImage(result.Data).GetExifProfile()!;
        Assert.Equal("Canon", kept.GetValue(ExifTag.Make)?.Value);
        Assert.Null(kept.GetValue(ExifTag.GPSLatitude));
        Assert.Null(kept.GetValue(ExifTag.GPSLongitude));
    }

    [Fact]
    public void CompressionAtLowerQualityGivesASmallerFile()
    {
        using (var noise = new MagickImage("plasma:", 200, 200))
        {
            noise.Write(_files.PathOf("noise.png"));
        }
        var source = _files.PathOf("noise.png");
        ImageProcessResult Compress(double quality) => _service.Process(source, new ImageProcessOptions
        {
            ToolId = ToolId.ImageCompression, OutputFormat = ImageOutputFormat.Jpeg, Quality = quality
        });

        Assert.True(Compress(0.3).Data.Length < Compress(0.95).Data.Length);
    }

    [Fact]
    public void PortraitStyleRecoloursAndFitsTheRatio()
    {
        var source = _files.Image("face.png", 40, 60, "#B08060");
        var result = _service.Process(source, new ImageProcessOptions
        {
            ToolId = ToolId.PortraitStyle, PortraitStyle = PortraitStyle.Monochrome, PortraitIntensity = 1, TargetAspectRatio = 1
        });

        Assert.Equal((60, 60), (result.PixelWidth, result.PixelHeight));
        var centre = TestFiles.PixelAt(result.Data, 30, 30);
        Assert.True(Math.Abs(centre.R - centre.B) < 12);
    }

    [Fact]
    public void GifComposerAnimatesEveryFrameOnOneCanvas()
    {
        var first = _files.Image("1.png", 40, 30, "#FF0000");
        var second = _files.Image("2.png", 20, 30, "#0000FF");
        var result = _service.ComposeGif([first, second], new GifCompositionOptions
        {
            FrameDurationSeconds = 0.25, PlaybackOrder = GifPlaybackOrder.PingPong, CanvasRatio = GifCanvasRatio.Square
        });

        using var frames = new MagickImageCollection(result.Data);
        Assert.Equal("gif", result.FileExtension);
        Assert.True(frames.Count >= 2);
        Assert.All(frames, frame =>
        {
            Assert.Equal(25u, frame.AnimationDelay);
            Assert.Equal(frames[0].Width, frame.Width);
            Assert.Equal(frame.Width, frame.Height);
        });
        // The second, narrower frame's transparent bars do not show the red first frame.
        using (var pixels = frames[1].GetPixels()) Assert.Equal(0, pixels.GetPixel(2, (int)frames[1].Height / 2).ToColor()!.A);

        var filled = _service.ComposeGif([first, second], new GifCompositionOptions
        {
            ContentMode = GifContentMode.Fill, CanvasRatio = GifCanvasRatio.PortraitNineSixteen, MaximumPixelDimension = 64
        });
        using var filledFrames = new MagickImageCollection(filled.Data);
        Assert.All(filledFrames, frame =>
            Assert.Equal(((uint)filled.PixelWidth, (uint)filled.PixelHeight, 0, 0), (frame.Width, frame.Height, frame.Page.X, frame.Page.Y)));
    }

    [Fact]
    public void TemplateDrawsTheTitleOnTheChosenCanvas()
    {
        var result = _service.RenderTemplate(new TemplateOptions { Title = "新品发布", CanvasRatio = "16:9", Style = "极简" });

        Assert.Equal((1920, 1080), (result.PixelWidth, result.PixelHeight));
        using var image = new MagickImage(result.Data);
        using var titleBand = image.CloneArea(0, 238, 1920, 216);
        Assert.True(titleBand.Statistics().GetChannel(PixelChannel.Red)!.Minimum < 60);
    }

    [Fact]
    public void ReadPixelSizeReadsTheHeader()
    {
        var source = _files.Image("size.png", 123, 45, "#FFFFFF");
        Assert.Equal(new ImagePixelSize(123, 45), _service.ReadPixelSize(source));
    }

    [Fact]
    public void InvalidRequestsAreRefusedWithAMessage()
    {
        var source = _files.Image("input.png", 50, 50, "#808080");

        Assert.Equal("标记文字不能为空。", Assert.Throws<ProcessingException>(() => _service.Process(source, new ImageProcessOptions
        {
            ToolId = ToolId.ImageWatermark, Watermark = new TextWatermarkOptions { Text = "  " }
        })).Message);
        Assert.Equal("选区外围没有可用于估算的像素。", Assert.Throws<ProcessingException>(() => _service.Process(source, new ImageProcessOptions
        {
            ToolId = ToolId.ImageRemoval, Removal = new RemovalOptions { Region = new NormalizedRect(0, 0, 1, 1) }
        })).Message);
        Assert.Equal("目标宽度和高度必须大于 0。", Assert.Throws<ProcessingException>(() => _service.Process(source, new ImageProcessOptions
        {
            ToolId = ToolId.ImageUpscale, ResizeWidth = 0, ResizeHeight = 10
        })).Message);
        Assert.Throws<ProcessingException>(() => _service.ComposeGif([source], new GifCompositionOptions()));
        Assert.Throws<ProcessingException>(() => _service.RenderTemplate(new TemplateOptions { Title = " " }));
        Assert.Throws<ProcessingException>(() => _service.Process(_files.PathOf("missing.png"), new ImageProcessOptions()));
    }
}
