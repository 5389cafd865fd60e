/*
 * Turns image files into encoded image bytes with ImageMagick. Process checks that the path
 * exists, decodes the file, rotates it upright, converts it to sRGB and checks its size against
 * the limits. It then runs the one edit that options.ToolId selects, checks the pixel count again
 * and encodes to the requested format under a metadata policy. ComposeGif builds an animation from
 * several files, and RenderTemplate draws text onto a coloured canvas. Watermark repair and
 * foreground cutout share the small Pixel type, ReadPixel/WritePixel over row-major RGBA byte
 * arrays, and the trimmed-mean helpers. Each Async method runs its synchronous counterpart through
 * Task.Run.
 */
using ImageMagick;
using ImageMagick.Drawing;
using ObnoRa.Core.Models;
using System.Linq;

namespace ObnoRa.Core.Services;

/// <summary>
/// Has no fields and keeps no state between calls; every method works only on its arguments and the
/// images it creates.
/// </summary>
public sealed class ImageProcessingService
{
    /// <summary>
    /// Per-side limit that Normalize checks separately from the caller's pixel-count limit, so a
    /// 40000x100 image is refused even though it has only 4 million pixels.
    /// </summary>
    private const int MaximumInputDimension = 30_000;

    /// <summary>
    /// Probes an encoder by encoding a 1x1 transparent image at quality 0.85 (85 for JPEG and
    /// HEIC). Missing native libraries and Magick errors return false; any other exception reaches
    /// the caller.
    /// </summary>
    public static bool SupportsOutputFormat(ImageOutputFormat format)
    {
        try
        {
            using MagickImage image = new(MagickColors.Transparent, 1, 1);
            return Encode(image, format, 0.85, MetadataPolicy.RemoveAll).Length > 0;
        }
        catch (Exception ex) when (ex is MagickException or DllNotFoundException or EntryPointNotFoundException or TypeInitializationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Uses Ping, which reads only the header without decoding pixels. The size it returns is the
    /// stored one, taken before the AutoOrient that Process applies.
    /// </summary>
    public ImagePixelSize ReadPixelSize(string sourcePath)
    {
        EnsureReadableImage(sourcePath);

        try
        {
            using MagickImage metadata = new();
            metadata.Ping(sourcePath);
            // A header that reports zero width or height is refused rather than returned as an
            // empty size.
            if (metadata.Width == 0 || metadata.Height == 0)
            {
                throw new ProcessingException("文件中没有可处理的图片。");
            }

            // Width and Height are unsigned; this test keeps the checked casts below from throwing
            // OverflowException.
            if (metadata.Width > int.MaxValue || metadata.Height > int.MaxValue)
            {
                throw new ProcessingException("图片尺寸超过当前可处理范围。");
            }

            return new ImagePixelSize(checked((int)metadata.Width), checked((int)metadata.Height));
        }
        catch (ProcessingException)
        {
            throw;
        }
        catch (MagickException ex)
        {
            throw new ProcessingException("无法读取图片尺寸：" + ex.Message, ex);
        }
    }

    /// <summary>
    /// Task.Run gets the token as well, so a token that is already cancelled yields a cancelled
    /// task without Process ever running.
    /// </summary>
    public Task<ImageProcessResult> ProcessAsync(string sourcePath, ImageProcessOptions options, int itemIndex = 0, CancellationToken cancellationToken = default) =>
        Task.Run(() => Process(sourcePath, options, itemIndex, cancellationToken), cancellationToken);

    /// <summary>
    /// Fixed order: existence check, full decode, Normalize, one tool, a second pixel-count check,
    /// then Encode. Encode strips metadata and sets the format on the same image, so it must come
    /// last.
    /// </summary>
    public ImageProcessResult Process(string sourcePath, ImageProcessOptions options, int itemIndex = 0, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        EnsureReadableImage(sourcePath);

        try
        {
            using MagickImage image = new(sourcePath);
            // Runs before any tool, so every tool sees upright sRGB pixels and input already
            // within the pixel limit.
            Normalize(image, options.MaximumOutputPixelCount);
            // Only the removal tool produces a quality report; every other tool leaves it null in
            // the result.
            RemovalQualityReport? removalQuality = null;

            switch (options.ToolId)
            {
                case ToolId.ImageRemoval:
                    removalQuality = RepairWatermark(image, options.Removal, cancellationToken);
                    break;
                case ToolId.SubjectCutout:
                    ApplyForegroundCutout(image, cancellationToken);
                    break;
                case ToolId.ImageClarity:
                    ApplyClarity(image, options.Clarity);
                    break;
                case ToolId.ImageUpscale:
                    Resize(image, options);
                    break;
                case ToolId.ImageExpansion:
                    ExpandCanvas(image, options);
                    break;
                case ToolId.ImageWatermark:
                    // The file name without extension and the item index both go to
                    // options.Resolve, which builds the final text for each item.
                    ApplyTextWatermark(image, options.Watermark, itemIndex, Path.GetFileNameWithoutExtension(sourcePath));
                    break;
                case ToolId.PortraitStyle:
                    ApplyPortraitStyle(image, options.PortraitStyle, options.PortraitIntensity);
                    // Tolerance 0.001 avoids padding for rounding noise. For example, a 1000x1000
                    // result with target 0.75 differs by 0.25, so ExpandCanvas pads it to
                    // 1000x1334 (ceil of 1000/0.75).
                    if (options.TargetAspectRatio > 0 && Math.Abs((double)image.Width / image.Height - options.TargetAspectRatio) > 0.001)
                    {
                        ExpandCanvas(image, options);
                    }
                    break;
                // These tools change nothing beyond Normalize; the image is only re-encoded with
                // the chosen format, quality and metadata policy.
                case ToolId.ImageConversion:
                case ToolId.ImageTextRecognition:
                case ToolId.ImageCompression:
                    break;
                default:
                    // Any other tool id is refused here before encoding, so the message reaches
                    // the caller as a ProcessingException.
                    throw new ProcessingException($"{options.ToolId} 不是图片处理工具。");
            }

            // The last cancellation check before encoding, which can be the slowest step for large
            // images.
            cancellationToken.ThrowIfCancellationRequested();
            // Checked again because a tool may have changed the size. Resize and ExpandCanvas
            // check before they allocate, but the final size is always checked here.
            ValidatePixelCount(image.Width, image.Height, options.MaximumOutputPixelCount);
            byte[] bytes = Encode(image, options.OutputFormat, options.Quality, options.MetadataPolicy);
            return new ImageProcessResult(bytes, ExtensionFor(options.OutputFormat), checked((int)image.Width), checked((int)image.Height), removalQuality);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (ProcessingException)
        {
            throw;
        }
        catch (MagickException ex)
        {
            throw new ProcessingException("无法处理图片：" + ex.Message, ex);
        }
    }

    public Task<ImageProcessResult> ComposeGifAsync(
        IReadOnlyList<string> sourcePaths,
        GifCompositionOptions options,
        CancellationToken cancellationToken = default) =>
        Task.Run(() => ComposeGif(sourcePaths, options, cancellationToken), cancellationToken);

    /// <summary>
    /// The two-image minimum is checked on the paths as given, before OrderFrames may lengthen the
    /// list.
    /// </summary>
    public ImageProcessResult ComposeGif(
        IReadOnlyList<string> sourcePaths,
        GifCompositionOptions options,
        CancellationToken cancellationToken = default)
    {
        if (sourcePaths.Count < 2)
        {
            throw new ProcessingException("GIF 合成至少需要两张图片。");
        }

        // Frames are decoded in playback order, so with PingPong a middle file is decoded once for
        // each time it appears.
        IReadOnlyList<string> orderedPaths = OrderFrames(sourcePaths, options.PlaybackOrder);
        using MagickImageCollection originals = new();
        foreach (string sourcePath in orderedPaths)
        {
            cancellationToken.ThrowIfCancellationRequested();
            EnsureReadableImage(sourcePath);
            MagickImage frame = new(sourcePath);
            // GIF frames use a fixed pixel limit of 160 million instead of a caller option. The
            // output canvas is capped separately at 4096 px on its long side.
            // The frame joins the collection first, so it is disposed with it if Normalize throws.
            originals.Add(frame);
            Normalize(frame, 160_000_000);
        }

        (uint canvasWidth, uint canvasHeight) = GifCanvasSize(originals, options);
        // Not a using declaration; the finally block below disposes it and, with it, the rendered
        // frames it already holds.
        MagickImageCollection animation = new();
        try
        {
            foreach (IMagickImage<byte> original in originals)
            {
                cancellationToken.ThrowIfCancellationRequested();
                MagickImage frame = RenderGifFrame(original, canvasWidth, canvasHeight, options);
                // GIF delays are in hundredths of a second, so 0.5 s becomes 50. The clamp to
                // 1..65535 keeps the value inside the 16-bit field GIF stores.
                frame.AnimationDelay = checked((uint)Math.Clamp(Math.Round(options.FrameDurationSeconds * 100), 1, 65_535));
                // A negative LoopCount becomes 0, which GIF readers take as looping forever.
                frame.AnimationIterations = checked((uint)Math.Max(0, options.LoopCount));
                // Each frame clears to the background before the next, so a transparent bar never
                // shows an earlier frame's pixels.
                frame.GifDisposeMethod = GifDisposeMethod.Background;
                animation.Add(frame);
            }

            // Coalesce turns each frame into a full canvas image by applying the previous frame's
            // dispose method, before the collection is written as one GIF.
            animation.Coalesce();
            byte[] encoded = animation.ToByteArray(MagickFormat.Gif);
            return new ImageProcessResult(encoded, "gif", checked((int)canvasWidth), checked((int)canvasHeight));
        }
        finally
        {
            animation.Dispose();
        }
    }

    public Task<ImageProcessResult> RenderTemplateAsync(TemplateOptions options, CancellationToken cancellationToken = default) =>
        Task.Run(() => RenderTemplate(options, cancellationToken), cancellationToken);

    /// <summary>
    /// Always returns a PNG with no metadata step; options.Title is the only required text.
    /// </summary>
    public ImageProcessResult RenderTemplate(TemplateOptions options, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(options.Title))
        {
            throw new ProcessingException("请填写模板主标题。");
        }

        (uint width, uint height) = TemplateCanvasSize(options.CanvasRatio);
        TemplatePalette palette = GetTemplatePalette(options.Style);
        using MagickImage image = new(palette.Background, width, height);
        // A full-width accent bar along the top edge, 1/60 of the height but at least 12 px: 20 px
        // on a 1200 px high canvas, 12 px on a 600 px one.
        using (MagickImage accent = new(palette.Accent, width, Math.Max(12, height / 60)))
        {
            image.Composite(accent, 0, 0, CompositeOperator.Over);
        }

        // The side margin is 7.5% of the width, for example 120 px on a 1600 px canvas, so every
        // text block is 1360 px wide there.
        double margin = width * 0.075;
        // The title block starts at 22% of the height and may fill 20% of it. The point size is
        // 7.5% of the short side: 90 pt on 1600x1200, which gives 117 px lines and so at most two
        // lines in the 240 px box.
        DrawWrappedText(image, options.Title.Trim(), margin, height * 0.22, width - margin * 2, height * 0.2, Math.Min(width, height) * 0.075, palette.Foreground, FontWeight.Bold);
        if (!string.IsNullOrWhiteSpace(options.Subtitle))
        {
            // The subtitle starts at 48% and the body at 68% of the height, with smaller point
            // sizes (3.6% and 2.6% of the short side). Blank parts are skipped without moving the
            // others.
            DrawWrappedText(image, options.Subtitle.Trim(), margin, height * 0.48, width - margin * 2, height * 0.12, Math.Min(width, height) * 0.036, palette.Secondary, FontWeight.Regular);
        }

        if (!string.IsNullOrWhiteSpace(options.Body))
        {
            DrawWrappedText(image, options.Body.Trim(), margin, height * 0.68, width - margin * 2, height * 0.2, Math.Min(width, height) * 0.026, palette.Secondary, FontWeight.Regular);
        }

        image.Format = MagickFormat.Png;
        return new ImageProcessResult(image.ToByteArray(), "png", checked((int)width), checked((int)height));
    }

    /// <summary>
    /// Draws one text stamp either at an anchor or tiled over the whole image. Empty text and text
    /// over 300 UTF-16 characters (after trimming) are refused.
    /// </summary>
    internal static void ApplyTextWatermark(MagickImage image, TextWatermarkOptions options, int itemIndex, string sourceName)
    {
        string text = options.Resolve(itemIndex, sourceName).Trim();
        if (text.Length == 0)
        {
            throw new ProcessingException("标记文字不能为空。");
        }
        if (text.Length > 300)
        {
            throw new ProcessingException("标记文字不能超过 300 个字符。");
        }

        uint shortSide = Math.Min(image.Width, image.Height);
        // The font size is about 4.5% of the short side times the user's scale. It is kept between
        // 10 pt and 40% of the short side (under a 25 px short side, 40% is both bounds). For
        // example, a 2000 px short side at scale 1 gives 90 pt.
        double fontSize = Math.Clamp(shortSide * 0.045 * options.FontScale, Math.Min(10, shortSide * 0.4), shortSide * 0.4);
        using MagickImage stamp = CreateTextStamp(text, fontSize, options);
        // Rotation enlarges the stamp to hold the rotated text. A transparent background keeps the
        // new corners see-through; angles within 0.01 degrees of zero are skipped.
        if (Math.Abs(options.RotationDegrees) > 0.01)
        {
            stamp.BackgroundColor = MagickColors.Transparent;
            stamp.Rotate(options.RotationDegrees);
        }

        // Makes sure the target has an alpha channel before semi-transparent stamps are composited
        // onto it.
        image.Alpha(AlphaOption.On);
        if (options.Repeated)
        {
            // The spacing is at least the stamp size plus 12 px. For example, a 200x60 stamp with
            // multiplier 1.5 gives steps of 300 and 90.
            double horizontalSpacing = Math.Max(stamp.Width + 12, stamp.Width * options.SpacingMultiplier);
            double verticalSpacing = Math.Max(stamp.Height + 12, stamp.Height * options.SpacingMultiplier);
            // Rows and columns start one stamp size before the image and run one stamp size past
            // it, so partial stamps cover the edges.
            for (double y = -stamp.Height; y < image.Height + stamp.Height; y += verticalSpacing)
            {
                // The row index is round((y + stampHeight) / verticalSpacing), and odd rows shift
                // by half the horizontal step. With the 200x60 example, the row at y=-60 is row 0
                // with no shift, and the row at y=30 is row 1, shifted by 150 px.
                double offset = ((int)Math.Round((y + stamp.Height) / verticalSpacing) % 2 == 0) ? 0 : horizontalSpacing / 2;
                for (double x = -stamp.Width; x < image.Width + stamp.Width; x += horizontalSpacing)
                {
                    image.Composite(stamp, (int)Math.Round(x + offset), (int)Math.Round(y), CompositeOperator.Over);
                }
            }

            return;
        }

        // Anchored stamps keep a margin of 4% of the short side, for example 40 px on a 1000 px
        // short side.
        int margin = checked((int)Math.Round(shortSide * 0.04));
        (int originX, int originY) = WatermarkOrigin(options.Anchor, image.Width, image.Height, stamp.Width, stamp.Height, margin);
        image.Composite(stamp, originX, originY, CompositeOperator.Over);
    }

    /// <summary>
    /// Measures the text, builds a transparent canvas that fits it plus padding, and draws an
    /// optional rounded background and then the text. The caller owns and disposes the returned
    /// image.
    /// </summary>
    private static MagickImage CreateTextStamp(string text, double pointSize, TextWatermarkOptions options)
    {
        // options.Opacity scales the alpha of both the text colour and the background colour.
        MagickColor foreground = ToMagickColor(options.Foreground, options.Opacity);
        string font = PreferredFont();
        IDrawables<byte> measurement = new Drawables()
            .Font(font)
            .FontPointSize(pointSize);
        ITypeMetric metrics = measurement.FontTypeMetrics(text)
            ?? throw new ProcessingException("无法测量标记文字，请检查系统中文字体。");
        // The padding is 26% of the point size but at least 6 px; 90 pt gives 23.4 px, so the
        // canvas is the text size plus 46.8 px, rounded up.
        double padding = Math.Max(6, pointSize * 0.26);
        uint width = checked((uint)Math.Ceiling(metrics.TextWidth + padding * 2));
        uint height = checked((uint)Math.Ceiling(metrics.TextHeight + padding * 2));
        MagickImage image = new(MagickColors.Transparent, Math.Max(1, width), Math.Max(1, height));
        Drawables drawable = new();
        if (options.Background is { } backgroundColor)
        {
            // The corner radius is 75% of the padding, and the rectangle fills the whole canvas.
            drawable.FillColor(ToMagickColor(backgroundColor, options.Opacity))
                .RoundRectangle(0, 0, image.Width - 1, image.Height - 1, padding * 0.75, padding * 0.75);
        }

        drawable.Font(font)
            .FontPointSize(pointSize)
            .FillColor(foreground)
            .Text(padding, padding + metrics.Ascent, text)
            .Draw(image);
        return image;
    }

    /// <summary>
    /// Fills a chosen box by interpolating colours sampled just outside it, fading into the
    /// original near the box edges. Returns a risk estimate based on box size, how busy the
    /// surroundings are, and whether the box touches the image edge.
    /// </summary>
    private static RemovalQualityReport RepairWatermark(MagickImage image, RemovalOptions options, CancellationToken cancellationToken)
    {
        NormalizedRect region = options.Region.Clamp();
        if (!region.IsUsable)
        {
            throw new ProcessingException("请先框选至少一个需要处理的区域。");
        }

        int width = checked((int)image.Width);
        int height = checked((int)image.Height);
        // The normalized box becomes inclusive pixel bounds: start floors and end ceils minus one.
        // For example, X=0.1 and Width=0.2 on 1000 px give columns 100..299.
        int x0 = Math.Clamp((int)Math.Floor(region.X * width), 0, width - 1);
        int y0 = Math.Clamp((int)Math.Floor(region.Y * height), 0, height - 1);
        int x1 = Math.Clamp((int)Math.Ceiling((region.X + region.Width) * width) - 1, x0, width - 1);
        int y1 = Math.Clamp((int)Math.Ceiling((region.Y + region.Height) * height) - 1, y0, height - 1);
        // At least two pixels are needed on each axis, so a box one pixel wide or high is refused.
        if (x1 - x0 < 1 || y1 - y0 < 1)
        {
            throw new ProcessingException("选区无效。");
        }

        byte[] source;
        using (IPixelCollection<byte> pixels = image.GetPixels())
        {
            source = pixels.ToByteArray(PixelMapping.RGBA) ?? throw new ProcessingException("无法读取图片像素。");
        }

        // All reads below use the untouched source, so pixels already repaired never feed into
        // later estimates.
        byte[] destination = (byte[])source.Clone();
        // Each sampling line sits offset pixels outside the box, clamped to the image. A side
        // whose box edge is already on the image edge becomes -1 and is treated as missing: x0=100
        // with offset 3 samples column 97, x0=2 with offset 5 samples column 0, x0=0 has no left
        // side.
        int offset = Math.Max(1, (int)Math.Round(options.SamplingOffsetPixels));
        int left = x0 > 0 ? Math.Max(0, x0 - offset) : -1;
        int right = x1 < width - 1 ? Math.Min(width - 1, x1 + offset) : -1;
        int top = y0 > 0 ? Math.Max(0, y0 - offset) : -1;
        int bottom = y1 < height - 1 ? Math.Min(height - 1, y1 + offset) : -1;
        if (left < 0 && right < 0 && top < 0 && bottom < 0)
        {
            throw new ProcessingException("选区外围没有可用于估算的像素。");
        }

        // Collects the sampling-line pixels next to the box span on every available side. Flat
        // mode and the risk estimate use only these.
        List<Pixel> border = new((x1 - x0 + y1 - y0 + 2) * 2);
        for (int x = x0; x <= x1; x++)
        {
            if (top >= 0)
            {
                border.Add(ReadPixel(source, width, x, top));
            }

            if (bottom >= 0)
            {
                border.Add(ReadPixel(source, width, x, bottom));
            }
        }

        for (int y = y0; y <= y1; y++)
        {
            if (left >= 0)
            {
                border.Add(ReadPixel(source, width, left, y));
            }

            if (right >= 0)
            {
                border.Add(ReadPixel(source, width, right, y));
            }
        }

        // The trimmed mean resists a few outlier pixels, such as part of the mark reaching the
        // sampling line.
        Pixel flat = RobustAverage(border);
        // Mean colour step between neighbouring pixels along the left and right columns (or the
        // top and bottom rows below). It is 255 when both sides on that axis are missing.
        double horizontalEdgeVariation = EdgeVariation(source, width, left, right, y0, y1, verticalEdges: true);
        double verticalEdgeVariation = EdgeVariation(source, width, top, bottom, x0, x1, verticalEdges: false);
        // Both axes are averaged and scaled to 0..1: for example, 20 and 30 give 25/255, about
        // 0.098.
        double edgeVariation = Math.Clamp((horizontalEdgeVariation + verticalEdgeVariation) / 2 / 255, 0, 1);
        double feather = Math.Max(0, options.FeatherPixels);

        for (int y = y0; y <= y1; y++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            double vertical = y1 == y0 ? 0.5 : (double)(y - y0) / (y1 - y0);
            for (int x = x0; x <= x1; x++)
            {
                double horizontal = x1 == x0 ? 0.5 : (double)(x - x0) / (x1 - x0);
                // When one side is missing, that axis uses the other side's colour for both ends.
                // The result is constant along the axis rather than a gradient. When both sides are
                // missing (the box spans the image), that axis takes the other axis's estimate.
                Pixel leftEstimate = left >= 0 ? ReadPixel(source, width, left, y) : right >= 0 ? ReadPixel(source, width, right, y) : default;
                Pixel rightEstimate = right >= 0 ? ReadPixel(source, width, right, y) : leftEstimate;
                Pixel topEstimate = top >= 0 ? ReadPixel(source, width, x, top) : bottom >= 0 ? ReadPixel(source, width, x, bottom) : default;
                Pixel bottomEstimate = bottom >= 0 ? ReadPixel(source, width, x, bottom) : topEstimate;
                Pixel horizontalEstimate = Pixel.Lerp(leftEstimate, rightEstimate, horizontal);
                Pixel verticalEstimate = Pixel.Lerp(topEstimate, bottomEstimate, vertical);
                if (left < 0 && right < 0) horizontalEstimate = verticalEstimate;
                if (top < 0 && bottom < 0) verticalEstimate = horizontalEstimate;

                // Directional takes the axis whose sampling lines change less. The default mode
                // blends both with weights 1/variation, floored at 1: variations 10 and 40 give
                // weights 0.1 and 0.025, so 80% horizontal and 20% vertical.
                Pixel repaired = options.Mode switch
                {
                    RemovalMode.Directional => horizontalEdgeVariation <= verticalEdgeVariation ? horizontalEstimate : verticalEstimate,
                    RemovalMode.Flat => flat,
                    _ => Pixel.Weighted(horizontalEstimate, verticalEstimate, 1 / Math.Max(1, horizontalEdgeVariation), 1 / Math.Max(1, verticalEdgeVariation))
                };

                // The distance in pixels to the nearest box edge. With feather 10, distance 5
                // gives smoothstep(0.5)=0.5 and distance 2 gives 0.104. Edge pixels keep their
                // original colour whenever feathering is on.
                int edgeDistance = Math.Min(Math.Min(x - x0, x1 - x), Math.Min(y - y0, y1 - y));
                double amount = feather <= 0 ? 1 : SmoothStep(Math.Clamp(edgeDistance / feather, 0, 1));
                Pixel original = ReadPixel(source, width, x, y);
                WritePixel(destination, width, x, y, Pixel.Lerp(original, repaired, amount));
            }
        }

        // Char storage with RGBA mapping matches the 8-bit layout read at the start, so the whole
        // buffer replaces the image pixels.
        PixelReadSettings readSettings = new(image.Width, image.Height, StorageType.Char, PixelMapping.RGBA);
        image.ReadPixels(destination, readSettings);
        // For example, a 200x100 box in a 1000x1000 image gives 0.02. With edge variation 0.05 and
        // no contact with the image edge, that rates Low.
        double areaRatio = (double)(x1 - x0 + 1) * (y1 - y0 + 1) / ((double)width * height);
        bool nearImageEdge = x0 == 0 || y0 == 0 || x1 == width - 1 || y1 == height - 1;
        RemovalRisk risk = areaRatio > 0.12 || edgeVariation > 0.22 || nearImageEdge
            ? RemovalRisk.High
            : areaRatio > 0.045 || edgeVariation > 0.10
                ? RemovalRisk.Medium
                : RemovalRisk.Low;
        return new RemovalQualityReport(risk, areaRatio, edgeVariation, nearImageEdge);
    }

    /// <summary>
    /// Treats the colour of the image border as the background and lowers alpha by how close each
    /// pixel's colour is to it. Only alpha changes; RGB values stay as they were.
    /// </summary>
    private static void ApplyForegroundCutout(MagickImage image, CancellationToken cancellationToken)
    {
        int width = checked((int)image.Width);
        int height = checked((int)image.Height);
        byte[] pixels;
        using (IPixelCollection<byte> collection = image.GetPixels())
        {
            pixels = collection.ToByteArray(PixelMapping.RGBA)
                ?? throw new ProcessingException("无法读取图片像素。");
        }

        List<Pixel> border = new((width + height) * 2);
        // The border is sampled sparsely on large images. For example, a 3000x2000 image uses
        // every 3rd border pixel, which keeps the sorting behind the trimmed mean affordable.
        int step = Math.Max(1, Math.Min(width, height) / 600);
        for (int x = 0; x < width; x += step)
        {
            border.Add(ReadPixel(pixels, width, x, 0));
            // Each step reads the top and bottom rows, and the loop below reads the left and right
            // columns, so corner pixels can be counted more than once.
            border.Add(ReadPixel(pixels, width, x, height - 1));
        }

        for (int y = 0; y < height; y += step)
        {
            border.Add(ReadPixel(pixels, width, 0, y));
            border.Add(ReadPixel(pixels, width, width - 1, y));
        }

        Pixel background = RobustAverage(border);
        // Distances are sorted to find the median, which measures how much the border itself
        // varies.
        double[] borderDistances = border.Select(pixel => (double)pixel.Distance(background)).OrderBy(value => value).ToArray();
        double median = borderDistances.Length == 0 ? 0 : borderDistances[borderDistances.Length / 2];
        // For example, median 10 gives thresholds 18 and max(42, 69)=69. A pixel at distance 43.5
        // keeps smoothstep(0.5)=half its alpha; pixels at 18 or below become fully transparent.
        double lowerThreshold = Math.Max(14, median * 1.8);
        double upperThreshold = Math.Max(lowerThreshold + 24, median * 3.5 + 34);

        for (int y = 0; y < height; y++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            for (int x = 0; x < width; x++)
            {
                int offset = (y * width + x) * 4;
                Pixel pixel = ReadPixel(pixels, width, x, y);
                // Distance ignores alpha, so the test uses colour alone.
                double retained = SmoothStep(Math.Clamp((pixel.Distance(background) - lowerThreshold) / (upperThreshold - lowerThreshold), 0, 1));
                // Scaling the existing alpha keeps pixels that were already transparent
                // transparent.
                pixels[offset + 3] = checked((byte)Math.Round(pixels[offset + 3] * retained));
            }
        }

        PixelReadSettings readSettings = new(image.Width, image.Height, StorageType.Char, PixelMapping.RGBA);
        image.ReadPixels(pixels, readSettings);
        // Marks the image as having alpha so the new transparency is kept when encoding.
        image.Alpha(AlphaOption.On);
    }

    /// <summary>
    /// Applies a fixed chain: soften texture, median filter for spots, despeckle, colour and
    /// brightness change, contrast stretch, optional grayscale, then sharpen. Each strength is
    /// clamped to 0..1 and steps below small gates are skipped.
    /// </summary>
    private static void ApplyClarity(MagickImage image, ClarityOptions options)
    {
        double noise = Math.Clamp(options.NoiseReduction, 0, 1);
        double texture = Math.Clamp(options.TextureSuppression, 0, 1);
        double spots = Math.Clamp(options.SpotReduction, 0, 1);
        double fade = Math.Clamp(options.FadeCorrection, 0, 1);
        double detail = Math.Clamp(options.DetailEnhancement, 0, 1);

        if (texture > 0.02)
        {
            // A radius of 0 lets Magick choose the kernel size from sigma, which runs from 0.15 to
            // 0.87.
            image.GaussianBlur(0, 0.15 + texture * 0.72);
        }

        if (spots > 0.12)
        {
            // Filter radius 1..3: spots 0.2 gives round(1.4)=1, spots 0.5 gives 2, spots 1 gives
            // 3.
            image.MedianFilter(checked((uint)Math.Clamp(Math.Round(1 + spots * 2), 1, 3)));
        }

        if (noise > 0.02)
        {
            // Despeckle has no strength argument; NoiseReduction only decides whether it runs.
            image.Despeckle();
        }

        // Modulate percentages treat 100 as unchanged. For example, OldPhoto at full fade drops
        // saturation to 66% and raises brightness to 101.8%.
        double saturation = options.Mode switch
        {
            ClarityMode.OldPhoto => 100 - fade * 34,
            ClarityMode.ScannedPrint => 100 - fade * 24,
            ClarityMode.PortraitDetail => 100 + fade * 2.5,
            _ => 100 + fade * 1.8
        };
        double brightness = options.Mode switch
        {
            ClarityMode.OldPhoto => 100 + fade * 1.8,
            ClarityMode.ScannedPrint => 100 + fade * 0.8,
            ClarityMode.PortraitDetail => 100 + fade * 1.2,
            _ => 100 + fade * 0.8
        };
        // Argument order is brightness, saturation, hue; hue stays at 100.
        image.Modulate(new Percentage(brightness), new Percentage(saturation), new Percentage(100));

        // Values below 1 are allowed by the clamp but do nothing; 1.2 clips 0.8% at the dark end
        // and 0.3% at the bright end.
        double contrast = Math.Clamp(options.Contrast, 0.8, 1.4);
        if (contrast > 1.001)
        {
            image.ContrastStretch(new Percentage((contrast - 1) * 4), new Percentage((contrast - 1) * 1.5));
        }

        if (options.MonochromeCleanup)
        {
            image.Grayscale(PixelIntensityMethod.Rec709Luma);
        }

        if (detail > 0.01)
        {
            double radius = options.Mode is ClarityMode.OldPhoto or ClarityMode.PortraitDetail ? 1.2 : 0.8;
            // Sigma 0.6 and threshold 0.02 are fixed; the amount rises from 0.45 to 1.9 with
            // detail.
            image.UnsharpMask(radius, 0.6, 0.45 + detail * 1.45, 0.02);
        }
    }

    /// <summary>
    /// Hermite curve 3v²-2v³. It maps 0 to 0, 0.5 to 0.5 and 1 to 1 with flat ends; callers clamp v
    /// to 0..1 first.
    /// </summary>
    private static double SmoothStep(double value) => value * value * (3 - 2 * value);

    private static void Resize(MagickImage image, ImageProcessOptions options)
    {
        if (options.ResizeWidth <= 0 || options.ResizeHeight <= 0)
        {
            throw new ProcessingException("目标宽度和高度必须大于 0。");
        }

        uint width;
        uint height;
        if (options.PreserveAspectRatio)
        {
            // The scale fits the image inside the target box. For example, 4000x3000 into
            // 1920x1920 uses min(0.48, 0.64), giving 1920x1440.
            double scale = Math.Min((double)options.ResizeWidth / image.Width, (double)options.ResizeHeight / image.Height);
            width = checked((uint)Math.Max(1, Math.Round(image.Width * scale)));
            height = checked((uint)Math.Max(1, Math.Round(image.Height * scale)));
        }
        else
        {
            width = checked((uint)options.ResizeWidth);
            height = checked((uint)options.ResizeHeight);
        }

        // Checked before resizing, so an oversized target fails before Magick allocates it.
        ValidatePixelCount(width, height, options.MaximumOutputPixelCount);
        // Magick keeps the source proportions unless told otherwise, so the exact size computed
        // above is passed with IgnoreAspectRatio.
        image.Resize(new MagickGeometry(width, height) { IgnoreAspectRatio = true }, FilterType.Lanczos);
        if (options.EdgeEnhancement > 0.01)
        {
            // Optional sharpening after Lanczos scaling, with an amount of up to 1.2.
            image.UnsharpMask(0.8, 0.5, Math.Clamp(options.EdgeEnhancement, 0, 1) * 1.2, 0.02);
        }
    }

    /// <summary>
    /// Pads the image to the target ratio by growing only one side. The margins are filled with
    /// mirrored copies of the image: a blurred layer, optional faint sharp detail, then a sharp
    /// copy that fades out from the seam. The original goes on top, unchanged.
    /// </summary>
    private static void ExpandCanvas(MagickImage image, ImageProcessOptions options)
    {
        double targetRatio = options.TargetAspectRatio;
        if (targetRatio <= 0)
        {
            return;
        }

        uint width;
        uint height;
        // Narrower than the target means width grows; otherwise height grows. For example,
        // 1200x800 with ratio 1 becomes 1200x1200 with 200 px above and below.
        if ((double)image.Width / image.Height < targetRatio)
        {
            height = image.Height;
            width = checked((uint)Math.Ceiling(image.Height * targetRatio));
        }
        else
        {
            width = image.Width;
            height = checked((uint)Math.Ceiling(image.Width / targetRatio));
        }

        ValidatePixelCount(width, height, options.MaximumOutputPixelCount);
        // An image already at the target size is left as it is after the limit check.
        if (width == image.Width && height == image.Height)
        {
            return;
        }

        using MagickImage expanded = new(MagickColors.Transparent, width, height);
        int left = checked((int)(width - image.Width) / 2);
        int top = checked((int)(height - image.Height) / 2);
        // A 5x5 grid of copies centred on the original. Odd columns are mirrored left to right and
        // odd rows top to bottom, so every tile edge meets its mirror image. This covers margins
        // up to twice the image size on each side.
        for (int verticalTile = -2; verticalTile <= 2; verticalTile++)
        {
            for (int horizontalTile = -2; horizontalTile <= 2; horizontalTile++)
            {
                using IMagickImage<byte> tile = image.Clone();
                if (Math.Abs(horizontalTile) % 2 == 1)
                {
                    tile.Flop();
                }

                if (Math.Abs(verticalTile) % 2 == 1)
                {
                    tile.Flip();
                }

                expanded.Composite(tile, left + horizontalTile * checked((int)image.Width), top + verticalTile * checked((int)image.Height), CompositeOperator.Over);
            }
        }

        using IMagickImage<byte> textureSource = expanded.Clone();
        uint shortSide = Math.Min(width, height);
        // The blur sigma is 1.8% of the short side, scaled by ExpansionBlur clamped to 0.2..1, and
        // never below 1. For example, a 1200 px short side at 0.5 gives 10.8.
        double blurRadius = Math.Clamp(options.ExpansionBlur, 0.2, 1) * shortSide * 0.018;
        textureSource.GaussianBlur(0, Math.Max(1, blurRadius));
        if (options.ExpansionEdgeDetail > 0.01)
        {
            using IMagickImage<byte> detail = expanded.Clone();
            detail.Alpha(AlphaOption.On);
            // The sharp mirror layer goes over the blur at up to 42% opacity.
            detail.Evaluate(Channels.Alpha, EvaluateOperator.Multiply, Math.Clamp(options.ExpansionEdgeDetail, 0, 1) * 0.42);
            textureSource.Composite(detail, CompositeOperator.Over);
        }

        // ExpansionBlendExtent is how far into the margin the sharp mirrored copy fades into the
        // blurred fill, as a share of the margin: 0 meets the blur at the seam, 1 fades across it all.
        double reach = Math.Clamp(options.ExpansionBlendExtent, 0, 1) * Math.Max(left, top);
        if (reach >= 1)
        {
            // A copy on a new canvas, not a clone: pixels written into a clone of expanded came out wrong.
            using MagickImage seam = new(MagickColors.Transparent, width, height);
            seam.Composite(expanded, CompositeOperator.Copy);
            using (IPixelCollection<byte> pixels = seam.GetPixels())
            {
                int channels = checked((int)pixels.Channels);
                // The canvas was created transparent, so it has an alpha channel whose index is
                // read here.
                int alpha = checked((int)pixels.GetChannelIndex(PixelChannel.Alpha)!.Value);
                int right = left + checked((int)image.Width) - 1;
                int bottom = top + checked((int)image.Height) - 1;
                for (int y = 0; y < height; y++)
                {
                    // Rows are processed one at a time, so only one row of the image is copied out
                    // at once.
                    byte[] row = pixels.GetArea(0, y, width, 1)!;
                    for (int x = 0; x < width; x++)
                    {
                        // Chebyshev distance outside the original rectangle, negative inside it.
                        // With reach 100, a pixel 25 px out keeps 75% of its alpha, and pixels
                        // inside keep all of it.
                        int distance = Math.Max(Math.Max(left - x, x - right), Math.Max(top - y, y - bottom));
                        row[x * channels + alpha] = (byte)Math.Round(row[x * channels + alpha] * Math.Clamp(1 - distance / reach, 0, 1));
                    }

                    pixels.SetArea(0, y, width, 1, row);
                }
            }

            textureSource.Composite(seam, CompositeOperator.Over);
        }

        // The original lands on top at its offset, so none of the blur or fade reaches its own
        // pixels.
        textureSource.Composite(image, left, top, CompositeOperator.Over);
        // The caller holds this same instance, so the result is loaded back into it. PNG keeps the
        // pixels lossless on the way through.
        image.Read(textureSource.ToByteArray(MagickFormat.Png));
    }

    /// <summary>
    /// Styles a copy and lays it over the original at intensity opacity, so 0.3 shows 30% of the
    /// style. Zero intensity returns at once without cloning.
    /// </summary>
    private static void ApplyPortraitStyle(MagickImage image, PortraitStyle style, double intensity)
    {
        double amount = Math.Clamp(intensity, 0, 1);
        if (amount <= 0)
        {
            return;
        }

        using IMagickImage<byte> styled = image.Clone();
        switch (style)
        {
            case PortraitStyle.Natural:
                // Natural also scales saturation by intensity, so its effect grows faster than the
                // blend alone.
                styled.Modulate(new Percentage(101.2), new Percentage(100 + amount * 4), new Percentage(100));
                break;
            case PortraitStyle.Clean:
                styled.Despeckle();
                styled.Modulate(new Percentage(102.8), new Percentage(90), new Percentage(100));
                break;
            case PortraitStyle.Vivid:
                styled.Modulate(new Percentage(101), new Percentage(122), new Percentage(100));
                styled.ContrastStretch(new Percentage(1), new Percentage(0.5));
                break;
            case PortraitStyle.Calm:
                styled.Modulate(new Percentage(100), new Percentage(86), new Percentage(102));
                styled.Colorize(new MagickColor("#6E86A6"), new Percentage(10));
                break;
            case PortraitStyle.Warm:
                styled.Colorize(new MagickColor("#FFB266"), new Percentage(12));
                styled.Modulate(new Percentage(102), new Percentage(108), new Percentage(100));
                break;
            case PortraitStyle.Cool:
                styled.Colorize(new MagickColor("#6AA9E9"), new Percentage(12));
                styled.Modulate(new Percentage(100.5), new Percentage(96), new Percentage(100));
                break;
            case PortraitStyle.Film:
                styled.SepiaTone(new Percentage(32));
                styled.Modulate(new Percentage(98), new Percentage(90), new Percentage(100));
                break;
            case PortraitStyle.Monochrome:
                styled.Grayscale(PixelIntensityMethod.Rec709Luma);
                styled.ContrastStretch(new Percentage(1.5), new Percentage(1));
                break;
            case PortraitStyle.Cinematic:
                styled.Modulate(new Percentage(98.8), new Percentage(86), new Percentage(100));
                styled.ContrastStretch(new Percentage(2), new Percentage(1));
                styled.Vignette(0, 18, 0, 0);
                break;
            case PortraitStyle.SoftGlow:
                // Blur sigma is 0.6% of the short side but at least 0.8.
                styled.GaussianBlur(0, Math.Max(0.8, Math.Min(image.Width, image.Height) * 0.006));
                styled.Modulate(new Percentage(102), new Percentage(97), new Percentage(100));
                break;
            // Unlike other failures here, an unknown style throws ArgumentOutOfRangeException,
            // which Process does not wrap.
            default:
                throw new ArgumentOutOfRangeException(nameof(style));
        }

        styled.Alpha(AlphaOption.On);
        // Multiplies any existing alpha by intensity, which sets the blend strength for the Over
        // composite.
        styled.Evaluate(Channels.Alpha, EvaluateOperator.Multiply, amount);
        image.Composite(styled, CompositeOperator.Over);
    }

    /// <summary>
    /// Changes the image it is given (metadata, alpha and format) and then serializes it. The
    /// quality argument is used only for JPEG and HEIC.
    /// </summary>
    private static byte[] Encode(MagickImage image, ImageOutputFormat format, double quality, MetadataPolicy metadataPolicy)
    {
        if (metadataPolicy == MetadataPolicy.RemoveAll)
        {
            // Strip removes all profiles and comments. RemoveLocation only removes the GPS profile,
            // the GPS latitude and longitude artifacts and the GPS tags inside the EXIF profile.
            image.Strip();
        }
        else if (metadataPolicy == MetadataPolicy.RemoveLocation)
        {
            image.RemoveProfile("gps");
            image.RemoveArtifact("exif:GPSLatitude");
            image.RemoveArtifact("exif:GPSLongitude");
            // ImageMagick keeps the GPS values inside the EXIF profile; writing it back without its
            // GPS part keeps the rest of the EXIF. The profile is re-encoded only once its values
            // have been read, so they are read first.
            if (image.GetExifProfile() is { Values.Count: > 0 } exif)
            {
                // Only IFD0 and the Exif IFD are written back, so the GPS IFD and any other IFD
                // are left out of the profile.
                exif.AllowedIfds = ExifIfds.Ifd0 | ExifIfds.Exif;
                image.SetProfile(exif);
            }
        }

        switch (format)
        {
            case ImageOutputFormat.Png:
                image.Format = MagickFormat.Png;
                // PNG output is forced to 8 bits per channel.
                image.Depth = 8;
                break;
            case ImageOutputFormat.Jpeg:
                // JPEG has no alpha, so transparent areas are flattened onto white.
                if (image.HasAlpha)
                {
                    image.BackgroundColor = MagickColors.White;
                    image.Alpha(AlphaOption.Remove);
                }

                image.Format = MagickFormat.Jpeg;
                // Quality 0.85 becomes 85; values are clamped to 20..100, so 0.1 becomes 20.
                image.Quality = checked((uint)Math.Clamp(Math.Round(quality * 100), 20, 100));
                break;
            case ImageOutputFormat.Heic:
                image.Format = MagickFormat.Heic;
                image.Quality = checked((uint)Math.Clamp(Math.Round(quality * 100), 20, 100));
                break;
            case ImageOutputFormat.Gif:
                image.Format = MagickFormat.Gif;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(format));
        }

        return image.ToByteArray();
    }

    /// <summary>
    /// Scales a frame to the canvas. Fill mode covers the canvas and crops the centre; otherwise
    /// the frame fits inside and Extent pads it with the background, centred. For example, 800x600
    /// into 480x480 either becomes 480x360 with 60 px bands, or 640x480 cropped to 480x480.
    /// </summary>
    private static MagickImage RenderGifFrame(
        IMagickImage<byte> original,
        uint canvasWidth,
        uint canvasHeight,
        GifCompositionOptions options)
    {
        MagickColor background = options.Background switch
        {
            GifCanvasBackground.White => MagickColors.White,
            GifCanvasBackground.Black => MagickColors.Black,
            _ => MagickColors.Transparent
        };

        using IMagickImage<byte> frame = original.Clone();
        MagickGeometry geometry = new(canvasWidth, canvasHeight)
        {
            IgnoreAspectRatio = false,
            FillArea = options.ContentMode == GifContentMode.Fill
        };
        frame.Resize(geometry, FilterType.Lanczos);
        if (options.ContentMode == GifContentMode.Fill)
        {
            frame.Crop(canvasWidth, canvasHeight, Gravity.Center);
            // The crop keeps the resized page geometry; reset, the frame is exactly the canvas.
            frame.ResetPage();
        }

        frame.BackgroundColor = background;
        frame.Extent(canvasWidth, canvasHeight, Gravity.Center, background);
        frame.Format = MagickFormat.Gif;
        // The clone is disposed when the method exits; the caller owns the returned image.
        return new MagickImage(frame);
    }

    /// <summary>
    /// PingPong plays forward, then back without repeating either end, so a,b,c,d becomes
    /// a,b,c,d,c,b. With exactly two paths it falls through to the original order.
    /// </summary>
    private static IReadOnlyList<string> OrderFrames(IReadOnlyList<string> sourcePaths, GifPlaybackOrder order) =>
        order switch
        {
            GifPlaybackOrder.Reverse => [.. sourcePaths.Reverse()],
            GifPlaybackOrder.PingPong when sourcePaths.Count > 2 =>
                [.. sourcePaths.Concat(sourcePaths.Skip(1).SkipLast(1).Reverse())],
            _ => [.. sourcePaths]
        };

    private static (uint Width, uint Height) GifCanvasSize(
        MagickImageCollection originals,
        GifCompositionOptions options)
    {
        // The long side is clamped to 32..4096 px.
        uint longSide = checked((uint)Math.Clamp(options.MaximumPixelDimension, 32, 4096));
        double ratio = options.CanvasRatio switch
        {
            GifCanvasRatio.Square => 1,
            GifCanvasRatio.LandscapeFourThree => 4.0 / 3.0,
            GifCanvasRatio.PortraitThreeFour => 3.0 / 4.0,
            GifCanvasRatio.LandscapeSixteenNine => 16.0 / 9.0,
            GifCanvasRatio.PortraitNineSixteen => 9.0 / 16.0,
            _ => originals[0] is { } first ? (double)first.Width / first.Height : throw new ProcessingException("GIF 没有可用帧。")
        };

        // The long side goes on whichever axis the ratio favours, and the other side is rounded
        // and kept at least 1 px.
        return ratio >= 1
            ? (longSide, checked((uint)Math.Max(1, Math.Round(longSide / ratio))))
            : (checked((uint)Math.Max(1, Math.Round(longSide * ratio))), longSide);
    }

    /// <summary>
    /// Fixed pixel sizes for each ratio label; any other label gives a 1400x1400 square.
    /// </summary>
    private static (uint Width, uint Height) TemplateCanvasSize(string ratio) => ratio switch
    {
        "4:3" => (1600, 1200),
        "3:4" => (1200, 1600),
        "16:9" => (1920, 1080),
        "9:16" => (1080, 1920),
        "3:2" => (1800, 1200),
        "2:3" => (1200, 1800),
        "5:4" => (1500, 1200),
        "4:5" => (1200, 1500),
        "A4 横版" => (1754, 1240),
        "A4 竖版" => (1240, 1754),
        _ => (1400, 1400)
    };

    /// <summary>
    /// Four colours per style, in the order background, accent bar, title, secondary text; styles
    /// not listed get the last palette.
    /// </summary>
    private static TemplatePalette GetTemplatePalette(string style) => style switch
    {
        "清新" => new("#EEF9F6", "#1FA982", "#133F38", "#3E6B63"),
        "简洁" => new("#F6F6F7", "#3F66E8", "#16171A", "#62646D"),
        "明快" => new("#FFF4D8", "#F05A47", "#2A2442", "#675F79"),
        "沉静" => new("#111827", "#5BC0EB", "#F8FAFC", "#CBD5E1"),
        "商务" => new("#EDF2F8", "#225AA5", "#152338", "#4F6076"),
        "科技" => new("#071527", "#19D3FF", "#EFFBFF", "#9CCBD7"),
        "暖调" => new("#FFF0E4", "#E56B45", "#512D27", "#86645C"),
        "极简" => new("#FFFFFF", "#111111", "#111111", "#6B6B6B"),
        "节日" => new("#FFF5E9", "#D6383A", "#4C191A", "#8A5354"),
        _ => new("#EEF3FF", "#4A6FE8", "#1B2540", "#586684")
    };

    /// <summary>
    /// Wraps text to the box width and a line count that fits the box height. Line baselines start
    /// at y plus pointSize and step by 1.3 times the point size.
    /// </summary>
    private static void DrawWrappedText(
        MagickImage image,
        string text,
        double x,
        double y,
        double maxWidth,
        double maxHeight,
        double pointSize,
        MagickColor color,
        FontWeight weight)
    {
        Drawables measurement = new();
        measurement.Font(PreferredFont()).FontPointSize(pointSize).FillColor(color);
        IReadOnlyList<string> lines = WrapText(measurement, text, maxWidth, maxHeight, pointSize);
        double lineHeight = pointSize * 1.3;
        for (int index = 0; index < lines.Count; index++)
        {
            new Drawables()
                .Font(PreferredFont(), FontStyleType.Normal, weight, FontStretch.Normal)
                .FontPointSize(pointSize)
                .FillColor(color)
                .Text(x, y + pointSize + index * lineHeight, lines[index])
                .Draw(image);
        }
    }

    /// <summary>
    /// Breaks between any two characters rather than at spaces. The line count is floor(maxHeight /
    /// (1.3 × pointSize)) but at least 1, and text beyond the last line is dropped without notice.
    /// </summary>
    private static IReadOnlyList<string> WrapText(Drawables draw, string text, double maxWidth, double maxHeight, double pointSize)
    {
        int maxLines = Math.Max(1, (int)Math.Floor(maxHeight / (pointSize * 1.3)));
        List<string> lines = [];
        string current = string.Empty;
        foreach (char character in text)
        {
            string candidate = current + character;
            ITypeMetric metrics = draw.FontTypeMetrics(candidate)
                ?? throw new ProcessingException("无法测量模板文字，请检查系统中文字体。");
            // The current.Length check means a single character wider than the box still gets a
            // line of its own instead of looping.
            if (current.Length > 0 && metrics.TextWidth > maxWidth)
            {
                lines.Add(current);
                current = character.ToString();
                // Once the cap is reached, the character just carried over and everything after it
                // are discarded.
                if (lines.Count == maxLines)
                {
                    break;
                }
                continue;
            }

            current = candidate;
        }

        if (lines.Count < maxLines && current.Length > 0)
        {
            lines.Add(current);
        }

        return lines;
    }

    /// <summary>
    /// Returns the first font file that exists in the platform list; otherwise the last entry, a
    /// family name that Magick looks up by name.
    /// </summary>
    private static string PreferredFont()
    {
        string[] candidates = OperatingSystem.IsWindows()
            ? [@"C:\Windows\Fonts\msyh.ttc", @"C:\Windows\Fonts\simhei.ttf", "Microsoft YaHei"]
            : ["/System/Library/Fonts/PingFang.ttc", "/System/Library/Fonts/STHeiti Medium.ttc", "Arial"];
        return candidates.FirstOrDefault(File.Exists) ?? candidates[^1];
    }

    /// <summary>
    /// Returns the stamp's top-left corner for each anchor; any value not listed means bottom
    /// right.
    /// </summary>
    private static (int X, int Y) WatermarkOrigin(WatermarkAnchor anchor, uint canvasWidth, uint canvasHeight, uint stampWidth, uint stampHeight, int margin)
    {
        int left = margin;
        // When the stamp is larger than the canvas, the unsigned difference wraps and the
        // unchecked cast turns it back into the negative difference. For example, canvas 100 and
        // stamp 150 give -50, so centerX is -25 and the stamp overhangs both sides evenly.
        int centerX = unchecked((int)(canvasWidth - stampWidth) / 2);
        int right = unchecked((int)(canvasWidth - stampWidth) - margin);
        int top = margin;
        int middleY = unchecked((int)(canvasHeight - stampHeight) / 2);
        int bottom = unchecked((int)(canvasHeight - stampHeight) - margin);
        return anchor switch
        {
            WatermarkAnchor.TopLeft => (left, top),
            WatermarkAnchor.Top => (centerX, top),
            WatermarkAnchor.TopRight => (right, top),
            WatermarkAnchor.Left => (left, middleY),
            WatermarkAnchor.Center => (centerX, middleY),
            WatermarkAnchor.Right => (right, middleY),
            WatermarkAnchor.BottomLeft => (left, bottom),
            WatermarkAnchor.Bottom => (centerX, bottom),
            _ => (right, bottom)
        };
    }

    private static MagickColor ToMagickColor(RgbaColor color, double opacityMultiplier)
    {
        // The colour's alpha is multiplied by the opacity clamped to 0..1, so alpha 200 at opacity
        // 0.5 becomes 100.
        byte alpha = checked((byte)Math.Clamp(Math.Round(color.Alpha * Math.Clamp(opacityMultiplier, 0, 1)), 0, 255));
        return new MagickColor(color.Red, color.Green, color.Blue, alpha);
    }

    /// <summary>
    /// One 8-bit RGBA sample with the colour arithmetic that repair and cutout use.
    /// </summary>
    private readonly record struct Pixel(byte Red, byte Green, byte Blue, byte Alpha)
    {
        /// <summary>
        /// Euclidean distance over RGB only, with alpha ignored; the largest value, black to white,
        /// is about 441.7.
        /// </summary>
        public double Distance(Pixel other)
        {
            int red = Red - other.Red;
            int green = Green - other.Green;
            int blue = Blue - other.Blue;
            return Math.Sqrt(red * red + green * green + blue * blue);
        }

        public static Pixel Lerp(Pixel first, Pixel second, double amount)
        {
            amount = Math.Clamp(amount, 0, 1);
            return new(
                Blend(first.Red, second.Red, amount),
                Blend(first.Green, second.Green, amount),
                Blend(first.Blue, second.Blue, amount),
                Blend(first.Alpha, second.Alpha, amount));
        }

        public static Pixel Weighted(Pixel first, Pixel second, double firstWeight, double secondWeight)
        {
            double sum = firstWeight + secondWeight;
            // The amount is the second weight's share, and weights that sum to zero or less return
            // the first pixel. For example, weights 0.1 and 0.025 move 20% toward the second.
            return sum <= 0 ? first : Lerp(first, second, secondWeight / sum);
        }

        private static byte Blend(byte first, byte second, double amount) =>
            checked((byte)Math.Clamp(Math.Round(first + (second - first) * amount), 0, 255));
    }

    private static Pixel ReadPixel(byte[] rgba, int width, int x, int y)
    {
        // Row-major RGBA, four bytes per pixel, for example (x=2, y=1) in a 10 px wide image
        // starts at byte 48. The checked arithmetic turns index overflow into an exception.
        int offset = checked((y * width + x) * 4);
        return new(rgba[offset], rgba[offset + 1], rgba[offset + 2], rgba[offset + 3]);
    }

    private static void WritePixel(byte[] rgba, int width, int x, int y, Pixel pixel)
    {
        int offset = checked((y * width + x) * 4);
        rgba[offset] = pixel.Red;
        rgba[offset + 1] = pixel.Green;
        rgba[offset + 2] = pixel.Blue;
        rgba[offset + 3] = pixel.Alpha;
    }

    internal static byte ChannelTrimmedMean(IEnumerable<byte> values)
    {
        // Drops 10% of the values from each end once there are at least ten: 25 values lose 2 at
        // each end, leaving 21 to average. Fewer than ten are averaged as they are, and empty
        // input makes Average throw, which RobustAverage prevents.
        byte[] ordered = values.OrderBy(static value => value).ToArray();
        int trim = ordered.Length >= 10 ? ordered.Length / 10 : 0;
        return checked((byte)Math.Round(ordered.Skip(trim).Take(ordered.Length - trim * 2).Select(static value => (double)value).Average()));
    }

    private static Pixel RobustAverage(IReadOnlyList<Pixel> pixels)
    {
        if (pixels.Count == 0)
        {
            // With no samples the background is taken as opaque black.
            return new(0, 0, 0, 255);
        }

        // Each channel is trimmed on its own, so the result can be a colour no single sample has.
        return new(
            ChannelTrimmedMean(pixels.Select(static p => p.Red)),
            ChannelTrimmedMean(pixels.Select(static p => p.Green)),
            ChannelTrimmedMean(pixels.Select(static p => p.Blue)),
            ChannelTrimmedMean(pixels.Select(static p => p.Alpha)));
    }

    /// <summary>
    /// For each edge that exists, averages the colour distance between neighbouring pixels from
    /// start to end along that line. verticalEdges picks columns at x=edge, otherwise rows at
    /// y=edge.
    /// </summary>
    private static double EdgeVariation(byte[] rgba, int width, int firstEdge, int secondEdge, int start, int end, bool verticalEdges)
    {
        List<double> samples = [];
        foreach (int edge in new[] { firstEdge, secondEdge })
        {
            if (edge < 0)
            {
                continue;
            }

            Pixel? previous = null;
            for (int offset = start; offset <= end; offset++)
            {
                Pixel current = verticalEdges ? ReadPixel(rgba, width, edge, offset) : ReadPixel(rgba, width, offset, edge);
                if (previous is { } last)
                {
                    samples.Add(current.Distance(last));
                }
                previous = current;
            }
        }

        // 255 stands for "no information" and pushes the risk estimate up.
        return samples.Count == 0 ? 255 : samples.Average();
    }

    private static void Normalize(MagickImage image, int maximumPixels)
    {
        // Orientation is applied before the size checks, so an image stored sideways is measured
        // upright.
        image.AutoOrient();
        image.ColorSpace = ColorSpace.sRGB;
        if (image.Width == 0 || image.Height == 0 || image.Width > MaximumInputDimension || image.Height > MaximumInputDimension)
        {
            throw new ProcessingException($"图片尺寸无效或超过 {MaximumInputDimension} 像素安全上限。");
        }

        ValidatePixelCount(image.Width, image.Height, maximumPixels);
    }

    private static void ValidatePixelCount(uint width, uint height, int maximum)
    {
        // Multiplying in long keeps 30000x30000 (900 million) from overflowing before it is
        // compared.
        long pixels = (long)width * height;
        if (pixels <= 0 || pixels > maximum)
        {
            throw new ProcessingException($"处理结果约有 {pixels:N0} 个像素，超过当前安全上限。");
        }
    }

    private static void EnsureReadableImage(string sourcePath)
    {
        // Checks only that a file exists at the path; an unreadable format shows up later as a
        // Magick error.
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            throw new ProcessingException("无法读取输入图片。");
        }
    }

    private static string ExtensionFor(ImageOutputFormat format) => format switch
    {
        ImageOutputFormat.Png => "png",
        ImageOutputFormat.Jpeg => "jpg",
        ImageOutputFormat.Heic => "heic",
        ImageOutputFormat.Gif => "gif",
        _ => throw new ArgumentOutOfRangeException(nameof(format))
    };

    private readonly record struct TemplatePalette(
        MagickColor Background,
        MagickColor Accent,
        MagickColor Foreground,
        MagickColor Secondary)
    {
        /// <summary>
        /// Parses each colour string into a MagickColor, so the palette table can be written as
        /// text.
        /// </summary>
        public TemplatePalette(string background, string accent, string foreground, string secondary)
            : this(
                new MagickColor(background),
                new MagickColor(accent),
                new MagickColor(foreground),
                new MagickColor(secondary))
        {
        }
    }
}
