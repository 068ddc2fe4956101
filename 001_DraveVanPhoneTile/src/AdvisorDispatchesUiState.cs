/*
 * Keeps per-save lists of read and notified advisor dispatch ids in a small JSON file and serves
 * them through a cached load. Load checks its inputs, then either returns the cached result or
 * reads the file. The cached result is reused only while the save fingerprint, scope generation
 * and valid id set are unchanged and the refresh gate allows it. A file read is parsed strictly
 * and reconciled against the current valid ids, and any pruned state is written back. TryMarkRead
 * and TryMarkNotified merge ids into one list and persist it through a temp file and a replace. A
 * successful write resets the gate and drops the cache, so the next Load rereads the file.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using DraveVan.BridgeMod;

namespace DraveVan.PhoneTile;

public sealed class AdvisorDispatchesUiState
{
    /// <summary>
    /// Size ceiling for the state file, checked against the file length before reading and against
    /// the serialized bytes before writing.
    /// </summary>
    public const int MaxStateBytes = 8 * 1024;
    /// <summary>
    /// Cap on ids per list: parsing rejects longer lists, while merging and reconciling truncate
    /// them.
    /// </summary>
    public const int MaxIds = 20;
    public const int MaxIdLength = 64;
    public const int MaxScopeGenerationLength = 128;
    private readonly string _path;
    private readonly Action<string, string> _replaceFile;
    private readonly Action<string> _deleteFile;
    private readonly Func<string, byte[]> _readFile;
    /// <summary>
    /// Yields existence, length and last-write ticks, which the refresh gate compares to decide
    /// whether the cached load is stale.
    /// </summary>
    private readonly Func<string, LocalFileSignature> _signatureReader;
    private readonly Func<DateTimeOffset> _clock;
    private readonly LocalFileRefreshGate _refreshGate;
    /// <summary>
    /// Last full load result, valid only for the three keys below; cleared after a successful mark
    /// so the next Load rereads the file.
    /// </summary>
    private AdvisorDispatchesUiLoad? _lastLoad;
    private string? _lastSaveFingerprint;
    private string? _lastScopeGeneration;
    /// <summary>
    /// Valid ids sorted ordinally and joined with the unit separator, so sets with the same members
    /// compare equal whatever their enumeration order.
    /// </summary>
    private string? _lastValidIds;
    public AdvisorDispatchesUiState(string path) : this(
        path,
        null,
        null,
        null,
        null,
        null,
        null)
    {
    }

    /// <summary>
    /// Each null delegate falls back to the real file system or the UTC clock, and forcedRecovery
    /// defaults to 15 seconds for the refresh gate.
    /// </summary>
    internal AdvisorDispatchesUiState(
        string path,
        Action<string, string>? replaceFile,
        Action<string>? deleteFile,
        Func<string, byte[]>? readFile = null,
        Func<string, LocalFileSignature>? signatureReader = null,
        Func<DateTimeOffset>? clock = null,
        TimeSpan? forcedRecovery = null)
    {
        _path = path;
        // The default replace overwrites an existing destination, so a completed write always
        // lands on the canonical path.
        _replaceFile = replaceFile ?? (static (source, destination) => File.Move(source, destination, overwrite: true));
        _deleteFile = deleteFile ?? File.Delete;
        _readFile = readFile ?? File.ReadAllBytes;
        _signatureReader = signatureReader ?? ReadSignature;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _refreshGate = new LocalFileRefreshGate(forcedRecovery ?? TimeSpan.FromSeconds(15));
    }

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        "AppData",
        "LocalLow",
        "TVGS",
        "Schedule I",
        "DraveVan",
        "advisor-dispatches-ui.json");

    /// <summary>
    /// An invalid fingerprint, a blank or over-128-character scope, or a valid-id set with more
    /// than 20 entries or any blank or over-64-character id returns the empty snapshot with both
    /// flags false, and nothing is cached.
    /// </summary>
    public AdvisorDispatchesUiLoad Load(
        string saveFingerprint,
        string scopeGeneration,
        IReadOnlySet<string> validIds)
    {
        AdvisorDispatchesUiSnapshot empty = Empty(saveFingerprint, scopeGeneration);
        if (!SaveGenerationIdentity.IsV2Fingerprint(saveFingerprint)
            || !IsBounded(scopeGeneration, MaxScopeGenerationLength)
            || !ValidIds(validIds))
            return new AdvisorDispatchesUiLoad(empty, false, false);

        LocalFileSignature signature = _signatureReader(_path);
        // For example, the set {b, a} becomes a, the unit separator, then b.
        string validSignature = string.Join("\u001F", validIds.OrderBy(static id => id, StringComparer.Ordinal));
        // The cache is reused only when all three keys match ordinally and the gate, given the
        // fresh signature and the current time, does not ask for a refresh.
        if (string.Equals(_lastSaveFingerprint, saveFingerprint, StringComparison.Ordinal)
            && string.Equals(_lastScopeGeneration, scopeGeneration, StringComparison.Ordinal)
            && string.Equals(_lastValidIds, validSignature, StringComparison.Ordinal)
            && _lastLoad is not null
            && !_refreshGate.ShouldRefresh(signature, _clock(), false, out _))
        {
            return _lastLoad;
        }
        AdvisorDispatchesUiLoad load = LoadCurrent(empty, saveFingerprint, scopeGeneration, validIds, signature);
        _lastLoad = load;
        _lastSaveFingerprint = saveFingerprint;
        _lastScopeGeneration = scopeGeneration;
        _lastValidIds = validSignature;
        // Recorded after the load so the gate's next decision is measured from the signature just
        // read.
        _refreshGate.Accept(signature, _clock());
        return load;
    }

    private AdvisorDispatchesUiLoad LoadCurrent(
        AdvisorDispatchesUiSnapshot empty,
        string saveFingerprint,
        string scopeGeneration,
        IReadOnlySet<string> validIds,
        LocalFileSignature signature)
    {
        // A missing file is the normal first-run case: the result is the empty snapshot with the
        // second flag true.
        if (!signature.Exists)
            return new AdvisorDispatchesUiLoad(empty, true, false);

        try
        {
            // A zero-length file or one over 8 KB is treated as corrupt and is not read.
            if (signature.Length <= 0 || signature.Length > MaxStateBytes)
                return new AdvisorDispatchesUiLoad(empty, false, false);
            if (!TryParse(_readFile(_path), out AdvisorDispatchesUiSnapshot? persisted)
                || persisted is null)
                return new AdvisorDispatchesUiLoad(empty, false, false);
            // A file for another save or scope is not treated as an error: the empty snapshot
            // comes back and the file stays untouched until a mark overwrites it.
            if (!string.Equals(persisted.SaveFingerprint, saveFingerprint, StringComparison.Ordinal)
                || !string.Equals(persisted.ScopeGeneration, scopeGeneration, StringComparison.Ordinal))
                return new AdvisorDispatchesUiLoad(empty, true, false);

            // Drops ids that are no longer valid: stored read ids [a, b, c] with valid {a, c}
            // become [a, c], which differs from the file and triggers a rewrite.
            AdvisorDispatchesUiSnapshot reconciled = Reconcile(persisted, saveFingerprint, scopeGeneration, validIds);
            if (Equivalent(persisted, reconciled))
                return new AdvisorDispatchesUiLoad(reconciled, true, false);

            // The third flag marks that the stored state was pruned, and the second reports
            // whether writing it succeeded; the pruned snapshot is returned either way.
            return TryPersist(reconciled)
                ? new AdvisorDispatchesUiLoad(reconciled, true, true)
                : new AdvisorDispatchesUiLoad(reconciled, false, true);
        }
        catch
        {
            return new AdvisorDispatchesUiLoad(empty, false, false);
        }
    }

    public bool TryMarkRead(
        AdvisorDispatchesUiSnapshot current,
        IReadOnlyCollection<string> displayedValidatedIds,
        IReadOnlySet<string> validIds,
        out AdvisorDispatchesUiSnapshot next)
        => TryMark(current, displayedValidatedIds, validIds, read: true, out next);

    public bool TryMarkNotified(
        AdvisorDispatchesUiSnapshot current,
        IReadOnlyCollection<string> notifiedValidatedIds,
        IReadOnlySet<string> validIds,
        out AdvisorDispatchesUiSnapshot next)
        => TryMark(current, notifiedValidatedIds, validIds, read: false, out next);

    /// <summary>
    /// Returns the empty snapshot on null or on any fingerprint or scope mismatch. Otherwise it
    /// keeps only ids present in validIds, deduplicated, capped at 20 and sorted ordinally.
    /// </summary>
    public static AdvisorDispatchesUiSnapshot Reconcile(
        AdvisorDispatchesUiSnapshot? persisted,
        string saveFingerprint,
        string scopeGeneration,
        IReadOnlySet<string> validIds)
    {
        if (persisted is null
            || !string.Equals(persisted.SaveFingerprint, saveFingerprint, StringComparison.Ordinal)
            || !string.Equals(persisted.ScopeGeneration, scopeGeneration, StringComparison.Ordinal))
            return Empty(saveFingerprint, scopeGeneration);

        return new AdvisorDispatchesUiSnapshot(
            saveFingerprint,
            scopeGeneration,
            Intersect(persisted.ReadIds, validIds),
            Intersect(persisted.NotifiedIds, validIds));
    }

    /// <summary>
    /// Counts displayed messages whose Id is not in ReadIds, compared ordinally; a displayed id
    /// that appears twice is counted twice.
    /// </summary>
    public static int CountUnread(
        IReadOnlyCollection<AdvisorDispatchMessage> displayedMessages,
        AdvisorDispatchesUiSnapshot state)
        => displayedMessages.Count(message =>
            !state.ReadIds.Contains(message.Id, StringComparer.Ordinal));

    /// <summary>
    /// Returns true when nothing changed or the write succeeded. On a failed write, next is set
    /// back to current so callers never hold unsaved state.
    /// </summary>
    private bool TryMark(
        AdvisorDispatchesUiSnapshot current,
        IReadOnlyCollection<string> candidateIds,
        IReadOnlySet<string> validIds,
        bool read,
        out AdvisorDispatchesUiSnapshot next)
    {
        // A candidate must be in validIds and be 1 to 64 non-blank characters; at most 20 survive
        // after duplicates are removed.
        string[] validated = candidateIds
            .Where(id => validIds.Contains(id) && IsBounded(id, MaxIdLength))
            .Distinct(StringComparer.Ordinal)
            .Take(MaxIds)
            .ToArray();
        // Existing ids come first and sorting happens after Take, so the newest candidates are the
        // ones cut: 18 stored plus 5 new keeps only 2 of the new ones.
        string[] merged = (read ? current.ReadIds : current.NotifiedIds)
            .Concat(validated)
            .Distinct(StringComparer.Ordinal)
            .Take(MaxIds)
            .OrderBy(static id => id, StringComparer.Ordinal)
            .ToArray();
        next = read ? current with { ReadIds = merged } : current with { NotifiedIds = merged };
        // Lists built here are sorted, so an unchanged set compares equal and the write is
        // skipped.
        if (Equivalent(current, next))
            return true;
        if (TryPersist(next))
        {
            // The file was just written here, so the gate and the cache are cleared to force the
            // next Load to reread it.
            _refreshGate.Reset();
            _lastLoad = null;
            return true;
        }
        next = current;
        return false;
    }

    /// <summary>
    /// Any failure while probing the file is reported as a missing file rather than thrown.
    /// </summary>
    internal static LocalFileSignature ReadSignature(string path)
    {
        try
        {
            var info = new FileInfo(path);
            return info.Exists
                ? new LocalFileSignature(true, info.Length, info.LastWriteTimeUtc.Ticks)
                : LocalFileSignature.Missing;
        }
        catch
        {
            return LocalFileSignature.Missing;
        }
    }

    /// <summary>
    /// Serializes the snapshot as indented version-2 JSON, writes and flushes a uniquely named temp
    /// file, then replaces the target; any exception returns false.
    /// </summary>
    private bool TryPersist(AdvisorDispatchesUiSnapshot state)
    {
        try
        {
            if (!SaveGenerationIdentity.IsV2Fingerprint(state.SaveFingerprint)
                || !IsBounded(state.ScopeGeneration, MaxScopeGenerationLength))
                return false;
            var document = new UiDocument
            {
                Version = 2,
                SaveFingerprint = state.SaveFingerprint,
                ScopeGeneration = state.ScopeGeneration,
                ReadIds = state.ReadIds.ToArray(),
                NotifiedIds = state.NotifiedIds.ToArray()
            };
            byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(document, new JsonSerializerOptions
            {
                WriteIndented = true
            });
            if (bytes.Length > MaxStateBytes)
                return false;
            // Identical bytes already on disk count as success without touching the file, so its
            // signature stays the same.
            if (File.Exists(_path) && _readFile(_path).SequenceEqual(bytes))
                return true;
            string? directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);
            string temporary = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // CreateNew fails rather than overwrite if a file with the random temp name
                // already exists.
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    // Flushing to disk before the replace keeps the canonical file from pointing
                    // at unwritten data.
                    stream.Flush(true);
                }
                _replaceFile(temporary, _path);
                // The named replace attempt admits an ambiguous outcome. Never clean up the
                // temporary by path afterward; it may have become the canonical file.
                temporary = string.Empty;
                return true;
            }
            finally
            {
                // The path is still set here only if writing or replacing threw; errors from the
                // delete are swallowed.
                if (!string.IsNullOrEmpty(temporary))
                    try { File.Delete(temporary); } catch { }
            }
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The root must be an object with exactly the five known fields, version 2, a valid
    /// fingerprint, a bounded scope and two id arrays; anything else, including malformed JSON,
    /// yields false.
    /// </summary>
    private static bool TryParse(byte[] bytes, out AdvisorDispatchesUiSnapshot? snapshot)
    {
        snapshot = null;
        try
        {
            using JsonDocument document = JsonDocument.Parse(bytes);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !ExactFields(root)
                || !root.TryGetProperty("version", out JsonElement version)
                || version.ValueKind != JsonValueKind.Number
                || version.GetInt32() != 2
                || !TrySaveFingerprint(root, out string saveFingerprint)
                || !TryScope(root, out string scopeGeneration)
                || !TryIds(root, "readIds", out IReadOnlyList<string> readIds)
                || !TryIds(root, "notifiedIds", out IReadOnlyList<string> notifiedIds))
                return false;
            snapshot = new AdvisorDispatchesUiSnapshot(saveFingerprint, scopeGeneration, readIds, notifiedIds);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static readonly HashSet<string> Fields = new(StringComparer.Ordinal)
    {
        "version", "saveFingerprint", "scopeGeneration", "readIds", "notifiedIds"
    };

    private static bool ExactFields(JsonElement root)
    {
        var present = new HashSet<string>(StringComparer.Ordinal);
        foreach (JsonProperty field in root.EnumerateObject())
        {
            // Rejects unknown field names and repeated ones, which JsonDocument would otherwise
            // accept; SetEquals then requires every field to be present.
            if (!Fields.Contains(field.Name) || !present.Add(field.Name))
                return false;
        }
        return present.SetEquals(Fields);
    }

    private static bool TryScope(JsonElement root, out string scope)
    {
        scope = "";
        if (!root.TryGetProperty("scopeGeneration", out JsonElement property)
            || property.ValueKind != JsonValueKind.String)
            return false;
        scope = property.GetString() ?? "";
        return IsBounded(scope, MaxScopeGenerationLength);
    }

    private static bool TrySaveFingerprint(JsonElement root, out string saveFingerprint)
    {
        saveFingerprint = "";
        if (!root.TryGetProperty("saveFingerprint", out JsonElement property)
            || property.ValueKind != JsonValueKind.String)
            return false;
        saveFingerprint = property.GetString() ?? "";
        return SaveGenerationIdentity.IsV2Fingerprint(saveFingerprint);
    }

    private static bool TryIds(JsonElement root, string name, out IReadOnlyList<string> ids)
    {
        ids = Array.Empty<string>();
        // More than 20 entries, a non-string element, a blank or over-64-character id, or a
        // duplicate invalidates the whole file.
        if (!root.TryGetProperty(name, out JsonElement property)
            || property.ValueKind != JsonValueKind.Array
            || property.GetArrayLength() > MaxIds)
            return false;
        var values = new List<string>();
        foreach (JsonElement element in property.EnumerateArray())
        {
            if (element.ValueKind != JsonValueKind.String)
                return false;
            string id = element.GetString() ?? "";
            if (!IsBounded(id, MaxIdLength) || values.Contains(id, StringComparer.Ordinal))
                return false;
            values.Add(id);
        }
        // Sorted so that parsed lists compare equal to reconciled ones in Equivalent.
        ids = values.OrderBy(static id => id, StringComparer.Ordinal).ToArray();
        return true;
    }

    private static IReadOnlyList<string> Intersect(IEnumerable<string> ids, IReadOnlySet<string> validIds)
        => ids
            .Where(validIds.Contains)
            .Distinct(StringComparer.Ordinal)
            .Take(MaxIds)
            .OrderBy(static id => id, StringComparer.Ordinal)
            .ToArray();

    /// <summary>
    /// An oversized set is rejected outright rather than truncated.
    /// </summary>
    private static bool ValidIds(IEnumerable<string> ids)
        => ids.Count() <= MaxIds && ids.All(id => IsBounded(id, MaxIdLength));

    /// <summary>
    /// Null, empty and whitespace-only values fail, as do strings longer than maxLength.
    /// </summary>
    private static bool IsBounded(string value, int maxLength)
        => !string.IsNullOrWhiteSpace(value) && value.Length <= maxLength;

    private static AdvisorDispatchesUiSnapshot Empty(string saveFingerprint, string scope)
        => new(saveFingerprint, scope, Array.Empty<string>(), Array.Empty<string>());

    /// <summary>
    /// The comparison is order-sensitive, so it depends on both snapshots holding ordinally sorted
    /// lists.
    /// </summary>
    private static bool Equivalent(AdvisorDispatchesUiSnapshot left, AdvisorDispatchesUiSnapshot right)
        => string.Equals(left.SaveFingerprint, right.SaveFingerprint, StringComparison.Ordinal)
            && string.Equals(left.ScopeGeneration, right.ScopeGeneration, StringComparison.Ordinal)
            && left.ReadIds.SequenceEqual(right.ReadIds, StringComparer.Ordinal)
            && left.NotifiedIds.SequenceEqual(right.NotifiedIds, StringComparer.Ordinal);

    /// <summary>
    /// Serialization shape matching the five fields that ExactFields requires.
    /// </summary>
    private sealed class UiDocument
    {
        [JsonPropertyName("version")]
        public int Version { get; set; }

        [JsonPropertyName("saveFingerprint")]
        public string SaveFingerprint { get; set; } = "";

        [JsonPropertyName("scopeGeneration")]
        public string ScopeGeneration { get; set; } = "";

        [JsonPropertyName("readIds")]
        public string[] ReadIds { get; set; } = Array.Empty<string>();

        [JsonPropertyName("notifiedIds")]
        public string[] NotifiedIds { get; set; } = Array.Empty<string>();
    }
}
