using System.Diagnostics;
using ImageMagick;
using ObnoRa.Core.Models;
using ObnoRa.Core.Services;

namespace ObnoRa.Core.Tests;

/// <summary>
/// These tests run the real FFmpeg that FfmpegLocator finds.
/// </summary>
public sealed class FfmpegMediaServiceTests : IDisposable
{
    private readonly TestFiles _files = new();
    private readonly FfmpegMediaService _service = new();

    public void Dispose() => _files.Dispose();

    /// <summary>Makes a small test video with FFmpeg's own sources.</summary>
    private string MakeVideo(string name, string video = "testsrc=size=160x120:rate=10", double seconds = 1, bool audio = true,
        string pixelFormat = "yuv420p")
    {
        var path = _files.PathOf(name);
        // The input is FFmpeg's lavfi generator, with the duration appended to the source's
        // options. -y overwrites an existing file.
        List<string> arguments = ["-v", "error", "-y", "-f", "lavfi", "-i", $"{video}:duration={seconds}"];
        // Audio is a second lavfi input, a sine tone encoded as AAC.
        if (audio) arguments.AddRange(["-f", "lavfi", "-i", $"sine=frequency=440:duration={seconds}", "-c:a", "aac"]);
        // The ultrafast preset keeps the test quick. pix_fmt lets a test supply unusual input,
        // such as 4:4:4.
        arguments.AddRange(["-c:v", "libx264", "-preset", "ultrafast", "-pix_fmt", pixelFormat, path]);
        using var process = Process.Start(new ProcessStartInfo(new FfmpegLocator().ResolveFfmpeg(), arguments))!;
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        return path;
    }

    private MagickImage FirstFrame(string video)
    {
        // A unique name per call, so frames from several videos never collide.
        var png = _files.PathOf(Guid.NewGuid().ToString("N") + ".png");
        using var process = Process.Start(new ProcessStartInfo(new FfmpegLocator().ResolveFfmpeg(),
            ["-v", "error", "-i", video, "-frames:v", "1", png]))!;
        process.WaitForExit();
        return new MagickImage(png);
    }

    /// <summary>
    /// Root-mean-square error over the same rectangle in both images. 0 means identical.
    /// </summary>
    private static double Difference(MagickImage a, MagickImage b, int x, int y, uint width, uint height)
    {
        using var left = a.CloneArea(x, y, width, height);
        using var right = b.CloneArea(x, y, width, height);
        return left.Compare(right, ErrorMetric.RootMeanSquared);
    }

    [Fact]
    public async Task ProbeReadsStreamsAndNativePreviewFitness()
    {
        var probe = await _service.ProbeAsync(MakeVideo("in.mp4"));

        Assert.True(probe.HasVideo && probe.HasAudio);
        Assert.Equal((160, 120), (probe.Width, probe.Height));
        // The range allows for container and frame rounding around the 1 second source.
        Assert.InRange(probe.DurationSeconds, 0.9, 1.2);
        Assert.Equal(("h264", "yuv420p", "aac"), (probe.VideoCodecName, probe.VideoPixelFormat, probe.AudioCodecName));
        Assert.True(probe.CanUseAsNativeWindowsPreview);
    }

    [Fact]
    public async Task VideoRemovalBlursOnlyTheRegion()
    {
        var input = MakeVideo("in.mp4");
        var progress = new List<double>();
        var receipt = await _service.ProcessVideoAsync(input, _files.PathOf("out.mp4"), new VideoProcessOptions
        {
            ToolId = ToolId.VideoRemoval,
            Removal = new RemovalOptions { Region = new NormalizedRect(0.5, 0.5, 0.5, 0.5), FeatherPixels = 8 }
        }, progress: new SynchronousProgress<double>(progress.Add));

        using var before = FirstFrame(input);
        using var after = FirstFrame(receipt.DestinationPath);
        Assert.True(Difference(before, after, 90, 70, 60, 40) > 0.05);
        Assert.True(Difference(before, after, 0, 0, 70, 50) < 0.03);
        // The last progress report is exactly 1.
        Assert.Equal(1, progress[^1]);
    }

    [Fact]
    public async Task VideoWatermarkLaysTheTextOverTheFrame()
    {
        var input = MakeVideo("black.mp4", "color=c=black:size=320x240:rate=10", audio: false);
        var receipt = await _service.ProcessVideoAsync(input, _files.PathOf("marked.mp4"), new VideoProcessOptions
        {
            ToolId = ToolId.VideoWatermark,
            Watermark = new TextWatermarkOptions { Text = "{文件名}", Anchor = WatermarkAnchor.TopLeft, FontScale = 2, Background = null, Opacity = 1 }
        });

        using var frame = FirstFrame(receipt.DestinationPath);
        using var topLeft = frame.CloneArea(0, 0, 160, 120);
        using var bottomRight = frame.CloneArea(160, 120, 160, 120);
        Assert.True(topLeft.Statistics().GetChannel(PixelChannel.Red)!.Maximum > 180);
        Assert.True(bottomRight.Statistics().GetChannel(PixelChannel.Red)!.Maximum < 40);
    }

    [Fact]
    public async Task ConversionHonoursContainerCodecAudioAndFastStart()
    {
        // An odd size, which H.264 and HEVC in 4:2:0 cannot hold, comes out rounded down to even.
        var input = MakeVideo("in.mp4", "testsrc=size=161x121:rate=10", pixelFormat: "yuv444p");

        var mov = await _service.ProcessVideoAsync(input, _files.PathOf("out.mov"), new VideoProcessOptions
        {
            ToolId = ToolId.VideoConversion, Container = VideoContainer.Mov, Codec = VideoCodec.Hevc
        });
        var silent = await _service.ProcessVideoAsync(input, _files.PathOf("out.mp4"), new VideoProcessOptions
        {
            ToolId = ToolId.VideoConversion, Container = VideoContainer.Mp4, Codec = VideoCodec.H264, PreserveAudio = false
        });

        var movProbe = await _service.ProbeAsync(mov.DestinationPath);
        Assert.Contains("mov", movProbe.FormatName);
        Assert.Equal(("hevc", 160, 120), (movProbe.VideoCodecName, movProbe.Width, movProbe.Height));
        // Audio is kept unless PreserveAudio is set to false.
        Assert.True(movProbe.HasAudio);
        var mp4Probe = await _service.ProbeAsync(silent.DestinationPath);
        Assert.Equal(("h264", 160, 120), (mp4Probe.VideoCodecName, mp4Probe.Width, mp4Probe.Height));
        Assert.False(mp4Probe.HasAudio);
        var bytes = await File.ReadAllBytesAsync(silent.DestinationPath);
        // Latin1 maps each byte to one char, so string indexes equal byte offsets. "moov" before
        // "mdat" means fast start.
        var text = System.Text.Encoding.Latin1.GetString(bytes);
        Assert.True(text.IndexOf("moov", StringComparison.Ordinal) < text.IndexOf("mdat", StringComparison.Ordinal));
    }

    [Fact]
    public async Task ProResConversionNeverOverwritesAnExistingFile()
    {
        var input = MakeVideo("in.mp4");
        // An existing file at the destination must survive, and the output is written under
        // another name.
        await File.WriteAllTextAsync(_files.PathOf("master.mov"), "keep");

        var receipt = await _service.ProcessVideoAsync(input, _files.PathOf("master.mov"), new VideoProcessOptions
        {
            ToolId = ToolId.VideoConversion, Container = VideoContainer.Mov, Codec = VideoCodec.ProRes422
        });

        Assert.True(receipt.RenamedToAvoidOverwrite);
        Assert.Equal("keep", await File.ReadAllTextAsync(_files.PathOf("master.mov")));
        Assert.Equal("prores", (await _service.ProbeAsync(receipt.DestinationPath)).VideoCodecName);
    }

    [Fact]
    public async Task AudioExtractionWritesFlacOrWav()
    {
        var input = MakeVideo("in.mp4");

        var flac = await _service.ExtractAudioAsync(input, _files.PathOf("a.flac"), AudioOutputFormat.Flac);
        var wav = await _service.ExtractAudioAsync(input, _files.PathOf("a.wav"), AudioOutputFormat.Wav);

        var flacProbe = await _service.ProbeAsync(flac.DestinationPath);
        Assert.Equal(("flac", false, true), (flacProbe.FormatName, flacProbe.HasVideo, flacProbe.HasAudio));
        // A WAV file begins with the bytes "RIFF".
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString((await File.ReadAllBytesAsync(wav.DestinationPath))[..4]));
    }

    [Fact]
    public async Task CompatibilityPreviewIsAShortH264Mp4()
    {
        var input = MakeVideo("long.mp4", seconds: 3);
        // The input is 3 s and the limit 1 s. The range allows for rounding at keyframes.
        var preview = await _service.CreateCompatibilityPreviewAsync(input, _files.PathOf("p.mp4"), TimeSpan.FromSeconds(1));

        var probe = await _service.ProbeAsync(preview.DestinationPath);
        Assert.True(probe.CanUseAsNativeWindowsPreview);
        Assert.InRange(probe.DurationSeconds, 0.5, 1.3);
    }

    [Fact]
    public async Task FailuresLeaveNoFile()
    {
        var silent = MakeVideo("silent.mp4", audio: false);
        var text = _files.PathOf("note.mp4");
        await File.WriteAllTextAsync(text, "not a video");

        var noAudio = await Assert.ThrowsAsync<ProcessingException>(() =>
            _service.ExtractAudioAsync(silent, _files.PathOf("x.flac"), AudioOutputFormat.Flac));
        Assert.Equal("这个视频没有音轨，无法提取音频。", noAudio.Message);
        await Assert.ThrowsAsync<ProcessingException>(() =>
            _service.ProcessVideoAsync(text, _files.PathOf("y.mp4"), new VideoProcessOptions { ToolId = ToolId.VideoConversion }));

        // 20 s at 640×480 in HEVC runs long enough that a cancel on the first progress report
        // lands mid-encode.
        var longer = MakeVideo("long.mp4", "testsrc=size=640x480:rate=25", seconds: 20, audio: false);
        using var cancellation = new CancellationTokenSource();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => _service.ProcessVideoAsync(longer, _files.PathOf("z.mov"),
            new VideoProcessOptions { ToolId = ToolId.VideoConversion, Container = VideoContainer.Mov, Codec = VideoCodec.Hevc },
            progress: new SynchronousProgress<double>(_ => cancellation.Cancel()), cancellationToken: cancellation.Token));

        // Only the three inputs remain, with no partial x.flac, y.mp4 or z.mov. Order() makes the
        // check independent of listing order.
        Assert.Equal(["long.mp4", "note.mp4", "silent.mp4"], Directory.GetFiles(_files.Root).Select(Path.GetFileName).Order());
    }
}
