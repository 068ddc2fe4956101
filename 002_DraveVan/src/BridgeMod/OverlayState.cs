/*
 * Holds the text and pairing data the overlay shows, for threads that update it and a renderer
 * that reads Snapshot. Status and the three pairing fields sit behind one lock. The pairing fields
 * are always written together, so code, expiry and QR deadline stay consistent. The other
 * properties are plain auto-properties: Snapshot reads them inside the lock, but their setters
 * take no lock.
 */
#nullable enable
namespace DraveVan.BridgeMod;

using System;

/// <summary>Thread-safe state driving the IMGUI status overlay.</summary>
internal sealed class OverlayState
{
    private readonly object _gate = new();

    private string _status = "Bridge idle.";
    private string? _pairingCode;
    private DateTimeOffset? _pairingExpiresAt;
    private long? _pairingQrDeadlineTick;

    public string? PairingCode
    {
        get
        {
            lock (_gate) return _pairingCode;
        }
        // Setting the code through this property clears both the expiry and the QR deadline.
        set => SetPairing(value, null, null);
    }

    internal void ReadPairing(out string? code, out long? qrDeadlineTick)
    {
        // Both values are read under one lock, so the deadline always belongs to the returned
        // code.
        lock (_gate) { code = _pairingCode; qrDeadlineTick = _pairingQrDeadlineTick; }
    }
    public void SetPairing(string? code, DateTimeOffset? expiresAt, long? qrDeadlineTick)
    {
        lock (_gate) { _pairingCode = code; _pairingExpiresAt = expiresAt; _pairingQrDeadlineTick = qrDeadlineTick; }
    }
    public string SaveLine { get; set; } = "Save: detecting...";
    public string LatestLine { get; set; } = "Latest: pending";
    public long Sequence { get; set; }

    public TileChallengeStatus? TileChallenge { get; set; }

    public bool CanUnlink { get; set; }

    public void SetStatus(string value)
    {
        lock (_gate) { _status = value; }
    }

    public OverlaySnapshot Snapshot()
    {
        lock (_gate)
        {
            // The PairingCode getter takes the same lock again. This works because C# lock is
            // re-entrant on the same thread.
            return new OverlaySnapshot(
                _status,
                PairingCode,
                SaveLine,
                LatestLine,
                Sequence,
                TileChallenge,
                CanUnlink,
                _pairingExpiresAt,
                _pairingQrDeadlineTick);
        }
    }
}

/// <summary>
/// An immutable copy of the overlay state, so a renderer can use it without holding the lock.
/// </summary>
internal sealed record OverlaySnapshot(
    string Status,
    string? PairingCode,
    string SaveLine,
    string LatestLine,
    long Sequence,
    TileChallengeStatus? TileChallenge = null,
    bool CanUnlink = false,
    DateTimeOffset? PairingExpiresAt = null,
    long? PairingQrDeadlineTick = null);
