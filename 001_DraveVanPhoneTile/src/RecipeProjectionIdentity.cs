/*
 * Builds string keys for mixes and saved recipes. EconomicsCacheKey serializes a mix's base, its
 * ingredients and the output effects of its last step to JSON. The content identity is a lowercase
 * hex SHA-256 of the canonicalized, lowercased base and the ingredients in order, joined by '|'.
 * SavedRecipeId returns a recipe's stored RecipeId when it is not blank and otherwise falls back
 * to that hash. ContentIdentity always hashes and ignores any stored id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraveVan.BridgeContracts;

namespace DraveVan.PhoneTile;

internal static class RecipeProjectionIdentity
{
    public static string EconomicsCacheKey(LocalMix mix)
    {
        if (mix == null) throw new ArgumentNullException(nameof(mix));
        // A mix with no steps serializes its ending as an empty array, so its key depends only on
        // the base and the ingredients.
        var ending = mix.Steps.Count == 0
            ? new List<string>()
            : mix.Steps[^1].OutputEffects;
        // The anonymous type's member names (Base, Ingredients, ending) become the JSON keys.
        // Renaming or reordering them changes every key produced.
        return JsonSerializer.Serialize(new { mix.Base, mix.Ingredients, ending });
    }

    public static string ContentIdentity(string baseId, IEnumerable<string> ingredients) =>
        SavedRecipeId(baseId, ingredients);

    public static string ContentIdentity(LocalSavedRecipe recipe)
    {
        if (recipe == null) throw new ArgumentNullException(nameof(recipe));
        return ContentIdentity(
            recipe.Base ?? "",
            recipe.Ingredients ?? new List<string>());
    }

    public static string SavedRecipeId(LocalSavedRecipe recipe)
    {
        if (recipe == null) throw new ArgumentNullException(nameof(recipe));
        // A stored id is returned as it is, without canonicalizing or lowercasing. Only a null,
        // empty or whitespace id falls through to the content hash.
        if (!string.IsNullOrWhiteSpace(recipe.RecipeId))
            return recipe.RecipeId;
        return SavedRecipeId(
            recipe.Base ?? "",
            recipe.Ingredients ?? new List<string>());
    }

    public static string SavedRecipeId(string baseId, IEnumerable<string> ingredients)
    {
        if (baseId == null) throw new ArgumentNullException(nameof(baseId));
        if (ingredients == null) throw new ArgumentNullException(nameof(ingredients));

        // Order is the identity: cauldrons consume ingredients in sequence, so
        // the same products in a different order are a different mix. Ids are
        // canonicalized and lower-cased before hashing.
        var content = GameDatasetIds.Canonicalize(baseId).ToLowerInvariant() + "|" +
                      string.Join('|', ingredients
                          .Select(GameDatasetIds.Canonicalize)
                          .Select(id => id.ToLowerInvariant()));
        // The result is always 64 lowercase hex characters. With an empty ingredient list,
        // string.Join yields "", so the hashed content is the base followed by a single trailing
        // '|'.
        return Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(content))).ToLowerInvariant();
    }
}
