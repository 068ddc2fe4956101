using System.Reflection;

namespace DraveVan.PhoneTile;

/// <summary>
/// Reason records why this host was chosen; for Sideload it is always SideloadReady.
/// </summary>
internal sealed record PhoneUiHostDecision(PhoneUiHost Host, PhoneUiHostReason Reason);

/// <summary>
/// Chooses the phone UI host once at startup. Until Initialize runs the built-in S1API host is
/// assumed, because the app constructor reads Decision.
/// </summary>
internal static class PhoneUiHostRuntime
{
    /// <summary>
    /// "1.0" passes, and so does "1.0.0", because a version with a build part compares above one
    /// without it; "0.9" fails.
    /// </summary>
    internal static readonly Version MinimumSideloadVersion = new(1, 0);
    /// <summary>
    /// An exact match is required; a newer ABI is rejected as well as an older one.
    /// </summary>
    internal const int SupportedBridgeAbi = 1;
    internal const string PageResource = PhoneUiSideloadAdapter.BundlePrefix + ".index.html";

    internal static PhoneUiHostDecision Decision { get; private set; } =
        new(PhoneUiHost.S1Api, PhoneUiHostReason.SideloadMissing);

    /// <summary>Set only when Sideload was selected.</summary>
    internal static PhoneUiSideloadBinding? SideloadBinding { get; private set; }

    /// <summary>The loaded add-on assembly, whichever host was selected; null when absent.</summary>
    internal static Assembly? ObservedSideloadAssembly { get; private set; }

    internal static PhoneUiHostDecision Initialize(Assembly hostAssembly, string safeModePath)
        => Initialize(hostAssembly, safeModePath, PhoneUiSideloadBridge.TryBind());

    internal static PhoneUiHostDecision Initialize(
        Assembly hostAssembly,
        string safeModePath,
        PhoneUiSideloadBinding binding)
    {
        // Set before the decision, so the loaded add-on stays visible even when the S1API host is
        // chosen.
        ObservedSideloadAssembly = binding.HostAssembly;
        var reason = Decide(hostAssembly, safeModePath, binding.Probe);
        var ready = reason == PhoneUiHostReason.SideloadReady;
        // Only a fully proven binding is kept; any other reason leaves it null.
        SideloadBinding = ready ? binding : null;
        Decision = new PhoneUiHostDecision(ready ? PhoneUiHost.Sideload : PhoneUiHost.S1Api, reason);
        return Decision;
    }

    /// <summary>
    /// The first failed proof in PhoneUiHostReason order wins.
    /// </summary>
    private static PhoneUiHostReason Decide(
        Assembly hostAssembly,
        string safeModePath,
        PhoneUiSideloadProbe probe)
    {
        // Safe mode is checked first, so forcing it overrides even a complete, compatible add-on.
        if (PhoneUiSafeMode.IsForcedAt(safeModePath))
            return PhoneUiHostReason.SafeMode;
        if (!probe.Found)
            return PhoneUiHostReason.SideloadMissing;
        // Version.TryParse needs at least major.minor, so "1" counts as VersionInvalid, not
        // VersionTooOld.
        if (!Version.TryParse(probe.Version, out var version))
            return PhoneUiHostReason.VersionInvalid;
        if (version < MinimumSideloadVersion)
            return PhoneUiHostReason.VersionTooOld;
        if (probe.BridgeAbi != SupportedBridgeAbi)
            return PhoneUiHostReason.AbiUnsupported;
        // Every bridge capability must be present; one missing member falls back to the S1API
        // host.
        if (!(probe.HasRegister && probe.HasOnCall && probe.HasEmit && probe.HasOrientation
              && probe.HasBadge && probe.HasNotification && probe.HasOnScreenState
              && probe.HasRuntimeImagePublication))
            return PhoneUiHostReason.BridgeIncomplete;
        return HasPage(hostAssembly)
            ? PhoneUiHostReason.SideloadReady
            : PhoneUiHostReason.ResourcesInvalid;
    }

    /// <summary>
    /// A null assembly, a missing resource, an empty resource or any read exception all count as no
    /// page.
    /// </summary>
    private static bool HasPage(Assembly? hostAssembly)
    {
        try
        {
            using var page = hostAssembly?.GetManifestResourceStream(PageResource);
            return page is { Length: > 0 };
        }
        catch
        {
            return false;
        }
    }
}
