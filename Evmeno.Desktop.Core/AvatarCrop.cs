namespace Evmeno.Desktop.Core;

/// <summary>The crop square the user drew, in the preview's pixels, and the preview's size.</summary>
public sealed record AvatarCropInput(int X, int Y, int Edge, int RefWidth, int RefHeight);

/// <summary>A square region of an image, in that image's pixels.</summary>
public sealed record SquareRect(int X, int Y, int Edge);

public static class AvatarCropMath
{
    /// <summary>
    /// The preview's crop square in the source image's pixels, or null when the crop or either
    /// size is empty. The square is cut to fit the image and moved to lie inside it.
    /// </summary>
    public static SquareRect? ResolveCropRect(AvatarCropInput? crop, int width, int height)
    {
        if (crop is null || crop.Edge <= 0 || crop.RefWidth <= 0 || crop.RefHeight <= 0
            || width <= 0 || height <= 0)
        {
            return null;
        }
        // The preview keeps the source's aspect, so one scale serves both axes.
        double scale = (double)width / crop.RefWidth;
        int edge = Math.Clamp((int)Math.Round(crop.Edge * scale), 1, Math.Min(width, height));
        int x = Math.Clamp((int)Math.Round(crop.X * scale), 0, width - edge);
        int y = Math.Clamp((int)Math.Round(crop.Y * scale), 0, height - edge);
        return new SquareRect(x, y, edge);
    }
}
