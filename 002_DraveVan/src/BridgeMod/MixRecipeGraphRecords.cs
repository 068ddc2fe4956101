/*
 * Plain data records for mix-recipe reconstruction: raw product-and-mixer-to-output rows, product
 * lookups with effects, and the resulting chain steps.
 */
using System.Diagnostics.CodeAnalysis;

namespace DraveVan.BridgeMod;

internal sealed record MixRecipeRow(string Product, string Mixer, string Output);

internal sealed record MixProductRecord(
    string Id,
    string Name,
    IReadOnlyList<string> Effects,
    bool EffectsAvailable);

internal sealed record MixRecipeGraphStep(
    string IngredientId,
    string OutputProductId,
    bool EffectsAvailable,
    IReadOnlyList<string> OutputEffects);
