/*
 * Reads a save slot's Products.json, pulls out its mix recipes and created-product records, has
 * MixRecipeGraph rebuild the mixes, and writes them as JSON to a per-fingerprint file under the
 * bridge directory. Write is the entry point. WriteSlot keeps a per-path cache of file signature,
 * parse time and a dirty flag, so an unchanged, clean file is not reparsed for five minutes after
 * its last parse. Invalidate sets that flag to force the next parse. A second cache holds the last
 * JSON written to each target, so identical output is not rewritten. The internal constructor lets
 * callers supply the signature reader, file opener and clock, and WriteSlot logs its failures
 * instead of throwing them.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace DraveVan.BridgeMod;

/// <summary>Filesystem disk discovery for reconstructed player mixes.</summary>
internal sealed class MyMixesWriter
{
    /// <summary>
    /// Uses the default directory along with the default signature reader, file opener and UTC
    /// clock.
    /// </summary>
    public MyMixesWriter(MelonBridgeLogger logger)
        : this(logger, DefaultDirectory(), null, null, null)
    {
    }

    /// <summary>
    /// Cache entry for one Products.json path. It records the fingerprint the file was parsed for,
    /// the file signature seen at that time and when the parse happened. Dirty forces a reparse
    /// even when the signature and age would allow a skip.
    /// </summary>
    private sealed class MixesRefreshState
    {
        public MixesRefreshState(string saveFingerprint, LocalFileSignature signature, DateTimeOffset lastParsedAt)
        {
            SaveFingerprint = saveFingerprint;
            Signature = signature;
            LastParsedAt = lastParsedAt;
        }
        public string SaveFingerprint { get; }
        public LocalFileSignature Signature { get; }
        public DateTimeOffset LastParsedAt { get; }
        public bool Dirty { get; set; }
    }

    private readonly MelonBridgeLogger _logger;
    /// <summary>
    /// Keyed by output file path, ignoring case. It lets WriteSlot skip the disk write when the
    /// rebuilt JSON string equals the last one written.
    /// </summary>
    private readonly Dictionary<string, string> _lastJsonByPath =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by source Products.json path, ignoring case. Entries are added only after a successful
    /// parse.
    /// </summary>
    private readonly Dictionary<string, MixesRefreshState?> _refreshByPath =
        new(StringComparer.OrdinalIgnoreCase);
    private string _directory;
    private readonly Func<string, LocalFileSignature> _fileSignatureReader;
    private readonly Func<string, Stream> _openRead;
    private readonly Func<DateTimeOffset> _utcNow;

    internal MyMixesWriter(MelonBridgeLogger logger, string directory,
        Func<string, LocalFileSignature>? fileSignatureReader, Func<string, Stream>? openRead,
        Func<DateTimeOffset>? utcNow)
    {
        _logger = logger;
        _directory = directory;
        _fileSignatureReader = fileSignatureReader ?? ReadFileSignature;
        // The stream shares read, write and delete access, so other handles can still write,
        // replace or delete the file while it is being read.
        _openRead = openRead ?? (path => new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete));
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
        // A failure here is ignored. WriteSlot creates the scoped subfolder itself before writing.
        try { Directory.CreateDirectory(directory); } catch { }
    }

    public static string BuildScopedPath(string directory, string saveFingerprint)
    {
        // The fingerprint becomes a file name, so only V2 fingerprints are accepted. For example,
        // directory D and fingerprint F give D/my-mixes/F.json.
        if (!SaveGenerationIdentity.IsV2Fingerprint(saveFingerprint)) throw new ArgumentException("Save fingerprint is not a safe discovered-mix scope.", nameof(saveFingerprint));
        return Path.Combine(directory, "my-mixes", saveFingerprint + ".json");
    }

    public void Write(DetectedSave save)
    {
        // Saves that are not eligible for pairing are skipped without logging.
        if (!save.IsPairingEligible) return;
        WriteSlot(save.SlotDirectory, save.Fingerprint.Fingerprint);
    }

    internal void Invalidate(string saveFingerprint)
    {
        if (!SaveGenerationIdentity.IsV2Fingerprint(saveFingerprint)) return;
        foreach (var state in _refreshByPath.Values)
        {
            // Every cached path parsed for this fingerprint is marked, so its next WriteSlot
            // reparses whatever its signature and age.
            if (state is not null && string.Equals(state.SaveFingerprint, saveFingerprint, StringComparison.Ordinal)) state.Dirty = true;
        }
    }

    private void WriteSlot(string slotDirectory, string saveFingerprint)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(slotDirectory)) return;
            var path = Path.Combine(slotDirectory, "Products.json");
            var signature = _fileSignatureReader(path);
            var now = _utcNow();
            // A call is skipped only when all three hold: the signature matches, the entry is
            // clean, and the last parse was under five minutes ago. With a parse at minute 0 on an
            // unchanged file, a call at minute 4 returns here and a call at minute 6 reparses.
            if (_refreshByPath.TryGetValue(path, out var state) && state?.Signature == signature
                && !state.Dirty && now - state.LastParsedAt < TimeSpan.FromMinutes(5)) return;
            // A missing file leaves the cache untouched, so the signature check runs again on
            // every call.
            if (!signature.Exists) return;

            var recipes = new List<MixRecipeRow>();
            Dictionary<string, MixProductRecord> created;
            using (var stream = _openRead(path))
            using (var document = JsonDocument.Parse(stream))
            {
                var root = document.RootElement;
                // MixRecipes may sit at the root or inside a ProductManagerData object. The switch
                // happens only when the root itself has no MixRecipes.
                if (!root.TryGetProperty("MixRecipes", out _)
                    && root.TryGetProperty("ProductManagerData", out var pm)
                    && pm.ValueKind == JsonValueKind.Object)
                {
                    root = pm;
                }
                if (!root.TryGetProperty("MixRecipes", out var rs)
                    || rs.ValueKind != JsonValueKind.Array)
                {
                    // Without a recipe array nothing is cached, so the next call parses the file
                    // again.
                    return;
                }
                foreach (var element in rs.EnumerateArray())
                {
                    var product = GetStr(element, "Product");
                    var mixer = GetStr(element, "Mixer");
                    var output = GetStr(element, "Output");
                    // A row is dropped if any of the three fields is missing, not a string, or
                    // empty.
                    if (!string.IsNullOrEmpty(product) && !string.IsNullOrEmpty(mixer) && !string.IsNullOrEmpty(output))
                    {
                        recipes.Add(new MixRecipeRow(product, mixer, output));
                    }
                }
                // Created products are read from the original root, because ReadCreatedProducts
                // does its own ProductManagerData lookup.
                created = ReadCreatedProducts(document.RootElement);
            }

            // The state is recorded before reconstruction, so a file that yields no mixes is still
            // cached and skipped until it changes, turns dirty or ages out.
            _refreshByPath[path] = new MixesRefreshState(saveFingerprint, signature, now);
            var mixes = MixRecipeGraph.Reconstruct(recipes, created);
            // With no mixes nothing is written, and any earlier file for this fingerprint stays as
            // it was.
            if (mixes.Count == 0) return;

            var json = BuildJson(mixes);
            var target = BuildScopedPath(_directory, saveFingerprint);
            // This cache lives only in memory, so the first write for a target after construction
            // always reaches disk.
            if (_lastJsonByPath.TryGetValue(target, out var previous) && json == previous) return;
            var scopedParent = Path.GetDirectoryName(target);
            if (!string.IsNullOrWhiteSpace(scopedParent)) Directory.CreateDirectory(scopedParent);
            File.WriteAllText(target, json);
            // The cache is updated only after the write succeeds, so a failed write is retried on
            // the next change.
            _lastJsonByPath[target] = json;
        }
        catch (Exception ex)
        {
            // This catches JSON parse errors, I/O errors and BuildScopedPath's ArgumentException
            // for a non-V2 fingerprint. A parse failure leaves the refresh state unrecorded, so
            // the file is tried again on the next call.
            _logger.WarningThrottled("My-mixes reconstruction failed.", ex);
        }
    }

    /// <summary>
    /// The collections are read in this order into one case-insensitive map, so an ID repeated in a
    /// later collection replaces the earlier record.
    /// </summary>
    private static readonly string[] CreatedProductCollections =
        { "CreatedWeed", "CreatedMeth", "CreatedCocaine", "CreatedShrooms" };

    private static Dictionary<string, MixProductRecord> ReadCreatedProducts(JsonElement root)
    {
        var created = new Dictionary<string, MixProductRecord>(StringComparer.OrdinalIgnoreCase);
        var source = root;
        if (root.TryGetProperty("ProductManagerData", out var manager)
            && manager.ValueKind == JsonValueKind.Object) source = manager;
        foreach (var collectionName in CreatedProductCollections)
        {
            if (!source.TryGetProperty(collectionName, out var collection)
                || collection.ValueKind != JsonValueKind.Array) continue;
            foreach (var element in collection.EnumerateArray())
            {
                if (element.ValueKind != JsonValueKind.Object) continue;
                // The first non-empty string among these names becomes the ID. An element with
                // none is skipped.
                var id = GetFirstStr(element, "ID", "Id", "ProductID", "ProductId");
                if (string.IsNullOrEmpty(id)) continue;
                var properties = new List<string>();
                var valid = true;
                // Each property must be a non-blank string of at most 64 characters. Bad entries
                // are left out and mark the record invalid, and more than 12 good entries also
                // mark it invalid. For example, 13 valid strings are all kept with valid set to
                // false. A missing Properties value gives an empty, valid list.
                if (element.TryGetProperty("Properties", out var props) && props.ValueKind == JsonValueKind.Array)
                {
                    foreach (var child in props.EnumerateArray())
                    {
                        if (child.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(child.GetString())
                            || child.GetString()!.Length > 64) { valid = false; continue; }
                        properties.Add(child.GetString()!);
                    }
                    if (properties.Count > 12) valid = false;
                }
                // The name may be null when neither name property holds a non-empty string.
                created[id] = new MixProductRecord(id, GetFirstStr(element, "Name", "ProductName"),
                    properties, valid);
            }
        }
        return created;
    }

    /// <summary>
    /// The output is built by hand with a fixed key order: mixes, then each mix's name, productId,
    /// gameName, base, ingredients and steps, and each step's ingredientId, outputProductId,
    /// effectsAvailable and outputEffects. The same mixes always give the same text, which the
    /// unchanged-output check in WriteSlot relies on.
    /// </summary>
    private static string BuildJson(IReadOnlyList<MixRecipeGraphMix> mixes)
    {
        var sb = new StringBuilder(1024);
        sb.Append("{\"mixes\":[");
        for (var i = 0; i < mixes.Count; i++)
        {
            if (i > 0) sb.Append(',');
            var m = mixes[i];
            sb.Append('{');
            Field(sb, "name", m.Name); sb.Append(',');
            Field(sb, "productId", m.ProductId); sb.Append(',');
            Field(sb, "gameName", m.GameName); sb.Append(',');
            Field(sb, "base", m.Base); sb.Append(',');
            sb.Append("\"ingredients\":[");
            for (var j = 0; j < m.Ingredients.Count; j++)
            {
                if (j > 0) sb.Append(',');
                Str(sb, m.Ingredients[j]);
            }
            sb.Append("],\"steps\":[");
            for (var j = 0; j < m.Steps.Count; j++)
            {
                if (j > 0) sb.Append(',');
                var st = m.Steps[j];
                sb.Append('{');
                Field(sb, "ingredientId", st.IngredientId); sb.Append(',');
                Field(sb, "outputProductId", st.OutputProductId); sb.Append(',');
                sb.Append("\"effectsAvailable\":")
                    .Append(st.EffectsAvailable ? "true" : "false");
                sb.Append(",\"outputEffects\":[");
                for (var e = 0; e < st.OutputEffects.Count; e++)
                {
                    if (e > 0) sb.Append(',');
                    Str(sb, st.OutputEffects[e]);
                }
                sb.Append(']');
                sb.Append('}');
            }
            sb.Append("]}");
        }
        sb.Append("]}");
        return sb.ToString();
    }

    private static string? GetFirstStr(JsonElement e, params string[] properties)
    {
        foreach (var property in properties)
        {
            var value = GetStr(e, property);
            // An empty string counts as absent, so the next name is tried.
            if (!string.IsNullOrEmpty(value)) return value;
        }
        return null;
    }

    private static string? GetStr(JsonElement e, string property)
    {
        // The element must be a JSON object, since TryGetProperty throws on other kinds. A missing
        // or non-string value gives null.
        return !e.TryGetProperty(property, out var v) || v.ValueKind != JsonValueKind.String ? null : v.GetString();
    }

    private static string DefaultDirectory()
    {
        // The path is built from the user profile folder plus fixed subfolders, not from a
        // special-folder constant for LocalLow.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "AppData", "LocalLow", "TVGS", "Schedule I", "DraveVan");
    }

    private static LocalFileSignature ReadFileSignature(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // The signature is existence, length and last write time in UTC ticks. Any error while
            // reading it counts as a missing file.
            return info.Exists ? new LocalFileSignature(true, info.Length, info.LastWriteTimeUtc.Ticks) : LocalFileSignature.Missing;
        }
        catch { return LocalFileSignature.Missing; }
    }

    private static void Field(StringBuilder sb, string key, string? value)
    {
        Str(sb, key);
        sb.Append(':');
        // A null value is written as JSON null, not as an empty string.
        Str(sb, value);
    }

    private static void Str(StringBuilder sb, string? value)
    {
        if (value is null)
        {
            sb.Append("null");
            return;
        }
        // JsonSerializer supplies the quotes and escaping, using its default encoder.
        sb.Append(JsonSerializer.Serialize(value));
    }
}
