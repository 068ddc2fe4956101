/*
 * Fixes one reviewed layout job for the motel property: three 2x2 grid items at set cells on a
 * single grid, with the catalog entries they need. The planner turns that scope into operations,
 * and the later checks compare incoming scopes, jobs and journals to it index by index. Journals
 * are first projected into a job and then run through the job check. Before applying, the
 * revalidation facts built from live prices and balance must still match what the job confirmed.
 * Balance helpers sort an observed balance as unchanged, as the expected post-debit or post-refund
 * value, or unknown, and decide whether a recovery balance fits the journal's debit and refund
 * state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraveVan.PhoneTile.Layouts.Engine;
using DraveVan.PhoneTile.Layouts.Targeting;

public static class GateBReviewedPrimitive
{
    /// <summary>
    /// Compared ordinally, so case-sensitively, in the scope and job checks.
    /// </summary>
    private const string MotelPropertyCode = "motelroom";
    /// <summary>
    /// All three targets sit on this one grid; the generated-geometry lookup compares it ignoring
    /// case.
    /// </summary>
    private const string MotelGridGuid = "efc3aaed-d40e-4075-8fc5-79664c851628";

    /// <summary>
    /// Order matters: jobs, journals, item facts and confirmed prices are matched by position, and
    /// each operation GUID is derived from its index here.
    /// </summary>
    private static readonly ReviewedPrimitiveTarget[] MotelTargets =
    [
        Target("plastic_pot", "plasticpot", 5, 6,
            "gateb-motel-v1:plastic_pot:2x2:fixed:blocks"),
        Target("pot", "airpot", 5, 3,
            "gateb-motel-v1:pot:2x2:fixed:blocks"),
        Target("mushroom_bed", "mushroombed", 5, 0,
            "gateb-motel-v1:mushroom_bed:2x2:fixed:blocks")
    ];
    private static readonly LayoutRuntimeCatalogItem[] RequiredCatalog =
    [
        new("plasticpot", LayoutPlacementClass.Grid),
        new("airpot", LayoutPlacementClass.Grid),
        new("mushroombed", LayoutPlacementClass.Grid)
    ];

    /// <summary>
    /// Static initializers run in textual order, so this must stay below MotelTargets, which it
    /// reads while being built.
    /// </summary>
    public static ReviewedPrimitivePlacementScope MotelScope { get; } =
        HhlV1Canonical.NormalizeCapturedScope(ReviewedPrimitivePlacementScope.Create(
            MotelPropertyCode,
            System.Array.AsReadOnly(MotelTargets)));

    public static IReadOnlyList<LayoutRuntimeCatalogItem> RequiredRuntimeCatalog { get; } =
        System.Array.AsReadOnly(RequiredCatalog);

    public static IReadOnlyList<LayoutPlannedOperation>
        CreatePlannedOperations(string jobId)
    {
        // Fails hard rather than returning a partial list: the plan's failure code becomes the
        // exception message.
        LayoutPlacementPlan plan =
            LayoutPlacementPlanner.Plan(jobId, RequiredRuntimeCatalog, MotelScope);
        if (!plan.Succeeded)
        {
            throw new InvalidOperationException(plan.FailureCode);
        }

        // Copies each planned operation field by field, including the optional parent, host owner
        // and procedural footprint, into the public operation type.
        return plan.Operations.Select(operation => new LayoutPlannedOperation(
            operation.OperationGuid,
            operation.LayoutObjectId,
            operation.GameItemId,
            operation.PlacementClass,
            operation.GridOrSurfaceId,
            operation.NativeX,
            operation.NativeY,
            operation.NativeRotation)
        {
            RequiredConfiguration = operation.RequiredConfiguration,
            ParentOperationGuid = operation.ParentOperationGuid,
            HostTileOwnerGuid = operation.HostTileOwnerGuid,
            ProceduralFootprint = operation.ProceduralFootprint
        }).ToArray();
    }

    /// <summary>
    /// Classifies an observed balance against a baseline. Example: baseline 10000, delta -2500
    /// gives Expected for 7500, Before for 10000 and Unknown for 8000; a missing reading is always
    /// Unknown.
    /// </summary>
    public static LayoutEffectObservation ClassifyBalanceObservation(
        long? baselineCents,
        long  expectedDeltaCents,
        long? observedCents)
    {
        if (baselineCents is null || observedCents is null)
        {
            return LayoutEffectObservation.Unknown;
        }
        // Checked before the delta, so a zero delta yields Before, never Expected.
        if (observedCents == baselineCents)
        {
            return LayoutEffectObservation.Before;
        }
        try
        {
            // A sum beyond the long range cannot be a real balance, so it maps to Unknown rather
            // than throwing.
            long expected = checked(baselineCents.Value + expectedDeltaCents);
            return observedCents == expected
                ? LayoutEffectObservation.Expected
                : LayoutEffectObservation.Unknown;
        }
        catch (OverflowException)
        {
            return LayoutEffectObservation.Unknown;
        }
    }

    /// <summary>
    /// Refund case: the debit delta is flipped to a positive amount and added back. Example: debit
    /// -2500, baseline 7500 gives Expected for 10000. A zero, positive or unnegatable debit is
    /// Unknown.
    /// </summary>
    public static LayoutEffectObservation ClassifyRefundBalanceObservation(
        long? baselineCents,
        long debitDeltaCents,
        long? observedCents)
    {
        return TryGetDebitAmountCents(debitDeltaCents, out long amountCents)
            ? ClassifyBalanceObservation(baselineCents, amountCents, observedCents)
            : LayoutEffectObservation.Unknown;
    }

    public static bool TryGetDebitAmountCents(
        long debitDeltaCents,
        out long amountCents)
    {
        amountCents = 0;
        // Only a strictly negative delta is a debit; long.MinValue is excluded because its
        // negation does not fit in a long.
        if (debitDeltaCents >= 0 || debitDeltaCents == long.MinValue)
        {
            return false;
        }

        amountCents = -debitDeltaCents;
        return true;
    }

    /// <summary>
    /// Decides whether a balance read during recovery is consistent with what the journal records;
    /// the out value holds the cents whenever the conversion succeeded.
    /// </summary>
    public static bool TryAcceptRecoveryBalance(
        LayoutApplyJournal journal,
        float              observedBalance,
        out long           observedCents)
    {
        observedCents = 0;
        // A missing journal, a balance that cannot be converted to cents, or a negative balance is
        // rejected before any journal state is read.
        if (journal is null
            || !LayoutPreflight.TryToCents(observedBalance, out observedCents)
            || observedCents < 0)
        {
            return false;
        }
        LayoutRefundOutcome refund;
        try
        {
            refund = LayoutRefundState.Effective(journal);
        }
        catch
        {
            // Mixed terminal and non-terminal refund facts are fail-closed.
            return false;
        }
        // Once a refund is applied, only the recorded post-refund balance is accepted.
        if (refund == LayoutRefundOutcome.Applied)
        {
            return journal.PostRefundBalanceCents is { } applied
                   && observedCents == applied;
        }
        // An issued refund may not have landed yet, so both the pre-refund balance and that
        // balance plus the debit amount are accepted. Example: pre-refund 7500, delta -2500
        // accepts 7500 or 10000.
        if (refund == LayoutRefundOutcome.IssuedPending)
        {
            if (journal.PreRefundBalanceCents is not { } preRefund)
            {
                return false;
            }
            long refunded;
            try
            {
                // Subtracting the negative delta adds the debit amount back.
                refunded = checked(preRefund - journal.DebitDeltaCents);
            }
            catch (OverflowException)
            {
                return false;
            }
            return observedCents == preRefund || observedCents == refunded;
        }
        // With the debit already applied and no refund applied or pending, any non-negative
        // balance is accepted.
        if (journal.DebitApplied)
        {
            return true;
        }

        // Otherwise only two states remain: a journaled job whose debit was not observed, or a
        // recovery with no debit seen and no refund facts of any kind.
        bool journaledNotObserved =
            journal.State == LayoutApplyState.Journaled &&
            journal.DebitOutcome == LayoutDebitOutcome.NotObserved;
        bool recoveryNotObserved =
            journal.State == LayoutApplyState.RecoveryRequired &&
            journal.DebitOutcome == LayoutDebitOutcome.NotObserved &&
            !journal.RefundApplied &&
            journal.RefundOutcome == LayoutRefundOutcome.NotRequired &&
            journal.PreRefundBalanceCents is null &&
            journal.PostRefundBalanceCents is null;
        if (!journaledNotObserved && !recoveryNotObserved)
        {
            return false;
        }
        try
        {
            // The debit may or may not have landed, so both outcomes are accepted. Example: start
            // 10000, delta -2500 accepts 10000 or 7500.
            return observedCents == journal.StartingBalanceCents
                   || observedCents == checked(
                       journal.StartingBalanceCents + journal.DebitDeltaCents);
        }
        catch (OverflowException)
        {
            return false;
        }
    }

    /// <summary>
    /// True only for a scope with the motel property code and targets equal, position by position,
    /// to the fixed ones, and only when the fixed targets also fit the generated grid and catalog
    /// data.
    /// </summary>
    public static bool IsExactMotelScope(
        ReviewedPrimitivePlacementScope scope)
    {
        if (scope is null
            || !string.Equals(
                scope.PropertyCode,
                MotelPropertyCode,
                StringComparison.Ordinal))
        {
            return false;
        }
        if (scope.Targets is null
            || scope.Targets.Count != MotelTargets.Length)
        {
            return false;
        }
        for (int index = 0; index < MotelScope.Targets.Count; index++)
        {
            var expected = MotelScope.Targets[index];
            var actual = scope.Targets[index];
            // Uses the target type's own inequality operator, so every compared field must agree.
            if (actual is null || actual != expected)
            {
                return false;
            }
        }
        // Geometry is checked on the fixed scope; the caller's targets already equal it at this
        // point.
        return HasGeneratedGeometry(MotelScope)
               && HasCatalogGeometry(MotelScope);
    }

    /// <summary>
    /// A job must have a non-blank id, a negative debit, the motel property code and exactly one
    /// operation per target, in target order.
    /// </summary>
    public static bool MatchesExactMotelJob(LayoutPrimitiveJob job)
    {
        if (job is null
            || string.IsNullOrWhiteSpace(job.JobId)
            || job.DebitDeltaCents >= 0
            || !string.Equals(
                job.PropertyCode,
                MotelPropertyCode,
                StringComparison.Ordinal)
            || job.Operations is null
            || job.Operations.Count != MotelScope.Targets.Count)
        {
            return false;
        }
        for (int index = 0; index < MotelScope.Targets.Count; index++)
        {
            ReviewedPrimitiveTarget target = MotelScope.Targets[index];
            LayoutPrimitiveOperation operation = job.Operations[index];
            // Each operation GUID must be the deterministic one for this job id, object id and
            // index, so reordered or foreign operations fail.
            if (operation is not null
                && operation.OperationGuid ==
                   DeterministicOperationGuid.Create(
                       job.JobId,
                       target.LayoutObjectId,
                       index)
                && operation.LayoutObjectId == target.LayoutObjectId
                && operation.GameItemId == target.GameItemId
                && operation.PlacementClass == LayoutPlacementClass.Grid
                && operation.ParentOperationGuid is null
                && operation.GridOrSurfaceId == target.GridId
                && operation.NativeX == target.NativeX
                && operation.NativeY == target.NativeY
                && operation.NativeRotation == target.NativeRotation
                && operation.RequiredConfiguration
                   == target.RequiredConfiguration)
            {
                continue;
            }
            // The first mismatching operation rejects the whole job.
            return false;
        }
        return true;
    }

    public static bool MatchesExactMotelJournal(LayoutApplyJournal journal)
    {
        // Counted before projection so a wrong-sized journal is rejected without building
        // anything.
        if (journal is null
            || journal.Operations is null
            || journal.Operations.Count != MotelTargets.Length)
        {
            return false;
        }
        // Rebuilds each journal operation as a job operation so the job check can be reused
        // unchanged.
        LayoutPrimitiveOperation[] operations =
            journal.Operations.Select(operation => new LayoutPrimitiveOperation(
                    operation.OperationGuid,
                    operation.LayoutObjectId,
                    operation.PlacementClass,
                    operation.ParentOperationGuid)
            {
                GameItemId = operation.GameItemId,
                GridOrSurfaceId = operation.GridOrSurfaceId,
                NativeX = operation.NativeX,
                NativeY = operation.NativeY,
                NativeRotation = operation.NativeRotation,
                RequiredConfiguration = operation.RequiredConfiguration
            }).ToArray();
        // The journal's job id, debit delta and property code stand in for the job's, so the same
        // GUID, debit-sign and property rules apply.
        return MatchesExactMotelJob(new LayoutPrimitiveJob(
            journal.JobId,
            journal.DebitDeltaCents,
            operations)
        {
            PropertyCode = journal.PropertyCode
        });
    }

    /// <summary>
    /// Pairs each fixed target with the price at the same index and copies the job's binding
    /// fields; the host flag is always set.
    /// </summary>
    public static GateBRevalidationFacts CreateFacts(
        LayoutPrimitiveJob job,
        IReadOnlyList<float> prices,
        float observedBalance)
    {
        // A wrong-sized price list throws instead of producing facts that would later fail
        // validation.
        if (job is null
            || prices is null
            || prices.Count != MotelTargets.Length)
        {
            throw new ArgumentException(
                "Exact Gate B revalidation facts are required.");
        }
        return new GateBRevalidationFacts(
            job.RuntimeTuple,
            IsHost: true,
            job.SaveFingerprint,
            job.PropertyCode,
            job.ContentSha256,
            job.CatalogRevision,
            job.LayoutRevision,
            job.ConfirmationBinding,
            MotelTargets.Select((target, index) => new GateBLiveItemFact(
                target.LayoutObjectId,
                target.GameItemId,
                LayoutPlacementClass.Grid,
                prices[index])).ToArray(),
            observedBalance);
    }

    /// <summary>
    /// Checks run in a fixed order, so the first drift found decides the failure code: scope,
    /// binding, balance, item identity, then price.
    /// </summary>
    public static bool TryValidateRevalidation(LayoutPrimitiveJob job,
        GateBRevalidationFacts facts, out string? failureCode)
    {
        failureCode = null;
        if (job is null || facts is null)
        {
            failureCode = "REVALIDATION_SCOPE_DRIFT";
            return false;
        }
        // Any mismatch in host status, runtime tuple or the ordinal binding strings counts as
        // binding drift.
        if (!facts.IsHost
            || facts.RuntimeTuple != job.RuntimeTuple
            || !string.Equals(
                facts.SaveFingerprint,
                job.SaveFingerprint,
                StringComparison.Ordinal)
            || !string.Equals(
                facts.PropertyCode,
                job.PropertyCode,
                StringComparison.Ordinal)
            || !string.Equals(
                facts.ContentSha256,
                job.ContentSha256,
                StringComparison.Ordinal)
            || !string.Equals(
                facts.CatalogRevision,
                job.CatalogRevision,
                StringComparison.Ordinal)
            || !string.Equals(
                facts.LayoutRevision,
                job.LayoutRevision,
                StringComparison.Ordinal)
            || !string.Equals(
                facts.ConfirmationBinding,
                job.ConfirmationBinding,
                StringComparison.Ordinal))
        {
            failureCode = "REVALIDATION_BINDING_DRIFT";
            return false;
        }
        if (!LayoutPreflight.TryToCents(
                facts.ObservedBalance,
                out long observedBalanceCents))
        {
            failureCode = "REVALIDATION_BALANCE_UNAVAILABLE";
            return false;
        }
        // The live balance must still equal the balance the job started from, to the cent.
        if (observedBalanceCents != job.StartingBalanceCents)
        {
            failureCode = "REVALIDATION_BALANCE_DRIFT";
            return false;
        }
        if (facts.Items is null
            || facts.Items.Count != MotelTargets.Length)
        {
            failureCode = "REVALIDATION_CATALOG_DRIFT";
            return false;
        }
        if (job.ConfirmedPriceCents is null
            || job.ConfirmedPriceCents.Count != MotelTargets.Length)
        {
            failureCode = "REVALIDATION_PRICE_DRIFT";
            return false;
        }
        // Running total of the confirmed item prices, checked for overflow as it grows.
        long expectedDebit = 0;
        for (int index = 0; index < MotelTargets.Length; index++)
        {
            ReviewedPrimitiveTarget target = MotelTargets[index];
            GateBLiveItemFact fact = facts.Items[index];
            if (fact is null
                || fact.LayoutObjectId != target.LayoutObjectId
                || fact.GameItemId != target.GameItemId
                || fact.PlacementClass != LayoutPlacementClass.Grid)
            {
                failureCode = "REVALIDATION_CATALOG_DRIFT";
                return false;
            }
            // Free or negative items, and prices that cannot be converted, are reported as
            // unavailable rather than drifted.
            if (!LayoutPreflight.TryToCents(fact.Price, out long cents)
                || cents <= 0)
            {
                failureCode = "REVALIDATION_PRICE_UNAVAILABLE";
                return false;
            }
            if (cents != job.ConfirmedPriceCents[index])
            {
                failureCode = "REVALIDATION_PRICE_DRIFT";
                return false;
            }
            try
            {
                expectedDebit = checked(expectedDebit + cents);
            }
            catch (OverflowException)
            {
                failureCode = "REVALIDATION_PRICE_UNAVAILABLE";
                return false;
            }
        }
        // The debit must equal the negated sum. Example: cents 1250, 800 and 3000 total 5050, so
        // the job's DebitDeltaCents must be -5050.
        if (job.DebitDeltaCents != -expectedDebit)
        {
            failureCode = "REVALIDATION_PRICE_DRIFT";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Builds a target on the motel grid with rotation 0; the initializer sets GridId and puts the
    /// bare object id in LayoutObjectId.
    /// </summary>
    private static ReviewedPrimitiveTarget Target(
        string layoutObjectId,
        string gameItemId,
        int nativeX,
        int nativeY,
        string configuration)
    {
        return new ReviewedPrimitiveTarget(
            "gateb-grid-" + layoutObjectId, gameItemId,
            LayoutPlacementClass.Grid, null, nativeX, nativeY, 0, configuration)
        {
            GridId = MotelGridGuid,
            LayoutObjectId = layoutObjectId
        };
    }

    /// <summary>
    /// Each target needs a grid in the generated data for the scope's property whose GUID matches
    /// ignoring case, with a placeable cell at the target's coordinates and an entry for its
    /// rotation.
    /// </summary>
    private static bool HasGeneratedGeometry(
        ReviewedPrimitivePlacementScope scope)
    {
        return scope.Targets.All(target =>
            GeneratedLayoutApplyProperties.Properties
                .Where(property => property.PropertyCode == scope.PropertyCode)
                .SelectMany(property => property.Floors)
                .SelectMany(floor => floor.Grids)
                .Any(grid => grid.GridGuid.Equals(
                        target.GridId, StringComparison.OrdinalIgnoreCase)
                    && grid.PlaceableCells.Any(cell =>
                        cell.NativeX == target.NativeX
                        && cell.NativeY == target.NativeY)
                    && grid.RotationByNativeDegrees.Any(rotation =>
                        rotation.NativeDegrees == target.NativeRotation)));
    }

    /// <summary>
    /// Each target needs a catalog object with the same ids that is 2x2, cannot rotate and blocks
    /// placement, the shape its configuration string names.
    /// </summary>
    private static bool HasCatalogGeometry(
        ReviewedPrimitivePlacementScope scope)
    {
        return scope.Targets.All(target =>
            GeneratedLayoutApplyCatalog.PhysicalObjects.Any(item =>
                item.LayoutObjectId == target.LayoutObjectId
                && item.GameItemId == target.GameItemId
                && item.Width == 2
                && item.Height == 2
                && !item.CanRotate
                && item.BlocksPlacement));
    }
}

/// <summary>
/// One live catalog reading; the price stays a float until revalidation converts it to cents.
/// </summary>
public sealed record GateBLiveItemFact(
    string LayoutObjectId,
    string GameItemId,
    LayoutPlacementClass PlacementClass,
    float Price);

/// <summary>
/// A snapshot of live state compared against a job during revalidation; Items must follow the fixed
/// target order.
/// </summary>
public sealed record GateBRevalidationFacts(
    LayoutApplyRuntimeTuple RuntimeTuple,
    bool IsHost,
    string SaveFingerprint,
    string PropertyCode,
    string ContentSha256,
    string CatalogRevision,
    string LayoutRevision,
    string ConfirmationBinding,
    IReadOnlyList<GateBLiveItemFact> Items,
    float ObservedBalance);
