/*
 * Builds plain-language descriptions of interrupted layout-apply journals that this session can
 * neither resume nor hand to recovery, and lets the host dismiss one. DescribePending asks the
 * journal store for recovery-pending jobs for the current save. It skips jobs the caller's session
 * owns and jobs the store admits for recovery, and asks the store to describe each remaining job.
 * Confirm later checks that a displayed description still matches the loaded save and selected
 * property before asking the store to dismiss it.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;

namespace DraveVan.PhoneTile.Layouts.Engine;

public sealed record LayoutLegacyDescription(
    string JobId,
    string SourceJournalSha256,
    string SaveFingerprint,
    string PropertyCode,
    long? ChargedAmountCents,
    int? PlacedCount,
    LayoutApplyState State)
{
    /// <summary>
    /// Codes that resolve to no known property fall back to "Recorded property" instead of
    /// throwing, so such a journal can still be shown.
    /// </summary>
    public string PropertyName => LayoutPropertyCode.ResolveGameCode(PropertyCode) switch
    {
        "motelroom" => "Motel Room",
        "sweatshop" => "Sweatshop",
        "bungalow" => "Bungalow",
        "barn" => "Barn",
        "manor" => "Manor",
        "dockswarehouse" => "Docks Warehouse",
        "seweroffice" => "Sewer Office",
        "storageunit" => "Storage Unit",
        _ => "Recorded property",
    };

    public string StateLabel => State switch
    {
        LayoutApplyState.Journaled => "Preparing layout",
        LayoutApplyState.Debited => "Payment recorded",
        LayoutApplyState.Placing => "Placing objects",
        LayoutApplyState.Verifying => "Checking objects",
        LayoutApplyState.Saving => "Saving changes",
        LayoutApplyState.Succeeded => "Applied",
        LayoutApplyState.RollingBack => "Undoing changes",
        LayoutApplyState.RolledBack => "Changes undone",
        LayoutApplyState.RecoveryRequired => "Needs recovery",
        LayoutApplyState.Cancelled => "Cancelled",
        _ => "Unavailable",
    };

    /// <summary>
    /// Example: ChargedAmountCents 1250, PlacedCount 3 and state Debited give "Recorded: charged
    /// $12.50, placed 3, status Payment recorded."; a null amount or count prints "unavailable".
    /// The invariant culture keeps the decimal point the same in every locale.
    /// </summary>
    public string RecordedFacts => "Recorded: charged " +
        (ChargedAmountCents is null
            ? "unavailable"
            : "$" +
                (ChargedAmountCents.Value / 100m).ToString("0.00", CultureInfo.InvariantCulture)) +
        ", placed " +
        (PlacedCount?.ToString(CultureInfo.InvariantCulture) ?? "unavailable") +
        ", status " +
        StateLabel +
        ".";
}

public sealed record LayoutLegacyDismissal(
    string JobId,
    string SourceJournalSha256,
    string SaveFingerprint,
    string PropertyCode,
    DateTimeOffset DismissedAtUtc);

public sealed record LayoutLegacyDiscovery(
    IReadOnlyList<LayoutLegacyDescription> Pending,
    string? IntegrityError);

public static class LayoutLegacyDismissalConfirmation
{
    public static LayoutLegacyDiscovery DescribePending(
        LayoutApplyJournalStore store,
        Func<string?> loadedSave,
        Func<string, bool> ownsSession)
    {
        var descriptions = new List<LayoutLegacyDescription>();

        try
        {
            var discovery = store.DiscoverRecoveryPending(loadedSave(), null);
            foreach (var job in discovery.Pending)
            {
                // The short-circuit means TryAdmitRecovery is only tried for jobs the session does
                // not own, and only jobs that are neither owned nor admitted get a description.
                if (
                    ownsSession(job.JobId)
                    || store.TryAdmitRecovery(job, out _)
                )
                {
                    continue;
                }

                descriptions.Add(store.DescribeLegacy(job.JobId));
            }

            // The error text is set only when the store reports a skipped unreadable record;
            // otherwise IntegrityError is null alongside the list.
            return new LayoutLegacyDiscovery(
                descriptions.ToArray(),
                discovery.SkippedUnidentifiable
                    ? "An interrupted layout record could not be read and was kept. "
                        + "Layout changes are not blocked by this record. Contact "
                        + "support if a layout apply was interrupted recently."
                    : null
            );
        }
        catch
        {
            // Any exception, including one from loadedSave or DescribeLegacy, discards
            // descriptions already built and returns an empty list with a generic message.
            return new LayoutLegacyDiscovery(
                Array.Empty<LayoutLegacyDescription>(),
                "Layout recovery could not be checked. The records were kept. Try "
                    + "again after loading your save, or contact support."
            );
        }
    }

    public static bool Confirm(
        LayoutApplyJournalStore store,
        LayoutLegacyDescription displayed,
        bool acknowledged,
        bool isHost,
        string? loadedSave,
        string? selectedProperty)
    {
        // All four checks must pass; the string comparisons are ordinal, so a description built
        // for another save or property is refused without touching the store.
        if (
            !acknowledged
            || !isHost
            || displayed.SaveFingerprint != loadedSave
            || displayed.PropertyCode != selectedProperty
        )
        {
            return false;
        }

        try
        {
            store.DismissLegacy(
                displayed.JobId,
                displayed.SourceJournalSha256,
                loadedSave,
                selectedProperty
            );
            return true;
        }
        catch
        {
            // Store failures during dismissal surface as false rather than propagating to the
            // caller.
            return false;
        }
    }
}
