namespace DraveVan.BridgeContracts;

/// <summary>
/// Shared limits for pending mixes and the one displayable, count-derived
/// refusal reason.
/// </summary>
public static class PendingMixLimits
{
    /// <summary>
    /// Shared by every pending-mix producer and consumer, so a mix beyond 64 steps is refused, not
    /// cut short.
    /// </summary>
    public const int MaxChainSteps = 64;
    public const int MaxEffectsPerStep = 12;
    public const int MaxStringLength = 64;

    /// <summary>
    /// Only the step count enters the message, so no mix content is displayed.
    /// </summary>
    public static string OverLimitReason(int stepCount) =>
        $"Save/Track unavailable: this mix has {stepCount} steps; the shared limit is {MaxChainSteps}.";
}
