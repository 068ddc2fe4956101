/*
 * Tracks which signature of the recipe cache file was last shown on the phone recipes screen. A
 * changed signature is held as pending until that screen reports a successful render. Only then
 * does it become the new anchor, so a failed or off-screen render leaves the reload outstanding.
 */
using DraveVan.BridgeMod;

namespace DraveVan.PhoneTile;

internal sealed class PhoneRecipesRefreshCoordinator
{
    private LocalFileSignature _anchor;
    private bool _hasAnchor;
    private LocalFileSignature? _pending;

    internal bool HasPendingInvalidation => _pending.HasValue;

    internal bool ShouldReload(LocalFileSignature observed) =>
        !_hasAnchor || observed != _anchor;

    internal bool Invalidate(LocalFileSignature observed)
    {
        if (!ShouldReload(observed))
        {
            // An unchanged signature cancels any earlier pending one.
            _pending = null;
            return false;
        }
        _pending = observed;
        return true;
    }

    internal bool AcknowledgeRendered(PhoneUiRoute route, bool rendered)
    {
        // Renders on other routes, or failed renders, leave both the pending signature and the
        // anchor untouched.
        if (route != PhoneUiRoute.PhoneRecipes || !rendered || !_pending.HasValue)
            return false;
        NotifyRendered(_pending.Value);
        return true;
    }

    internal void NotifyRendered(LocalFileSignature observed)
    {
        _anchor = observed;
        _hasAnchor = true;
        _pending = null;
    }

    internal void Reset()
    {
        _anchor = LocalFileSignature.Missing;
        _hasAnchor = false;
        _pending = null;
    }
}
