/*
 * Refresh vocabulary: surfaces that can be combined, reasons for a refresh, and a source that
 * raises invalidations.
 */
namespace DraveVan.BridgeMod;

/// <summary>
/// Each member is its own bit, so several surfaces can be OR-ed into one value, and None, being
/// zero, means no surface.
/// </summary>
[Flags]
internal enum LocalRefreshSurface
{
    None = 0,
    ActiveSave = 1 << 0,
    MyMixes = 1 << 1,
    Status = 1 << 2,
    AdvisorDispatches = 1 << 3,
    PendingCommandResult = 1 << 4,
    LiveContext = 1 << 5,
}

internal enum LocalRefreshReason
{
    Initial,
    Dirty,
    SignatureChanged,
    ForcedRecovery,
    Unchanged,
}

internal interface ILocalRefreshInvalidationSource
{
    /// <summary>
    /// The argument is a flags value and may name several surfaces at once.
    /// </summary>
    event Action<LocalRefreshSurface> Invalidated;
    LocalRefreshSurface Pending { get; }
}
