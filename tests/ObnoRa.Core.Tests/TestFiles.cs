using ImageMagick;

namespace ObnoRa.Core.Tests;

/// <summary>
/// A temporary folder per test, with the small images the tests draw themselves.
/// </summary>
public sealed class TestFiles : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("obnora-tests-").FullName;

    public string PathOf(string name) => Path.Combine(Root, name);

    /// <summary>A flat image, with an optional block of another colour.</summary>
    public string Image(string name, uint width, uint height, string background,
        (int X, int Y, uint Width, uint Height, string Color)? block = null)
    {
        using var image = new MagickImage(new MagickColor(background), width, height);
        if (block is { } b)
        {
            using var patch = new MagickImage(new MagickColor(b.Color), b.Width, b.Height);
            image.Composite(patch, b.X, b.Y, CompositeOperator.Over);
        }
        var path = PathOf(name);
        image.Write(path);
        return path;
    }

    public static IMagickColor<byte> PixelAt(byte[] data, int x, int y)
    {
        using var image = new MagickImage(data);
        using var pixels = image.GetPixels();
        return pixels.GetPixel(x, y).ToColor()!;
    }

    public void Dispose()
    {
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}

/// <summary>Reports on the calling thread, so a test sees every report before the call returns.</summary>
public sealed class SynchronousProgress<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}
