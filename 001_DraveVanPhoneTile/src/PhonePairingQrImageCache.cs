/*
 * Holds one image built from the pairing QR data URI and size. It rebuilds the image only when the
 * URI, name or dimension changes, and it releases the old image through the supplied destroy
 * callback.
 */
namespace DraveVan.PhoneTile;

internal sealed class PhonePairingQrImageCache<T> : IDisposable where T : class
{
    private readonly Func<string, int, T?> _create;
    private readonly Action<T> _destroy;
    private string? _uri, _name;
    private int? _dimension;

    internal T? Current { get; private set; }

    internal PhonePairingQrImageCache(Func<string, int, T?> create, Action<T> destroy)
        { _create = create; _destroy = destroy; }

    internal void Set(PairingScreenViewModel model)
    {
        // Matching inputs keep the existing image, even when the earlier create returned null.
        if (string.Equals(_uri, model.QrPngDataUri, StringComparison.Ordinal)
            && string.Equals(_name, model.QrImageName, StringComparison.Ordinal)
            && _dimension == model.QrDimension) return;
        Dispose();
        _uri = model.QrPngDataUri; _name = model.QrImageName; _dimension = model.QrDimension;
        // No image is built when the URI is null or the dimension is null, zero or negative, but
        // the inputs are still remembered.
        if (_uri == null || _dimension is not > 0) return;
        // If create throws, Current stays null until the inputs change.
        try { Current = _create(_uri, _dimension.Value); } catch { Current = null; }
    }

    public void Dispose()
    {
        T? image = Current;
        // State is cleared before destroy runs, so a throwing destroy still leaves the cache
        // empty.
        Current = null; _uri = null; _name = null; _dimension = null;
        if (image != null) _destroy(image);
    }
}
