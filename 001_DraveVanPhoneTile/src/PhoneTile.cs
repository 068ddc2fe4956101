/*
 * Loads a player's saved mix definitions for one save from two JSON files under a per-user folder:
 * an uncapped save copy and a live copy capped at 2 MiB. Both are parsed strictly and then merged
 * by product identity, so each product ends up with its richest or complete row. Signature hashes
 * each file's existence, length, write time and content into one value, so callers can notice
 * changes without parsing. Both public entry points reject a fingerprint that is not V2 up front,
 * and they turn any exception into an empty list or a missing signature. The file also defines the
 * shape of a saved recipe and of a save result.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.Generic;
using DraveVan.BridgeContracts;
using DraveVan.BridgeMod;

namespace DraveVan.PhoneTile
{
    // ══════════════════════════════════════════════════════
    //  Local user mix definitions (my-mixes.json).
    // ══════════════════════════════════════════════════════

    internal static class LocalMixesService
    {
        /// <summary>
        /// Every public overload resolves under this fixed per-user folder; the internal overloads
        /// take an explicit root so another directory can be used instead.
        /// </summary>
        private static readonly string Root = Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile),
            "AppData", "LocalLow", "TVGS", "Schedule I", "DraveVan");

        /// <summary>
        /// Per-file snapshot consumed only by Signature. An empty ContentHash means the file is
        /// missing or is larger than the hash cap.
        /// </summary>
        private readonly record struct SourceSignature(
            bool Exists,
            long Length,
            long LastWriteUtcTicks,
            byte[] ContentHash)
        {
            /// <summary>
            /// Formats into the signature material as "False|0|0|" followed by an empty hex string.
            /// </summary>
            internal static SourceSignature Missing =>
                new SourceSignature(false, 0, 0, Array.Empty<byte>());
            public bool Exists { get; init; } = Exists;
            public long Length { get; init; } = Length;
            public long LastWriteUtcTicks { get; init; } = LastWriteUtcTicks;
            public byte[] ContentHash { get; init; } = ContentHash;
        }

        /// <summary>
        /// 2 MiB, applied only to the live document; the save document is read with no cap.
        /// </summary>
        private const long MaxLiveDocumentBytes = 2097152;
        /// <summary>
        /// 8 MiB; above this a file contributes only its metadata to the signature.
        /// </summary>
        private const long MaxSignatureContentHashBytes = 8388608;

        public static string BuildScopedPath(string saveFingerprint)
            => BuildScopedPath(Root, saveFingerprint);

        /// <summary>
        /// Produces root/my-mixes/&lt;fingerprint&gt;.json. It throws ArgumentException first if
        /// the fingerprint is not V2, so the fingerprint can never steer the path.
        /// </summary>
        internal static string BuildScopedPath(string root, string saveFingerprint)
        {
            ValidateScope(saveFingerprint);
            return Path.Combine(root, "my-mixes", saveFingerprint + ".json");
        }

        /// <summary>
        /// Same as BuildScopedPath, but in the sibling folder my-mixes-live.
        /// </summary>
        internal static string BuildLiveScopedPath(string root, string saveFingerprint)
        {
            ValidateScope(saveFingerprint);
            return Path.Combine(root, "my-mixes-live", saveFingerprint + ".json");
        }

        public static List<LocalMix> Read(string saveFingerprint)
            => Read(saveFingerprint, Root);

        /// <summary>
        /// The V2 check runs before any path is built, so ValidateScope cannot throw here. The save
        /// copy is read first so that Merge can apply live rows over it.
        /// </summary>
        internal static List<LocalMix> Read(string saveFingerprint, string root)
        {
            if (!SaveGenerationIdentity.IsV2Fingerprint(saveFingerprint))
                return new List<LocalMix>();
            try
            {
                var save = ReadDocument(BuildScopedPath(root, saveFingerprint), maxBytes: null);
                var live = ReadDocument(BuildLiveScopedPath(root, saveFingerprint), MaxLiveDocumentBytes);
                return Merge(save, live);
            }
            catch { return new List<LocalMix>(); }
        }

        public static LocalFileSignature Signature(string saveFingerprint)
            => Signature(saveFingerprint, Root);

        /// <summary>
        /// Returns Missing for a bad scope, when neither file exists, or on any I/O error. A result
        /// with Exists true therefore always reflects at least one present file.
        /// </summary>
        internal static LocalFileSignature Signature(string saveFingerprint, string root)
        {
            if (!SaveGenerationIdentity.IsV2Fingerprint(saveFingerprint))
                return LocalFileSignature.Missing;
            try
            {
                var save = ReadSourceSignature(BuildScopedPath(root, saveFingerprint));
                var live = ReadSourceSignature(BuildLiveScopedPath(root, saveFingerprint));
                if (!save.Exists && !live.Exists)
                    return LocalFileSignature.Missing;

                // Both halves are always included, so a change in either file alters the material.
                // Booleans format as "True"/"False", and an empty hash contributes an empty hex
                // string.
                var material = Encoding.UTF8.GetBytes(
                    $"save|{save.Exists}|{save.Length}|{save.LastWriteUtcTicks}|" +
                    $"{Convert.ToHexString(save.ContentHash)}\n" +
                    $"live|{live.Exists}|{live.Length}|{live.LastWriteUtcTicks}|" +
                    Convert.ToHexString(live.ContentHash));
                var hash = SHA256.HashData(material);
                // Folds the first 8 bytes of the SHA-256 into an Int64, and reports the combined
                // length without overflowing.
                var combinedLength = SaturatingAdd(save.Length, live.Length);
                return new LocalFileSignature(true, combinedLength,
                    BitConverter.ToInt64(hash, 0));
            }
            catch { return LocalFileSignature.Missing; }
        }

        private static List<LocalMix> ReadDocument(string path, long? maxBytes)
        {
            var result = new List<LocalMix>();
            try
            {
                var info = new FileInfo(path);
                // Since && binds tighter than ||, the byte limit is tested only when maxBytes has
                // a value. A missing, zero-length or oversized file yields an empty list.
                if (!info.Exists || info.Length <= 0 || maxBytes is { } byteLimit && info.Length > byteLimit) return result;
                using var doc = JsonDocument.Parse(File.ReadAllBytes(path));
                // A root without a "mixes" array is treated as having no mixes, not as an error.
                if (!doc.RootElement.TryGetProperty("mixes", out var arr) || arr.ValueKind != JsonValueKind.Array)
                    return result;
                foreach (var m in arr.EnumerateArray())
                {
                    // A single malformed mix discards the whole document, including mixes already
                    // parsed, by returning a fresh empty list.
                    if (!HasValidMixStructure(m)) return new List<LocalMix>();
                    // ProductId falls back to the name when productId is absent. Both that value
                    // and Base go through GameDatasetIds.Canonicalize.
                    var mix = new LocalMix
                    {
                        Name = GetStr(m, "name") ?? "",
                        ProductId = GameDatasetIds.Canonicalize(GetStr(m, "productId") ?? GetStr(m, "name") ?? ""),
                        GameName = GetStr(m, "gameName") ?? "",
                        Base = GameDatasetIds.Canonicalize(GetStr(m, "base") ?? ""),
                    };
                    if (m.TryGetProperty("ingredients", out var ing) && ing.ValueKind == JsonValueKind.Array)
                        foreach (var i in ing.EnumerateArray())
                            if (i.ValueKind == JsonValueKind.String)
                                mix.Ingredients.Add(GameDatasetIds.Canonicalize(i.GetString()!));
                    if (m.TryGetProperty("steps", out var stp) && stp.ValueKind == JsonValueKind.Array)
                        foreach (var s in stp.EnumerateArray())
                        {
                            if (s.ValueKind != JsonValueKind.Object) continue;
                            var step = new LocalMixStep
                            {
                                IngredientId = GameDatasetIds.Canonicalize(GetStr(s, "ingredientId") ?? ""),
                                OutputProductId = GetStr(s, "outputProductId") ?? "",
                                EffectsAvailable = GetBool(s, "effectsAvailable"),
                            };
                            if (s.TryGetProperty("outputEffects", out var eff) && eff.ValueKind == JsonValueKind.Array)
                                foreach (var ev in eff.EnumerateArray())
                                    if (ev.ValueKind == JsonValueKind.String)
                                        step.OutputEffects.Add(ev.GetString());
                            mix.Steps.Add(step);
                        }
                    // The longer of the two lists counts as the chain length; 3 ingredients and 5
                    // steps give 5. An over-limit mix is still returned, only marked with a
                    // reason.
                    var stepCount = Math.Max(mix.Ingredients.Count, mix.Steps.Count);
                    if (stepCount > PendingMixLimits.MaxChainSteps)
                        mix.SaveDisabledReason = PendingMixLimits.OverLimitReason(stepCount);
                    result.Add(mix);
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Output keeps first-seen order; later duplicates replace the entry in that slot rather
        /// than being appended.
        /// </summary>
        private static List<LocalMix> Merge(
            IReadOnlyList<LocalMix> saveMixes,
            IReadOnlyList<LocalMix> liveMixes)
        {
            var merged = new List<LocalMix>();
            // Case-insensitive, so "Foo" and "foo" count as one product.
            var indexes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var mix in saveMixes) AddOrReplace(merged, indexes, mix, isLive: false);
            foreach (var mix in liveMixes) AddOrReplace(merged, indexes, mix, isLive: true);
            return merged;
        }

        private static void AddOrReplace(
            List<LocalMix> merged,
            Dictionary<string, int> indexes,
            LocalMix candidate,
            bool isLive)
        {
            var key = CanonicalProductIdentity(candidate);
            if (!indexes.TryGetValue(key, out var existing))
            {
                indexes[key] = merged.Count;
                merged.Add(candidate);
                return;
            }
            var current = merged[existing];
            if (!isLive)
            {
                // Among save rows, only a strictly richer duplicate wins; on a tie the earlier row
                // stays.
                if (Richness(candidate) > Richness(current)) merged[existing] = candidate;
                return;
            }

            // A complete live row replaces an equally rich or poorer entry with
            // the same product identity.
            if (IsComplete(candidate)
                && Richness(candidate) >= Richness(current)
                || !IsComplete(current)
                && Richness(candidate) > Richness(current)) merged[existing] = candidate;
        }

        /// <summary>
        /// Name takes precedence over ProductId, so rows with the same name but different product
        /// ids merge into one entry.
        /// </summary>
        private static string CanonicalProductIdentity(LocalMix mix)
            => GameDatasetIds.Canonicalize(
                string.IsNullOrWhiteSpace(mix.Name) ? mix.ProductId : mix.Name);

        /// <summary>
        /// A mix object may omit optional collections, but a non-array
        /// collection, mixed collection, or non-object step invalidates the
        /// whole document. Never truncate or reinterpret partial data.
        /// </summary>
        private static bool HasValidMixStructure(JsonElement mix)
        {
            // A missing or null "steps" is valid, but any other non-array value fails. Each step
            // must be an object whose outputEffects, if present, holds only strings.
            if (mix.ValueKind != JsonValueKind.Object
                || !HasOptionalStringArray(mix, "ingredients")) return false;
            if (!mix.TryGetProperty("steps", out var steps)
                || steps.ValueKind == JsonValueKind.Null) return true;
            if (steps.ValueKind != JsonValueKind.Array) return false;
            foreach (var step in steps.EnumerateArray())
                if (step.ValueKind != JsonValueKind.Object
                    || !HasOptionalStringArray(step, "outputEffects")) return false;
            return true;
        }

        /// <summary>
        /// Absent or null passes, and an empty array passes. Any non-string element fails.
        /// </summary>
        private static bool HasOptionalStringArray(JsonElement element, string propertyName)
        {
            if (!element.TryGetProperty(propertyName, out var values)
                || values.ValueKind == JsonValueKind.Null) return true;
            if (values.ValueKind != JsonValueKind.Array) return false;
            foreach (var value in values.EnumerateArray())
                if (value.ValueKind != JsonValueKind.String) return false;
            return true;
        }

        /// <summary>
        /// Steps must pair one-to-one with ingredients, and each step needs an ingredient, an
        /// output product and a true effects flag. OutputEffects may be empty.
        /// </summary>
        private static bool IsComplete(LocalMix mix) =>
            !string.IsNullOrWhiteSpace(mix.Name)
            && !string.IsNullOrWhiteSpace(mix.ProductId)
            && !string.IsNullOrWhiteSpace(mix.GameName)
            && !string.IsNullOrWhiteSpace(mix.Base)
            && mix.Ingredients.Count > 0
            && mix.Steps.Count == mix.Ingredients.Count
            && mix.Steps.All(step => !string.IsNullOrWhiteSpace(step.IngredientId)
                && !string.IsNullOrWhiteSpace(step.OutputProductId)
                && step.EffectsAvailable);

        /// <summary>
        /// Worked example: four filled header fields give 4, two ingredients give 8, and two steps
        /// give 8. Each step with ingredient, output, effects flag and 3 effects adds 1+1+2+3 = 7,
        /// so two such steps add 14, for a total of 34.
        /// </summary>
        private static int Richness(LocalMix mix)
        {
            var score = 0;
            if (!string.IsNullOrWhiteSpace(mix.Name)) score++;
            if (!string.IsNullOrWhiteSpace(mix.ProductId)) score++;
            if (!string.IsNullOrWhiteSpace(mix.GameName)) score++;
            if (!string.IsNullOrWhiteSpace(mix.Base)) score++;
            score += mix.Ingredients.Count * 4;
            score += mix.Steps.Count * 4;
            foreach (var step in mix.Steps)
            {
                if (!string.IsNullOrWhiteSpace(step.IngredientId)) score++;
                if (!string.IsNullOrWhiteSpace(step.OutputProductId)) score++;
                if (step.EffectsAvailable) score += 2;
                score += step.OutputEffects.Count;
            }
            return score;
        }

        private static void ValidateScope(string saveFingerprint)
        {
            // Guards every path builder so that only fingerprints accepted by
            // SaveGenerationIdentity reach Path.Combine.
            if (!SaveGenerationIdentity.IsV2Fingerprint(saveFingerprint))
                throw new ArgumentException("Save fingerprint is not a safe discovered-mix scope.",
                    nameof(saveFingerprint));
        }

        private static SourceSignature ReadSourceSignature(string path)
        {
            var info = new FileInfo(path);
            if (!info.Exists) return SourceSignature.Missing;
            // Metadata is sufficient for a file larger than the hash cap;
            // hashing an arbitrarily large save would stall the open path.
            if (info.Length > MaxSignatureContentHashBytes)
                return new SourceSignature(true, info.Length,
                    info.LastWriteTimeUtc.Ticks, Array.Empty<byte>());
            // Sharing ReadWrite and Delete lets the hash proceed while another process holds the
            // file open for writing.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            using var sha256 = SHA256.Create();
            var hash = sha256.ComputeHash(stream);
            return new SourceSignature(true, info.Length, info.LastWriteTimeUtc.Ticks, hash);
        }

        private static long SaturatingAdd(long first, long second)
        {
            // Both inputs are FileInfo lengths and so are non-negative. For example,
            // long.MaxValue-10 plus 20 returns long.MaxValue instead of wrapping.
            return first > long.MaxValue - second ? long.MaxValue : first + second;
        }

        private static string GetStr(JsonElement e, string p)
        {
            // Returns null for an absent or non-string value, so "name": 5 is treated as missing.
            if (!e.TryGetProperty(p, out var v) || v.ValueKind != JsonValueKind.String) return null;
            return v.GetString();
        }

        private static bool GetBool(JsonElement e, string p)
            => e.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.True;
    }

    /// <summary>
    /// One local recipe the player chose to save.
    /// </summary>
    public sealed class LocalSavedRecipe
    {
        /// <summary>
        /// Property names are fixed by JsonPropertyName. Strings and lists default to empty, so a
        /// freshly constructed instance serializes no nulls.
        /// </summary>
        [JsonPropertyName("recipeId")] public string RecipeId { get; set; } = "";
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("productId")] public string ProductId { get; set; } = "";
        [JsonPropertyName("base")] public string Base { get; set; } = "";
        [JsonPropertyName("ingredients")] public List<string> Ingredients { get; set; } = new();
        [JsonPropertyName("steps")] public List<LocalMixStep> Steps { get; set; } = new();
        /// <summary>
        /// Left at default(DateTimeOffset) unless assigned.
        /// </summary>
        [JsonPropertyName("savedAt")] public DateTimeOffset SavedAt { get; set; }
    }

    /// <summary>
    /// Positional record struct whose value equality compares all four members in the order
    /// Accepted, Deduped, Reason, Count.
    /// </summary>
    public readonly record struct LocalSavedRecipeSaveResult(
        bool Accepted, bool Deduped, string Reason, int Count);

}
