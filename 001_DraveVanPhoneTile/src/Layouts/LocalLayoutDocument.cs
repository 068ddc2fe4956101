/*
 * Immutable record of a captured layout: object count, estimated cost in cents, revision,
 * placement scope and captured property, plus fields tracking its sync with a backend.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;
using DraveVan.BridgeContracts;
using DraveVan.PhoneTile.Layouts.Engine;

namespace DraveVan.PhoneTile.Layouts;

/// <summary>
/// Optional sync fields default to Unsynced, with null backend ids and an empty PropertyCode;
/// UpdatedAt defaults to DateTimeOffset.MinValue.
/// </summary>
internal sealed record LocalLayoutDocument(
    string Id,
    string Name,
    string PropertyType,
    int ObjectCount,
    long EstCostCents,
    string Revision,
    DateTimeOffset CapturedAt,
    ReviewedPrimitivePlacementScope Scope,
    BridgeLayoutProperty CapturedProperty,
    LayoutSyncState SyncState = LayoutSyncState.Unsynced,
    string? BackendLayoutId = null,
    string? RevisionId = null,
    string? ContentSha256 = null,
    string PropertyCode = "",
    DateTimeOffset UpdatedAt = default);
