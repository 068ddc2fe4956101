/*
 * Loads the cached phone recipe snapshot from a JSON file and sorts it into Empty, Fresh, Offline,
 * Stale or Expired for the current time and active save. The file passes several gates in order:
 * the active fingerprint must be V2, then there are size limits, an exact set of top-level keys,
 * version and fingerprint matches, and bounds on every recipe. Expired rows are then dropped, and
 * the state is chosen from the snapshot's expiry and the offline timestamp. Any failure, including
 * an exception, gives Empty, so callers never see a partly checked cache.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using DraveVan.BridgeContracts;
using DraveVan.BridgeMod;

namespace DraveVan.PhoneTile;

public sealed class PhoneRecipeAvailabilityReader
{
    /// <summary>
    /// 512 KiB. Larger files, and empty ones, are rejected before any bytes are read.
    /// </summary>
    private const int MaxCacheBytes = 512 * 1024;
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };
    private readonly string _path;

    public PhoneRecipeAvailabilityReader(string path)
    {
        _path = path;
    }

    /// <summary>
    /// A fixed file under the user profile's AppData\LocalLow folder. The constructor takes any
    /// path, so this default is only used when a caller passes it.
    /// </summary>
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        "AppData",
        "LocalLow",
        "TVGS",
        "Schedule I",
        "DraveVan",
        "phone-recipes-cache.json");

    public PhoneRecipeAvailabilityRead Read(
        DateTimeOffset now,
        string? activeSaveFingerprint)
    {
        try
        {
            if (!SaveGenerationIdentity.IsV2Fingerprint(
                    activeSaveFingerprint) ||
                !File.Exists(_path))
            {
                return Empty();
            }
            var fileInfo = new FileInfo(_path);
            if (fileInfo.Length <= 0 || fileInfo.Length > MaxCacheBytes)
                return Empty();
            byte[] bytes = File.ReadAllBytes(_path);
            using var document = JsonDocument.Parse(bytes);
            // The exact-key check is case-sensitive, even though deserialization below ignores
            // case. A root with an extra, missing or differently cased key is rejected.
            if (!HasExactProperties(
                    document.RootElement,
                    "version",
                    "saveFingerprint",
                    "snapshot",
                    "fetchedAt",
                    "offlineSince"))
                return Empty();
            var cache = JsonSerializer.Deserialize<PhoneRecipeCacheDocument>(
                bytes,
                JsonOptions);
            BridgePhoneRecipeSnapshot? snapshot = cache?.Snapshot;
            // IsSafeSnapshot runs before expired rows are filtered out, so one malformed row, even
            // an expired one, rejects the whole cache.
            if (cache is null ||
                cache.Version != 2 ||
                !string.Equals(
                    cache.SaveFingerprint,
                    activeSaveFingerprint,
                    StringComparison.Ordinal) ||
                !SaveGenerationIdentity.IsV2Fingerprint(cache.SaveFingerprint) ||
                snapshot is null ||
                snapshot.SchemaVersion != 1 ||
                snapshot.Recipes is null ||
                snapshot.Recipes.Count > 50 ||
                !DateTimeOffset.TryParse(
                    snapshot.ExpiresAt,
                    out DateTimeOffset expiresAt) ||
                !IsSafeSnapshot(snapshot))
            {
                return Empty();
            }

            DateTimeOffset fetchedAt = cache.FetchedAt;
            DateTimeOffset? offlineSince = cache.OfflineSince;
            // This replaces the snapshot's list in place. Rows whose expiry doesn't parse are also
            // dropped, and a row is kept up to and including its expiry instant.
            snapshot.Recipes = snapshot.Recipes
                .Where(recipe => recipe is not null &&
                                 DateTimeOffset.TryParse(
                                     recipe.ExpiresAt,
                                     out DateTimeOffset rowExpiresAt) &&
                                 now <= rowExpiresAt)
                .ToList();
            // With no live rows the offline check is skipped, and the state depends only on the
            // snapshot's expiry.
            if (snapshot.Recipes.Count == 0)
            {
                if (now <= expiresAt)
                {
                    return new PhoneRecipeAvailabilityRead
                    {
                        State = PhoneRecipeAvailabilityState.Fresh,
                        Snapshot = snapshot,
                        FetchedAt = fetchedAt,
                        OfflineSince = offlineSince
                    };
                }
                if (now <= expiresAt.AddHours(24))
                {
                    return new PhoneRecipeAvailabilityRead
                    {
                        State = PhoneRecipeAvailabilityState.Stale,
                        Snapshot = snapshot,
                        FetchedAt = fetchedAt,
                        OfflineSince = offlineSince
                    };
                }
                return new PhoneRecipeAvailabilityRead
                {
                    State = PhoneRecipeAvailabilityState.Expired,
                    FetchedAt = fetchedAt
                };
            }
            // Offline applies only between offlineSince and the snapshot expiry. For example, with
            // expiresAt at 12:00 and offlineSince at 10:00, a read at 11:00 is Offline, at 9:00 it
            // is Fresh, and at 13:00 it is Stale.
            if (offlineSince is not null &&
                now >= offlineSince.Value &&
                now <= expiresAt)
            {
                return new PhoneRecipeAvailabilityRead
                {
                    State = PhoneRecipeAvailabilityState.Offline,
                    Snapshot = snapshot,
                    FetchedAt = fetchedAt,
                    OfflineSince = offlineSince
                };
            }
            if (now <= expiresAt)
            {
                return new PhoneRecipeAvailabilityRead
                {
                    State = PhoneRecipeAvailabilityState.Fresh,
                    Snapshot = snapshot,
                    FetchedAt = fetchedAt,
                    OfflineSince = offlineSince
                };
            }
            // The grace period is 24 hours past expiry. With expiresAt at 12:00, a read at 11:59
            // the next day is Stale and a read at 12:01 is Expired.
            if (now <= expiresAt.AddHours(24))
            {
                return new PhoneRecipeAvailabilityRead
                {
                    State = PhoneRecipeAvailabilityState.Stale,
                    Snapshot = snapshot,
                    FetchedAt = fetchedAt,
                    OfflineSince = offlineSince
                };
            }
            // Expired carries only FetchedAt, with no snapshot or offline time.
            return new PhoneRecipeAvailabilityRead
            {
                State = PhoneRecipeAvailabilityState.Expired,
                FetchedAt = fetchedAt
            };
        }
        catch
        {
            return Empty();
        }
    }

    private static PhoneRecipeAvailabilityRead Empty() => new()
    {
        State = PhoneRecipeAvailabilityState.Empty
    };

    /// <summary>
    /// Each name in the object must remove one expected name. A duplicate key fails on its second
    /// Remove, and any expected name left over fails the final count.
    /// </summary>
    private static bool HasExactProperties(
        JsonElement element,
        params string[] expected)
    {
        if (element.ValueKind != JsonValueKind.Object)
            return false;
        var names = new HashSet<string>(expected, StringComparer.Ordinal);
        foreach (JsonProperty property in element.EnumerateObject())
            if (!names.Remove(property.Name))
                return false;
        return names.Count == 0;
    }

    /// <summary>
    /// Checks every row's string lengths (at most 64), counts and number ranges, and requires exact
    /// lowercase values for profile mode and source. A name may be empty but not null. Profit only
    /// has to be finite, while the profit margin must also lie within ±100000.
    /// </summary>
    private static bool IsSafeSnapshot(BridgePhoneRecipeSnapshot snapshot)
    {
        if (string.IsNullOrWhiteSpace(snapshot.SnapshotId) ||
            snapshot.SnapshotId.Length > 64 ||
            snapshot.OmittedCount < 0)
        {
            return false;
        }
        foreach (BridgePhoneRecipe recipe in snapshot.Recipes)
        {
            if (recipe is null ||
                string.IsNullOrWhiteSpace(recipe.RecipeId) ||
                recipe.RecipeId.Length > 64 ||
                recipe.Name is null ||
                recipe.Name.Length > 64 ||
                string.IsNullOrWhiteSpace(recipe.ProductId) ||
                recipe.ProductId.Length > 64 ||
                recipe.IngredientIds is null ||
                recipe.IngredientIds.Count == 0 ||
                recipe.IngredientIds.Count > 64 ||
                recipe.IngredientIds.Exists(
                    id => string.IsNullOrWhiteSpace(id) || id.Length > 64) ||
                !double.IsFinite(recipe.SellPrice) ||
                recipe.SellPrice < 0 ||
                !double.IsFinite(recipe.Profit) ||
                !double.IsFinite(recipe.ProfitMargin) ||
                recipe.ProfitMargin < -100000 ||
                recipe.ProfitMargin > 100000 ||
                recipe.ProfileMode is not ("standard" or "seeded") ||
                recipe.Source is not ("app-saved" or "game-observed") ||
                !DateTimeOffset.TryParse(
                    recipe.PublishedAt,
                    out _) ||
                !DateTimeOffset.TryParse(recipe.ExpiresAt, out _))
            {
                return false;
            }
            // When effects are available, the list must exist with at most eight non-blank
            // entries, and it may be empty. When they are not, the list must be null or empty.
            if (recipe.EffectsAvailable)
            {
                if (recipe.Effects is null ||
                    recipe.Effects.Count > 8 ||
                    recipe.Effects.Exists(
                        effect => string.IsNullOrWhiteSpace(effect) ||
                                  effect.Length > 64))
                {
                    return false;
                }
            }
            else if (recipe.Effects is not null && recipe.Effects.Count > 0)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Mirrors the five top-level keys required by HasExactProperties.
    /// </summary>
    private sealed class PhoneRecipeCacheDocument
    {
        [JsonPropertyName("version")]
        public int Version { get; set; }

        [JsonPropertyName("saveFingerprint")]
        public string SaveFingerprint { get; set; } = "";

        [JsonPropertyName("snapshot")]
        public BridgePhoneRecipeSnapshot? Snapshot { get; set; }

        [JsonPropertyName("fetchedAt")]
        public DateTimeOffset FetchedAt { get; set; }

        [JsonPropertyName("offlineSince")]
        public DateTimeOffset? OfflineSince { get; set; }
    }
}

/// <summary>
/// Snapshot is set only for Fresh, Offline and Stale, and FetchedAt is also set for Expired. Empty
/// sets neither.
/// </summary>
public sealed class PhoneRecipeAvailabilityRead
{
    public PhoneRecipeAvailabilityState State { get; init; }
    public BridgePhoneRecipeSnapshot? Snapshot { get; init; }
    public DateTimeOffset? FetchedAt { get; init; }
    public DateTimeOffset? OfflineSince { get; init; }
}
