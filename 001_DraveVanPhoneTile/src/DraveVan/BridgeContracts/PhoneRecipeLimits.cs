namespace DraveVan.BridgeContracts;

/// <summary>
/// Frozen wire bounds for the recipes-to-phone snapshot.
/// </summary>
public static class PhoneRecipeLimits
{
    /// <summary>
    /// Snapshot bounds. MaxBodyBytes is 72 * 1024 = 73728 bytes.
    /// </summary>
    public const int MaxRecipes = 50;
    public const int MaxChainSteps = 64;
    public const int MaxEffects = 8;
    public const int MaxStringLength = 64;
    public const int MaxBodyBytes = 72 * 1024;
    public const int StaleGraceHours = 24;
}
