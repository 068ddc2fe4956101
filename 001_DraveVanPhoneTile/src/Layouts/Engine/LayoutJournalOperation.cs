/*
 * Describes one recorded placement step of a layout apply journal and compares two journal
 * operation lists for exact equality. SequenceEqual walks both lists by position and checks every
 * field, using ordinal string comparison. It hands the optional procedural footprint to
 * FootprintEqual, which treats a missing footprint as empty. Operation order matters: the same
 * operations in a different order are reported unequal.
 */
using System;
using System.Collections.Generic;

namespace DraveVan.PhoneTile.Layouts.Engine
{
    /// <summary>
    /// Positional record, so the compiler-generated equality would compare the footprint list by
    /// its own Equals, usually reference identity; the comparison below compares footprint contents
    /// instead.
    /// </summary>
    public sealed record LayoutJournalOperation(
        Guid OperationGuid,
        string LayoutObjectId,
        string GameItemId,
        LayoutPlacementClass PlacementClass,
        Guid? ParentOperationGuid,
        string GridOrSurfaceId,
        int NativeX,
        int NativeY,
        int NativeRotation,
        string RequiredConfiguration,
        IReadOnlyList<LayoutProceduralFootprintTile>? ProceduralFootprint = null,
        string? HostTileOwnerGuid = null);

    public static class LayoutJournalOperationIdentity
    {
        /// <summary>
        /// Two null lists, or the same instance, are equal; one null list or differing counts are
        /// not.
        /// </summary>
        public static bool SequenceEqual(IReadOnlyList<LayoutJournalOperation>? left, IReadOnlyList<LayoutJournalOperation>? right)
        {
            if (ReferenceEquals(left, right)) return true;
            if (left is null || right is null || left.Count != right.Count) return false;
            for (int index = 0; index < left.Count; index++)
            {
                LayoutJournalOperation expected = left[index];
                LayoutJournalOperation actual = right[index];
                // A null element on either side fails the match, even when both entries at that
                // index are null.
                if (expected is null || actual is null
                    || expected.OperationGuid != actual.OperationGuid
                    || !string.Equals(expected.LayoutObjectId, actual.LayoutObjectId, StringComparison.Ordinal)
                    || !string.Equals(expected.GameItemId, actual.GameItemId, StringComparison.Ordinal)
                    || expected.PlacementClass != actual.PlacementClass
                    || expected.ParentOperationGuid != actual.ParentOperationGuid
                    || !string.Equals(expected.GridOrSurfaceId, actual.GridOrSurfaceId, StringComparison.Ordinal)
                    || expected.NativeX != actual.NativeX
                    || expected.NativeY != actual.NativeY
                    || expected.NativeRotation != actual.NativeRotation
                    || !string.Equals(expected.RequiredConfiguration, actual.RequiredConfiguration, StringComparison.Ordinal)
                    || !string.Equals(expected.HostTileOwnerGuid, actual.HostTileOwnerGuid, StringComparison.Ordinal)
                    || !FootprintEqual(expected.ProceduralFootprint, actual.ProceduralFootprint))
                    return false;
            }
            return true;
        }

        private static bool FootprintEqual(IReadOnlyList<LayoutProceduralFootprintTile>? left, IReadOnlyList<LayoutProceduralFootprintTile>? right)
        {
            // A null footprint counts as zero tiles, so null and an empty list compare equal.
            int leftCount = left?.Count ?? 0;
            int rightCount = right?.Count ?? 0;
            if (leftCount != rightCount) return false;
            for (int index = 0; index < leftCount; index++)
            {
                // Tiles are compared pairwise in order using their own inequality operator.
                if (left![index] != right![index]) return false;
            }
            return true;
        }
    }
}
