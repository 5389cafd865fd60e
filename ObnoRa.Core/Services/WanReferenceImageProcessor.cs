/*
 * Converts a local picture into a JPEG that stays within the 4 MiB reference limit the generation
 * service checks. Files over 80 MiB or empty are rejected, and the image is decoded with
 * Magick.NET and turned upright from its orientation data. Pixel count and aspect ratio are then
 * bounded, and the image is scaled so both sides fall within 240 to 3072 pixels. It is converted
 * to sRGB, transparency is flattened onto white and metadata is stripped. Finally it is encoded at
 * falling qualities until one fits. The returned record carries the bytes, final pixel size and
 * source file name.
 */
using ImageMagick;
using ObnoRa.Core.Models;

namespace ObnoRa.Core.Services;

public sealed record WanReferenceImage(
    byte[] JpegData,
    int PixelWidth,
    int PixelHeight,
    string SourceName)
{
    /// <summary>
    /// Uses the current culture; for example, 2048 bytes gives "2 KB" and 1536 bytes "1.5 KB".
    /// </summary>
    public string ByteCountDescription => (JpegData.LongLength / 1024.0).ToString("0.#") + " KB";
}

public static class WanReferenceImageProcessor
{
    private const long MaximumInputBytes = 80L * 1024 * 1024;
    private const int MaximumJpegBytes = 4 * 1024 * 1024;
    private const int MinimumPixelDimension = 240;
    private const int MaximumPixelDimension = 3_072;

    public static WanReferenceImage MakeSafeJpeg(string inputPath)
    {
        // The file size is checked before decoding, so empty or oversized files never reach the
        // image library.
        if (string.IsNullOrWhiteSpace(inputPath) ||
            !File.Exists(inputPath) ||
            new FileInfo(inputPath).Length is <= 0 or > MaximumInputBytes)
        {
            throw new ProcessingException("无法读取这张参考图，请改用有效的 JPEG、PNG、BMP 或 WEBP 图片。");
        }

        try
        {
            using var image = new MagickImage(inputPath);
            // Orientation is applied first so the size and ratio checks below use the displayed
            // width and height.
            image.AutoOrient();
            // Each side must be 1 to 40,000 pixels and the area at most 200 million; the long cast
            // keeps the product from overflowing int.
            if (image.Width is 0 or > 40_000 || image.Height is 0 or > 40_000 ||
                (long)image.Width * image.Height > 200_000_000)
            {
                throw new ProcessingException("参考图像素尺寸异常或过大，请先缩小图片后重试。");
            }

            // The ratio is bounded from 1:8 to 8:1 inclusive, so 800×100 passes and 900×100 fails.
            double ratio = (double)image.Width / image.Height;
            if (ratio is < 0.125 or > 8)
            {
                throw new ProcessingException("参考图宽高比需在 1:8 到 8:1 之间。");
            }

            if (Math.Max(image.Width, image.Height) > MaximumPixelDimension)
            {
                // For example, 6144×3072 gets scale 0.5 and becomes 3072×1536.
                double scale = MaximumPixelDimension / (double)Math.Max(image.Width, image.Height);
                image.Resize(
                    (uint)Math.Max(1, Math.Round(image.Width * scale)),
                    (uint)Math.Max(1, Math.Round(image.Height * scale)),
                    FilterType.Lanczos);
            }

            // Keep each side within 240–3072 px: small sources are upscaled
            // with their aspect preserved only while the longer side stays
            // within 3072 px.
            if (Math.Min(image.Width, image.Height) < MinimumPixelDimension)
            {
                // For example, 120×480 gets scale 2 and becomes 240×960; 100×800 becomes 240×1920,
                // still within the 3072-pixel limit.
                double scale = MinimumPixelDimension / (double)Math.Min(image.Width, image.Height);
                checked
                {
                    uint width = (uint)Math.Round(image.Width * scale);
                    uint height = (uint)Math.Round(image.Height * scale);
                    if (Math.Max(width, height) > MaximumPixelDimension)
                    {
                        throw new ProcessingException("参考图像素尺寸异常或过大，请先更换宽高比更合适的图片。");
                    }
                    image.Resize(width, height, FilterType.Lanczos);
                }
            }

            // Colours are converted to sRGB before encoding.
            image.ColorSpace = ColorSpace.sRGB;
            if (image.HasAlpha)
            {
                // Transparent areas are filled with white, since JPEG has no alpha channel.
                image.BackgroundColor = MagickColors.White;
                image.Alpha(AlphaOption.Remove);
            }

            // Strip runs after AutoOrient, so dropping the orientation metadata does not rotate
            // the result.
            image.Strip();
            image.Format = MagickFormat.Jpg;
            // Qualities are tried from highest to lowest, and the first encoding of at most 4 MiB
            // is returned along with the final pixel size.
            foreach (uint quality in new uint[] { 86, 78, 70, 62 })
            {
                image.Quality = quality;
                byte[] data = image.ToByteArray();
                if (data.Length <= MaximumJpegBytes)
                {
                    return new WanReferenceImage(
                        data,
                        checked((int)image.Width),
                        checked((int)image.Height),
                        Path.GetFileName(inputPath));
                }
            }

            throw new ProcessingException("参考图压缩后仍然过大，请换一张尺寸更小的图片。");
        }
        catch (ProcessingException)
        {
            throw;
        }
        catch (MagickException exception)
        {
            // Decoding and encoding errors from the image library are wrapped in
            // ProcessingException, keeping the original as the inner exception.
            throw new ProcessingException("参考图未能在本机转换为安全 JPEG。", exception);
        }
    }
}
