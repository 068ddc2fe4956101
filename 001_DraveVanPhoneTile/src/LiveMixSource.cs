using BridgeContracts = DraveVan.BridgeContracts;

namespace DraveVan.PhoneTile;

internal interface ILiveMixSource
{
    /// <summary>
    /// When this returns false, Diagnostic gives the reason.
    /// </summary>
    bool TryRead(out LiveMixSnapshot snapshot);
    LiveMixSourceDiagnostic Diagnostic { get; }
}

/// <summary>Why the last live mix read failed or was cut short.</summary>
internal enum LiveMixSourceDiagnosticKind
{
    None,
    ManagerUnavailable,
    RuntimeShapeUnavailable,
    ReadFailure,
    SubscriptionArmFailure,
    LoadResetFailure,
    DisposeFailure,
    /// <summary>
    /// These two kinds record reads that succeeded but were emptied or cut short, not failures.
    /// </summary>
    RowsFilteredToEmpty,
    CollectionTruncated
}
