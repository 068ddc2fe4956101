/*
 * Immutable records for layout data: rows split into own and community lists, per-layout object
 * counts, owned properties, and capture outcomes, with money held as whole cents.
 */
using System.Collections.Generic;

namespace DraveVan.PhoneTile.Layouts
{
    /// <summary>
    /// PropertyCode and IsCloudBacked may be omitted, defaulting to an empty code and false.
    /// </summary>
    internal sealed record LayoutRow(
        string Id,
        string Name,
        LayoutSource Source,
        string Summary,
        long EstCostCents,
        string Revision,
        string PropertyCode = "",
        bool IsCloudBacked = false);

    internal sealed record OwnedProperty(
        string Code,
        string Name,
        bool IsOwnedHost,
        bool IsClear,
        long BalanceCents);

    internal sealed record LayoutLibrary(
        IReadOnlyList<LayoutRow> Mine,
        IReadOnlyList<LayoutRow> Community,
        string SyncState);

    internal sealed record LayoutDetail(
        int GrowingCount,
        int ChemistryCount,
        int StorageCount,
        int LogisticsCount,
        int TotalObjectCount,
        long EstCostCents,
        string Revision);

    internal sealed record LayoutCaptureResult(LayoutRow Row, string Error, bool Saving = false)
    {
        /// <summary>
        /// A row that comes with a non-null error still counts as failed.
        /// </summary>
        public bool Succeeded => Row != null && Error == null;
    }
}
