/*
 * Reads the text in an image file using the Windows OCR engine for the user's profile languages.
 * The file is decoded to a BGRA8 premultiplied bitmap. The method fails if no OCR language is
 * installed or if the image is too large, and otherwise returns the recognized text.
 */
using System.IO;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage;
using ObnoRa.Core.Models;

namespace QuabeRix.Services;

public sealed class WindowsOcrService
{
    public async Task<string> RecognizeAsync(string imagePath, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var file = await StorageFile.GetFileFromPathAsync(imagePath);
        await using var stream = await file.OpenStreamForReadAsync();
        var decoder = await BitmapDecoder.CreateAsync(stream.AsRandomAccessStream());
        using var bitmap = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
        // Returns null when none of the user's profile languages has OCR support, which becomes
        // the ProcessingException below.
        var engine = OcrEngine.TryCreateFromUserProfileLanguages();
        if (engine is null)
        {
            throw new ProcessingException("Windows OCR 未安装可用的识别语言。请在系统语言设置中添加中文 OCR 支持。");
        }

        // Width and height are checked separately, so an image is rejected if either one alone
        // exceeds the limit.
        if (bitmap.PixelWidth > OcrEngine.MaxImageDimension || bitmap.PixelHeight > OcrEngine.MaxImageDimension)
        {
            throw new ProcessingException($"图片尺寸超过 Windows OCR 的 {OcrEngine.MaxImageDimension} 像素上限，请先缩小图片。");
        }
        var result = await engine.RecognizeAsync(bitmap);
        // The token is checked only before decoding and after recognition; the recognition call
        // itself can't be interrupted.
        cancellationToken.ThrowIfCancellationRequested();
        return result.Text;
    }
}
