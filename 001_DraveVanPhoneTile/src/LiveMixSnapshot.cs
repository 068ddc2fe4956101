using System.Linq;
using DraveVan.BridgeMod;

namespace DraveVan.PhoneTile;

/// <summary>
/// Immutable copy of the recipe rows and product records read from a live mix source.
/// </summary>
internal sealed class LiveMixSnapshot
{
    public LiveMixSnapshot(
        IReadOnlyList<MixRecipeRow> rows,
        IReadOnlyDictionary<string, MixProductRecord> productsById)
    {
        // Rows and products are copied so later changes to the source collections do not alter the
        // snapshot.
        Rows = rows?.ToArray() ?? Array.Empty<MixRecipeRow>();
        ProductsById = productsById == null
            ? new Dictionary<string, MixProductRecord>(StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, MixProductRecord>(
                productsById,
                StringComparer.OrdinalIgnoreCase);
    }

    public IReadOnlyList<MixRecipeRow> Rows { get; }
    public IReadOnlyDictionary<string, MixProductRecord> ProductsById { get; }
}
