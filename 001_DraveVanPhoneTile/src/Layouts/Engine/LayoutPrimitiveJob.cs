/*
 * Builds and checks an immutable layout apply job: an ordered list of 1 to 256 grid and dependent
 * placement operations, a negative debit amount, optional per-operation confirmed prices, and
 * strings that bind it to a runtime, save, property, content hash, catalog and layout revision.
 * CreateConfirmed derives a job from a confirmation receipt, a preflight snapshot and a reviewed
 * plan, and builds it through CreateBound; ToJournal turns a job into a first journal entry, and
 * FromJournal rebuilds a job from a stored journal after checking its GUID sets, prices and state.
 * CreateBound, FromJournal and CreateConfirmed all pass operations through
 * ValidatePrimitiveOperations, which requires each operation GUID to equal
 * DeterministicOperationGuid for the job id, object id and list position.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DraveVan.PhoneTile.Layouts.Engine;

/// <summary>Portable value copy of a bound primitive layout apply job.</summary>
public sealed record LayoutPrimitiveJob(string JobId, long DebitDeltaCents, IReadOnlyList<LayoutPrimitiveOperation> Operations)
{
    /// <summary>
    /// Create and the positional constructor leave these binding properties at the fixed defaults
    /// shown; only CreateBound and FromJournal replace them, so a job built through Create carries
    /// no real binding.
    /// </summary>
    public LayoutApplyRuntimeTuple RuntimeTuple { get; init; } = new(
        "portable", "portable", "portable", "portable", "portable", "portable", "portable");

    public string SaveFingerprint { get; init; } = "portable-save";
    public string PropertyCode { get; init; } = "portable-property";
    public string ContentSha256 { get; init; } = new('a', 64);
    public string CatalogRevision { get; init; } = "portable-catalog";
    public string LayoutRevision { get; init; } = "portable-layout";
    public string ConfirmationBinding { get; init; } = "portable-confirmation";
    /// <summary>
    /// Empty means no per-operation prices were recorded, which PricesBound accepts; otherwise
    /// there is one positive price per operation, and the prices sum to minus DebitDeltaCents.
    /// </summary>
    public IReadOnlyList<long> ConfirmedPriceCents { get; init; } = Array.Empty<long>();
    public long StartingBalanceCents { get; init; }

    public static LayoutPrimitiveJob Create(
        string jobId,
        long debitDeltaCents,
        IReadOnlyList<LayoutPrimitiveOperation> operations)
    {
        // Performs no validation: the operations list, debit sign and GUIDs are taken as given,
        // unlike CreateBound.
        return new LayoutPrimitiveJob(jobId, debitDeltaCents, operations);
    }

    public static LayoutPrimitiveJob CreateBound(
        string jobId,
        long debitDeltaCents,
        long startingBalanceCents,
        LayoutApplyRuntimeTuple runtimeTuple,
        string saveFingerprint,
        string propertyCode,
        string contentSha256,
        string catalogRevision,
        string layoutRevision,
        string confirmationBinding,
        IReadOnlyList<LayoutPrimitiveOperation> operations,
        bool allowGuidPlaceholders = false,
        IReadOnlyList<long>? confirmedPriceCents = null)
    {
        // A bound job must be a debit, so debitDeltaCents has to be strictly negative and zero is
        // rejected; the starting balance may be zero but not negative.
        if (string.IsNullOrWhiteSpace(jobId) || debitDeltaCents >= 0 || startingBalanceCents < 0 ||
            runtimeTuple is null ||
            string.IsNullOrWhiteSpace(saveFingerprint) || string.IsNullOrWhiteSpace(propertyCode) ||
            string.IsNullOrWhiteSpace(contentSha256) || string.IsNullOrWhiteSpace(catalogRevision) ||
            string.IsNullOrWhiteSpace(layoutRevision) || string.IsNullOrWhiteSpace(confirmationBinding) ||
            operations is null)
        {
            throw new ArgumentException("A complete bound primitive job is required.");
        }

        // Runs before the null scan, so an empty or oversized list fails with the scope codes from
        // ValidatePrimitiveOperationCount.
        ValidatePrimitiveOperationCount(operations.Count);

        if (operations.Any(static operation => operation is null))
        {
            throw new ArgumentException("Primitive operations are required.");
        }

        // Example: debitDeltaCents -1500 with two operations accepts prices [1000, 500] but
        // rejects [1500], [1500, 0] or [1000, 400]. The negation is checked, so long.MinValue
        // throws OverflowException rather than wrapping.
        if (confirmedPriceCents is not null && (
            confirmedPriceCents.Count != operations.Count ||
            confirmedPriceCents.Any(static cents => cents <= 0) ||
            confirmedPriceCents.Sum() != checked(-debitDeltaCents)))
        {
            throw new ArgumentException("Confirmed prices must exactly bind every primitive operation.");
        }

        // GUIDs are either all precomputed or all Guid.Empty placeholders; a mix of the two is
        // refused.
        var allGuidsEmpty = operations.All(static operation => operation.OperationGuid == Guid.Empty);
        if (operations.Any(static operation => operation.OperationGuid == Guid.Empty) && !allGuidsEmpty)
        {
            throw new InvalidDataException("Operation GUID placeholders cannot be mixed with precomputed GUIDs.");
        }

        if (allGuidsEmpty && !allowGuidPlaceholders)
        {
            throw new InvalidDataException("Explicit placeholder authorization is required.");
        }

        // In placeholder mode a parent may be absent or Guid.Empty but never a real GUID, because
        // parents are cleared below.
        if (allGuidsEmpty && operations.Any(static operation =>
                operation.ParentOperationGuid is { } parent && parent != Guid.Empty))
        {
            throw new InvalidDataException("Placeholder parents must be empty.");
        }

        // Each GUID is derived from jobId, the object id and the list position, so reordering
        // operations or changing the job id changes every GUID. Precomputed GUIDs must already
        // equal the derived value; placeholders are replaced with it.
        var resolved = operations
            .Select((operation, index) =>
            {
                var guid = DeterministicOperationGuid.Create(jobId, operation.LayoutObjectId, index);
                if (!allGuidsEmpty && operation.OperationGuid != guid)
                {
                    throw new InvalidDataException("Operation GUID is not deterministic.");
                }

                return operation with { OperationGuid = guid };
            })
            .ToArray();

        // Placeholder parents are cleared to null. ValidatePrimitiveOperations requires a parent
        // on every Dependent operation, so a placeholder job passes only when all its operations
        // are Grid.
        if (allGuidsEmpty)
        {
            for (var index = 0; index < resolved.Length; index++)
            {
                resolved[index] = resolved[index] with { ParentOperationGuid = null };
            }
        }

        // Catalog membership is not checked here; FromJournal and CreateConfirmed require it.
        ValidatePrimitiveOperations(jobId, resolved, requireGeneratedCatalog: false);

        // The confirmed prices are copied into a new array, so later changes to the caller's list
        // do not reach the job.
        return new LayoutPrimitiveJob(jobId, debitDeltaCents, resolved)
        {
            RuntimeTuple = runtimeTuple,
            SaveFingerprint = saveFingerprint,
            PropertyCode = propertyCode,
            ContentSha256 = contentSha256,
            CatalogRevision = catalogRevision,
            LayoutRevision = layoutRevision,
            ConfirmationBinding = confirmationBinding,
            StartingBalanceCents = startingBalanceCents,
            ConfirmedPriceCents = confirmedPriceCents?.ToArray() ?? Array.Empty<long>()
        };
    }

    public static LayoutPrimitiveJob FromJournal(LayoutApplyJournal journal)
    {
        // Repeats the CreateBound rules for a stored journal and adds cross-checks. The sequence
        // must be at least 1. PlannedGuids must be distinct and in the same order as the
        // operations' GUIDs. Observed created GUIDs must be a distinct subset of the planned ones,
        // and removed GUIDs a distinct subset of the observed ones. Prices and state must also be
        // consistent.
        if (journal is null || string.IsNullOrWhiteSpace(journal.JobId) ||
            !CompleteTuple(journal.RuntimeTuple) ||
            string.IsNullOrWhiteSpace(journal.SaveFingerprint) ||
            string.IsNullOrWhiteSpace(journal.PropertyCode) ||
            string.IsNullOrWhiteSpace(journal.ContentSha256) ||
            string.IsNullOrWhiteSpace(journal.CatalogRevision) ||
            string.IsNullOrWhiteSpace(journal.LayoutRevision) ||
            string.IsNullOrWhiteSpace(journal.ConfirmationBinding) ||
            journal.DebitDeltaCents >= 0 || journal.StartingBalanceCents < 0 || journal.Sequence < 1 ||
            journal.PlannedGuids is null || journal.Operations is null ||
            journal.Operations.Count is > 256 or 0 || journal.PlannedGuids.Count != journal.Operations.Count ||
            !journal.PlannedGuids.SequenceEqual(journal.Operations.Select(static operation => operation.OperationGuid)) ||
            journal.PlannedGuids.Distinct().Count() != journal.PlannedGuids.Count ||
            journal.ObservedCreatedGuids is null || journal.RemovedCreatedGuids is null ||
            journal.ObservedCreatedGuids.Distinct().Count() != journal.ObservedCreatedGuids.Count ||
            journal.RemovedCreatedGuids.Distinct().Count() != journal.RemovedCreatedGuids.Count ||
            journal.ObservedCreatedGuids.Any(guid => !journal.PlannedGuids.Contains(guid)) ||
            journal.RemovedCreatedGuids.Any(guid => !journal.ObservedCreatedGuids.Contains(guid)) ||
            !PricesBound(journal.ConfirmedPriceCents, journal.Operations.Count, journal.DebitDeltaCents) ||
            !StateConsistent(journal))
        {
            throw new InvalidDataException("Journal is not a complete bound primitive job.");
        }

        // Rebuilds fresh operation records from the journal fields. A missing procedural footprint
        // becomes an empty array, which ValidatePrimitiveOperations then rejects for a Dependent
        // operation.
        var operations = journal.Operations.Select(static operation => new LayoutPrimitiveOperation(
                operation.OperationGuid, operation.LayoutObjectId, operation.PlacementClass, operation.ParentOperationGuid)
            {
                GameItemId = operation.GameItemId,
                GridOrSurfaceId = operation.GridOrSurfaceId,
                NativeX = operation.NativeX,
                NativeY = operation.NativeY,
                NativeRotation = operation.NativeRotation,
                RequiredConfiguration = operation.RequiredConfiguration,
                ProceduralFootprint = operation.ProceduralFootprint?.ToArray() ?? Array.Empty<LayoutProceduralFootprintTile>(),
                HostTileOwnerGuid = operation.HostTileOwnerGuid
            })
            .ToArray();
        // The catalog check is required here. Argument errors are rewrapped as
        // InvalidDataException, matching the exceptions the validator already raises for a bad
        // scope.
        try
        {
            ValidatePrimitiveOperations(journal.JobId, operations, requireGeneratedCatalog: true);
        }
        catch (ArgumentException error)
        {
            throw new InvalidDataException("Journal primitive operation scope is invalid.", error);
        }

        // PricesBound has already rejected a null price list, so ToArray here always has a list to
        // copy.
        return new LayoutPrimitiveJob(journal.JobId, journal.DebitDeltaCents, operations)
        {
            RuntimeTuple = journal.RuntimeTuple,
            SaveFingerprint = journal.SaveFingerprint,
            PropertyCode = journal.PropertyCode,
            ContentSha256 = journal.ContentSha256,
            CatalogRevision = journal.CatalogRevision,
            LayoutRevision = journal.LayoutRevision,
            ConfirmationBinding = journal.ConfirmationBinding,
            StartingBalanceCents = journal.StartingBalanceCents,
            ConfirmedPriceCents = journal.ConfirmedPriceCents.ToArray()
        };
    }

    public static LayoutPrimitiveJob CreateConfirmed(
        string jobId,
        LayoutConfirmationReceipt receipt,
        LayoutPreflightSnapshot snapshot,
        LayoutPlacementPlan reviewedPlan)
    {
        // Every precondition failure, including a total of zero, surfaces as
        // InvalidOperationException.
        if (receipt is null || snapshot is null || reviewedPlan is null ||
            !receipt.IsConfirmed || !receipt.Matches(snapshot) || !snapshot.IsHost ||
            !reviewedPlan.Succeeded || snapshot.TotalCents <= 0)
        {
            throw new InvalidOperationException("Confirmed primitive scope is invalid.");
        }

        // The reviewed plan is validated against jobId, catalog included, before any price is
        // read, so its GUIDs must already be the deterministic ones for this job.
        try
        {
            ValidatePrimitiveOperations(jobId, reviewedPlan.Operations, requireGeneratedCatalog: true);
        }
        catch (Exception error) when (error is ArgumentException or InvalidDataException)
        {
            throw new InvalidOperationException("Confirmed primitive plan is not a reviewed bound trio.", error);
        }

        // Produces one price per snapshot item, in snapshot order. CreateBound then demands that
        // the item count equals the operation count and that the prices sum to TotalCents.
        var prices = snapshot.Items.Select(item =>
        {
            if (!LayoutPreflight.TryToCents(item.Price, out var cents) || cents <= 0)
            {
                throw new InvalidOperationException("Confirmed primitive prices are unavailable.");
            }

            return cents;
        }).ToArray();

        // allowGuidPlaceholders stays false. The debit is the negated snapshot total, so a total
        // of 2500 gives a delta of -2500.
        var job = CreateBound(
            jobId,
            -snapshot.TotalCents,
            snapshot.BalanceCents,
            snapshot.RuntimeTuple,
            snapshot.SaveFingerprint,
            snapshot.PropertyCode,
            snapshot.ContentSha256,
            snapshot.CatalogRevision,
            snapshot.LayoutRevision,
            receipt.BindingHash,
            reviewedPlan.Operations,
            confirmedPriceCents: prices);
        // The snapshot must report no objects and list the same operation GUIDs and layout object
        // ids, in the same order, as the built job; any difference is treated as drift.
        if (snapshot.ObjectCount != 0 ||
            !snapshot.OrderedOperationGuids.SequenceEqual(job.Operations.Select(static operation => operation.OperationGuid)) ||
            !snapshot.OrderedLayoutObjectIds.SequenceEqual(job.Operations.Select(static operation => operation.LayoutObjectId)))
        {
            throw new InvalidOperationException("Confirmed primitive plan drifted from preflight.");
        }

        return job;
    }

    /// <summary>
    /// Produces a first journal entry, with sequence 1 and no removed GUIDs. A false debitApplied
    /// is recorded as NotObserved, the debit outcome StateConsistent requires of Journaled.
    /// </summary>
    public static LayoutApplyJournal ToJournal(
        LayoutPrimitiveJob job,
        LayoutApplyState state,
        bool debitApplied,
        bool refundApplied,
        IReadOnlyList<Guid>? observed = null,
        string? failureCode = null)
    {
        // The state is stored as given, without checking it against the debit and refund flags;
        // FromJournal applies that check through StateConsistent when a journal is read back.
        return new LayoutApplyJournal
        {
            JobId = job.JobId,
            RuntimeTuple = job.RuntimeTuple,
            SaveFingerprint = job.SaveFingerprint,
            PropertyCode = job.PropertyCode,
            State = state,
            ContentSha256 = job.ContentSha256,
            CatalogRevision = job.CatalogRevision,
            LayoutRevision = job.LayoutRevision,
            DebitDeltaCents = job.DebitDeltaCents,
            StartingBalanceCents = job.StartingBalanceCents,
            ConfirmationBinding = job.ConfirmationBinding,
            ConfirmedPriceCents = job.ConfirmedPriceCents.ToArray(),
            DebitOutcome = debitApplied
                ? LayoutDebitOutcome.Applied
                : LayoutDebitOutcome.NotObserved,
            DebitApplied = debitApplied,
            RefundApplied = refundApplied,
            RefundOutcome = refundApplied
                ? LayoutRefundOutcome.Applied
                : LayoutRefundOutcome.NotAttempted,
            PlannedGuids = job.Operations.Select(static operation => operation.OperationGuid).ToArray(),
            ObservedCreatedGuids = observed ?? Array.Empty<Guid>(),
            Operations = job.Operations.Select(static operation => new LayoutJournalOperation(
                    operation.OperationGuid,
                    operation.LayoutObjectId,
                    operation.GameItemId,
                    operation.PlacementClass,
                    operation.ParentOperationGuid,
                    operation.GridOrSurfaceId,
                    operation.NativeX,
                    operation.NativeY,
                    operation.NativeRotation,
                    operation.RequiredConfiguration,
                    operation.ProceduralFootprint.ToArray(),
                    operation.HostTileOwnerGuid))
                .ToArray(),
            FailureCode = LayoutFailureCode.Sanitize(failureCode),
            Sequence = 1
        };
    }

    /// <summary>
    /// Holds the scope rules shared by the factories. Each operation needs a non-blank object id,
    /// game item id and configuration. Grid operations need a surface id and no parent. Dependent
    /// operations need a parent, a parseable host tile owner GUID and a valid footprint. GUIDs must
    /// be distinct and deterministic for their position.
    /// </summary>
    private static void ValidatePrimitiveOperations(
        string jobId,
        IReadOnlyList<LayoutPrimitiveOperation> operations,
        bool requireGeneratedCatalog)
    {
        if (operations is null)
        {
            throw new ArgumentException("Primitive operations are required.");
        }

        ValidatePrimitiveOperationCount(operations.Count);

        if (operations.Any(static operation => operation is null))
        {
            throw new ArgumentException("Primitive operation identity is incomplete.");
        }

        if (operations.Any(static operation =>
                string.IsNullOrWhiteSpace(operation.LayoutObjectId) ||
                string.IsNullOrWhiteSpace(operation.GameItemId) ||
                string.IsNullOrWhiteSpace(operation.RequiredConfiguration)) ||
            operations.Any(static operation => operation.PlacementClass is not (
                LayoutPlacementClass.Grid or LayoutPlacementClass.Dependent)) ||
            operations.Any(static operation =>
                operation.PlacementClass == LayoutPlacementClass.Grid &&
                (operation.ParentOperationGuid is not null || string.IsNullOrWhiteSpace(operation.GridOrSurfaceId))) ||
            operations.Any(static operation =>
                operation.PlacementClass == LayoutPlacementClass.Dependent &&
                (operation.ParentOperationGuid is null || !Guid.TryParse(operation.HostTileOwnerGuid, out _) ||
                 !HasValidProceduralFootprint(operation.ProceduralFootprint))) ||
            operations.Select(static operation => operation.OperationGuid).Distinct().Count() != operations.Count ||
            operations.Where((operation, index) =>
                    operation.OperationGuid != DeterministicOperationGuid.Create(jobId, operation.LayoutObjectId, index))
                .Any())
        {
            throw new InvalidDataException("Journal primitive operation scope is invalid.");
        }

        // A Dependent operation's parent must be a Grid operation that appears earlier in the
        // list. Parents therefore always precede their dependents, and a dependent cannot hang off
        // another dependent.
        for (var index = 0; index < operations.Count; index++)
        {
            var operation = operations[index];
            if (operation.PlacementClass == LayoutPlacementClass.Dependent &&
                !operations.Take(index).Any(parent =>
                    operation.ParentOperationGuid is { } parentGuid &&
                    parent.OperationGuid == parentGuid &&
                    parent.PlacementClass == LayoutPlacementClass.Grid))
            {
                throw new InvalidDataException("Journal primitive operation scope is invalid.");
            }
        }

        // Each operation must match a catalog row exactly on object id and game item id, and on
        // placement class by enum name, ignoring case.
        if (requireGeneratedCatalog)
        {
            if (operations.Any(static operation =>
                    !GeneratedLayoutApplyCatalog.PhysicalObjects.Any(row =>
                        string.Equals(row.LayoutObjectId, operation.LayoutObjectId, StringComparison.Ordinal) &&
                        string.Equals(row.GameItemId, operation.GameItemId, StringComparison.Ordinal) &&
                        string.Equals(row.PlacementClass, operation.PlacementClass.ToString(), StringComparison.OrdinalIgnoreCase))))
            {
                throw new InvalidDataException("Journal primitive operation scope is invalid.");
            }
        }
    }

    /// <summary>
    /// Allows 1 to 256 operations; 0 and, for example, 257 throw with different codes.
    /// </summary>
    private static void ValidatePrimitiveOperationCount(int count)
    {
        if (count == 0)
        {
            throw new ArgumentException("PRIMITIVE_SCOPE_INVALID");
        }

        if (count > 256)
        {
            throw new ArgumentException("PRIMITIVE_SCOPE_TOO_LARGE");
        }
    }

    /// <summary>
    /// Requires at least one tile, no null tile, non-negative indexes and no repeated index. For
    /// example, [0, 2, 5] passes, while [0, 0] and [-1] fail.
    /// </summary>
    private static bool HasValidProceduralFootprint(IReadOnlyList<LayoutProceduralFootprintTile>? footprint)
    {
        return footprint is { Count: > 0 } &&
               footprint.All(static tile => tile is not null && tile.TileIndex >= 0) &&
               footprint.Select(static tile => tile.TileIndex).Distinct().Count() == footprint.Count;
    }

    /// <summary>
    /// Recorded prices must be present; when non-empty there is one positive price per operation
    /// and they sum to the debit amount.
    /// </summary>
    private static bool PricesBound(IReadOnlyList<long>? prices, int count, long debitDeltaCents)
    {
        // A null list is not bound, but an empty list is, which lets journals without recorded
        // prices load.
        if (prices is null)
        {
            return false;
        }

        if (prices.Count == 0)
        {
            return true;
        }

        // The sum and the negation are both checked, so an overflow counts as unbound instead of
        // throwing.
        try
        {
            return prices.Count == count && prices.All(static cents => cents > 0) &&
                   prices.Sum() == checked(-debitDeltaCents);
        }
        catch (OverflowException)
        {
            return false;
        }
    }

    /// <summary>
    /// All seven version strings of the runtime tuple must be non-blank.
    /// </summary>
    private static bool CompleteTuple(LayoutApplyRuntimeTuple? tuple)
    {
        return tuple is not null && new[]
        {
            tuple.GameVersion,
            tuple.MelonLoaderVersion,
            tuple.S1ApiVersion,
            tuple.SideloadVersion,
            tuple.CoreModVersion,
            tuple.PhoneModVersion,
            tuple.SpikeVersion
        }.All(static value => !string.IsNullOrWhiteSpace(value));
    }

    /// <summary>
    /// Ties the journal's state to its debit and refund record. Example: a starting balance of 5000
    /// and a delta of -1500 require PostDebitBalanceCents 3500 when debited. A refund with
    /// PreRefundBalanceCents 3200 must end at 4700, and one without it must end back at 5000.
    /// </summary>
    private static bool StateConsistent(LayoutApplyJournal journal)
    {
        // Counts as debited only when the flag is set and the outcome is Applied; either one alone
        // is not enough for states past Journaled.
        var debited = journal.DebitApplied && journal.DebitOutcome == LayoutDebitOutcome.Applied;
        var debitBalance = journal.PostDebitBalanceCents == checked(journal.StartingBalanceCents + journal.DebitDeltaCents);
        LayoutRefundOutcome effectiveRefund;
        try
        {
            // Any failure while working out the effective refund outcome makes the journal
            // inconsistent rather than throwing.
            effectiveRefund = LayoutRefundState.Effective(journal);
        }
        catch
        {
            return false;
        }

        var refundBalance = journal.PreRefundBalanceCents is null
            ? journal.PostRefundBalanceCents == journal.StartingBalanceCents
            : journal.PostRefundBalanceCents == checked(journal.PreRefundBalanceCents.Value - journal.DebitDeltaCents);
        if (journal.DebitApplied && !debitBalance)
        {
            return false;
        }

        // Without a debit there can be no post-debit balance.
        if (!journal.DebitApplied && journal.PostDebitBalanceCents is not null)
        {
            return false;
        }

        if (journal.RefundApplied &&
            (effectiveRefund != LayoutRefundOutcome.Applied || !debited || !refundBalance))
        {
            return false;
        }

        // An issued but pending refund must follow a debit, with its pre-refund balance recorded
        // and no post-refund balance yet.
        if (effectiveRefund == LayoutRefundOutcome.IssuedPending &&
            (!debited || journal.PreRefundBalanceCents is null || journal.PostRefundBalanceCents is not null))
        {
            return false;
        }

        // Refund balances may appear before the refund is applied only while rolling back or in
        // recovery.
        var refundBalancesWithoutRefund = !journal.RefundApplied &&
            (journal.PreRefundBalanceCents is not null || journal.PostRefundBalanceCents is not null);
        if (refundBalancesWithoutRefund &&
            journal.State is not (LayoutApplyState.RollingBack or LayoutApplyState.RecoveryRequired))
        {
            return false;
        }

        // An applied refund records both balances or neither.
        if (journal.RefundApplied &&
            (journal.PreRefundBalanceCents is not null) != (journal.PostRefundBalanceCents is not null))
        {
            return false;
        }

        // Journaled and Cancelled demand no debit, no refund and no created GUIDs, and differ only
        // in debit outcome. RolledBack requires every observed GUID to be removed. Succeeded
        // requires every planned GUID observed and none removed. RecoveryRequired accepts either a
        // debited journal or a clean Journaled-like one. Any other state value fails.
        return journal.State switch
        {
            LayoutApplyState.Journaled =>
                !journal.DebitApplied && !journal.RefundApplied &&
                journal.DebitOutcome == LayoutDebitOutcome.NotObserved && journal.ObservedCreatedGuids.Count == 0 &&
                journal.RemovedCreatedGuids.Count == 0,
            LayoutApplyState.Debited => debited,
            LayoutApplyState.Placing => debited,
            LayoutApplyState.Verifying => debited,
            LayoutApplyState.Saving => debited,
            LayoutApplyState.RollingBack => debited,
            LayoutApplyState.RolledBack =>
                debited && journal.RefundApplied &&
                journal.RemovedCreatedGuids.Count == journal.ObservedCreatedGuids.Count,
            LayoutApplyState.Succeeded =>
                debited && !journal.RefundApplied && journal.ObservedCreatedGuids.Count == journal.PlannedGuids.Count &&
                journal.RemovedCreatedGuids.Count == 0,
            LayoutApplyState.Cancelled =>
                !journal.DebitApplied && !journal.RefundApplied &&
                journal.DebitOutcome == LayoutDebitOutcome.NoDebitCertain && journal.ObservedCreatedGuids.Count == 0 &&
                journal.RemovedCreatedGuids.Count == 0,
            LayoutApplyState.RecoveryRequired =>
                debited || (!journal.DebitApplied && !journal.RefundApplied &&
                    journal.DebitOutcome == LayoutDebitOutcome.NotObserved && journal.ObservedCreatedGuids.Count == 0 &&
                    journal.RemovedCreatedGuids.Count == 0),
            _ => false
        };
    }
}
