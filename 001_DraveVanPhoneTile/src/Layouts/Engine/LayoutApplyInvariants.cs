/*
 * Checks a layout primitive job against fresh game state before it is applied, returning either a
 * failure code or the admitted total and snapshot. Preflight wraps LayoutPreflight.Run, and
 * ValidateConfirmed rebuilds a preflight request from the job through RequestFor and runs
 * Preflight on it. It then checks the debit and confirmed prices, each operation's catalog row,
 * and the confirmation binding hash, in that order. The first failing check decides the returned
 * code.
 */
namespace DraveVan.PhoneTile.Layouts.Engine;

public static class LayoutApplyInvariants
{
    public static LayoutApplyInvariantsResult Preflight(
        ILayoutGameRuntime runtime,
        LayoutPreflightRequest request)
    {
        LayoutPreflightResult result = LayoutPreflight.Run(runtime, request);
        // On failure only the code is carried forward, with zero cents and no snapshot.
        if (!result.Succeeded) return Failed(result.FailureCode);
        return new LayoutApplyInvariantsResult(null, result.Snapshot.TotalCents, result.Snapshot);
    }

    public static LayoutApplyInvariantsResult ValidateConfirmed(
        ILayoutGameRuntime runtime,
        LayoutPrimitiveJob job,
        string presentedBindingHash)
    {
        // A null job, missing operations, an empty list or any null entry is rejected before the
        // size limit is checked.
        if (job is null || job.Operations is null || job.Operations.Count == 0 ||
            job.Operations.Any(operation => operation is null))
        {
            return Failed("PRIMITIVE_SCOPE_INVALID");
        }
        if (job.Operations.Count > 256)
        {
            return Failed("PRIMITIVE_SCOPE_TOO_LARGE");
        }

        LayoutPreflightRequest request = RequestFor(job);
        LayoutApplyInvariantsResult preflight = Preflight(runtime, request);
        // A rejected preflight result is returned as is, so its failure code reaches the caller
        // unchanged.
        if (!preflight.Admitted) return preflight;
        LayoutPreflightSnapshot snapshot = preflight.Snapshot!;
        // Example: a snapshot total of 1500 needs a debit delta of -1500 and one positive price
        // per operation, such as [1000, 500], summing to exactly 1500.
        if (job.DebitDeltaCents != -snapshot.TotalCents ||
            job.ConfirmedPriceCents is null ||
            job.ConfirmedPriceCents.Count != job.Operations.Count ||
            job.ConfirmedPriceCents.Any(cents => cents <= 0) ||
            !HasExactConfirmedPriceSum(job.ConfirmedPriceCents, snapshot.TotalCents))
        {
            return Failed("DEBIT_SUM_MISMATCH");
        }
        foreach (LayoutPrimitiveOperation operation in job.Operations)
        {
            GeneratedLayoutApplyObjectDefinition definition =
                GeneratedLayoutApplyCatalog.PhysicalObjects.FirstOrDefault(row =>
                    string.Equals(row.LayoutObjectId, operation.LayoutObjectId, StringComparison.Ordinal) &&
                    string.Equals(row.GameItemId, operation.GameItemId, StringComparison.Ordinal));
            // Ids must match the catalog row exactly, but the placement class matches its string
            // form ignoring case.
            if (definition is null ||
                String.IsNullOrWhiteSpace(definition.GameItemId) ||
                !string.Equals(definition.PlacementClass, operation.PlacementClass.ToString(),
                    StringComparison.OrdinalIgnoreCase))
            {
                return Failed("CATALOG_INCOMPATIBLE");
            }
        }
        // The hash is recomputed from the fresh snapshot, and both the presented hash and the one
        // stored on the job must equal it.
        string current = LayoutConfirmationReceipt.Create(snapshot).BindingHash;
        if (!string.Equals(presentedBindingHash, current, StringComparison.Ordinal) ||
            !string.Equals(job.ConfirmationBinding, current, StringComparison.Ordinal))
        {
            return Failed("REVALIDATION_BINDING_DRIFT");
        }
        return new LayoutApplyInvariantsResult(null, snapshot.TotalCents, snapshot);
    }

    private static LayoutPreflightRequest RequestFor(LayoutPrimitiveJob job) =>
        new LayoutPreflightRequest(
            job.RuntimeTuple,
            job.SaveFingerprint,
            job.PropertyCode,
            job.CatalogRevision,
            job.LayoutRevision,
            job.ContentSha256,
            job.Operations.Select(operation => new LayoutPlannedOperation(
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
            }).ToArray(),
            1L);

    /// <summary>
    /// Failures carry zero cents and a null snapshot.
    /// </summary>
    private static LayoutApplyInvariantsResult Failed(string code) =>
        new LayoutApplyInvariantsResult(code, 0L, null);

    private static bool HasExactConfirmedPriceSum(IReadOnlyList<long> prices, long total)
    {
        try
        {
            long sum = 0L;
            foreach (long cents in prices)
            {
                // Checked addition throws on overflow instead of wrapping, so huge prices whose
                // sum would wrap cannot match the total.
                sum = checked(sum + cents);
            }
            return sum == total;
        }
        catch (OverflowException)
        {
            return false;
        }
    }
}
