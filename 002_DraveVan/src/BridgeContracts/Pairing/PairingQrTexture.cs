/*
 * Turns a pairing link into a QR pixel raster, reorders those pixels for Unity and builds a
 * Texture2D from them, with a lazily cached PNG encoding. PairingQrRaster.Encode produces a
 * top-down ARGB raster and PairingQrPixels flips it into bottom-up RGBA bytes. PairingQrResource
 * owns one created object per raster reference and destroys the old one before building the next.
 * PairingQrTexture ties that holder to Texture2D and invalidates its PNG cache whenever the
 * texture instance changes.
 */
using UnityEngine;

namespace DraveVan.BridgeContracts.Pairing;

/// <summary>
/// ArgbTopDown holds Dimension × Dimension pixels, row by row starting at the top.
/// </summary>
internal sealed record QrRaster(int Dimension, uint[] ArgbTopDown);

internal static class PairingQrRaster
{
    internal static QrRaster Encode(string link, int scale = 6)
    {
        // An out-of-range scale throws before the try block. Any failure inside the encoder
        // returns null instead.
        if (scale is < 1 or > 16) throw new ArgumentOutOfRangeException(nameof(scale));
        try
        {
            var matrix = WelteNia.QrLite.QrLite.Encode(link);
            if (matrix is null) return null;
            var pixels = WelteNia.QrLite.QrLite.ToArgb(matrix, out var dimension, scale, 4, 0xFF000000, 0xFFFFFFFF);
            return pixels is null ? null : new QrRaster(dimension, pixels);
        }
        catch { return null; }
    }
}

internal static class PairingQrPixels
{

    internal static byte[] ToRgbaBottomUp(QrRaster raster)
    {
        var d = raster.Dimension;
        // Checked arithmetic makes an oversized dimension throw an OverflowException instead of
        // wrapping to a small buffer size.
        if (d <= 0 || raster.ArgbTopDown.Length != checked(d * d))
            throw new ArgumentException("Invalid QR raster.", nameof(raster));
        var rgba = new byte[checked(d * d * 4)];
        // Unity's Texture2D bottom row is first. The QrLite raster is top-down ARGB32.
        for (var y = 0; y < d; y++)
            for (var x = 0; x < d; x++)
            {
                var value = raster.ArgbTopDown[y * d + x];
                // Rows are mirrored vertically. With d = 3, source pixel y = 0, x = 1 lands at
                // ((3-1-0)*3+1)*4 = 28.
                var destination = ((d - 1 - y) * d + x) * 4;
                // ARGB becomes RGBA: red, green and blue come from bits 16, 8 and 0, and alpha
                // moves from the top byte to the last slot.
                rgba[destination] = (byte)(value >> 16);
                rgba[destination + 1] = (byte)(value >> 8);
                rgba[destination + 2] = (byte)value;
                rgba[destination + 3] = (byte)(value >> 24);
            }
        return rgba;
    }
}

internal sealed class PairingQrResource<T> : IDisposable where T : class
{
    private readonly Func<QrRaster, T> _create;
    private readonly Action<T> _destroy;
    private QrRaster _raster;

    internal T Current { get; private set; }

    internal PairingQrResource(Func<QrRaster, T> create, Action<T> destroy)
    {
        _create = create;
        _destroy = destroy;
    }

    internal void Set(QrRaster raster)
    {
        // Identity check only: a new raster with identical pixels still rebuilds the object.
        if (ReferenceEquals(_raster, raster)) return;
        // The previous object is destroyed before the new raster is stored. Passing null just
        // empties the holder.
        Dispose();
        _raster = raster;
        if (raster is null) return;
        // If creation throws, _raster is still recorded, so setting the same raster again does not
        // retry.
        try { Current = _create(raster); }
        // Runtime construction/upload is platform specific; the pure pixel buffer remains valid.
        catch { Current = null; }
    }

    public void Dispose()
    {
        var current = Current;
        Current = null;
        _raster = null;
        // Fields are cleared before the destroy callback runs, so a throwing callback still leaves
        // the holder empty.
        if (current is not null) _destroy(current);
    }
}

internal sealed class PairingQrTexture : IDisposable
{
    private readonly PairingQrResource<Texture2D> _resource = new(Create, texture =>
        UnityEngine.Object.Destroy(texture));
    private Texture2D _encodedTexture;
    private byte[] _png;

    internal Texture2D Texture => _resource.Current;

    internal void Set(QrRaster raster)
    {
        _resource.Set(raster);
        // A different texture instance makes the cached PNG belong to the old texture, so it is
        // dropped.
        if (!ReferenceEquals(_encodedTexture, Texture))
        {
            _encodedTexture = null;
            _png = null;
        }
    }

    internal byte[] PngBytes
    {
        get
        {
            var texture = Texture;
            if (texture is null) return null;
            // The PNG cache is keyed by texture reference, so repeat reads of the same texture do
            // not re-encode.
            if (ReferenceEquals(texture, _encodedTexture)) return _png;
            _encodedTexture = texture;
            try { _png = UnityEngine.ImageConversion.EncodeToPNG(texture); }
            // A runtime/native encoding failure must not block the next attempt.
            catch { _png = null; }
            return _png;
        }
    }

    private static Texture2D Create(QrRaster raster)
    {
        // Convert to Unity types only at this runtime boundary.
        var rgba = PairingQrPixels.ToRgbaBottomUp(raster);
        var pixels = new Color32[rgba.Length / 4];
        for (var index = 0; index < pixels.Length; index++)
            pixels[index] = new Color32(rgba[index * 4], rgba[index * 4 + 1], rgba[index * 4 + 2],
                rgba[index * 4 + 3]);
        var texture = new Texture2D(raster.Dimension, raster.Dimension, TextureFormat.RGBA32, false);
        try
        {
            texture.name = "DraveVan pairing QR";
            // Point filtering keeps module edges hard when the small texture is scaled up.
            texture.filterMode = FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.SetPixels32(pixels);
            // The texture stays readable because EncodeToPNG needs CPU-side pixel data.
            texture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            return texture;
        }
        catch
        {
            // The half-built texture is destroyed and the exception rethrown, so PairingQrResource
            // records Current as null.
            UnityEngine.Object.Destroy(texture);
            throw;
        }
    }

    public void Dispose()
    {
        _resource.Dispose();
        _png = null;
        _encodedTexture = null;
    }
}
