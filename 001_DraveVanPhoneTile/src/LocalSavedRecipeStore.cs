/*
 * Stores up to 50 saved mixes as one JSON list, newest first, in a per-save file or the fallback
 * file. Save validates the mix and re-reads the file with I/O errors surfaced. It then replaces
 * any entry with the same recipe id, puts the new entry at the front and trims the list to the
 * cap. The result is written to a temp file that is moved over the target. Read skips entries that
 * fail the stored-entry checks, so only the bad entries of a list are lost.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using DraveVan.BridgeContracts;
using DraveVan.BridgeMod;

namespace DraveVan.PhoneTile;

/// <summary>
/// Keeps up to 50 saved recipes. Each entry stores the base, the ingredients added and the steps,
/// with base and ingredients stored as canonical game ids (GameDatasetIds).
/// A version-2 save fingerprint selects a scoped file; the default file below is the fallback.
/// </summary>
public sealed class LocalSavedRecipeStore
{
    public const int MaxRecipes = 50;

    /// <summary>Default fallback file, in the helper's own folder, kept separate from the game
    /// save files.</summary>
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        "AppData", "LocalLow", "TVGS", "Schedule I", "DraveVan", "saved-recipes.json");

    /// <summary>
    /// Only fingerprints accepted by SaveGenerationIdentity.IsV2Fingerprint become file names;
    /// anything else throws ArgumentException before a path is built.
    /// </summary>
    public static string BuildScopedPath(string saveFingerprint)
    {
        if (!SaveGenerationIdentity.IsV2Fingerprint(saveFingerprint))
        {
            throw new ArgumentException("Save fingerprint is not a safe recipe-store scope.", nameof(saveFingerprint));
        }
        // The scoped file sits in a saved-recipes subfolder beside the default file and is named
        // after the fingerprint, with a .json extension.
        return Path.Combine(Path.GetDirectoryName(DefaultPath)!, "saved-recipes", saveFingerprint + ".json");
    }

    /// <summary>
    /// IncludeFields makes public fields serialize as well as properties; members that are null are
    /// left out of the written JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        IncludeFields = true,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly string _path;

    public LocalSavedRecipeStore(string path)
    {
        _path = path;
    }

    public List<LocalSavedRecipe> Read() => Read(throwOnIoError: false);

    /// <summary>
    /// A missing file or a JSON null reads as an empty list, and valid entries past the 50th are
    /// dropped. When throwOnIoError is true, IOException and UnauthorizedAccessException reach the
    /// caller, while any other failure, such as malformed JSON, still yields an empty list.
    /// </summary>
    private List<LocalSavedRecipe> Read(bool throwOnIoError)
    {
        try
        {
            return File.Exists(_path)
                ? (JsonSerializer.Deserialize<List<LocalSavedRecipe>>(File.ReadAllText(_path), JsonOptions) ?? [])
                    .Where(IsValidStoredEntry)
                    .Take(MaxRecipes)
                    .ToList()
                : [];
        }
        catch (Exception ex) when (!throwOnIoError || ex is not (IOException or UnauthorizedAccessException))
        {
            // A corrupt file must not break the caller; start fresh rather than crash.
            return [];
        }
    }

    public LocalSavedRecipeSaveResult Save(LocalMix mix, DateTimeOffset? savedAt = null)
    {
        var validationError = Validate(mix);
        if (validationError is not null)
        {
            return new LocalSavedRecipeSaveResult(false, false, validationError, Read().Count);
        }
        List<LocalSavedRecipe> entries;
        try
        {
            entries = Read(throwOnIoError: true);
        }
        catch (Exception ex)
        {
            // An unreadable file is left untouched, since writing now would replace every stored entry.
            return new LocalSavedRecipeSaveResult(false, false, ex.Message, Read().Count);
        }
        // The id comes from the base and ingredients only, so saving the same combination again
        // under another name replaces the old entry.
        var recipeId = BuildRecipeId(mix.Base, mix.Ingredients);
        var existingIndex = entries.FindIndex(entry => string.Equals(entry.RecipeId, recipeId, StringComparison.Ordinal));
        // A null ProductId is stored as an empty string, and CloneStep builds new step objects, so
        // the stored entry shares no step objects with the mix.
        var entry = new LocalSavedRecipe
        {
            RecipeId = recipeId,
            Name = RecipeCardPresentation.FriendlyRecipeTitle(mix.GameName, mix.Name),
            ProductId = mix.ProductId ?? "",
            Base = GameDatasetIds.Canonicalize(mix.Base),
            Ingredients = mix.Ingredients.Select(GameDatasetIds.Canonicalize).ToList(),
            Steps = mix.Steps.Select(CloneStep).ToList(),
            SavedAt = savedAt ?? DateTimeOffset.UtcNow,
        };

        var replacedExisting = existingIndex >= 0;
        if (replacedExisting)
        {
            entries.RemoveAt(existingIndex);
        }

        // Newest entries go first. Example: with 50 stored and a new id, the insert makes 51 and
        // RemoveRange drops the entry at index 50; replacing an existing id keeps the count at 50.
        entries.Insert(0, entry);
        if (entries.Count > MaxRecipes)
        {
            entries.RemoveRange(MaxRecipes, entries.Count - MaxRecipes);
        }

        try
        {
            var directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }
            // Write-then-move so a crash mid-write can't leave a half-written, corrupt JSON file
            // behind (a corrupt file is treated as empty, which would silently lose every entry).
            var tempPath = $"{_path}.{Guid.NewGuid():N}.tmp";
            File.WriteAllText(tempPath, JsonSerializer.Serialize(entries, JsonOptions));
            File.Move(tempPath, _path, overwrite: true);
            return new LocalSavedRecipeSaveResult(true, replacedExisting, null, entries.Count);
        }
        catch (Exception ex)
        {
            // A failed disk write is reported in the result instead of being thrown.
            return new LocalSavedRecipeSaveResult(false, replacedExisting, ex.Message, Read().Count);
        }
    }

    /// <summary>
    /// The recipe's identity, built from the base and the ingredients.
    /// </summary>
    public static string BuildRecipeId(string baseId, IEnumerable<string> ingredients)
    {
        return RecipeProjectionIdentity.SavedRecipeId(baseId, ingredients);
    }

    /// <summary>
    /// Returns the first problem found as a user-facing message, or null if the mix can be saved.
    /// There must be 1 to 64 ingredients, each non-blank and at most 64 characters, with one step
    /// per ingredient. Each step's IngredientId must equal the ingredient at the same index,
    /// ignoring case, and must name an output product. A null Name is allowed.
    /// </summary>
    private static string? Validate(LocalMix mix)
    {
        if (mix is null) return "Mix data is missing.";
        if (!IsBoundedString(mix.Base)) return "Mix base product is missing.";
        if (mix.Ingredients is null || mix.Ingredients.Count == 0 || mix.Ingredients.Count > 64)
            return "Mix must contain between 1 and 64 ingredients.";
        if (mix.Steps is null || mix.Steps.Count != mix.Ingredients.Count) return "Mix step data is incomplete.";
        if (mix.Ingredients.Any(id => !IsBoundedString(id))) return "Mix contains an invalid ingredient.";
        if (mix.Name is not null && mix.Name.Length > 64) return "Mix name is too long.";
        for (var index = 0; index < mix.Steps.Count; index++)
        {
            var step = mix.Steps[index];
            if (step is null
                || !IsBoundedString(step.IngredientId)
                || !string.Equals(step.IngredientId, mix.Ingredients[index], StringComparison.OrdinalIgnoreCase)
                || !IsBoundedString(step.OutputProductId))
            {
                return "Mix step data is invalid.";
            }
        }
        return null;
    }

    /// <summary>
    /// Uses the same count and length limits as Validate, and also needs a non-blank recipe id and
    /// a non-null name of at most 64 characters; an entry that fails is skipped, not repaired.
    /// </summary>
    private static bool IsValidStoredEntry(LocalSavedRecipe? entry)
    {
        return entry is not null
            && IsBoundedString(entry.RecipeId)
            && entry.Name is not null
            && entry.Name.Length <= 64
            && IsBoundedString(entry.Base)
            && entry.Ingredients is not null
            && entry.Steps is not null
            && entry.Ingredients.Count > 0
            && entry.Ingredients.Count <= 64
            && entry.Steps.Count == entry.Ingredients.Count
            && entry.Ingredients.All(IsBoundedString)
            && entry.Steps.All(step => step is not null && IsBoundedString(step.IngredientId) && IsBoundedString(step.OutputProductId));
    }

    /// <summary>
    /// Null, empty and whitespace-only strings fail, as does anything longer than 64 characters.
    /// </summary>
    private static bool IsBoundedString(string value)
    {
        return !string.IsNullOrWhiteSpace(value) && value.Length <= 64;
    }

    /// <summary>
    /// Keeps at most the first eight output effects and turns a null effect list into an empty one;
    /// only the ingredient id is canonicalized, and the output product id is copied as given.
    /// </summary>
    private static LocalMixStep CloneStep(LocalMixStep step) => new()
    {
        IngredientId = GameDatasetIds.Canonicalize(step.IngredientId),
        OutputProductId = step.OutputProductId,
        OutputEffects = step.OutputEffects?.Take(8).ToList() ?? [],
        EffectsAvailable = step.EffectsAvailable,
    };
}
