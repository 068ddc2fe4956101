using System.Collections.Generic;
using System.Linq;
using DraveVan.BridgeContracts;

namespace DraveVan.BridgeMod;

/// <summary>
/// One designed mix chain: the final product, the base it starts from, and
/// the ordered ingredients and steps that produce it.
/// </summary>
internal sealed record MixRecipeGraphMix(
    string Name,
    string ProductId,
    string? GameName,
    string Base,
    IReadOnlyList<string> Ingredients,
    IReadOnlyList<MixRecipeGraphStep> Steps);

/// <summary>
/// Derives designed single-ingredient mix environments from the game dataset's
/// strict mix-recipe edges.
///
/// Environments are built by application order, not inferred from category:
/// edges are grouped by output, each output is decoded
/// into its ordered step sequence, and a shared intermediate (one used as a
/// product by one output and a mixer slot by another) stitches consecutive
/// chains together — three-mix recipes reproduced in validation arose exactly
/// this way.
/// </summary>
internal static class MixRecipeGraph
{
    // One edge, in the dump's slot-major order (index = dump line order).
    private sealed record IndexedRecipeRow(string Product, string Mixer, string Output, int Index);

    /// <summary>
    /// Finds the designed chain an edge belongs to. Validation originally
    /// labelled the predecessor position alone, but intermediates appear in
    /// either slot: Sour Diesel from Gasoline, Cherry, Iodine is the reverse
    /// suffix segment Iodine -> Cherry -> Gasoline.
    /// Base products remain anchors in every orientation.
    /// </summary>
    private static ResolvedRow ResolveRow(IndexedRecipeRow row, IReadOnlyDictionary<string, IndexedRecipeRow> byOutput)
    {
        var productIsBase = GameDatasetIds.IsBaseProduct(row.Product);
        var mixerIsBase = GameDatasetIds.IsBaseProduct(row.Mixer);
        // When exactly one side is a base product, that side is the predecessor regardless of
        // which slot it sits in.
        if (productIsBase != mixerIsBase)
        {
            return productIsBase ? new(row.Mixer, row.Product, row.Output) : new(row.Product, row.Mixer, row.Output);
        }

        // Neither or both sides are base products: the side that is itself
        // the output of another edge is the predecessor.
        var productHasSegment = byOutput.ContainsKey(row.Product);
        var mixerHasSegment = byOutput.ContainsKey(row.Mixer);
        if (productHasSegment != mixerHasSegment)
        {
            return productHasSegment ? new(row.Mixer, row.Product, row.Output) : new(row.Product, row.Mixer, row.Output);
        }

        if (productHasSegment && mixerHasSegment)
        {
            // When both sides are outputs of other edges, the one produced
            // earlier in the dump than this edge is the predecessor.
            var productProducedEarlier = byOutput[row.Product].Index < row.Index;
            var mixerProducedEarlier = byOutput[row.Mixer].Index < row.Index;
            // If both sides were produced earlier, or both later, position gives no answer and the
            // slot order stands.
            if (productProducedEarlier != mixerProducedEarlier)
            {
                return productProducedEarlier ? new(row.Mixer, row.Product, row.Output) : new(row.Product, row.Mixer, row.Output);
            }
        }

        // Fallback when nothing tells the sides apart: the product slot is taken as the
        // predecessor.
        return new(row.Product, row.Mixer, row.Output);
    }

    private sealed record ResolvedRow(string Ingredient, string Predecessor, string OutputProductId);

    /// <summary>
    /// Groups the strict mix-recipe slice into designed chains, ordered by
    /// first appearance of the final output. Each chain resolves the current
    /// output back to its root and emits forward order: oldest root first,
    /// each later step adding one designed ingredient to the previous output.
    /// Rows with an empty field, or whose output equals one of their inputs,
    /// are degenerate and excluded; shared segments are visited once per
    /// designed chain.
    /// </summary>
    public static IReadOnlyList<MixRecipeGraphMix> Reconstruct(
        IReadOnlyList<MixRecipeRow> rows, IReadOnlyDictionary<string, MixProductRecord> productsById)
    {
        var byOutput = new Dictionary<string, IndexedRecipeRow>(System.StringComparer.OrdinalIgnoreCase);
        var outputs = new List<string>();
        for (var index = 0; index < rows.Count; index++)
        {
            var row = rows[index];
            // Rows missing any field cannot form a step.
            if (string.IsNullOrEmpty(row.Product) || string.IsNullOrEmpty(row.Mixer) || string.IsNullOrEmpty(row.Output))
            {
                continue;
            }

            // A row that outputs one of its own inputs would make the walk revisit that product at
            // once.
            if (string.Equals(row.Output, row.Product, System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(row.Output, row.Mixer, System.StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Only the first sighting of an output fixes its place in the chain order; later
            // duplicates keep that place.
            if (!byOutput.ContainsKey(row.Output))
            {
                outputs.Add(row.Output);
            }

            // A later row for the same output replaces the earlier one, so each output keeps only
            // its last edge and that edge's index.
            byOutput[row.Output] = new(row.Product, row.Mixer, row.Output, index);
        }

        var chains = new List<MixRecipeGraphMix>(outputs.Count);
        // Every distinct output gets its own chain, so shared intermediate segments are walked
        // again for each final product that reaches them.
        foreach (var final in outputs)
        {
            chains.Add(ReconstructSingle(final, byOutput, productsById));
        }

        return chains;
    }

    private static MixRecipeGraphMix ReconstructSingle(
        string finalProduct, IReadOnlyDictionary<string, IndexedRecipeRow> byOutput, IReadOnlyDictionary<string, MixProductRecord> productsById)
    {
        var reverse = new List<ResolvedRow>();
        var output = finalProduct;
        var visiting = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        // Each pass steps from an output to its resolved predecessor, so the loop ends at the
        // first id that no kept row produces, which becomes the chain's base.
        while (byOutput.TryGetValue(output, out var row))
        {
            // A cycle between outputs would otherwise loop forever; the walk stops at the first
            // repeated output and keeps the steps gathered so far.
            if (!visiting.Add(output))
            {
                break;
            }

            var oriented = ResolveRow(row, byOutput);
            reverse.Add(oriented);
            output = oriented.Predecessor;
        }

        // Steps were gathered final-output-first; reversing gives forward order, so for chain
        // A+x=B, B+y=C the steps become x then y.
        reverse.Reverse();
        var steps = reverse
            .Select(row =>
            {
                // Outputs missing from the product table still yield a step, flagged as having no
                // effects and carrying an empty effect list.
                productsById.TryGetValue(row.OutputProductId, out var outputRecord);
                return new MixRecipeGraphStep(
                    GameDatasetIds.Canonicalize(row.Ingredient),
                    row.OutputProductId,
                    outputRecord?.EffectsAvailable == true,
                    outputRecord?.Effects is null ? [] : outputRecord.Effects.ToArray());
            })
            .ToArray();
        productsById.TryGetValue(finalProduct, out var finalRecord);
        // After the walk, output holds the root the chain started from: an id with no producing
        // edge, or the id where a cycle was cut.
        var baseId = GameDatasetIds.Canonicalize(output);
        return new MixRecipeGraphMix(
            finalProduct,
            GameDatasetIds.Canonicalize(finalProduct),
            finalRecord?.Name,
            baseId,
            [.. steps.Select(step => step.IngredientId)],
            steps);
    }
}
