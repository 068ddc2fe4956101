/*
 * Refresh reasons and a flag set of refresh surfaces; surfaces combine with bitwise OR, so one
 * value can mark several.
 */
using System;
using DraveVan.BridgeContracts;

namespace DraveVan.BridgeMod;

internal enum LocalRefreshReason
{
    Initial = 0,
    Dirty = 1,
    SignatureChanged = 2,
    ForcedRecovery = 3,
    Unchanged = 4
}

[Flags]
internal enum LocalRefreshSurface
{
    None = 0,
    ActiveSave = 1 << 0,
    MyMixes = 1 << 1,
    Status = 1 << 2,
    AdvisorDispatches = 1 << 3,
    PendingCommandResult = 1 << 4,
    LiveContext = 1 << 5
}
