namespace DraveVan.PhoneTile;

/// <summary>
/// Describes phone-home transitions independently of Unity object identity or
/// shell lifetime. Only a real hidden-to-visible transition while away from
/// Home returns to the Home screen.
/// </summary>
public static class PhoneTileNavigationState
{
    /// <summary>
    /// Staying visible never redirects, so a user who navigates away from Home while open stays
    /// where they went.
    /// </summary>
    public static bool ShouldReturnHome(
        bool wasVisible,
        bool isVisible,
        bool isHome) =>
        !wasVisible && isVisible && !isHome;

    public static string BackTarget() => "Home";
}
