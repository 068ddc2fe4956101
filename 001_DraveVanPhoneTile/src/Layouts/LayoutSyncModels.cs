/*
 * Immutable records carry layout sync data: a push request with cost in cents and a JSON payload,
 * listed layout summaries, and results that pair a LayoutSyncOutcome with optional fields.
 */
using System.Collections.Generic;
using System;

namespace DraveVan.PhoneTile.Layouts;

internal sealed record LayoutPushRequest(
    string Name,
    string PropertyId,
    string PropertyType,
    long EstCostCents,
    int ObjectCount,
    string HhlPayloadJson);

internal sealed record LayoutSummary(
    string Id,
    string Name,
    string PropertyId,
    string PropertyType,
    string CurrentRevisionId,
    long EstCostCents,
    int ObjectCount,
    string UpdatedAt);

/// <summary>
/// Every field but Outcome has a default, so a result can be built from the outcome alone or with
/// just a Code.
/// </summary>
internal sealed record LayoutPushResult(
    LayoutSyncOutcome Outcome,
    string? Code = null,
    string? LayoutId = null,
    string? RevisionId = null,
    string? ContentHash = null,
    bool Created = false);

internal sealed record LayoutListResult(
    LayoutSyncOutcome Outcome,
    IReadOnlyList<LayoutSummary> Summaries,
    string? NextCursor = null,
    string? Code = null)
{
    /// <summary>
    /// Summaries is an empty array, never null, and NextCursor is null.
    /// </summary>
    public static LayoutListResult Empty(LayoutSyncOutcome outcome, string? code = null) =>
        new(outcome, Array.Empty<LayoutSummary>(), null, code);
}

internal sealed record LayoutRevisionResult(
    LayoutSyncOutcome Outcome,
    string? HhlPayloadJson = null,
    string? Code = null);
