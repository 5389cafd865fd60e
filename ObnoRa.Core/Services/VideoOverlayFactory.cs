/*
 * Renders the text watermark onto a transparent PNG sized to the video frame, on a thread-pool
 * task, for layering over the video.
 */
using ImageMagick;
using ObnoRa.Core.Models;

namespace ObnoRa.Core.Services;

public sealed class VideoOverlayFactory
{
    public Task CreateAsync(int width, int height, TextWatermarkOptions options,
        int itemIndex, string sourceName, string destinationPath, CancellationToken cancellationToken = default) =>
        Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (width <= 0 || height <= 0)
                throw new ProcessingException("无法确定视频画面尺寸。");
            // The checked casts cannot fail here because both sizes were just shown to be
            // positive.
            using var overlay = new MagickImage(MagickColors.Transparent, checked((uint)width), checked((uint)height));
            ImageProcessingService.ApplyTextWatermark(overlay, options, itemIndex, sourceName);
            // Png32 keeps the alpha channel, so unmarked areas stay transparent.
            overlay.Format = MagickFormat.Png32;
            overlay.Write(destinationPath);
        }, cancellationToken);
}
