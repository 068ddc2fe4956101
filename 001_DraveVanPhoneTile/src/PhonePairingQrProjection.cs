/*
 * Turns bridge status reads into pairing screen view models that carry a QR PNG data URI.
 * ObserveRead takes reads tagged with a save generation. When the generation switches, it drops
 * state and blocks a replay of the last accepted file signature and session. Project asks
 * PairingQrCache for a raster and encodes a PNG only when the raster instance changes. BeforePoll
 * pushes an updated projection once the displayed QR deadline has passed, then decides whether a
 * poll is due.
 */
using System.Globalization;
using DraveVan.BridgeContracts.Pairing;
using DraveVan.BridgeMod;

namespace DraveVan.PhoneTile;

internal sealed class PhonePairingQrProjection : IDisposable
{
    private readonly PairingQrCache _cache = new(null);
    private readonly Func<QrRaster, byte[]?> _encodePng;
    private readonly Action? _clearTexture;
    private string? _session, _png, _name;
    private QrRaster? _raster;
    private long _revision;
    private readonly Func<long> _monotonicNow;
    private BridgeStatus? _status;
    private string? _runtimeSession;
    private string? _saveGeneration;
    private bool _hasSaveGeneration;
    private LocalFileSignature? _lastAcceptedSignature;
    private string? _lastAcceptedSession;
    private LocalFileSignature? _blockedSignature;
    private string? _blockedSession;
    private long? _displayedDeadline;

    internal PhonePairingQrProjection(
        Func<QrRaster, byte[]?> encodePng,
        Action? clearTexture = null,
        Func<long>? monotonicNow = null)
    {
        _encodePng = encodePng; _clearTexture = clearTexture;
        // QR deadlines are compared against this clock, which is Environment.TickCount64 by
        // default.
        _monotonicNow = monotonicNow ?? (() => Environment.TickCount64);
    }

    internal void ObserveRead(BridgeStatusFileRead read, string saveGeneration)
    {
        if (_hasSaveGeneration && !string.Equals(_saveGeneration, saveGeneration, StringComparison.Ordinal))
        {
            // The last accepted read is remembered as blocked, so the same file from the old
            // generation is not shown again.
            if (_lastAcceptedSignature.HasValue) { _blockedSignature = _lastAcceptedSignature; _blockedSession = _lastAcceptedSession; }
            _status = null; _runtimeSession = null; Clear();
        }
        _saveGeneration = saveGeneration; _hasSaveGeneration = true;
        // A read without status keeps only the previous pairing code, if there was one, and
        // discards every other field.
        if (read.Status == null) { _status = _status?.PairingCode == null ? null : new() { PairingCode = _status.PairingCode }; return; }
        // A read is ignored only when both its signature and its runtime session match the blocked
        // pair. Any new read clears the block.
        if ((_blockedSignature.HasValue && _blockedSignature.Value == read.Signature)
            && string.Equals(_blockedSession, read.RuntimeSession, StringComparison.Ordinal)) return;
        _status = read.Status; _runtimeSession = read.RuntimeSession;
        _lastAcceptedSignature = read.Signature; _lastAcceptedSession = read.RuntimeSession;
        _blockedSignature = null; _blockedSession = null;
    }

    internal PairingScreenViewModel ProjectCurrent() => Project(_status, _runtimeSession, _monotonicNow());

    internal bool BeforePoll(
        PhoneUiStateCoordinator state,
        float gameTime,
        float nextPoll,
        Action<PairingScreenViewModel> observeNative,
        Action drain)
    {
        // Once the deadline passes with a QR shown, the projection is recomputed and applied as a
        // completion for the current save generation.
        if (_raster != null && _displayedDeadline is { } deadline && _monotonicNow() >= deadline)
        {
            PairingScreenViewModel expired = ProjectCurrent();
            state.ApplyCompletion(state.Current.SaveGeneration, current => current with { Pairing = expired });
            observeNative(expired);
        }
        // Before the poll time, queued work is drained and false tells the caller to skip polling.
        if (gameTime < nextPoll) { drain(); return false; }
        return true;
    }

    internal PairingScreenViewModel Project(BridgeStatus? status, string? runtimeSession, long nowTick)
    {
        // A change of runtime session discards the QR cache and texture before anything is
        // projected.
        if (!string.Equals(_session, runtimeSession, StringComparison.Ordinal)) { Clear(); _session = runtimeSession; }
        _displayedDeadline = status?.PairingQrDeadlineTick;
        // With no runtime session, the deadline is passed as null to the cache.
        var raster = _cache.Update(status?.PairingCode, runtimeSession == null ? null : status?.PairingQrDeadlineTick, nowTick);
        // Encoding is skipped when the cache returns the same raster object.
        if (!ReferenceEquals(raster, _raster))
        {
            _raster = raster; _png = null; _name = null;
            if (raster == null) _clearTexture?.Invoke();
            else try
            {
                byte[]? png = _encodePng(raster);
                // An empty or null PNG leaves the URI and name null, so the view model gets no QR
                // dimension.
                if (png is { Length: > 0 })
                {
                    _png = "data:image/png;base64," + Convert.ToBase64String(png);
                    // A fresh name per encoding, such as pairing/qr-1 and then pairing/qr-2, lets
                    // the image cache see a change.
                    _name = "pairing/qr-" + (++_revision).ToString(CultureInfo.InvariantCulture);
                }
            }
            catch { _clearTexture?.Invoke(); }
        }
        return PhoneScreenProjectors.Pairing(
            status, nowTick, _png, _name, _png == null ? null : raster?.Dimension);
    }

    private void Clear()
    {
        _cache.Clear(); _raster = null; _png = null; _name = null; _displayedDeadline = null; _clearTexture?.Invoke();
    }

    public void Dispose()
    {
        Clear(); _session = null; _status = null; _runtimeSession = null;
        _saveGeneration = null; _hasSaveGeneration = false;
        _lastAcceptedSignature = null; _lastAcceptedSession = null;
        _blockedSignature = null; _blockedSession = null;
    }
}
