/*
 * Applies the phone recipe and advisor dispatch slices of an exchange response to their local
 * caches and records each slice's server revision in the bridge settings. Outgoing requests carry
 * the stored revisions through PopulateKnownRevisions. Each Apply method checks the save
 * fingerprint, then checks the slice shape its state allows before acting. Changed and cleared
 * states checkpoint the cache, modify it and then save the new revision; a failed settings save
 * restores the checkpoint and the previous revision.
 */
using DraveVan.BridgeContracts;
namespace DraveVan.BridgeMod;

internal sealed class BridgeDownlinkCoordinator
{
    private readonly PhoneRecipeCache _phoneRecipes;
    private readonly BridgeSettingsStore _settingsStore;
    private readonly BridgeLocalSettings _settings;
    private readonly Func<DateTimeOffset> _utcNow;
    /// <summary>
    /// Optional; when absent, every advisor slice is reported as Malformed.
    /// </summary>
    private readonly AdvisorDispatchCache? _advisorDispatches;

    public BridgeDownlinkCoordinator(
        PhoneRecipeCache phoneRecipes,
        BridgeSettingsStore settingsStore,
        BridgeLocalSettings settings,
        Func<DateTimeOffset> utcNow,
        AdvisorDispatchCache? advisorDispatches = null)
    {
        _phoneRecipes = phoneRecipes;
        _settingsStore = settingsStore;
        _settings = settings;
        _utcNow = utcNow;
        _advisorDispatches = advisorDispatches;
    }

    /// <summary>
    /// Set only by a well-formed unsupported phone slice and cleared by every other well-formed
    /// phone state; a Malformed result leaves it unchanged.
    /// </summary>
    public bool PhoneRecipesRequireLegacyPoll { get; private set; }
    /// <summary>
    /// Starts true and turns false only on a well-formed unsupported advisor slice; every other
    /// well-formed advisor state sets it true again.
    /// </summary>
    public bool AdvisorDispatchesSupported { get; private set; } = true;

    /// <summary>
    /// An unchanged reply is later accepted only when its revision equals these same stored values.
    /// </summary>
    public void PopulateKnownRevisions(BridgeExchangeRequestDownlink downlink)
    {
        downlink.PhoneRecipes = _settings.PhoneRecipesRevision;
        downlink.AdvisorDispatches = _settings.AdvisorDispatchesRevision;
    }

    public BridgeDownlinkApplyOutcome ApplyPhoneRecipes(
        BridgePhoneRecipeExchangeSlice slice,
        string saveFingerprint)
    {
        // The fingerprint is checked before the slice, so an invalid fingerprint gives Malformed
        // even when the slice is null.
        if (!SaveGenerationIdentity.IsV2Fingerprint(saveFingerprint))
        {
            return BridgeDownlinkApplyOutcome.Malformed;
        }

        if (slice is null || string.IsNullOrWhiteSpace(slice.State))
        {
            return BridgeDownlinkApplyOutcome.Malformed;
        }

        // State names match case-sensitively, so an unknown or differently cased state is
        // Malformed.
        switch (slice.State)
        {
            case "changed":
                if (!ValidRevision(slice.Revision) || slice.Payload is null)
                {
                    return BridgeDownlinkApplyOutcome.Malformed;
                }

                PhoneRecipesRequireLegacyPoll = false;
                return ReplacePhoneRecipes(slice.Payload, slice.Revision!, saveFingerprint);
            case "unchanged":
                // An unchanged reply must repeat the stored revision exactly; on a mismatch it is
                // reported as Malformed and nothing is applied.
                if (!ValidRevision(slice.Revision) || !string.Equals(
                    slice.Revision,
                    _settings.PhoneRecipesRevision,
                    StringComparison.Ordinal))
                {
                    return BridgeDownlinkApplyOutcome.Malformed;
                }

                PhoneRecipesRequireLegacyPoll = false;
                return BridgeDownlinkApplyOutcome.Unchanged;
            case "cleared":
                if (!ValidRevision(slice.Revision))
                {
                    return BridgeDownlinkApplyOutcome.Malformed;
                }

                PhoneRecipesRequireLegacyPoll = false;
                return ClearPhoneRecipes(slice.Revision!, saveFingerprint);
            case "notPublished":
                // notPublished must carry neither a revision nor a payload.
                if (slice.Revision is not null || slice.Payload is not null)
                {
                    return BridgeDownlinkApplyOutcome.Malformed;
                }

                PhoneRecipesRequireLegacyPoll = false;
                return BridgeDownlinkApplyOutcome.NotPublished;
            case "temporarilyUnavailable":
                // A revision is optional here but must be valid when present. Retry-after may be
                // absent or anywhere from 0 to 86400 seconds.
                if (slice.Payload is not null
                    || slice.Revision is { } unavailableRevision && !ValidRevision(unavailableRevision)
                    || !ValidRetryAfter(slice.RetryAfterSeconds))
                {
                    return BridgeDownlinkApplyOutcome.Malformed;
                }

                PhoneRecipesRequireLegacyPoll = false;
                // Only the phone path marks its cache offline for this state; the advisor
                // temporarilyUnavailable case changes only its flag.
                _phoneRecipes.MarkOffline(_utcNow(), saveFingerprint);
                return BridgeDownlinkApplyOutcome.TemporarilyUnavailable;
            case "unsupported":
                // Unlike temporarilyUnavailable, unsupported must not carry a retry-after value at
                // all.
                if (slice.Payload is not null
                    || slice.Revision is { } unsupportedRevision && !ValidRevision(unsupportedRevision)
                    || slice.RetryAfterSeconds is not null)
                {
                    return BridgeDownlinkApplyOutcome.Malformed;
                }

                PhoneRecipesRequireLegacyPoll = true;
                return BridgeDownlinkApplyOutcome.Unsupported;
            default:
                return BridgeDownlinkApplyOutcome.Malformed;
        }
    }

    public BridgeDownlinkApplyOutcome ApplyAdvisorDispatches(
        BridgeAdvisorDispatchExchangeSlice slice,
        string saveFingerprint)
    {
        // Without an advisor cache, every advisor slice is Malformed before the slice itself is
        // examined.
        if (!SaveGenerationIdentity.IsV2Fingerprint(saveFingerprint) || _advisorDispatches is null)
        {
            return BridgeDownlinkApplyOutcome.Malformed;
        }

        if (slice is null || string.IsNullOrWhiteSpace(slice.State))
        {
            return BridgeDownlinkApplyOutcome.Malformed;
        }

        switch (slice.State)
        {
            case "changed":
                if (!ValidRevision(slice.Revision) || slice.Payload is null)
                {
                    return BridgeDownlinkApplyOutcome.Malformed;
                }

                AdvisorDispatchesSupported = true;
                return ReplaceAdvisorDispatches(slice.Payload, slice.Revision!, saveFingerprint);
            case "unchanged":
                if (!ValidRevision(slice.Revision) || !string.Equals(
                        slice.Revision,
                        _settings.AdvisorDispatchesRevision,
                        StringComparison.Ordinal))
                {
                    return BridgeDownlinkApplyOutcome.Malformed;
                }

                AdvisorDispatchesSupported = true;
                return BridgeDownlinkApplyOutcome.Unchanged;
            case "cleared":
                if (!ValidRevision(slice.Revision))
                {
                    return BridgeDownlinkApplyOutcome.Malformed;
                }

                AdvisorDispatchesSupported = true;
                return ClearAdvisorDispatches(slice.Revision!, saveFingerprint);
            // notConsented and entitlementUnavailable allow an optional valid revision but no
            // payload, and change neither a cache nor a stored revision.
            case "notConsented":
                if (slice.Payload is not null
                    || slice.Revision is { } consentRevision && !ValidRevision(consentRevision))
                {
                    return BridgeDownlinkApplyOutcome.Malformed;
                }

                AdvisorDispatchesSupported = true;
                return BridgeDownlinkApplyOutcome.NotConsented;
            case "entitlementUnavailable":
                if (slice.Payload is not null
                    || slice.Revision is { } entitlementRevision && !ValidRevision(entitlementRevision))
                {
                    return BridgeDownlinkApplyOutcome.Malformed;
                }

                AdvisorDispatchesSupported = true;
                return BridgeDownlinkApplyOutcome.EntitlementUnavailable;
            case "temporarilyUnavailable":
                if (slice.Payload is not null
                    || slice.Revision is { } unavailableRevision && !ValidRevision(unavailableRevision)
                    || !ValidRetryAfter(slice.RetryAfterSeconds))
                {
                    return BridgeDownlinkApplyOutcome.Malformed;
                }

                AdvisorDispatchesSupported = true;
                return BridgeDownlinkApplyOutcome.TemporarilyUnavailable;
            case "unsupported":
                if (slice.Payload is not null
                    || slice.Revision is { } unsupportedRevision && !ValidRevision(unsupportedRevision)
                    || slice.RetryAfterSeconds is not null)
                {
                    return BridgeDownlinkApplyOutcome.Malformed;
                }

                AdvisorDispatchesSupported = false;
                return BridgeDownlinkApplyOutcome.Unsupported;
            default:
                return BridgeDownlinkApplyOutcome.Malformed;
        }
    }

    /// <summary>
    /// Resets both caches, both stored revisions and both capability flags to their defaults,
    /// which is the same state a fresh coordinator starts in.
    /// </summary>
    public void ClearTokenScopedState()
    {
        _phoneRecipes.Clear();
        _advisorDispatches?.Clear();
        _settings.PhoneRecipesRevision = null;
        _settings.AdvisorDispatchesRevision = null;
        PhoneRecipesRequireLegacyPoll = false;
        AdvisorDispatchesSupported = true;
    }

    /// <summary>
    /// Takes a checkpoint before writing so PersistPhoneRevision can restore the cache if saving
    /// the revision fails. If the capture or the write fails, the stored revision is left as it
    /// was.
    /// </summary>
    private BridgeDownlinkApplyOutcome ReplacePhoneRecipes(
        BridgePhoneRecipeSnapshot snapshot,
        string revision,
        string saveFingerprint)
    {
        if (!_phoneRecipes.TryCapture(out var cacheCheckpoint))
        {
            return BridgeDownlinkApplyOutcome.PersistenceFailed;
        }

        if (!_phoneRecipes.Write(snapshot, _utcNow(), saveFingerprint))
        {
            return BridgeDownlinkApplyOutcome.PersistenceFailed;
        }

        return PersistPhoneRevision(
            revision,
            cacheCheckpoint,
            BridgeDownlinkApplyOutcome.Applied);
    }

    private BridgeDownlinkApplyOutcome ClearPhoneRecipes(string revision, string saveFingerprint)
    {
        if (!_phoneRecipes.TryCapture(out var cacheCheckpoint))
        {
            return BridgeDownlinkApplyOutcome.PersistenceFailed;
        }

        if (!_phoneRecipes.ClearForScope(saveFingerprint))
        {
            return BridgeDownlinkApplyOutcome.PersistenceFailed;
        }

        return PersistPhoneRevision(
            revision,
            cacheCheckpoint,
            BridgeDownlinkApplyOutcome.Cleared);
    }

    /// <summary>
    /// The revision is set in memory before saving because the store saves the whole settings
    /// object. On a failed save, both the in-memory revision and the cache checkpoint are put back.
    /// </summary>
    private BridgeDownlinkApplyOutcome PersistPhoneRevision(
        string revision,
        PhoneRecipeCacheCheckpoint cacheCheckpoint,
        BridgeDownlinkApplyOutcome successOutcome)
    {
        var previousRevision = _settings.PhoneRecipesRevision;
        _settings.PhoneRecipesRevision = revision;
        if (_settingsStore.Save(_settings))
        {
            return successOutcome;
        }

        _settings.PhoneRecipesRevision = previousRevision;
        _phoneRecipes.Restore(cacheCheckpoint);
        return BridgeDownlinkApplyOutcome.PersistenceFailed;
    }

    private BridgeDownlinkApplyOutcome ReplaceAdvisorDispatches(
        BridgeAdvisorDispatchPayload payload,
        string revision,
        string saveFingerprint)
    {
        // Payload content the cache refuses is reported as Malformed before any checkpoint is
        // taken, which keeps bad data apart from storage failures.
        if (!AdvisorDispatchCache.CanWrite(payload, revision, _utcNow()))
        {
            return BridgeDownlinkApplyOutcome.Malformed;
        }

        if (_advisorDispatches is null
            || !_advisorDispatches.TryCapture(out var cacheCheckpoint))
        {
            return BridgeDownlinkApplyOutcome.PersistenceFailed;
        }

        if (!_advisorDispatches.Write(payload, revision, _utcNow(), saveFingerprint))
        {
            return BridgeDownlinkApplyOutcome.PersistenceFailed;
        }

        return PersistAdvisorRevision(
            revision,
            cacheCheckpoint,
            BridgeDownlinkApplyOutcome.Applied);
    }

    private BridgeDownlinkApplyOutcome ClearAdvisorDispatches(string revision, string saveFingerprint)
    {
        if (_advisorDispatches is null
            || !_advisorDispatches.TryCapture(out var cacheCheckpoint))
        {
            return BridgeDownlinkApplyOutcome.PersistenceFailed;
        }

        if (!_advisorDispatches.ClearForScope(saveFingerprint))
        {
            return BridgeDownlinkApplyOutcome.PersistenceFailed;
        }

        return PersistAdvisorRevision(
            revision,
            cacheCheckpoint,
            BridgeDownlinkApplyOutcome.Cleared);
    }

    private BridgeDownlinkApplyOutcome PersistAdvisorRevision(
        string revision,
        AdvisorDispatchCacheCheckpoint cacheCheckpoint,
        BridgeDownlinkApplyOutcome successOutcome)
    {
        var previousRevision = _settings.AdvisorDispatchesRevision;
        _settings.AdvisorDispatchesRevision = revision;
        if (_settingsStore.Save(_settings))
        {
            return successOutcome;
        }

        _settings.AdvisorDispatchesRevision = previousRevision;
        // Non-null here because both callers return early when the advisor cache is absent.
        _advisorDispatches!.Restore(cacheCheckpoint);
        return BridgeDownlinkApplyOutcome.PersistenceFailed;
    }

    private static bool ValidRevision(string? revision)
    {
        // Revisions are checked with PairingScope.IsBounded using a limit of 128.
        return PairingScope.IsBounded(revision, 128);
    }

    private static bool ValidRetryAfter(int? retryAfterSeconds)
    {
        // Reads as null or (>= 0 and <= 86400), because and binds tighter than or. So null, 0 and
        // 86400 pass, while -1 and 86401 fail.
        return retryAfterSeconds is null or >= 0 and <= 86_400;
    }
}
