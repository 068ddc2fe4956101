/*
 * Checks a planned layout apply against the live game before anything is placed, and on success
 * freezes what it observed into a snapshot. Run checks in a fixed order: runtime tuple, fixed
 * revisions, support policy, host role, save fingerprint, journal, property state, catalog and
 * live items, then each operation's placement and price, and finally the bank balance. It returns
 * the first failure code it meets. Every runtime read is wrapped so that an exception becomes a
 * failure code instead of escaping. Money is handled in whole cents through TryToCents, so float
 * prices and balances are summed exactly.
 */
namespace DraveVan.PhoneTile.Layouts.Engine;
using DraveVan.PhoneTile.Layouts.Targeting;

public static class LayoutPreflight
{
    public static LayoutPreflightResult Run(ILayoutGameRuntime runtime, LayoutPreflightRequest request)
    {
        if (runtime == null)
        {
            throw new ArgumentNullException(nameof(runtime));
        }

        if (request == null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        // The tuple is read once and reused for the completeness, support and equality checks and
        // for the snapshot, so every check sees the same observation.
        LayoutApplyRuntimeTuple tuple;
        try
        {
            tuple = runtime.RuntimeTuple;
        }
        catch
        {
            return LayoutPreflightResult.Failed("RUNTIME_UNAVAILABLE");
        }

        // An incomplete observation is treated the same as an unreachable runtime.
        if (!LayoutRuntimeObservation.IsComplete(tuple))
        {
            return LayoutPreflightResult.Failed("RUNTIME_UNAVAILABLE");
        }

        // Both revisions must equal, ordinally, the fixed catalog and layout revisions compiled in
        // here; any other pair fails.
        if (!string.Equals(request.CatalogRevision, "c1-58a008c160cf7255e6f3d2a03ec54d075dc0d607a6a5a683b03eb5d24edf5cb9", StringComparison.Ordinal)
            || !string.Equals(request.LayoutRevision, "g1-7b34d3b8a094343742351e1a89e697fdc49dc979117c30e416311233be3b4a90", StringComparison.Ordinal))
        {
            return LayoutPreflightResult.Failed("REVISION_MISMATCH");
        }

        // Even with matching revisions, the reviewed policy must also accept the observed game
        // version.
        if (!LayoutRuntimeSupportPolicy.Reviewed.IsSupported(tuple.GameVersion, request.CatalogRevision, request.LayoutRevision))
        {
            return LayoutPreflightResult.Failed("UNSUPPORTED_RUNTIME");
        }

        // The request must have been planned against a tuple equal to the one just observed.
        if (tuple != request.ExpectedTuple)
        {
            return LayoutPreflightResult.Failed("RUNTIME_TUPLE_MISMATCH");
        }

        bool isHost;
        try
        {
            isHost = runtime.IsHost;
        }
        catch
        {
            return LayoutPreflightResult.Failed("HOST_REQUIRED");
        }

        // Only the host may apply. A failed read is treated the same as not being host.
        if (!isHost)
        {
            return LayoutPreflightResult.Failed("HOST_REQUIRED");
        }

        string saveFingerprint;
        try
        {
            saveFingerprint = runtime.SaveFingerprint;
        }
        catch
        {
            return LayoutPreflightResult.Failed("PAIRING_SCOPE_MISMATCH");
        }

        // The comparison is ordinal, and two nulls compare equal.
        if (!string.Equals(saveFingerprint, request.ExpectedSaveFingerprint, StringComparison.Ordinal))
        {
            return LayoutPreflightResult.Failed("PAIRING_SCOPE_MISMATCH");
        }

        LayoutJournalState journalState;
        try
        {
            journalState = runtime.GetJournalState(request.PropertyCode);
        }
        catch
        {
            return LayoutPreflightResult.Failed("JOURNAL_UNAVAILABLE");
        }

        // RecoveryRequired and Active both stop preflight; any other journal state lets it
        // continue.
        if (journalState == LayoutJournalState.RecoveryRequired)
        {
            return LayoutPreflightResult.Failed("RECOVERY_REQUIRED");
        }

        if (journalState == LayoutJournalState.Active)
        {
            return LayoutPreflightResult.Failed("JOURNAL_ACTIVE");
        }

        LayoutRuntimeProperty property;
        try
        {
            property = runtime.InspectProperty(request.PropertyCode);
        }
        catch
        {
            return LayoutPreflightResult.Failed("PROPERTY_HYDRATION_FAILED");
        }

        // Guards against the runtime answering for a different property than the one asked for.
        if (!string.Equals(property.PropertyCode, request.PropertyCode, StringComparison.Ordinal))
        {
            return LayoutPreflightResult.Failed("PROPERTY_SCOPE_MISMATCH");
        }

        if (!property.Owned)
        {
            return LayoutPreflightResult.Failed("PROPERTY_NOT_OWNED");
        }

        // The buildable count is trusted only after enumeration reports complete, and it must be
        // zero, so layouts apply only to a property with no buildables.
        if (!property.BuildableEnumerationComplete)
        {
            return LayoutPreflightResult.Failed("BUILDABLE_ENUMERATION_INCOMPLETE");
        }

        if (property.BuildableCount != 0)
        {
            return LayoutPreflightResult.Failed("PROPERTY_NOT_CLEAR");
        }

        // The first pass resolves each distinct game item id once: it must be in the apply
        // catalog, and the runtime must find it with a known placement class. Results are cached
        // by ordinal id for the per-operation pass below.
        Dictionary<string, LayoutLiveItem> liveItems = new(StringComparer.Ordinal);
        foreach (string gameItemId in request.Operations.Select(operation => operation.GameItemId).Distinct(StringComparer.Ordinal))
        {
            if (!GeneratedLayoutApplyCatalog.PhysicalObjects.Any(definition => string.Equals(definition.GameItemId, gameItemId, StringComparison.Ordinal)))
            {
                return LayoutPreflightResult.Failed("CATALOG_INCOMPATIBLE");
            }

            LayoutLiveItem live;
            try
            {
                live = runtime.FindItem(gameItemId);
            }
            catch
            {
                return LayoutPreflightResult.Failed("CATALOG_INCOMPATIBLE");
            }

            if (live == null || live.PlacementClass == LayoutPlacementClass.Unknown)
            {
                return LayoutPreflightResult.Failed("CATALOG_INCOMPATIBLE");
            }

            liveItems[gameItemId] = live;
        }

        // The second pass runs in request order, validating each operation and adding its price.
        // Checked addition makes an overflowing total fail instead of wrapping.
        long totalPriceCents = 0;
        List<LayoutLiveItem> candidates = new(request.Operations.Count);
        for (int index = 0; index < request.Operations.Count; index++)
        {
            LayoutPlannedOperation operation = request.Operations[index];
            // The definition must match both the layout object id and the game item id, so a
            // pairing absent from the catalog is rejected even when each id exists on its own.
            GeneratedLayoutApplyObjectDefinition definition = GeneratedLayoutApplyCatalog.PhysicalObjects.FirstOrDefault(
                candidate => string.Equals(candidate.LayoutObjectId, operation.LayoutObjectId, StringComparison.Ordinal)
                    && string.Equals(candidate.GameItemId, operation.GameItemId, StringComparison.Ordinal));
            if (definition == null)
            {
                return LayoutPreflightResult.Failed("CATALOG_INCOMPATIBLE");
            }

            if (operation.PlacementClass == LayoutPlacementClass.Grid)
            {
                // Grid guids are compared case-insensitively, both in the catalog lookup and
                // against the property's live grids.
                GeneratedLayoutApplyGrid grid = FindGrid(request.PropertyCode, operation.GridGuid);
                if (grid == null || !property.GridGuids.Contains(operation.GridGuid, StringComparer.OrdinalIgnoreCase))
                {
                    return LayoutPreflightResult.Failed("GRID_INVALID");
                }

                // The cell must be one of the generated grid's placeable cells, and the rotation
                // one of its listed native rotations.
                if (grid.PlaceableCells.FirstOrDefault(cell => cell.NativeX == operation.NativeX && cell.NativeY == operation.NativeY) == null)
                {
                    return LayoutPreflightResult.Failed("CELL_INVALID");
                }

                if (grid.RotationByNativeDegrees.FirstOrDefault(candidate => candidate.NativeDegrees == operation.NativeRotation) == null)
                {
                    return LayoutPreflightResult.Failed("ROTATION_INVALID");
                }
            }
            else if (operation.PlacementClass == LayoutPlacementClass.Dependent)
            {
                // A dependent needs a parent guid naming an earlier grid operation, a host tile
                // owner that parses as a Guid, and a valid footprint. Take(index) limits parents
                // to preceding operations; for example, at index 3 the parent must be among
                // operations 0 to 2.
                if (!operation.ParentOperationGuid.HasValue
                    || !request.Operations.Take(index).Any(parent => parent.OperationGuid == operation.ParentOperationGuid && parent.PlacementClass == LayoutPlacementClass.Grid)
                    || !Guid.TryParse(operation.HostTileOwnerGuid, out _)
                    || !HasValidProceduralFootprint(operation.ProceduralFootprint))
                {
                    return LayoutPreflightResult.Failed("DEPENDENT_MOUNT_INVALID");
                }
            }
            else
            {
                // Only Grid and Dependent operations get past this point; Surface and Unknown land
                // here.
                return LayoutPreflightResult.Failed("CATALOG_INCOMPATIBLE");
            }

            // The live item's class must equal the operation's class, and the catalog definition's
            // class string must equal the enum name, ignoring case.
            if (!liveItems.TryGetValue(operation.GameItemId, out LayoutLiveItem liveItem)
                || liveItem.PlacementClass != operation.PlacementClass
                || !string.Equals(definition.PlacementClass, operation.PlacementClass.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                return LayoutPreflightResult.Failed("CATALOG_INCOMPATIBLE");
            }

            // The price comes from the live item, not from the catalog.
            if (!TryToCents(liveItem.Price, out long priceCents))
            {
                return LayoutPreflightResult.Failed("PRICE_UNAVAILABLE");
            }

            try
            {
                totalPriceCents = checked(totalPriceCents + priceCents);
            }
            catch (OverflowException)
            {
                return LayoutPreflightResult.Failed("PRICE_UNAVAILABLE");
            }

            // Candidates line up one-to-one with operations, so an item used twice appears twice.
            candidates.Add(liveItem);
        }

        float rawBalance;
        try
        {
            rawBalance = runtime.OnlineBalance;
        }
        catch
        {
            return LayoutPreflightResult.Failed("BANK_BALANCE_UNAVAILABLE");
        }

        // The balance goes through the same cents conversion, so a negative, NaN or infinite
        // balance fails.
        if (!TryToCents(rawBalance, out long balanceCents))
        {
            return LayoutPreflightResult.Failed("BANK_BALANCE_UNAVAILABLE");
        }

        // A balance exactly equal to the total is enough.
        if (balanceCents < totalPriceCents)
        {
            return LayoutPreflightResult.Failed("INSUFFICIENT_BANK_FUNDS");
        }

        // ObjectCount takes the property's buildable count, which is zero by now. Durable
        // operations copy each planned operation in order, with its footprint materialized via
        // ToArray.
        LayoutPreflightSnapshot snapshot = new(
            saveFingerprint,
            request.PropertyCode,
            property.BuildableCount,
            request.Operations.Select(operation => operation.OperationGuid).ToArray(),
            request.CatalogRevision,
            request.LayoutRevision,
            request.ContentSha256,
            totalPriceCents,
            balanceCents,
            tuple,
            isHost,
            request.PreflightSequence,
            candidates,
            request.Operations.Select(operation => operation.LayoutObjectId).ToArray())
        {
            OrderedDurableOperations = request.Operations.Select(operation => new LayoutDurableOperation(operation.OperationGuid, operation.LayoutObjectId, operation.GameItemId, operation.PlacementClass, operation.GridGuid, operation.NativeX, operation.NativeY, operation.NativeRotation, operation.RequiredConfiguration, operation.ParentOperationGuid, operation.HostTileOwnerGuid, operation.ProceduralFootprint.ToArray())).ToArray()
        };
        return LayoutPreflightResult.Accepted(snapshot);
    }

    /// <summary>
    /// Searches every floor of the matching property for the grid. It returns null when either the
    /// property or the grid is absent, which the caller reports as GRID_INVALID.
    /// </summary>
    private static GeneratedLayoutApplyGrid FindGrid(string propertyCode, string gridGuid)
    {
        return GeneratedLayoutApplyProperties.Properties
            .Where(property => string.Equals(property.PropertyCode, propertyCode, StringComparison.Ordinal))
            .SelectMany(property => property.Floors)
            .SelectMany(floor => floor.Grids)
            .FirstOrDefault(grid => string.Equals(grid.GridGuid, gridGuid, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A footprint must be non-empty and have no null tiles, no negative indices and no repeated
    /// tile index. For example, indices 0,1,1 fail and 0,2,5 pass.
    /// </summary>
    private static bool HasValidProceduralFootprint(IReadOnlyList<LayoutProceduralFootprintTile> footprint)
    {
        return footprint is { Count: > 0 }
            && footprint.All(tile => tile != null && tile.TileIndex >= 0)
            && footprint.Select(tile => tile.TileIndex).Distinct().Count() == footprint.Count;
    }

    /// <summary>
    /// Converts a finite, non-negative float to whole cents, rounding half away from zero. It also
    /// rejects a value lying more than half a cent from the rounded amount. For example, 19.99f
    /// becomes 1999.
    /// </summary>
    public static bool TryToCents(float value, out long cents)
    {
        cents = 0;
        if (float.IsNaN(value) || float.IsInfinity(value) || value < 0f)
        {
            return false;
        }

        decimal scaled = (decimal)value;
        decimal rounded = decimal.Round(scaled * 100m, 0, MidpointRounding.AwayFromZero);
        decimal drift = Math.Abs(scaled - (rounded / 100m));
        if (drift > 0.005m)
        {
            return false;
        }

        try
        {
            // Values beyond the long range throw here and are reported as failure.
            cents = decimal.ToInt64(rounded);
            return true;
        }
        catch (OverflowException)
        {
            return false;
        }
    }
}
