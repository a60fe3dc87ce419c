using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Evmeno.Desktop.Core;

namespace Evmeno.Shell;

/// <summary>Avatar picking, cropping and upload for the shell. The picker is a modal <see cref="OpenFileDialog"/>; the chosen image is decoded and downscaled to a PNG data URL for the client-side square-crop preview. <see cref="ApplyForSignup"/> and <see cref="ApplyForAccount"/> crop the picked source to a square PNG of at most <see cref="OutputEdge"/> pixels via <see cref="AvatarCropMath"/>.</summary>
///
/// <param name="api">Network seam for the avatar upload / download lane.</param>
/// <param name="cache">Local avatar cache.</param>
/// <param name="owner">Owner window handle for the modal open dialog.</param>
internal sealed class AvatarService(ApiClient api, AvatarCache cache, IWin32Window owner)
{
    private const long MaxBytes = 10 * 1024 * 1024;
    private const int OutputEdge = 512;
    private const int PreviewMaxEdge = 1024;

    // The most recently picked source image, held until a crop is committed or the pick is discarded.
    private Bitmap? _pendingSource;

    // The cropped PNG committed by the signup flow, uploaded by UploadPending once the account exists.
    private byte[]? _pendingAvatar;

    /// <summary>Failed pick result with the given failure code.</summary>
    private static Pick PickFail(string failure) => new(false, null, 0, 0, failure);

    /// <summary>Failed apply result with the given failure code.</summary>
    private static Apply ApplyFail(string failure) => new(false, null, failure);

    public string? CachedDataUrl() => cache.ReadDataUrl();

    /// <summary>Opens a modal file dialog for PNG and JPEG images, decodes the chosen file and returns a downscaled PNG data URL for preview. The decoded source is held until a crop is committed. A too-large file is reported without reading its contents past the size probe; cancel returns <c>"cancelled"</c>.</summary>
    public Pick PickSource()
    {
        using var d = new OpenFileDialog { Filter = "Image|*.png;*.jpg;*.jpeg", CheckFileExists = true, Multiselect = false };
        // An OK result with no file name is treated the same as a cancel.
        if (d.ShowDialog(owner) != DialogResult.OK || string.IsNullOrEmpty(d.FileName)) return PickFail("cancelled");
        byte[] raw;
        try
        {
            // 10 MiB is 10,485,760 bytes; the size is read from file metadata before any bytes are
            // loaded.
            if (new FileInfo(d.FileName).Length > MaxBytes) return PickFail("too_large");
            raw = File.ReadAllBytes(d.FileName);
        }
        // The open file was removed, locked, or otherwise unreadable between the pick and the read; indistinguishable on purpose.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return PickFail("io"); }
        var src = Decode(raw);
        // Only decodability is checked, not the file extension.
        if (src is null) return PickFail("bad_type");
        // The preview is capped at PreviewMaxEdge on the longest side; the committed crop is taken from the full source.
        var (previewPng, w, h) = Preview(src);
        // The decoded source is not kept on this path, so it is released here.
        if (previewPng.Length == 0) { src.Dispose(); return PickFail("bad_type"); }
        // A new pick replaces and releases any earlier one that was never committed.
        _pendingSource?.Dispose();
        _pendingSource = src;
        return new Pick(true, ToDataUrl(previewPng), w, h, null);
    }

    /// <summary>Signup commit: crops the pending source to a square PNG and holds it until <see cref="UploadPending"/> runs.</summary>
    public Apply ApplyForSignup(AvatarCropInput? crop)
    {
        var png = Commit(crop, out var failure);
        if (png is null) return ApplyFail(failure);
        _pendingAvatar = png;
        return new Apply(true, ToDataUrl(png), null);
    }

    /// <summary>Account-screen commit: crops the pending source, uploads it through <see cref="ApiClient.UploadAvatarAsync"/> and caches it under the returned URL.</summary>
    public async Task<Apply> ApplyForAccount(AvatarCropInput? crop, string? token)
    {
        var png = Commit(crop, out var failure);
        if (png is null) return ApplyFail(failure);
        // Checked after Commit, so a missing token still consumes the pending source.
        if (string.IsNullOrEmpty(token)) return ApplyFail("network");
        var url = await api.UploadAvatarAsync(token, png);
        if (url is null) return ApplyFail("network");
        // The server already holds the new avatar here; only the local copy failed.
        if (!cache.Write(png, url)) return ApplyFail("io");
        return new Apply(true, ToDataUrl(png), null);
    }

    /// <summary>Discards the pending source image. Idempotent.</summary>
    public void Discard()
    {
        _pendingSource?.Dispose();
        _pendingSource = null;
    }

    /// <summary>Uploads the avatar committed at signup with the new account's token. A failure is ignored; the PNG is cached only on success.</summary>
    public async Task UploadPending(string? token)
    {
        var png = _pendingAvatar;
        // Cleared before the await, so a second call cannot upload the same PNG twice; a failed
        // upload drops it for good.
        _pendingAvatar = null;
        if (png is null || string.IsNullOrEmpty(token)) return;
        var url = await api.UploadAvatarAsync(token, png);
        if (url is not null) cache.Write(png, url);
    }

    /// <summary>Startup reconcile: downloads the server avatar and caches its centre square, unless the cache already holds that URL.</summary>
    public async Task SyncFromServer(string? token, string? serverUrl)
    {
        if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(serverUrl)) return;
        // Captured before the download so the re-check below can tell whether another write landed
        // meanwhile.
        var before = cache.CachedUrl();
        if (before == serverUrl) return;
        var bytes = await api.DownloadAvatarAsync(serverUrl);
        if (bytes is null) return;
        using var image = Decode(bytes);
        if (image is null) return;
        var png = CenterSquarePng(image);
        if (png.Length == 0) return;
        // A slower download must not overwrite a newer cache entry, so re-check before touching the file.
        if (cache.CachedUrl() != before) return;
        cache.Write(png, serverUrl);
    }

    /// <summary>Takes and disposes the pending source and returns the cropped square PNG. A missing source or an unresolvable rect is <c>"io"</c>; a crop or encode failure is <c>"bad_type"</c>.</summary>
    private byte[]? Commit(AvatarCropInput? crop, out string failure)
    {
        var src = _pendingSource;
        // The source is taken out before any check, so every commit consumes the pick even when it
        // fails; a second commit without a new pick fails with "io".
        _pendingSource = null;
        if (src is null) { failure = "io"; return null; }
        try
        {
            var rect = AvatarCropMath.ResolveCropRect(crop, src.Width, src.Height);
            if (rect is null) { failure = "io"; return null; }
            var png = CropSquarePng(src, rect);
            if (png.Length == 0) { failure = "bad_type"; return null; }
            failure = null;
            return png;
        }
        // Resize/encode couldn't realize what the user read as picked; indistinguishable from an unreadable file.
        catch (Exception) { failure = "bad_type"; return null; }
        finally { src.Dispose(); }
    }

    /// <summary>Draws region <paramref name="rect"/> of <paramref name="src"/> scaled to at most <see cref="OutputEdge"/> pixels; smaller crops keep their size. Empty on an empty rect or an encoder failure.</summary>
    private static byte[] CropSquarePng(Image src, SquareRect rect)
    {
        if (rect.Edge <= 0) return Array.Empty<byte>();
        // A 2000-pixel crop is drawn at 512; a 300-pixel crop stays 300, never upscaled.
        var len = Math.Min(rect.Edge, OutputEdge);
        // Premultiplied alpha keeps transparent PNG sources transparent through the bicubic draw.
        using var bmp = new Bitmap(len, len, PixelFormat.Format32bppPArgb);
        using (var g = Graphics.FromImage(bmp))
        {
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.DrawImage(src, new Rectangle(0, 0, len, len), new Rectangle(rect.X, rect.Y, rect.Edge, rect.Edge), GraphicsUnit.Pixel);
        }
        return Encode(bmp);
    }

    /// <summary>Centre square of the image at up to <see cref="OutputEdge"/>, used for the avatar downloaded from the server.</summary>
    private static byte[] CenterSquarePng(Image image)
    {
        var edge = Math.Min(image.Width, image.Height);
        if (edge <= 0) return Array.Empty<byte>();
        // A 1200x800 image gives edge 800 at X 200, Y 0.
        return CropSquarePng(image, new SquareRect((image.Width - edge) / 2, (image.Height - edge) / 2, edge));
    }

    /// <summary>Display-level preview PNG: source clamped to <see cref="PreviewMaxEdge"/> on the longest side. A failed downsample reports an empty buffer so <see cref="PickSource"/> surfaces <c>"bad_type"</c> instead of returning a zero-byte data URL.</summary>
    private static (byte[] Bytes, int W, int H) Preview(Image src)
    {
        var longest = Math.Max(src.Width, src.Height);
        // A small source is still re-encoded, so a JPEG pick yields a PNG preview at its original
        // size.
        if (longest <= PreviewMaxEdge) return (Encode(src), src.Width, src.Height);
        // 4000x3000 gives ratio 0.256 and a 1024x768 preview.
        var ratio = (double)PreviewMaxEdge / longest;
        // Max(1, …) keeps a very thin image from rounding to zero: 5000x2 becomes 1024x1 instead
        // of 1024x0, which Bitmap would reject.
        var w = Math.Max(1, (int)Math.Round(src.Width * ratio));
        var h = Math.Max(1, (int)Math.Round(src.Height * ratio));
        using var bmp = new Bitmap(w, h, PixelFormat.Format32bppPArgb);
        using (var g = Graphics.FromImage(bmp))
        {
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.DrawImage(src, new Rectangle(0, 0, w, h));
        }
        return (Encode(bmp), w, h);
    }

    /// <summary>Decodes the buffer with GDI+. Null on an empty buffer, an undecodable image, or a zero dimension.</summary>
    private static Bitmap? Decode(byte[] bytes)
    {
        if (bytes is null || bytes.Length == 0) return null;
        try
        {
            using var stream = new MemoryStream(bytes, false);
            // The third argument asks GDI+ to validate the image data while decoding.
            using var decoded = Image.FromStream(stream, false, true);
            if (decoded.Width <= 0 || decoded.Height <= 0) return null;
            // GDI+ needs the stream alive for the lifetime of an image loaded from it; copying
            // into a new Bitmap lets both be disposed here.
            return new Bitmap(decoded);
        }
        // A corrupt, truncated or unsupported image.
        catch (Exception ex) when (ex is ArgumentException or OutOfMemoryException or ExternalException) { return null; }
    }

    /// <summary>PNG buffer of <paramref name="image"/>; empty when the encoder rejects it.</summary>
    private static byte[] Encode(Image image)
    {
        try { using var ms = new MemoryStream(); image.Save(ms, ImageFormat.Png); return ms.ToArray(); }
        catch (ExternalException) { return Array.Empty<byte>(); }
    }

    /// <summary>PNG bytes to the data URL the HTML side sets its <c>src</c> to, no client-local file path.</summary>
    private static string ToDataUrl(byte[] png) => "data:image/png;base64," + Convert.ToBase64String(png);

    /// <summary>Result of the avatar picker: on success the preview PNG data URL and its pixel size, otherwise a failure code.</summary>
    internal sealed record Pick(bool Ok, string? DataUrl, int Width, int Height, string? Failure);

    /// <summary>Result of an avatar commit: on success the cropped PNG data URL, otherwise a failure code.</summary>
    internal sealed record Apply(bool Ok, string? DataUrl, string? Failure);
}
