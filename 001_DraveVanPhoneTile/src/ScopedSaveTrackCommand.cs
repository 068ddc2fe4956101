/*
 * Builds the anonymous object for a saveMix command tied to one save generation. It rejects a
 * non-V2 fingerprint, a null mix or a malformed request id, then fills the product id and display
 * name with fallbacks and copies each step. The object is returned for a caller to serialize.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using DraveVan.BridgeMod;

namespace DraveVan.PhoneTile;

internal static class ScopedSaveTrackCommand
{
    internal static object Create(
        string activeSaveFingerprint,
        LocalMix mix,
        string requestId,
        DateTimeOffset capturedAt)
    {
        if (!SaveGenerationIdentity.IsV2Fingerprint(activeSaveFingerprint))
            throw new ArgumentException(
                "A validated save generation is required.",
                nameof(activeSaveFingerprint));
        if (mix is null)
            throw new ArgumentNullException(nameof(mix));
        if (!IsSafeRequestId(requestId))
            throw new ArgumentException("The request id is invalid.", nameof(requestId));

        // A blank ProductId falls back to the mix Name, and so does a blank GameName, so both
        // fields can end up holding the same name.
        var resultProductId = string.IsNullOrWhiteSpace(mix.ProductId)
            ? mix.Name
            : mix.ProductId;
        var displayProductName = string.IsNullOrWhiteSpace(mix.GameName)
            ? mix.Name
            : mix.GameName;
        return new
        {
            command = "saveMix",
            saveFingerprint = activeSaveFingerprint,
            requestId,
            mix = new
            {
                productId = resultProductId,
                ingredientIds = mix.Ingredients,
                name = displayProductName,
                capturedAt = capturedAt.UtcDateTime.ToString(
                    "O",
                    CultureInfo.InvariantCulture),
                source = "inGameTile",
                steps = mix.Steps.ConvertAll(step => new
                {
                    ingredientId = step.IngredientId,
                    outputProductId = step.OutputProductId,
                    outputEffects = step.OutputEffects
                })
            }
        };
    }

    /// <summary>
    /// Accepts only exactly 32 letter-or-digit characters, the length a Guid formatted with "N"
    /// produces; null, empty or hyphenated ids are rejected.
    /// </summary>
    private static bool IsSafeRequestId(string? requestId) =>
        requestId != null && requestId.Length == 32 &&
        requestId.All(char.IsLetterOrDigit);
}
