/*
 * Immutable records carrying layout sync outcomes, one holding backend-returned fields and one
 * tying a local layout id to its backend id.
 */
namespace DraveVan.PhoneTile.Layouts;

internal sealed record LayoutMutationResult(
    LayoutSyncOutcome Outcome,
    string? Id = null,
    string? Name = null,
    string? UpdatedAt = null,
    bool Deleted = false,
    string? Code = null);

/// <summary>
/// Code, Deleted and LocalRejected default to null or false, so callers pass them only when they
/// apply.
/// </summary>
internal sealed record LayoutMutationCompletion(
    string LocalId,
    string? BackendLayoutId,
    LayoutSyncOutcome Outcome,
    string? Code = null,
    bool Deleted = false,
    bool LocalRejected = false);
