/*
 * Decides, per app, which watched catalog sources to reread and which projections to rebuild.
 * Observe compares the generation and signature triple with the previous call, adds any forced
 * reads and pending invalidations, then stores the new state. InvalidateProjection queues
 * projections for the next Observe. Both methods reject flags outside All.
 */
using DraveVan.BridgeMod;

namespace DraveVan.PhoneTile;

/// <summary>
/// Immutable watched-file signatures for one interaction cycle.
/// </summary>
internal readonly record struct PhoneUiCatalogSignatures(
    LocalFileSignature Discovered, LocalFileSignature Saved, LocalFileSignature Phone);

/// <summary>
/// Separates the sources that must be read from the projections that must be
/// rebuilt.
/// </summary>
internal readonly record struct PhoneUiCatalogRefreshPlan(
    PhoneUiCatalogSource ReadSources, PhoneUiCatalogSource ProjectSources);

/// <summary>
/// Per-app reconciliation state. Passing an unchanged signature triple reads
/// nothing and projects only what was explicitly invalidated.
/// </summary>
internal sealed class PhoneUiCatalogRefreshCache
{
    private string? _generation;
    /// <summary>
    /// Separate from _generation so that a null generation still counts as observed after the first
    /// call.
    /// </summary>
    private bool _hasGeneration;
    private PhoneUiCatalogSignatures _signatures;
    private bool _hasSignatures;
    private PhoneUiCatalogSource _dirtyProjections;

    internal PhoneUiCatalogRefreshPlan Observe(
        string? generation,
        PhoneUiCatalogSignatures signatures,
        PhoneUiCatalogSource forceRead = PhoneUiCatalogSource.None)
    {
        EnsureSources(forceRead, nameof(forceRead));
        // The first call or a generation change reads All; otherwise only differing signatures
        // count, so a changed Saved signature alone yields Saved.
        var read = (!_hasGeneration || !string.Equals(_generation, generation, StringComparison.Ordinal)
                    || !_hasSignatures
                ? PhoneUiCatalogSource.All
                : ChangedSources(_signatures, signatures)) | forceRead;
        // Every source that is read is also projected, plus any invalidated since the last call.
        var project = read | _dirtyProjections;
        _generation = generation;
        _hasGeneration = true;
        _signatures = signatures;
        _hasSignatures = true;
        // Project holds every dirty bit, so this clears them all and each invalidation is returned
        // once.
        _dirtyProjections &= ~project;
        return new(read, project);
    }

    internal void InvalidateProjection(PhoneUiCatalogSource sources)
    {
        EnsureSources(sources, nameof(sources));
        _dirtyProjections |= sources;
    }

    private static PhoneUiCatalogSource ChangedSources(
        PhoneUiCatalogSignatures previous, PhoneUiCatalogSignatures current)
    {
        var changed = PhoneUiCatalogSource.None;
        if (previous.Discovered != current.Discovered)
            changed |= PhoneUiCatalogSource.Discovered;
        if (previous.Saved != current.Saved)
            changed |= PhoneUiCatalogSource.Saved;
        if (previous.Phone != current.Phone)
            changed |= PhoneUiCatalogSource.Phone;
        return changed;
    }

    private static void EnsureSources(PhoneUiCatalogSource sources, string parameterName)
    {
        // None passes; any bit outside All throws.
        if ((sources & ~PhoneUiCatalogSource.All) != 0)
            throw new ArgumentOutOfRangeException(parameterName);
    }
}
