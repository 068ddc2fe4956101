/*
 * Keeps layouts on disk as pairs of files in one root folder: a canonical HHL content file and a
 * camelCase JSON metadata file per id, either of which may exist alone. Local captures enter
 * through Save, and backend data enters through UpsertSummary (metadata only) and Materialize
 * (content plus metadata). Every read goes through ReadDocument, which merges both files,
 * recomputes the sync state from whether content exists, and can rewrite incomplete metadata. Ids
 * pass through NormalizeId before they become file names, and all writes go through
 * AtomicJsonFile.
 */
using System.Text.Json;
using DraveVan.BridgeContracts;
using DraveVan.PhoneTile.Layouts.Engine;

namespace DraveVan.PhoneTile.Layouts;

/// <summary>
/// Per-layout sidecar serialized to the metadata file; the defaulted trailing members let older
/// files with missing fields still deserialize, and ReadDocument fills the gaps later.
/// </summary>
internal sealed record LocalLayoutMetadata(
    string Id,
    string Name,
    string PropertyType,
    int ObjectCount,
    long EstCostCents,
    DateTimeOffset CapturedAt,
    LayoutSyncState SyncState = LayoutSyncState.Unsynced,
    string? BackendLayoutId = null,
    string? RevisionId = null,
    string? ContentSha256 = null,
    string PropertyCode = "",
    DateTimeOffset UpdatedAt = default);

/// <summary>
/// Public ids map one-to-one to file names under _root, so every entry point normalizes the id
/// before building a path.
/// </summary>
internal sealed class LocalLayoutStore
{
    /// <summary>
    /// Content file suffix; "abc.hhl.json" yields id "abc" by cutting these 9 characters.
    /// </summary>
    private const string Extension = ".hhl.json";
    /// <summary>
    /// Metadata suffix; it does not end in ".hhl.json", so the two enumeration patterns never match
    /// each other's files.
    /// </summary>
    private const string MetadataExtension = ".hhl.meta.json";
    /// <summary>
    /// Used for both reading and writing metadata, so property names on disk stay camelCase in both
    /// directions.
    /// </summary>
    private static readonly JsonSerializerOptions MetadataJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };

    /// <summary>
    /// Absolute form of the constructor argument, so later paths do not depend on the process
    /// working directory.
    /// </summary>
    private readonly string _root;

    public LocalLayoutStore(string root)
    {
        if (string.IsNullOrWhiteSpace(root)) throw new ArgumentException("A layout store path is required.", nameof(root));
        _root = Path.GetFullPath(root);
    }

    /// <summary>
    /// Writes content first and metadata second, so a metadata file never points at content that
    /// was not yet written.
    /// </summary>
    public LocalLayoutDocument Save(LocalLayoutDocument capture)
    {
        if (capture is null) throw new ArgumentNullException(nameof(capture));
        if (capture.Scope is null) throw new ArgumentException("A captured layout scope is required.", nameof(capture));
        // A blank id gets a fresh "capture-" plus GUID id, so saving the same blank-id capture
        // twice creates two layouts.
        var id = NormalizeId(capture.Id);
        var propertyType = string.IsNullOrWhiteSpace(capture.PropertyType)
            ? capture.Scope.PropertyCode
            : capture.PropertyType.Trim();
        // Any sync link the caller passed is dropped: a saved capture always starts Unsynced with
        // no backend id or revision.
        var normalizedDocument = capture with
        {
            Id = id,
            Name = string.IsNullOrWhiteSpace(capture.Name)
                ? $"{propertyType} {capture.CapturedAt.ToLocalTime():yyyy-MM-dd HH:mm}"
                : capture.Name.Trim(),
            PropertyType = propertyType,
            Revision = "hhl-v1",
            CapturedProperty = null,
            SyncState = LayoutSyncState.Unsynced,
            BackendLayoutId = null,
            RevisionId = null,
            PropertyCode = capture.Scope.PropertyCode,
            UpdatedAt = DateTimeOffset.UtcNow
        };
        // The normalized scope replaces the caller's scope, so the returned document matches what
        // was serialized.
        var scope = HhlV1Canonical.NormalizeCapturedScope(normalizedDocument.Scope);
        normalizedDocument = normalizedDocument with { Scope = scope };
        var content = HhlV1Canonical.Create(scope);
        AtomicJsonFile.Write(PathFor(id), System.Text.Encoding.UTF8.GetBytes(HhlV1Canonical.Serialize(content)));
        WriteMetadata(new LocalLayoutMetadata(
            normalizedDocument.Id,
            normalizedDocument.Name,
            propertyType,
            normalizedDocument.ObjectCount,
            normalizedDocument.EstCostCents,
            normalizedDocument.CapturedAt,
            LayoutSyncState.Unsynced,
            ContentSha256: content.ContentSha256,
            PropertyCode: scope.PropertyCode,
            UpdatedAt: normalizedDocument.UpdatedAt
        ));
        // The hash comes from the canonical content, so callers get the same value that was stored
        // in metadata.
        return normalizedDocument with { ContentSha256 = content.ContentSha256 };
    }

    /// <summary>
    /// Builds the list from the union of both file kinds, so summary-only layouts with no content
    /// file are listed too.
    /// </summary>
    public IReadOnlyList<LocalLayoutDocument> List()
    {
        if (!Directory.Exists(_root)) return Array.Empty<LocalLayoutDocument>();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var path in Directory.EnumerateFiles(_root, "*" + Extension, SearchOption.TopDirectoryOnly))
            ids.Add(IdFromContentPath(path));
        foreach (var path in Directory.EnumerateFiles(_root, "*" + MetadataExtension, SearchOption.TopDirectoryOnly))
            ids.Add(IdFromMetadataPath(path));

        var documents = new List<LocalLayoutDocument>();
        // Reading can backfill metadata files; ordinal id order makes those writes happen in a
        // fixed sequence.
        foreach (var id in ids.OrderBy(value => value, StringComparer.Ordinal))
        {
            try
            {
                var document = ReadDocument(id, backfill: true);
                if (document is not null) documents.Add(document);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (JsonException) { }
            catch (InvalidDataException) { }
        }
        // Newest first by UpdatedAt, falling back to CapturedAt when UpdatedAt was never set; ties
        // are broken by id.
        return documents
            .OrderByDescending(document => document.UpdatedAt == default ? document.CapturedAt : document.UpdatedAt)
            .ThenBy(document => document.Id, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// A blank id normalizes to a new random id, so Get("") returns null. An id with invalid
    /// characters still throws, because NormalizeId runs outside the try.
    /// </summary>
    public LocalLayoutDocument? Get(string id)
    {
        id = NormalizeId(id);
        try { return ReadDocument(id, backfill: true); }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
        catch (JsonException) { return null; }
        catch (InvalidDataException) { return null; }
    }

    /// <summary>
    /// Records a backend summary without content; an existing local entry linked to the same
    /// backend id is updated in place, otherwise the backend id becomes the local id.
    /// </summary>
    public void UpsertSummary(LayoutSummary summary)
    {
        var id = FindLocalId(summary.Id) ?? NormalizeId(summary.Id);
        var existing = ReadMetadata(id);
        // The capture time is kept from existing metadata; otherwise it comes from the summary's
        // UpdatedAt, or the current time if that does not parse.
        var captured = existing?.CapturedAt ?? ParseTimestamp(summary.UpdatedAt);
        var updated = ParseTimestamp(summary.UpdatedAt);
        WriteMetadata(new LocalLayoutMetadata(
            id,
            summary.Name,
            summary.PropertyType,
            summary.ObjectCount,
            summary.EstCostCents,
            captured,
            File.Exists(PathFor(id)) ? LayoutSyncState.Ready : LayoutSyncState.SummaryOnly,
            summary.Id,
            summary.CurrentRevisionId,
            existing?.ContentSha256,
            summary.PropertyId,
            updated));
    }

    /// <summary>
    /// Stores HHL JSON downloaded for a backend layout and links it to the matching local id.
    /// </summary>
    public LocalLayoutDocument Materialize(string backendLayoutId, string wireHhlJson)
    {
        if (string.IsNullOrWhiteSpace(backendLayoutId))
            throw new ArgumentException("A backend layout id is required.", nameof(backendLayoutId));
        // Parsing happens before anything is written, so bad input leaves existing files
        // untouched.
        var content = HhlV1Canonical.ParseLenient(wireHhlJson);
        var localId = FindLocalId(backendLayoutId) ?? NormalizeId(backendLayoutId);
        var existing = ReadMetadata(localId);
        var captured = existing?.CapturedAt ?? DateTimeOffset.UtcNow;
        var updated = DateTimeOffset.UtcNow;
        AtomicJsonFile.Write(PathFor(localId), System.Text.Encoding.UTF8.GetBytes(HhlV1Canonical.Serialize(content)));
        WriteMetadata(new LocalLayoutMetadata(
            localId,
            existing?.Name ?? content.PropertyCode,
            existing?.PropertyType ?? content.PropertyCode,
            content.Targets.Count,
            existing?.EstCostCents ?? 0,
            captured,
            LayoutSyncState.Ready,
            backendLayoutId,
            existing?.RevisionId,
            content.ContentSha256,
            content.PropertyCode,
            updated));
        // The read-back goes through the same path as Get, so the caller sees the merged,
        // state-resolved document.
        return Get(localId) ?? throw new InvalidDataException("Materialized layout could not be read back.");
    }

    /// <summary>
    /// Returns false only when neither file exists for the id; otherwise it links the entry to the
    /// backend revision.
    /// </summary>
    public bool MarkSynced(string localId, string backendLayoutId, string revisionId, string? contentSha256)
    {
        localId = NormalizeId(localId);
        var existing = ReadMetadata(localId);
        if (existing is null && !File.Exists(PathFor(localId))) return false;
        // Get can backfill a metadata file here, but existing was read before that, so with no
        // metadata a fresh record is built below.
        var current = Get(localId);
        var metadata = existing ?? new LocalLayoutMetadata(
            localId,
            current?.Name ?? localId,
            current?.PropertyType ?? current?.PropertyCode ?? "",
            current?.ObjectCount ?? 0,
            current?.EstCostCents ?? 0,
            current?.CapturedAt ?? DateTimeOffset.UtcNow,
            LayoutSyncState.Unsynced);
        WriteMetadata(metadata with
        {
            SyncState = File.Exists(PathFor(localId)) ? LayoutSyncState.Synced : LayoutSyncState.SummaryOnly,
            BackendLayoutId = backendLayoutId,
            RevisionId = revisionId,
            ContentSha256 = contentSha256 ?? metadata.ContentSha256,
            PropertyCode = string.IsNullOrWhiteSpace(metadata.PropertyCode) ? current?.PropertyCode ?? metadata.PropertyType : metadata.PropertyCode,
            UpdatedAt = DateTimeOffset.UtcNow
        });
        return true;
    }

    /// <summary>
    /// Removes summary-only entries whose backend id is absent from the given cloud id set; returns
    /// how many were removed.
    /// </summary>
    public int PruneMissingSummaries(IReadOnlyCollection<string> cloudLayoutIds)
    {
        if (cloudLayoutIds is null) throw new ArgumentNullException(nameof(cloudLayoutIds));
        if (!Directory.Exists(_root)) return 0;
        var cloudIds = new HashSet<string>(cloudLayoutIds, StringComparer.Ordinal);
        var removed = 0;
        // The listing is copied with ToArray before any deletes happen inside the loop.
        foreach (var path in Directory.EnumerateFiles(_root, "*" + MetadataExtension, SearchOption.TopDirectoryOnly).ToArray())
        {
            var localId = IdFromMetadataPath(path);
            LocalLayoutMetadata? metadata;
            try { metadata = ReadMetadata(localId); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { continue; }
            // Entries with local content, with no backend id, or still present in the cloud are
            // kept.
            if (metadata is not null && metadata.SyncState == LayoutSyncState.SummaryOnly
                && !File.Exists(PathFor(localId))
                && !string.IsNullOrWhiteSpace(metadata.BackendLayoutId)
                && !cloudIds.Contains(metadata.BackendLayoutId!)
                && DeleteSummary(localId))
                removed++;
        }
        return removed;
    }

    /// <summary>
    /// Refuses when a content file exists, so this never leaves content behind without its
    /// metadata. It also removes a ".bak" copy of the metadata if one is present.
    /// </summary>
    public bool DeleteSummary(string id)
    {
        id = NormalizeId(id);
        if (File.Exists(PathFor(id))) return false;
        var metadataPath = MetadataPathFor(id);
        if (!File.Exists(metadataPath)) return false;
        File.Delete(metadataPath);
        var backupPath = metadataPath + ".bak";
        if (File.Exists(backupPath)) File.Delete(backupPath);
        return true;
    }

    /// <summary>
    /// Removes whichever of the two files exist; returns true if at least one was deleted.
    /// </summary>
    public bool Delete(string id)
    {
        id = NormalizeId(id);
        var removed = false;
        var contentPath = PathFor(id);
        if (File.Exists(contentPath)) { File.Delete(contentPath); removed = true; }
        var metadataPath = MetadataPathFor(id);
        if (File.Exists(metadataPath)) { File.Delete(metadataPath); removed = true; }
        return removed;
    }

    /// <summary>
    /// An unknown id is ignored silently; only the metadata file is rewritten, and the content is
    /// not touched.
    /// </summary>
    public void Rename(string id, string name)
    {
        id = NormalizeId(id);
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("A layout name is required.", nameof(name));
        var document = Get(id);
        if (document is null) return;
        // If there is no metadata file yet, it is rebuilt from the merged document so the rename
        // has a record to land in.
        var metadata = ReadMetadata(id) ?? new LocalLayoutMetadata(
            document.Id,
            document.Name,
            document.PropertyType,
            document.ObjectCount,
            document.EstCostCents,
            document.CapturedAt,
            document.SyncState,
            document.BackendLayoutId,
            document.RevisionId,
            document.ContentSha256,
            document.PropertyCode,
            document.UpdatedAt);
        WriteMetadata(metadata with { Name = name.Trim(), UpdatedAt = DateTimeOffset.UtcNow });
    }

    /// <summary>
    /// Returns null only when both files are missing. With backfill, missing or incomplete metadata
    /// is written back, so later reads find it filled in.
    /// </summary>
    private LocalLayoutDocument? ReadDocument(string id, bool backfill)
    {
        var contentPath = PathFor(id);
        var metadata = ReadMetadata(id);
        if (!File.Exists(contentPath))
        {
            if (metadata is null) return null;
            return ToLocalDocument(id, metadata, content: null);
        }

        var content = HhlV1Canonical.Parse(File.ReadAllText(contentPath));
        if (metadata is null)
        {
            // Content without metadata is treated as a local Unsynced layout, and the current time
            // stands in for the capture time.
            metadata = new LocalLayoutMetadata(
                id,
                content.PropertyCode,
                content.PropertyCode,
                content.Targets.Count,
                0,
                DateTimeOffset.UtcNow,
                LayoutSyncState.Unsynced,
                ContentSha256: content.ContentSha256,
                PropertyCode: content.PropertyCode,
                UpdatedAt: DateTimeOffset.UtcNow);
            if (backfill) WriteMetadata(metadata);
        }
        else if (string.IsNullOrWhiteSpace(metadata.ContentSha256) || string.IsNullOrWhiteSpace(metadata.PropertyCode)
            || metadata.UpdatedAt == default)
        {
            // Only the missing fields are filled in; the state is re-resolved against the content
            // that is now known to exist.
            metadata = metadata with
            {
                ContentSha256 = metadata.ContentSha256 ?? content.ContentSha256,
                PropertyCode = string.IsNullOrWhiteSpace(metadata.PropertyCode) ? content.PropertyCode : metadata.PropertyCode,
                UpdatedAt = metadata.UpdatedAt == default ? metadata.CapturedAt : metadata.UpdatedAt,
                SyncState = ResolveState(metadata, hasContent: true)
            };
            if (backfill) WriteMetadata(metadata);
        }
        return ToLocalDocument(id, metadata, content);
    }

    /// <summary>
    /// Merges metadata over content; scope is null for summary-only entries, and each text field
    /// falls back through the other source.
    /// </summary>
    private LocalLayoutDocument ToLocalDocument(string id, LocalLayoutMetadata metadata, HhlV1Document? content)
    {
        var scope = content is null ? null : HhlV1Canonical.ToScope(content);
        var state = ResolveState(metadata, content is not null);
        return new LocalLayoutDocument(
            metadata.Id ?? id,
            metadata.Name ?? id,
            metadata.PropertyType ?? metadata.PropertyCode ?? content?.PropertyCode ?? "",
            metadata.ObjectCount,
            metadata.EstCostCents,
            content?.Revision ?? "hhl-v1",
            metadata.CapturedAt,
            scope,
            CapturedProperty: null,
            state,
            metadata.BackendLayoutId,
            metadata.RevisionId,
            metadata.ContentSha256 ?? content?.ContentSha256,
            metadata.PropertyCode ?? content?.PropertyCode ?? metadata.PropertyType ?? "",
            metadata.UpdatedAt == default ? metadata.CapturedAt : metadata.UpdatedAt);
    }

    /// <summary>
    /// Linear scan of every metadata file; errors from a malformed file propagate to the caller.
    /// </summary>
    private string? FindLocalId(string backendLayoutId)
    {
        if (!Directory.Exists(_root)) return null;
        foreach (var path in Directory.EnumerateFiles(_root, "*" + MetadataExtension, SearchOption.TopDirectoryOnly))
        {
            var metadata = ReadMetadata(IdFromMetadataPath(path));
            if (string.Equals(metadata?.BackendLayoutId, backendLayoutId, StringComparison.Ordinal))
                return metadata!.Id;
        }
        return null;
    }

    private LocalLayoutMetadata? ReadMetadata(string id)
    {
        var path = MetadataPathFor(id);
        return File.Exists(path)
            ? JsonSerializer.Deserialize<LocalLayoutMetadata>(File.ReadAllText(path), MetadataJsonOptions)
            : null;
    }

    private void WriteMetadata(LocalLayoutMetadata metadata)
    {
        var json = JsonSerializer.Serialize(metadata, MetadataJsonOptions) + "\n";
        AtomicJsonFile.Write(MetadataPathFor(metadata.Id), System.Text.Encoding.UTF8.GetBytes(json));
    }

    /// <summary>
    /// Corrects a stored state against whether content is actually on disk. Unsynced with a backend
    /// id becomes Synced, or SummaryOnly without content. SummaryOnly with content becomes Ready,
    /// and Ready without content becomes SummaryOnly.
    /// </summary>
    private static LayoutSyncState ResolveState(LocalLayoutMetadata metadata, bool hasContent)
    {
        if (metadata.SyncState == LayoutSyncState.Unsynced && metadata.BackendLayoutId is not null)
        {
            return hasContent ? LayoutSyncState.Synced : LayoutSyncState.SummaryOnly;
        }

        if (metadata.SyncState == LayoutSyncState.SummaryOnly && hasContent)
        {
            return LayoutSyncState.Ready;
        }

        if (metadata.SyncState == LayoutSyncState.Ready && !hasContent)
        {
            return LayoutSyncState.SummaryOnly;
        }

        return metadata.SyncState;
    }

    /// <summary>
    /// Unparseable text yields the current time rather than an error.
    /// </summary>
    private static DateTimeOffset ParseTimestamp(string value)
    {
        return DateTimeOffset.TryParse(value, out var parsed) ? parsed : DateTimeOffset.UtcNow;
    }

    private string PathFor(string id) => Path.Combine(_root, id + Extension);
    private string MetadataPathFor(string id) => Path.Combine(_root, id + MetadataExtension);

    private static string IdFromContentPath(string path)
    {
        var fileName = Path.GetFileName(path);
        return fileName[..^Extension.Length];
    }

    private static string IdFromMetadataPath(string path)
    {
        var fileName = Path.GetFileName(path);
        return fileName[..^MetadataExtension.Length];
    }

    /// <summary>
    /// Rejects path separators and other invalid file-name characters, as well as "..". The check
    /// runs on the untrimmed text, and the returned id is trimmed.
    /// </summary>
    private static string NormalizeId(string? id)
    {
        if (string.IsNullOrWhiteSpace(id)) return "capture-" + Guid.NewGuid().ToString("N");
        if (id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || id.Contains("..", StringComparison.Ordinal))
            throw new ArgumentException("A layout id must be a safe file name.", nameof(id));
        return id.Trim();
    }
}
