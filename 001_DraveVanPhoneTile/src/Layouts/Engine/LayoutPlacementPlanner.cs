/*
 * Checks a reviewed scope of placement targets and turns it into an ordered list of primitive
 * placement operations, or into a plan that carries only a failure code. Plan runs its checks in a
 * fixed order: input shape, size, required fields, class and parent relations, grid geometry for
 * the property, the generated object catalog, then the runtime catalog. The first check that fails
 * sets the code. Valid targets are then ordered with grids first, each is given a deterministic
 * guid, and each dependent points to its parent's guid.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraveVan.PhoneTile.Layouts.Engine
{
    using DraveVan.PhoneTile.Layouts.Targeting;

    public sealed record LayoutPlacementPlan(
        string? FailureCode,
        IReadOnlyList<LayoutPrimitiveOperation> Operations)
    {
        /// <summary>
        /// Failed plans also carry an empty operation list, so callers can read Operations without
        /// a null check.
        /// </summary>
        public bool Succeeded => FailureCode is null;
    }

    public static class LayoutPlacementPlanner
    {
        public static LayoutPlacementPlan Plan(
            string jobId,
            IReadOnlyList<LayoutRuntimeCatalogItem> runtimeCatalog,
            ReviewedPrimitivePlacementScope scope)
        {
            if (string.IsNullOrWhiteSpace(jobId) || runtimeCatalog is null ||
                scope is null || string.IsNullOrWhiteSpace(scope.PropertyCode) || scope.Targets is null)
                return Failed("PRIMITIVE_SCOPE_INVALID");
            IReadOnlyList<ReviewedPrimitiveTarget> targets = scope.Targets;
            if (targets.Count == 0 || targets.Any(target => target is null))
                return Failed("PRIMITIVE_SCOPE_INVALID");
            // This runs after the empty and null checks, so an empty scope fails as INVALID, and
            // 257 otherwise valid targets fail as TOO_LARGE.
            if (targets.Count > 256) return Failed("PRIMITIVE_SCOPE_TOO_LARGE");
            // Ids are compared ordinally, so "A" and "a" count as distinct, while two "A" ids make
            // the distinct count fall short of Count.
            if (targets.Any(target => string.IsNullOrWhiteSpace(target.TargetId) ||
                string.IsNullOrWhiteSpace(target.GameItemId) ||
                string.IsNullOrWhiteSpace(target.LayoutObjectId) ||
                string.IsNullOrWhiteSpace(target.RequiredConfiguration)) ||
                targets.Select(target => target.TargetId).Distinct(StringComparer.Ordinal).Count() != targets.Count)
                return Failed("PRIMITIVE_SCOPE_INVALID");
            if (targets.Any(target => target.PlacementClass is not
                (LayoutPlacementClass.Grid or LayoutPlacementClass.Dependent)))
                return Failed("PRIMITIVE_SCOPE_RELATION_INVALID");
            // A grid target must be a root with a grid id.
            if (targets.Any(target => target.PlacementClass == LayoutPlacementClass.Grid &&
                (target.ParentTargetId is not null || string.IsNullOrWhiteSpace(target.GridId))))
                return Failed("PRIMITIVE_SCOPE_RELATION_INVALID");
            if (targets.Any(target => target.PlacementClass == LayoutPlacementClass.Dependent &&
                (string.IsNullOrWhiteSpace(target.ParentTargetId) ||
                 !HasValidProceduralFootprint(target.ProceduralFootprint))))
                return Failed("PRIMITIVE_SCOPE_RELATION_INVALID");
            // The ids are already known to be unique, so ToDictionary cannot throw on a duplicate
            // key.
            Dictionary<string, int> sourceTargetIndex = targets
                .Select((target, index) => (target.TargetId, index))
                .ToDictionary(entry => entry.TargetId, entry => entry.index, StringComparer.Ordinal);
            // The parent must be in the same scope and must itself be a grid, so dependents never
            // chain onto other dependents. The null-forgiving operator relies on the check above
            // having rejected blank parent ids.
            if (targets.Select((target, index) => (target, index))
                    .Any(entry => entry.target.PlacementClass == LayoutPlacementClass.Dependent &&
                        (!sourceTargetIndex.TryGetValue(entry.target.ParentTargetId!, out int parentIndex) ||
                         targets[parentIndex].PlacementClass != LayoutPlacementClass.Grid)))
                return Failed("PRIMITIVE_SCOPE_RELATION_INVALID");
            // Each grid's cell and rotation must exist in the generated geometry for this property
            // code.
            if (targets.Where(target => target.PlacementClass == LayoutPlacementClass.Grid)
                    .Any(target => !GeneratedGridMatches(target, scope.PropertyCode)))
                return Failed("PRIMITIVE_SCOPE_INVALID");
            // The enum name is compared against the catalog's class string ignoring case.
            if (targets.Any(target => !GeneratedLayoutApplyCatalog.PhysicalObjects.Any(item =>
                    string.Equals(item.LayoutObjectId, target.LayoutObjectId, StringComparison.Ordinal) &&
                    string.Equals(item.GameItemId, target.GameItemId, StringComparison.Ordinal) &&
                    string.Equals(item.PlacementClass, target.PlacementClass.ToString(), StringComparison.OrdinalIgnoreCase))))
                return Failed("PRIMITIVE_CLASS_UNAVAILABLE");
            if (targets.Any(target => !RuntimeMatches(runtimeCatalog, target)))
                return Failed("PRIMITIVE_SCOPE_RELATION_INVALID");

            // Grids are placed before dependents so that every parent comes before its children,
            // and order within each class is kept. For example, [D1(parent G1), G1, G2] becomes
            // [G1, G2, D1].
            ReviewedPrimitiveTarget[] orderedTargets = targets
                .Where(target => target.PlacementClass == LayoutPlacementClass.Grid)
                .Concat(targets.Where(target => target.PlacementClass == LayoutPlacementClass.Dependent))
                .ToArray();
            Dictionary<string, int> targetIndex = orderedTargets.Select((target, index) => (target.TargetId, index))
                .ToDictionary(entry => entry.TargetId, entry => entry.index, StringComparer.Ordinal);
            // The guid seed uses the position in the ordered array, not the input order. In the
            // example above, D1 is seeded with index 2.
            Guid[] operationGuids = orderedTargets.Select((target, index) =>
                DeterministicOperationGuid.Create(jobId, target.LayoutObjectId, index)).ToArray();
            // A dependent's parent guid is found through its position in the ordered array: D1
            // gets the guid at index 0, which is G1's.
            LayoutPrimitiveOperation[] operations = orderedTargets.Select((target, index) =>
                ToOperation(target, operationGuids[index],
                    target.ParentTargetId is null ? null : operationGuids[targetIndex[target.ParentTargetId]]))
                .ToArray();
            return new LayoutPlacementPlan(null, operations);
        }

        /// <summary>
        /// This overload returns the CLASS_UNAVAILABLE failure whatever its arguments are.
        /// </summary>
        public static LayoutPlacementPlan Plan(string jobId,
            IReadOnlyList<LayoutRuntimeCatalogItem> runtimeCatalog,
            string propertyCode, string reviewedGridGuid)
            => Failed("PRIMITIVE_CLASS_UNAVAILABLE");

        /// <summary>
        /// Grid targets need a runtime item with the same game item id and class. Dependents also
        /// need that item to have a ParentGameItemId.
        /// </summary>
        private static bool RuntimeMatches(IReadOnlyList<LayoutRuntimeCatalogItem> runtime, ReviewedPrimitiveTarget target)
            => runtime.Any(item => item.GameItemId == target.GameItemId && item.PlacementClass == target.PlacementClass &&
                (target.PlacementClass != LayoutPlacementClass.Dependent || item.ParentGameItemId is not null));

        /// <summary>
        /// Dependents have no grid id and get an empty GridOrSurfaceId. Grids have no parent and
        /// get a null HostTileOwnerGuid. The footprint is copied into a new array.
        /// </summary>
        private static LayoutPrimitiveOperation ToOperation(
            ReviewedPrimitiveTarget target,
            Guid guid,
            Guid? parentGuid)
            => new(guid, target.LayoutObjectId, target.PlacementClass, parentGuid)
            {
                GameItemId = target.GameItemId,
                GridOrSurfaceId = target.GridId ?? "",
                NativeX = target.NativeX,
                NativeY = target.NativeY,
                NativeRotation = target.NativeRotation,
                RequiredConfiguration = target.RequiredConfiguration,
                HostTileOwnerGuid = parentGuid?.ToString("D"),
                ProceduralFootprint = target.ProceduralFootprint.ToArray()
            };

        private static LayoutPlacementPlan Failed(string code) => new(code, Array.Empty<LayoutPrimitiveOperation>());

        /// <summary>
        /// The grid guid is matched ignoring case. The cell and the rotation are each checked on
        /// their own against the same grid, and any property sharing the code can supply that grid.
        /// </summary>
        private static bool GeneratedGridMatches(ReviewedPrimitiveTarget gridTarget, string propertyCode)
            => GeneratedLayoutApplyProperties.Properties
                .Where(property => string.Equals(property.PropertyCode, propertyCode, StringComparison.Ordinal))
                .SelectMany(property => property.Floors)
                .SelectMany(floor => floor.Grids)
                .Any(grid => string.Equals(grid.GridGuid, gridTarget.GridId, StringComparison.OrdinalIgnoreCase) &&
                    grid.PlaceableCells.Any(cell => cell.NativeX == gridTarget.NativeX &&
                        cell.NativeY == gridTarget.NativeY) &&
                    grid.RotationByNativeDegrees.Any(rotation =>
                        rotation.NativeDegrees == gridTarget.NativeRotation));

        /// <summary>
        /// The footprint must be non-empty, have no null tiles and use only non-negative, distinct
        /// tile indexes, so [0, 2, 2] fails.
        /// </summary>
        private static bool HasValidProceduralFootprint(IReadOnlyList<LayoutProceduralFootprintTile> footprint)
            => footprint is { Count: > 0 } && footprint.All(tile => tile is not null && tile.TileIndex >= 0) &&
               footprint.Select(tile => tile.TileIndex).Distinct().Count() == footprint.Count;
    }
}
