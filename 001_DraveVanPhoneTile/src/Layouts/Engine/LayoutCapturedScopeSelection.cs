/*
 * Turns a bridge snapshot of one property's built objects into a normalized placement scope, and
 * keeps the latest successful scope for readers. Create validates the property and classifies each
 * object. It builds grid targets first and checks that their GUIDs are unique, then builds
 * dependents only when they point at one of those grids. Unsupported objects are counted as
 * skipped and make the result partial. The target list then goes through HhlV1Canonical
 * normalization, and its argument, state and data exceptions become Unavailable.
 * LayoutCapturedScopeSelection publishes a successful scope under a lock and keeps the previous
 * one when adaptation fails.
 */
using DraveVan.BridgeContracts;

namespace DraveVan.PhoneTile.Layouts.Engine;

public sealed record LayoutCapturedScopeAdaptationResult(
    LayoutCaptureOutcome Outcome,
    string Reason,
    ReviewedPrimitivePlacementScope? Scope,
    int CapturedObjectCount,
    int SkippedObjectCount)
{
    /// <summary>
    /// Partial captures count as success, so callers still get a scope when some objects were
    /// skipped.
    /// </summary>
    public bool Succeeded => Outcome is LayoutCaptureOutcome.Captured or LayoutCaptureOutcome.CapturedPartial;
}

public static class LayoutCapturedScopeAdapter
{
    /// <summary>
    /// Wrapper around Create that drops the outcome and counts; scope is null on every failure,
    /// because Failed never attaches one.
    /// </summary>
    public static bool TryCreate(
        BridgeLayoutProperty? capturedProperty,
        string targetPropertyCode,
        out ReviewedPrimitivePlacementScope? scope)
    {
        var result = Create(capturedProperty, targetPropertyCode);
        scope = result.Scope;
        return result.Succeeded;
    }

    public static LayoutCapturedScopeAdaptationResult Create(
        BridgeLayoutProperty? capturedProperty,
        string targetPropertyCode)
    {
        // Malformed input, or a snapshot of a different property code (compared ignoring case), is
        // rejected before any counting and reports zero skipped.
        if (capturedProperty is null ||
            string.IsNullOrWhiteSpace(capturedProperty.PropertyCode) ||
            string.IsNullOrWhiteSpace(targetPropertyCode) ||
            capturedProperty.Objects is null ||
            !string.Equals(
                capturedProperty.PropertyCode,
                targetPropertyCode,
                StringComparison.OrdinalIgnoreCase))
        {
            return Failed(LayoutCaptureOutcome.Unavailable, "capture_invalid");
        }

        if (capturedProperty.Objects.Count == 0)
        {
            return Failed(
                LayoutCaptureOutcome.NothingBuilt,
                "nothing_built",
                capturedProperty.SkippedObjectCount);
        }

        // A hard cap of 256 captured objects; a larger snapshot is refused whole rather than cut
        // down.
        if (capturedProperty.Objects.Count > 256)
        {
            return Failed(
                LayoutCaptureOutcome.ScopeLimitExceeded,
                "scope_limit_exceeded",
                capturedProperty.SkippedObjectCount);
        }

        var supported = new List<(BridgeLayoutObject Captured, ReviewedPrimitiveTarget Target)>();
        var dependents = new List<BridgeLayoutObject>();
        // Starts from the bridge's own skip count, clamped so a negative value cannot lower the
        // total. A truncated snapshot is partial even when nothing was skipped.
        var skipped = Math.Max(0, capturedProperty.SkippedObjectCount);
        var partial = capturedProperty.Truncated || skipped > 0;

        foreach (var captured in capturedProperty.Objects)
        {
            // Dependents are set aside because they resolve only once all grid GUIDs are known. An
            // object that is neither a dependent nor a buildable grid is skipped.
            var kind = BridgeLayoutSaveCapture.ClassifyLayoutObject(captured!);
            if (kind == BridgeLayoutObjectKind.Dependent)
            {
                dependents.Add(captured!);
                continue;
            }

            if (kind == BridgeLayoutObjectKind.Grid && TryCreateGridTarget(captured!, out var target))
            {
                supported.Add((captured!, target!));
                continue;
            }

            partial = true;
            skipped++;
        }

        // Maps each grid's ObjectGuid, ignoring case, to its TargetKey, which is that same GUID.
        // Dependents later look up their owner GUID here to get their parent id.
        var gridTargetKeys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (captured, target) in supported)
        {
            // Grid GUIDs are the sole ordered-target identity. Two captured
            // objects sharing one could silently collapse into one planned
            // placement, so duplicates fail closed as Unavailable.
            if (string.IsNullOrWhiteSpace(captured.ObjectGuid) ||
                !Guid.TryParse(captured.ObjectGuid, out var guid) ||
                guid == Guid.Empty ||
                !gridTargetKeys.TryAdd(captured.ObjectGuid!, target.TargetKey))
            {
                // A missing, unparsable or empty GUID falls under this same reason. One bad grid
                // fails the whole capture instead of being skipped.
                return Failed(LayoutCaptureOutcome.Unavailable, "duplicate_host_guid", skipped);
            }
        }

        // Capacity is the full captured count, an upper bound because grids and dependents both
        // come from it.
        var supportedTargets = new List<ReviewedPrimitiveTarget>(capturedProperty.Objects.Count);
        supportedTargets.AddRange(supported.Select(static grid => grid.Target));

        // Tile-owned work must point at a captured grid. Captured order is
        // deliberately preserved for grids first, then each remaining owner.
        foreach (var dependent in dependents)
        {
            // A dependent is skipped, not fatal, when its owner is not a captured grid or its
            // footprint, rotation or catalog entry fails validation.
            if (!TryCreateDependentTarget(dependent, gridTargetKeys, out var target))
            {
                partial = true;
                skipped++;
                continue;
            }

            supportedTargets.Add(target!);
        }

        // Reached when nothing survived. For example, three objects of unsupported kinds give
        // NoSupportedObjects with skipped 3, plus any count the bridge reported.
        if (supportedTargets.Count == 0)
        {
            return Failed(LayoutCaptureOutcome.NoSupportedObjects, "no_supported_objects", skipped);
        }

        LayoutCaptureOutcome outcome;
        string reason;
        ReviewedPrimitivePlacementScope normalized;
        try
        {
            // Normalization may reject the assembled scope; all three exception types map to the
            // same capture_invalid failure and keep the skip count.
            normalized = HhlV1Canonical.NormalizeCapturedScope(
                ReviewedPrimitivePlacementScope.Create(targetPropertyCode, supportedTargets));
        }
        catch (ArgumentException)
        {
            return Failed(LayoutCaptureOutcome.Unavailable, "capture_invalid", skipped);
        }
        catch (InvalidOperationException)
        {
            return Failed(LayoutCaptureOutcome.Unavailable, "capture_invalid", skipped);
        }
        catch (InvalidDataException)
        {
            return Failed(LayoutCaptureOutcome.Unavailable, "capture_invalid", skipped);
        }

        outcome = partial
            ? LayoutCaptureOutcome.CapturedPartial
            : LayoutCaptureOutcome.Captured;
        reason = partial
            ? LayoutCaptureReasons.For(LayoutCaptureOutcome.CapturedPartial)
            : LayoutCaptureReasons.For(LayoutCaptureOutcome.Captured);

        // CapturedObjectCount is the number of targets before normalization, grids and dependents
        // together.
        return new LayoutCapturedScopeAdaptationResult(
            outcome,
            reason,
            normalized,
            supportedTargets.Count,
            skipped);
    }

    private static bool TryCreateGridTarget(
        BridgeLayoutObject captured,
        out ReviewedPrimitiveTarget? target)
    {
        target = null;
        // Classification is checked again here. A grid also needs an item id, a grid GUID, both
        // coordinates, a quarter-turn rotation and a catalog entry of the Grid class.
        if (BridgeLayoutSaveCapture.ClassifyLayoutObject(captured) != BridgeLayoutObjectKind.Grid ||
            string.IsNullOrWhiteSpace(captured.ItemId) ||
            string.IsNullOrWhiteSpace(captured.GridGuid) ||
            captured.X is null ||
            captured.Y is null ||
            !TryNormalizeRotation(captured.Rotation, out var rotation) ||
            !TryResolveCatalog(
                captured.ItemId!,
                LayoutPlacementClass.Grid,
                out var layoutObjectId))
        {
            return false;
        }

        // TargetId is the same constant for every captured grid, so identity rests on TargetKey
        // (the object GUID); GridId is stored lowercased.
        target = new ReviewedPrimitiveTarget(
            TargetId: "capture-grid",
            GameItemId: captured.ItemId!,
            PlacementClass: LayoutPlacementClass.Grid,
            ParentTargetId: null,
            NativeX: captured.X.Value,
            NativeY: captured.Y.Value,
            NativeRotation: rotation,
            RequiredConfiguration: "hhl-v1:grid:" + layoutObjectId)
        {
            LayoutObjectId = layoutObjectId,
            GridId = captured.GridGuid!.ToLowerInvariant(),
            TargetKey = captured.ObjectGuid,
        };
        return true;
    }

    private static bool TryCreateDependentTarget(
        BridgeLayoutObject captured,
        IReadOnlyDictionary<string, string> parentTargetKeys,
        out ReviewedPrimitiveTarget? target)
    {
        target = null;
        // The footprint must be non-empty, with non-null tiles and non-negative, distinct indices.
        // For example, indices 0,1,1 fail because Distinct gives 2 against a count of 3. The owner
        // GUID must parse and match a captured grid key.
        if (string.IsNullOrWhiteSpace(captured.ItemId) ||
            string.IsNullOrWhiteSpace(captured.HostTileOwnerGuid) ||
            !Guid.TryParse(captured.HostTileOwnerGuid, out var ownerGuid) ||
            !TryNormalizeRotation(captured.Rotation, out var rotation) ||
            captured.Footprint is null ||
            captured.Footprint.Count == 0 ||
            captured.Footprint.Any(static tile => tile is null || tile.TileIndex < 0) ||
            captured.Footprint.Select(static tile => tile.TileIndex).Distinct().Count() != captured.Footprint.Count ||
            !parentTargetKeys.TryGetValue(captured.HostTileOwnerGuid!, out var parentTargetId) ||
            !TryResolveCatalog(
                captured.ItemId!,
                LayoutPlacementClass.Dependent,
                out var layoutObjectId))
        {
            return false;
        }

        // Dependents get native position 0,0. They are tied to their grid through ParentTargetId
        // and carry a copy of the footprint tiles.
        target = new ReviewedPrimitiveTarget(
            TargetId: "capture-dependent",
            GameItemId: captured.ItemId!,
            PlacementClass: LayoutPlacementClass.Dependent,
            ParentTargetId: parentTargetId,
            NativeX: 0,
            NativeY: 0,
            NativeRotation: rotation,
            RequiredConfiguration: "hhl-v1:dependent:" + layoutObjectId)
        {
            LayoutObjectId = layoutObjectId,
            HostTileOwnerGuid = captured.HostTileOwnerGuid,
            ProceduralFootprint = captured.Footprint
                .Select(static tile => new LayoutProceduralFootprintTile(
                    tile.TileIndex,
                    tile.X,
                    tile.Y))
                .ToArray(),
        };
        return true;
    }

    private static bool TryResolveCatalog(
        string gameItemId,
        LayoutPlacementClass placementClass,
        out string layoutObjectId)
    {
        // Linear scan of the generated catalog. The item id must match exactly (ordinal), the
        // placement class must match the enum name ignoring case, and the first match wins.
        var matched = GeneratedLayoutApplyCatalog.PhysicalObjects.FirstOrDefault(item =>
            string.Equals(item.GameItemId, gameItemId, StringComparison.Ordinal) &&
            string.Equals(
                item.PlacementClass,
                placementClass.ToString(),
                StringComparison.OrdinalIgnoreCase));
        // No match and a blank catalog id both return false.
        layoutObjectId = matched?.LayoutObjectId ?? "";
        return !string.IsNullOrWhiteSpace(layoutObjectId);
    }

    private static bool TryNormalizeRotation(int? rotation, out int normalized)
    {
        normalized = 0;
        if (rotation is null)
        {
            return false;
        }

        // Wraps any integer into 0..359, negatives included. For example, -90 gives ((-90 % 360) +
        // 360) % 360 = 270, and 450 gives 90. Only quarter turns pass, so 45 fails.
        normalized = ((rotation.Value % 360) + 360) % 360;
        return normalized
            is 0
            or 90
            or 180
            or 270;
    }

    private static LayoutCapturedScopeAdaptationResult Failed(
        LayoutCaptureOutcome outcome,
        string reason,
        int skippedObjectCount = 0) =>
        new(outcome, reason, null, 0, Math.Max(0, skippedObjectCount));
}

// Scope selection is process-scoped and lock-guarded: every reader sees the
// whole latest scope, never a partial mix of grid and dependent targets.
public static class LayoutCapturedScopeSelection
{
    private static readonly object Sync = new();
    /// <summary>
    /// Stays null until the first successful Replace, so TryRead returns false until then.
    /// </summary>
    private static ReviewedPrimitivePlacementScope? _selected;

    public static bool TryReplace(
        BridgeLayoutProperty? capturedProperty,
        string targetPropertyCode) =>
        Replace(capturedProperty, targetPropertyCode).Succeeded;

    // Atomically publishes the single current scope; a failed
    // adaptation preserves the previous published scope.
    public static LayoutCapturedScopeAdaptationResult Replace(
        BridgeLayoutProperty? capturedProperty,
        string targetPropertyCode)
    {
        // Adaptation runs outside the lock, so only the reference swap is serialized; concurrent
        // replacements publish in the order they reach the lock.
        var adaptation = LayoutCapturedScopeAdapter.Create(capturedProperty, targetPropertyCode);
        if (!adaptation.Succeeded || adaptation.Scope is null)
        {
            return adaptation;
        }

        lock (Sync)
        {
            _selected = adaptation.Scope;
        }
        return adaptation;
    }

    public static bool TryRead(out ReviewedPrimitivePlacementScope? scope)
    {
        lock (Sync)
        {
            scope = _selected;
            return scope is not null;
        }
    }
}
