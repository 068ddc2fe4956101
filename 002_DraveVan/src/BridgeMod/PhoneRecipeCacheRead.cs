/*
 * Result of reading the phone recipe cache: a state, the cached snapshot if any, and when it was
 * fetched or went offline, all set only at initialization.
 */
#nullable enable
namespace DraveVan.BridgeMod;

using System;
using System.Text.Json;
using DraveVan.BridgeContracts;

public sealed class PhoneRecipeCacheRead
{
    public PhoneRecipeCacheState State { get; init; }
    public BridgePhoneRecipeSnapshot? Snapshot { get; init; }
    public DateTimeOffset? FetchedAt { get; init; }
    public DateTimeOffset? OfflineSince { get; init; }
}
