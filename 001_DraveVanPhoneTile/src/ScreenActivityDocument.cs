using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraveVan.PhoneTile;

/// <summary>
/// bridge-screen-activity.json: which bridge-fed screen the tile shows, for the bridge's adaptive
/// cadence. VisibleScreen is "phoneRecipes", "advisorDispatches" or null.
/// </summary>
internal sealed class ScreenActivityDocument
{
    /// <summary>
    /// Cap on the UTF-8 JSON size, 4096 bytes; larger documents are never handed out.
    /// </summary>
    public const int MaxSerializedBytes = 4096;

    [JsonPropertyName("playthroughGeneration")] public string PlaythroughGeneration { get; set; } = "";
    [JsonPropertyName("runtimeSession")] public string RuntimeSession { get; set; } = "";
    [JsonPropertyName("tileInstanceId")] public string TileInstanceId { get; set; } = "";
    /// <summary>
    /// Sequence is written as a JSON number; Sequence and the timestamp are not checked here.
    /// </summary>
    [JsonPropertyName("sequence")] public long Sequence { get; set; }
    [JsonPropertyName("updatedAt")] public string UpdatedAt { get; set; } = "";
    [JsonPropertyName("visibleScreen")] public string? VisibleScreen { get; set; }
}

internal static class ScreenActivitySerializer
{
    internal static bool TrySerialize(ScreenActivityDocument document, out byte[] utf8, out string? reason)
    {
        // Default options are used, so keys come only from the JsonPropertyName attributes and a
        // null VisibleScreen is written as null.
        utf8 = JsonSerializer.SerializeToUtf8Bytes(document);
        if (utf8.Length > ScreenActivityDocument.MaxSerializedBytes)
        {
            reason = "overBudget";
            // On failure the bytes are emptied, so a caller never gets a partial or oversized
            // document.
            utf8 = Array.Empty<byte>();
            return false;
        }
        reason = null;
        return true;
    }
}
