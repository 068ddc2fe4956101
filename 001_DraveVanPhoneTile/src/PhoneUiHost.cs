using System;

namespace DraveVan.PhoneTile;

/// <summary>
/// Which host renders the phone UI.
/// </summary>
internal enum PhoneUiHost
{
    S1Api,
    Sideload
}

// The first failed admission proof, in evaluation order.
internal enum PhoneUiHostReason
{
    SafeMode,
    SideloadMissing,
    VersionInvalid,
    VersionTooOld,
    AbiUnsupported,
    BridgeIncomplete,
    ResourcesInvalid,
    SideloadReady
}

/// <summary>
/// Load progress of a phone page. Empty, Stale and Unavailable are distinct from Failed.
/// </summary>
internal enum PhoneUiLoadState
{
    Idle,
    Loading,
    Ready,
    Empty,
    Failed,
    Stale,
    Unavailable
}

internal enum PhoneUiPageReadinessState
{
    AwaitingMount,
    Ready,
    TimedOut
}

internal enum PhoneUiUpdateStatus
{
    Idle,
    Published,
    Failed
}

// The home screen never exposes Iteration/Completed authoring state as a
// primary "Status" location; recipe sync stays in community settings.
internal enum PhoneUiRoute
{
    Home,
    Community,
    DiscoveredMixes,
    SavedRecipes,
    PhoneRecipes,
    AdvisorDispatches,
    RecipeDetail,
    Pairing,
    Layouts
}

internal enum PhoneUiVisibility
{
    Unchanged,
    Opened,
    Closed
}

/// <summary>
/// Sources combine as bits. All is Discovered | Saved | Phone = 7.
/// </summary>
[Flags]
internal enum PhoneUiCatalogSource
{
    None = 0,
    Discovered = 1 << 0,
    Saved = 1 << 1,
    Phone = 1 << 2,
    All = Discovered | Saved | Phone
}

/// <summary>
/// A closed action vocabulary. The mod host may only invoke these bounded
/// operations; it is deliberately not an arbitrary command or path channel.
/// </summary>
internal enum PhoneUiActionKind
{
    ManualSync,
    Unlink,
    SaveDiscovered,
    SendSaved,
    RetryCommunity,
    RetryPhone,
    RetryAdvisor,
    /// <summary>
    /// Names a legacy layout dismissal.
    /// </summary>
    DismissLayoutLegacy
}
