namespace DraveVan.BridgeContracts.Pairing;

// Caches the QR raster for the current pairing code and deadline. It must not be shared across threads.
internal sealed class PairingQrCache
{
    /// <summary>
    /// Defaults to scale 6 when no encoder is injected.
    /// </summary>
    private readonly Func<string, QrRaster> _encode;
    private string _code;
    private long? _deadline;
    private bool _attempted;
    private QrRaster _raster;

    internal PairingQrCache(Func<string, QrRaster> encode = null)
    {
        _encode = encode ?? (link => PairingQrRaster.Encode(link, 6));
    }

    internal QrRaster Update(string code, long? qrDeadlineTick, long nowTick)
    {
        if (code is null || !qrDeadlineTick.HasValue || nowTick >= qrDeadlineTick.Value)
        {
            Clear();
            return null;
        }

        // A failed encode is cached as well, so the same code and deadline are not retried on
        // every frame.
        if (_attempted && string.Equals(_code, code, StringComparison.Ordinal) &&
            _deadline == qrDeadlineTick)
        {
            // Can return null when the encoding attempt for this code and deadline failed.
            return _raster;
        }

        Clear();
        _attempted = true;
        _code = code;
        _deadline = qrDeadlineTick;
        // The same nowTick is passed on so the link check uses the deadline test already passed
        // above.
        var link = PairingLink.TryCreate(code, qrDeadlineTick, nowTick);
        try { _raster = link is null ? null : _encode(link); }
        // An encoder parameter/version mismatch must not escape into MelonLoader's UI update path.
        catch { _raster = null; }
        return _raster;
    }

    internal void Clear()
    {
        _code = null;
        _deadline = null;
        _raster = null;
        _attempted = false;
    }
}
