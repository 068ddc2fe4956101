/*
 * Carries one read of the advisor dispatch cache (state, scope generation, revision, capture time
 * and dispatches) plus a checkpoint of existence and raw bytes.
 */
using System.Security.Cryptography;
using System.Text.Json;
using DraveVan.BridgeContracts;
using MelonLoader;

namespace DraveVan.BridgeMod;

internal sealed class AdvisorDispatchCacheRead
{
    public AdvisorDispatchCacheState State { get; init; }
    public string? ScopeGeneration { get; init; }
    public string? Revision { get; init; }
    public DateTimeOffset? CapturedAt { get; init; }
    /// <summary>
    /// Defaults to empty, so non-loaded states need no null check.
    /// </summary>
    public List<BridgeAdvisorDispatchRecord> Dispatches { get; init; } = [];
}

internal sealed record AdvisorDispatchCacheCheckpoint(bool Exists, byte[]? Bytes);
