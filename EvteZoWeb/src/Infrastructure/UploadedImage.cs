using SkiaSharp;

namespace EvteZo.Web.Infrastructure;

/// <summary>
/// Server-side normalisation for uploaded picture blobs. Decodes the image and re-encodes
/// it sized within a 256×256 box — <b>shrink only, never enlarge</b> — while keeping its proportions (a wide logo stays
/// wide, just scaled to fit), then hands it back within the caller's byte budget:
/// <list type="bullet">
///   <item><description>JPEG: steps the quality down (85→72→60→48) while the file stays over budget; if even quality 48 is too
///   big, the image drops to a lower max dimension (still only ever smaller) and retries.</description></item>
///   <item><description>PNG (and GIF, re-encoded as PNG) stays lossless (quality 100) — its only lever is the dimension steps.</description></item>
///   <item><description>If nothing fits after the last step (64px), the image is re-encoded as a small JPEG instead of failing
///   the request.</description></item>
/// </list>
/// Pure image work, no I/O.
/// </summary>
public static class UploadedImage
{
    // Rejects obviously pathological input before the full bitmap is decoded; the ladder below bounds the output size.
    private const long MaxPixels = 40_000_000;

    /// <param name="input">The raw uploaded bytes.</param>
    /// <param name="contentType">The detected content type of <paramref name="input"/>; used to keep PNG lossless.</param>
    /// <param name="maxBytes">The byte budget for the returned picture.</param>
    /// <param name="maxDim">The longest-side bound to downscale to (only ever shrinks, never enlarges); defaults to 256.</param>
    /// <returns>The re-encoded bytes and their content type.</returns>
    public static (byte[] Data, string ContentType) Prepare(byte[] input, string contentType, long maxBytes, int maxDim = 256)
    {
        // The codec reads only the header, so the pixel limit is checked before Decode allocates
        // the full bitmap. The long cast stops Width × Height overflowing int, e.g. 50000 × 50000.
        using (var codec = SKCodec.Create(new MemoryStream(input)))
        {
            if (codec is null)
                throw new InvalidOperationException("Das Bild konnte nicht gelesen werden.");
            if ((long)codec.Info.Width * codec.Info.Height > MaxPixels)
                throw new InvalidOperationException("Das Bild hat zu viele Pixel.");
        }

        using var src = SKBitmap.Decode(input) ?? throw new InvalidOperationException("Das Bild konnte nicht gelesen werden.");

        // GIF shares the lossless PNG path. A null content type falls through to the JPEG path.
        var isPng = (contentType ?? string.Empty).Contains("png", StringComparison.OrdinalIgnoreCase)
                 || (contentType ?? string.Empty).Contains("gif", StringComparison.OrdinalIgnoreCase);

        // With maxDim 256, the steps are 256, 192, 144, 108, 81, then 64. The first size and
        // quality that fits the budget wins.
        foreach (var dim in DimLadder(maxDim))
        {
            using var scaled = ResizeMax(src, dim);
            using var image = SKImage.FromBitmap(scaled);

            // Only one encode per size is tried here, because PNG quality has no effect.
            if (isPng)
            {
                var png = Encode(image, SKEncodedImageFormat.Png, 100);
                if (png.Length <= maxBytes)
                    return (png, "image/png");
            }
            else
            {
                foreach (var quality in new[] { 85, 72, 60, 48 })
                {
                    var jpeg = Encode(image, SKEncodedImageFormat.Jpeg, quality);
                    if (jpeg.Length <= maxBytes)
                        return (jpeg, "image/jpeg");
                }
            }
        }

        // Nothing in the ladder fitted the budget: fall back to a small JPEG so the upload still succeeds.
        using var tiny = ResizeMax(src, 64);
        // This fallback result is not checked against maxBytes.
        using var tinyImage = SKImage.FromBitmap(tiny);
        return (Encode(tinyImage, SKEncodedImageFormat.Jpeg, 40), "image/jpeg");
    }

    /// <summary>Downscale steps from <paramref name="maxDim"/> down to a small floor; never enlarges. Ends at 64.</summary>
    private static IEnumerable<int> DimLadder(int maxDim)
    {
        // ×0.75 steps keep the proportions of the original image (ResizeMax always scales width and height by the same factor).
        for (var d = Math.Max(64, maxDim); d > 64; d = d * 3 / 4)
            yield return d;
        yield return 64;
    }

    /// <summary>Scale <paramref name="src"/> down so its longest side is at most <paramref name="max"/>, keeping proportions.</summary>
    private static SKBitmap ResizeMax(SKBitmap src, int max)
    {
        // A copy is returned rather than src itself, because the caller disposes the result while
        // src is still needed for the next step.
        if (src.Width <= max && src.Height <= max)
            return src.Copy();

        var scale = Math.Min((double)max / src.Width, (double)max / src.Height);
        // Max(1) keeps extreme shapes valid. For example, 10000×10 scaled to 256 gives a height of
        // 0.256, which rounds to 0, so it becomes 1.
        var w = Math.Max(1, (int)Math.Round(src.Width * scale));
        var h = Math.Max(1, (int)Math.Round(src.Height * scale));
        // If Resize returns null, an unscaled copy is used instead, and the byte check decides
        // whether it fits.
        return src.Resize(new SKImageInfo(w, h), new SKSamplingOptions(SKCubicResampler.Mitchell)) ?? src.Copy();
    }

    /// <summary>Encode an image to a byte array in the given format/quality.</summary>
    private static byte[] Encode(SKImage image, SKEncodedImageFormat format, int quality)
    {
        using var data = image.Encode(format, quality) ?? throw new InvalidOperationException("Das Bild konnte nicht kodiert werden.");
        return data.ToArray();
    }
}
