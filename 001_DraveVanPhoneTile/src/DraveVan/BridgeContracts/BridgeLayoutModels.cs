namespace DraveVan.BridgeContracts;

/// <summary>Classification of a captured object.</summary>
public enum BridgeLayoutObjectKind
{
    /// <summary>
    /// Numeric values are fixed, so serialized kinds stay stable.
    /// </summary>
    Unsupported = 0,
    Grid = 1,
    Dependent = 2,
}

/// <summary>Outcome of the current save's layout capture.</summary>
public enum BridgeLayoutCaptureOutcome
{
    /// <summary>
    /// Numeric values are explicit. Reordering them would change their meaning on the wire.
    /// </summary>
    Captured = 0,
    CapturedPartial = 1,
    NothingBuilt = 2,
    NoSupportedObjects = 3,
    TargetNotFound = 4,
    TargetUnowned = 5,
    TargetUnreadable = 6,
    SaveUnavailable = 7,
}
