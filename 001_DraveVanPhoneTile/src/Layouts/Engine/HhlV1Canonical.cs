/*
 * Converts a layout scope of grid targets and their dependent targets into the hhl-v1 JSON
 * document and back. NormalizeCapturedScope replaces captured ids with durable ids built from a
 * SHA-256 of each target's semantic content and a per-kind ordinal, so layouts with equal content
 * get equal ids. Create normalizes, runs ValidateScope and adds a content hash, and Serialize and
 * the hash share the CanonicalJson writer. Parse accepts only text that re-serializes byte for
 * byte, while ParseLenient accepts any JSON that passes the checks. ValidateDocument, used by
 * both, checks shape, per-target rules, ids against a fresh normalization, and the hash.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DraveVan.PhoneTile.Layouts.Engine;

public static class HhlV1Canonical
{
    /// <summary>
    /// Durable id format: kind, exactly 64 lowercase hex digits of a SHA-256, and a six-digit
    /// ordinal. Uppercase hex or a shorter ordinal does not match.
    /// </summary>
    private static readonly Regex TargetIdPattern = new("^hhl1-(grid|dependent)-([0-9a-f]{64})-([0-9]{6})$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Written into every document built by Create and compared ordinally by ValidateDocument, so
    /// any other spelling is rejected.
    /// </summary>
    public const string Revision = "hhl-v1";

    public static ReviewedPrimitivePlacementScope NormalizeCapturedScope(ReviewedPrimitivePlacementScope scope)
    {
        // The same 1-to-256 target range is repeated in ValidateScope and ValidateDocument, and a
        // null target anywhere rejects the whole scope before any key is built.
        const int MaxTargets = 256;
        if (scope is null || string.IsNullOrWhiteSpace(scope.PropertyCode) || scope.Targets is null || scope.Targets.Count > MaxTargets || scope.Targets.Count == 0 || scope.Targets.Any(target => target is null))
        {
            throw new InvalidDataException("The captured layout scope is invalid.");
        }

        // BaseKey is the canonical JSON of a target's fields without its target id or parent id,
        // so it describes what the target is rather than what it was called when captured.
        var nodes = scope.Targets.Select(target => new Node(target, BaseKey(target))).ToArray();
        var grids = nodes.Where(node => node.Target.PlacementClass == LayoutPlacementClass.Grid).ToArray();
        var dependents = nodes.Where(node => node.Target.PlacementClass == LayoutPlacementClass.Dependent).ToArray();
        // Any placement class other than Grid or Dependent leaves the two counts short of the
        // total and is rejected.
        if (grids.Length + dependents.Length != nodes.Length)
        {
            throw new InvalidDataException("hhl-v1 supports only grid and dependent targets.");
        }
        var gridsBySourceKey = new Dictionary<string, Node>(StringComparer.Ordinal);
        foreach (var grid in grids)
        {
            // A grid is indexed by its TargetKey when set, otherwise by its TargetId. A blank or
            // repeated key throws, because the parent lookup below needs exactly one grid per key.
            var gridKey = grid.SourceKey ?? grid.Target.TargetId;
            if (string.IsNullOrWhiteSpace(gridKey) || !gridsBySourceKey.TryAdd(gridKey, grid))
            {
                throw new InvalidDataException("Grid host identity is missing or duplicated.");
            }
        }
        foreach (var dependent in dependents)
        {
            var parentKey = dependent.ParentSourceKey;
            // The parent id is tried first as a grid's source key, then as the TargetId of some
            // grid. A dependent naming an unknown target or a non-grid ends with a null Parent and
            // throws below.
            dependent.Parent = parentKey is not null && gridsBySourceKey.TryGetValue(parentKey, out var slotGrid)
                ? slotGrid
                : nodes.FirstOrDefault(candidate => candidate.Target.TargetId == parentKey && candidate.Target.PlacementClass == LayoutPlacementClass.Grid);
            if (dependent.Parent is null)
            {
                throw new InvalidDataException("Dependent parent target cannot be resolved.");
            }
        }
        foreach (var grid in grids)
        {
            // Children are the base keys of the dependents attached to this grid, sorted
            // ordinally, so two grids with the same fields and the same set of children get
            // identical semantic keys whatever the capture order.
            var children = dependents.Where(dependent => ReferenceEquals(dependent.Parent, grid)).Select(dependent => dependent.BaseKey).OrderBy(key => key, StringComparer.Ordinal).Cast<object>().ToList();
            // The base key is parsed back into an object so it nests as JSON rather than as an
            // escaped string, while children stay as strings.
            grid.SemanticKey = CanonicalJson.Write(new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["base"] = ParseCanonicalObject(grid.BaseKey),
                ["children"] = children
            });
        }

        // Sorting by semantic key makes grid order independent of input order. Equal keys end up
        // adjacent, which is what lets SameSemanticOrdinal count them with one dictionary.
        var baseOrdered = grids.OrderBy(grid => grid.SemanticKey, StringComparer.Ordinal).ToArray();
        var baseOccurrences = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var index = 0; index < baseOrdered.Length; index++)
        {
            var node = baseOrdered[index];
            node.CanonicalOrdinal = index + 1;
            // Counts earlier grids with the same semantic key: three identical grids get 0, 1 and
            // 2, while a grid with a unique key gets 0.
            node.SameSemanticOrdinal = baseOccurrences.TryGetValue(node.SemanticKey, out var occurrence) ? occurrence : 0;
            baseOccurrences[node.SemanticKey] = node.SameSemanticOrdinal + 1;
            // Example: the second grid in sorted order gets hhl1-grid-, the SHA-256 hex of its
            // semantic key, then -000002. Identical grids share the digest and differ only in
            // ordinal.
            node.DurableTargetId = TargetId("grid", node.SemanticKey, node.CanonicalOrdinal);
        }

        foreach (var dependent in dependents)
        {
            var parent = dependent.Parent!;
            // A dependent's key embeds its parent's semantic key and occurrence number, so
            // matching dependents on two otherwise identical grids still hash differently. This
            // needs the grid pass above to have set SameSemanticOrdinal and SemanticKey first.
            dependent.SemanticKey = CanonicalJson.Write(new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["base"] = ParseCanonicalObject(dependent.BaseKey),
                ["parentOccurrence"] = parent.SameSemanticOrdinal,
                ["parentSemanticKey"] = parent.SemanticKey
            });
        }

        // Dependents are grouped by parent durable id, then ordered by semantic key. Their
        // ordinals count from 1 across all dependents, not per parent.
        var dependentOrdered = dependents.OrderBy(dependent => dependent.Parent!.DurableTargetId, StringComparer.Ordinal).ThenBy(dependent => dependent.SemanticKey, StringComparer.Ordinal).ToArray();
        for (var index = 0; index < dependentOrdered.Length; index++)
        {
            var node = dependentOrdered[index];
            node.CanonicalOrdinal = index + 1;
            node.DurableTargetId = TargetId("dependent", node.SemanticKey, node.CanonicalOrdinal);
        }

        // Grids first, then dependents; ValidateDocument depends on this order when it compares
        // stored ids with a fresh normalization.
        var durableTargets = baseOrdered.Concat(dependentOrdered).Select(ToDurableTarget).ToArray();
        // The durable wire targets are turned back into scope targets, so the returned scope
        // carries durable ids, durable parent ids, normalized grid ids and zeroed dependent
        // coordinates.
        return ReviewedPrimitivePlacementScope.Create(
            scope.PropertyCode,
            durableTargets.Select(target => new ReviewedPrimitiveTarget(
                target.TargetId,
                target.GameItemId,
                Enum.Parse<LayoutPlacementClass>(target.PlacementClass, ignoreCase: true),
                target.ParentTargetId,
                target.NativeX,
                target.NativeY,
                target.NativeRotation,
                target.RequiredConfiguration)
            {
                LayoutObjectId = target.LayoutObjectId,
                GridId = target.GridId,
                ProceduralFootprint = target.ProceduralFootprint.Select(tile => new LayoutProceduralFootprintTile(tile.TileIndex, tile.X, tile.Y)).ToArray()
            }).ToArray());
    }

    /// <summary>
    /// Normalization must run before ValidateScope, which requires durable ids in canonical order
    /// that captured ids do not have.
    /// </summary>
    public static HhlV1Document Create(ReviewedPrimitivePlacementScope scope)
    {
        if (scope is null)
        {
            throw new ArgumentNullException(nameof(scope));
        }

        var normalizedScope = NormalizeCapturedScope(scope);
        ValidateScope(normalizedScope);
        var wireTargets = normalizedScope.Targets.Select(ToWireTarget).ToArray();
        // The hash covers only the property code and the wire targets, not the revision or the
        // hash field itself.
        return new HhlV1Document(Revision, normalizedScope.PropertyCode, wireTargets, ComputeContentSha256(normalizedScope.PropertyCode, wireTargets));
    }

    /// <summary>
    /// Validates first, so a document whose ids, hash or fields disagree never becomes a scope; ids
    /// are taken as stored, not recomputed.
    /// </summary>
    public static ReviewedPrimitivePlacementScope ToScope(HhlV1Document document)
    {
        ValidateDocument(document);
        return ReviewedPrimitivePlacementScope.Create(
            document.PropertyCode,
            document.Targets.Select(target => new ReviewedPrimitiveTarget(
                target.TargetId,
                target.GameItemId,
                Enum.Parse<LayoutPlacementClass>(target.PlacementClass, ignoreCase: true),
                target.ParentTargetId,
                target.NativeX,
                target.NativeY,
                target.NativeRotation,
                target.RequiredConfiguration)
            {
                LayoutObjectId = target.LayoutObjectId,
                GridId = target.GridId,
                ProceduralFootprint = target.ProceduralFootprint.Select(tile => new LayoutProceduralFootprintTile(tile.TileIndex, tile.X, tile.Y)).ToArray()
            }).ToArray());
    }

    /// <summary>
    /// Runs the full Create pipeline, so the input may carry captured ids, and two scopes with the
    /// same semantic content yield the same hash.
    /// </summary>
    public static string ComputeScopeHash(ReviewedPrimitivePlacementScope scope) => Create(scope).ContentSha256;

    public static string Serialize(HhlV1Document document)
    {
        ValidateDocument(document);
        // CanonicalJson sorts these keys itself. The trailing newline is part of the canonical
        // text and therefore part of what Parse compares.
        var root = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["contentSha256"] = document.ContentSha256,
            ["propertyCode"] = document.PropertyCode,
            ["revision"] = document.Revision,
            ["targets"] = document.Targets.Select(TargetObject).ToList()
        };
        return CanonicalJson.Write(root) + "\n";
    }

    public static HhlV1Document Parse(string json)
    {
        if (string.IsNullOrEmpty(json))
        {
            throw new InvalidDataException("hhl-v1 content is empty.");
        }

        try
        {
            // The raw JSON tree is inspected first so the exact property sets of the root, each
            // target and each footprint tile are checked before typed deserialization.
            using var untrusted = JsonDocument.Parse(json);
            EnsureProperties(untrusted.RootElement, "revision", "propertyCode", "targets", "contentSha256");
            if (untrusted.RootElement.GetProperty("targets").ValueKind != JsonValueKind.Array)
            {
                throw new InvalidDataException("hhl-v1 targets must be an array.");
            }
            foreach (var target in untrusted.RootElement.GetProperty("targets").EnumerateArray())
            {
                EnsureProperties(target, "targetId", "layoutObjectId", "gameItemId", "placementClass", "gridId", "parentTargetId", "nativeX", "nativeY", "nativeRotation", "requiredConfiguration", "proceduralFootprint");
                if (target.GetProperty("proceduralFootprint").ValueKind != JsonValueKind.Array)
                {
                    throw new InvalidDataException("hhl-v1 proceduralFootprint must be an array.");
                }
                foreach (var tile in target.GetProperty("proceduralFootprint").EnumerateArray())
                {
                    EnsureProperties(tile, "tileIndex", "x", "y");
                }
            }

            // camelCase naming maps the JSON names checked above onto the document's properties.
            var document = JsonSerializer.Deserialize<HhlV1Document>(json, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase })
                ?? throw new InvalidDataException("hhl-v1 content is null.");
            ValidateDocument(document);
            // Comparing with the re-serialized document rejects any whitespace, key order,
            // escaping or missing trailing newline that differs from CanonicalJson output.
            if (!string.Equals(Serialize(document), json, StringComparison.Ordinal))
            {
                throw new InvalidDataException("hhl-v1 content is not canonical.");
            }
            return document;
        }
        catch (JsonException error)
        {
            // Only JsonException is wrapped; the InvalidDataException thrown by the checks above
            // passes through unchanged.
            throw new InvalidDataException("hhl-v1 content is not valid JSON.", error);
        }
    }

    /// <summary>
    /// Parses a portable document after validating its schema, semantic scope, and content hash.
    /// Use this for pasted content that may have been trimmed, normalized, or serialized
    /// differently; it deliberately does not require the result to round-trip byte-for-byte.
    /// </summary>
    public static HhlV1Document ParseLenient(string json)
    {
        if (string.IsNullOrEmpty(json))
        {
            throw new InvalidDataException("hhl-v1 content is empty.");
        }

        HhlV1Document? document;
        try
        {
            // Unlike Parse, no property-set check runs on the raw JSON before this.
            document = JsonSerializer.Deserialize<HhlV1Document>(json, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
        }
        catch (JsonException error)
        {
            throw new InvalidDataException("hhl-v1 content is not valid JSON.", error);
        }

        if (document is null)
        {
            throw new InvalidDataException("hhl-v1 content is null.");
        }

        ValidateDocument(document);
        // ToScope validates again and converts; ComputeScopeHash then runs the whole Create
        // pipeline on that scope, so the stored hash must also equal one derived from
        // re-normalized content.
        var canonicalScope = ToScope(document);
        if (!string.Equals(ComputeScopeHash(canonicalScope), document.ContentSha256, StringComparison.Ordinal))
        {
            throw new InvalidDataException("hhl-v1 content hash does not match.");
        }

        return document;
    }

    public static void ValidateDocument(HhlV1Document document)
    {
        const int MaxTargets = 256;
        // Shape checks: exact revision, non-blank property code and hash, and 1 to 256 targets.
        if (document is null || !string.Equals(document.Revision, Revision, StringComparison.Ordinal) || string.IsNullOrWhiteSpace(document.PropertyCode) || document.Targets is null || document.Targets.Count > MaxTargets || document.Targets.Count == 0 || string.IsNullOrWhiteSpace(document.ContentSha256))
        {
            throw new InvalidDataException("hhl-v1 document shape is invalid.");
        }

        // Converted without validation so ValidateScope can apply the per-target rules. Enum.Parse
        // accepts the class name in any letter case.
        var scope = ToUnvalidatedScope(document);
        ValidateScope(scope);
        // Re-normalizing the document's own targets must reproduce the same ids and parent ids in
        // the same order, which ties each stored id to its content and forces grids before
        // dependents.
        if (!NormalizeCapturedScope(scope).Targets.Select(target => (target.TargetId, target.ParentTargetId)).SequenceEqual(scope.Targets.Select(target => (target.TargetId, target.ParentTargetId))))
        {
            throw new InvalidDataException("hhl-v1 target ids do not match the durable semantic content.");
        }
        // Recomputed over the stored targets as written, including targetId and parentTargetId.
        var expectedHash = ComputeContentSha256(document.PropertyCode, document.Targets);
        if (!string.Equals(document.ContentSha256, expectedHash, StringComparison.Ordinal))
        {
            throw new InvalidDataException("hhl-v1 contentSha256 does not match canonical content.");
        }
        // Every string field and the invariant-formatted numbers are scanned for a NUL character;
        // a null gridId or parentTargetId counts as empty.
        if (document.Targets.SelectMany(target => new[]
        {
            target.TargetId, target.LayoutObjectId, target.GameItemId, target.PlacementClass, target.GridId ?? "", target.ParentTargetId ?? "",
            target.NativeX.ToString(CultureInfo.InvariantCulture), target.NativeY.ToString(CultureInfo.InvariantCulture), target.NativeRotation.ToString(CultureInfo.InvariantCulture),
            target.RequiredConfiguration
        }).Any(value => value.Contains('\0', StringComparison.Ordinal)))
        {
            throw new InvalidDataException("hhl-v1 strings cannot contain NUL bytes.");
        }
    }

    /// <summary>
    /// Checks a scope whose ids should already be durable. Targets are walked in list order and
    /// each kind's ordinals must run 1, 2, 3 without gaps.
    /// </summary>
    private static void ValidateScope(ReviewedPrimitivePlacementScope scope)
    {
        const int MaxTargets = 256;
        if (scope is null || string.IsNullOrWhiteSpace(scope.PropertyCode) || scope.Targets is null || scope.Targets.Count > MaxTargets || scope.Targets.Count == 0 || scope.Targets.Any(target => target is null))
        {
            throw new InvalidDataException("The durable layout scope is invalid.");
        }

        var ids = new HashSet<string>(StringComparer.Ordinal);
        // Separate counters because grid and dependent ordinals each start at 1.
        var expectedGrid = 1;
        var expectedDependent = 1;
        var grids = scope.Targets.Where(target => target.PlacementClass == LayoutPlacementClass.Grid).ToArray();
        var dependents = scope.Targets.Where(target => target.PlacementClass == LayoutPlacementClass.Dependent).ToArray();
        if (grids.Length + dependents.Length != scope.Targets.Count)
        {
            throw new InvalidDataException("hhl-v1 contains an unsupported placement class.");
        }
        foreach (var target in scope.Targets)
        {
            // ids.Add fails on a repeated target id, so duplicates are caught in the same pass as
            // blank fields and malformed ids.
            if (!ids.Add(target.TargetId) || string.IsNullOrWhiteSpace(target.LayoutObjectId) || string.IsNullOrWhiteSpace(target.GameItemId) || string.IsNullOrWhiteSpace(target.RequiredConfiguration) || !TryReadTargetId(target.TargetId, out var kind, out _, out var ordinal))
            {
                throw new InvalidDataException("hhl-v1 target identity is invalid or duplicated.");
            }

            var expectedKind = target.PlacementClass == LayoutPlacementClass.Grid ? "grid" : "dependent";
            // Example: after two grids, the next grid must end in -000003, while a dependent is
            // checked against its own counter. Order between the two kinds is left to
            // ValidateDocument.
            if (!string.Equals(kind, expectedKind, StringComparison.Ordinal) || ordinal != (target.PlacementClass == LayoutPlacementClass.Grid ? expectedGrid : expectedDependent))
            {
                throw new InvalidDataException("hhl-v1 targets are not in canonical order.");
            }
            if (target.PlacementClass == LayoutPlacementClass.Grid)
            {
                expectedGrid++;
                // A grid needs a GridId that parses as a GUID, no parent, and an empty but
                // non-null footprint.
                if (!Guid.TryParse(target.GridId, out _) || target.ParentTargetId is not null || target.ProceduralFootprint is null || target.ProceduralFootprint.Count != 0)
                {
                    throw new InvalidDataException("hhl-v1 grid target fields are invalid.");
                }
            }
            else
            {
                expectedDependent++;
                // A dependent needs no GridId, a parent id, both coordinates at 0 and at least one
                // footprint tile; ToDurableTarget writes those zero coordinates.
                if (target.GridId is not null || string.IsNullOrWhiteSpace(target.ParentTargetId) || target.NativeX != 0 || target.NativeY != 0 || target.ProceduralFootprint is null || target.ProceduralFootprint.Count == 0)
                {
                    throw new InvalidDataException("hhl-v1 dependent target fields are invalid.");
                }
                // Tile indexes must be non-negative and distinct within one dependent.
                if (target.ProceduralFootprint.Select(tile => tile.TileIndex).Distinct().Count() != target.ProceduralFootprint.Count || target.ProceduralFootprint.Any(tile => tile is null || tile.TileIndex < 0))
                {
                    throw new InvalidDataException("hhl-v1 dependent footprint is invalid.");
                }
            }
        }

        // Parents are matched against grid target ids only, so a dependent pointing at another
        // dependent fails.
        var gridIds = new HashSet<string>(grids.Select(target => target.TargetId), StringComparer.Ordinal);
        foreach (var dependent in dependents)
        {
            if (!gridIds.Contains(dependent.ParentTargetId!))
            {
                throw new InvalidDataException("hhl-v1 dependent parent is missing or not a grid target.");
            }
        }
    }

    /// <summary>
    /// Same conversion as ToScope without its validation step, so ValidateDocument can use it
    /// without calling back into itself.
    /// </summary>
    private static ReviewedPrimitivePlacementScope ToUnvalidatedScope(HhlV1Document document) => ReviewedPrimitivePlacementScope.Create(
        document.PropertyCode,
        document.Targets.Select(target => new ReviewedPrimitiveTarget(
            target.TargetId,
            target.GameItemId,
            Enum.Parse<LayoutPlacementClass>(target.PlacementClass, ignoreCase: true),
            target.ParentTargetId,
            target.NativeX,
            target.NativeY,
            target.NativeRotation,
            target.RequiredConfiguration)
        {
            LayoutObjectId = target.LayoutObjectId,
            GridId = target.GridId,
            ProceduralFootprint = target.ProceduralFootprint.Select(tile => new LayoutProceduralFootprintTile(tile.TileIndex, tile.X, tile.Y)).ToArray()
        }).ToArray());

    /// <summary>
    /// Hashes the canonical JSON of the property code and targets plus a trailing newline, encoded
    /// as UTF-8, and returns 64 lowercase hex digits.
    /// </summary>
    private static string ComputeContentSha256(string propertyCode, IReadOnlyList<HhlV1Target> targets)
    {
        var root = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["propertyCode"] = propertyCode,
            ["targets"] = targets.Select(TargetObject).ToList()
        };
        var canonical = CanonicalJson.Write(root) + "\n";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical))).ToLowerInvariant();
    }

    /// <summary>
    /// Copies a scope target as is: placement class becomes lowercase text, a grid's GridId is
    /// normalized, and a dependent always gets a null gridId.
    /// </summary>
    private static HhlV1Target ToWireTarget(ReviewedPrimitiveTarget target) => new(
        target.TargetId,
        target.LayoutObjectId,
        target.GameItemId,
        target.PlacementClass.ToString().ToLowerInvariant(),
        target.PlacementClass == LayoutPlacementClass.Grid ? NormalizeGridId(target.GridId) : null,
        target.ParentTargetId,
        target.NativeX,
        target.NativeY,
        target.NativeRotation,
        target.RequiredConfiguration,
        target.ProceduralFootprint.Select(tile => new HhlV1FootprintTile(tile.TileIndex, tile.X, tile.Y)).ToArray());

    /// <summary>
    /// Like ToWireTarget but takes ids from the normalization pass: the node's durable id, its
    /// parent grid's durable id for dependents, and zeroed coordinates for dependents.
    /// </summary>
    private static HhlV1Target ToDurableTarget(Node node)
    {
        var target = node.Target;
        return new HhlV1Target(
            node.DurableTargetId,
            target.LayoutObjectId,
            target.GameItemId,
            target.PlacementClass.ToString().ToLowerInvariant(),
            target.PlacementClass == LayoutPlacementClass.Grid ? NormalizeGridId(target.GridId) : null,
            target.PlacementClass == LayoutPlacementClass.Dependent ? node.Parent!.DurableTargetId : null,
            target.PlacementClass == LayoutPlacementClass.Dependent ? 0 : target.NativeX,
            target.PlacementClass == LayoutPlacementClass.Dependent ? 0 : target.NativeY,
            target.NativeRotation,
            target.RequiredConfiguration,
            target.ProceduralFootprint.Select(tile => new HhlV1FootprintTile(tile.TileIndex, tile.X, tile.Y)).ToArray());
    }

    /// <summary>
    /// The full wire shape, ids included, shared by Serialize and ComputeContentSha256.
    /// </summary>
    private static Dictionary<string, object?> TargetObject(HhlV1Target target) => new(StringComparer.Ordinal)
    {
        ["gameItemId"] = target.GameItemId,
        ["gridId"] = target.GridId,
        ["layoutObjectId"] = target.LayoutObjectId,
        ["nativeRotation"] = target.NativeRotation,
        ["nativeX"] = target.NativeX,
        ["nativeY"] = target.NativeY,
        ["parentTargetId"] = target.ParentTargetId,
        ["placementClass"] = target.PlacementClass,
        ["proceduralFootprint"] = target.ProceduralFootprint.Select(tile => new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["tileIndex"] = tile.TileIndex,
            ["x"] = tile.X,
            ["y"] = tile.Y
        }).Cast<object?>().ToList(),
        ["requiredConfiguration"] = target.RequiredConfiguration,
        ["targetId"] = target.TargetId
    };

    /// <summary>
    /// The semantic fields of a target with targetId and parentTargetId left out, so captured ids
    /// cannot affect the derived durable id.
    /// </summary>
    private static Dictionary<string, object?> BaseObject(Node node)
    {
        var target = node.Target;
        return new(StringComparer.Ordinal)
        {
            ["gameItemId"] = target.GameItemId,
            ["gridId"] = target.PlacementClass == LayoutPlacementClass.Grid ? NormalizeGridId(target.GridId) : null,
            ["layoutObjectId"] = target.LayoutObjectId,
            ["nativeRotation"] = target.NativeRotation,
            ["nativeX"] = target.PlacementClass == LayoutPlacementClass.Dependent ? 0 : target.NativeX,
            ["nativeY"] = target.PlacementClass == LayoutPlacementClass.Dependent ? 0 : target.NativeY,
            ["placementClass"] = target.PlacementClass.ToString().ToLowerInvariant(),
            ["proceduralFootprint"] = target.ProceduralFootprint.Select(tile => new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["tileIndex"] = tile.TileIndex,
                ["x"] = tile.X,
                ["y"] = tile.Y
            }).Cast<object?>().ToList(),
            ["requiredConfiguration"] = target.RequiredConfiguration
        };
    }

    /// <summary>
    /// Turns a canonical string back into nested dictionaries so it can be embedded as an object
    /// inside a larger canonical key.
    /// </summary>
    private static Dictionary<string, object?> ParseCanonicalObject(string canonical)
    {
        using var document = JsonDocument.Parse(canonical);
        return ToObject(document.RootElement) as Dictionary<string, object?> ?? throw new InvalidDataException("Canonical semantic key is not an object.");
    }

    /// <summary>
    /// Numbers are read with GetInt32; true, false and any other kind fall to the default arm and
    /// throw.
    /// </summary>
    private static object? ToObject(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.Object => element.EnumerateObject().ToDictionary(property => property.Name, property => ToObject(property.Value), StringComparer.Ordinal),
        JsonValueKind.Array => element.EnumerateArray().Select(ToObject).ToList(),
        JsonValueKind.String => element.GetString(),
        JsonValueKind.Number => element.GetInt32(),
        JsonValueKind.Null => null,
        _ => throw new InvalidDataException("Unsupported semantic key JSON value.")
    };

    /// <summary>
    /// Working state for one target during NormalizeCapturedScope; Parent, SemanticKey, the
    /// ordinals and DurableTargetId are filled in over successive passes.
    /// </summary>
    private sealed class Node
    {
        public Node(ReviewedPrimitiveTarget target, string baseKey)
        {
            Target = target;
            BaseKey = baseKey;
        }

        public ReviewedPrimitiveTarget Target { get; }
        public string BaseKey { get; }
        /// <summary>
        /// Preferred over TargetId when grids are indexed for parent lookup.
        /// </summary>
        public string? SourceKey => Target.TargetKey;
        public string? ParentSourceKey => Target.ParentTargetId;
        public Node? Parent { get; set; }
        public string SemanticKey { get; set; } = "";
        public int CanonicalOrdinal { get; set; }
        /// <summary>
        /// Zero for the first grid with a given semantic key, one for the next, and so on;
        /// dependents leave it at 0.
        /// </summary>
        public int SameSemanticOrdinal { get; set; }
        public string DurableTargetId { get; set; } = "";
    }

    /// <summary>
    /// Example: kind grid with ordinal 7 gives hhl1-grid-, 64 hex digits, then -000007. D6 pads to
    /// the six digits the pattern requires, and the 256-target limit keeps ordinals inside that
    /// width.
    /// </summary>
    private static string TargetId(string kind, string semanticKey, int ordinal) => $"hhl1-{kind}-{Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(semanticKey))).ToLowerInvariant()}-{ordinal:D6}";

    private static string NormalizeGridId(string? gridId)
    {
        if (!Guid.TryParse(gridId, out var parsed))
        {
            throw new InvalidDataException("A grid target requires a raw GridGUID.");
        }
        // Guid.TryParse accepts several formats; "D" rewrites any of them as 36 lowercase
        // characters with hyphens, so equivalent grid ids hash the same.
        return parsed.ToString("D");
    }

    private static bool TryReadTargetId(string targetId, out string kind, out string digest, out int ordinal)
    {
        kind = "";
        digest = "";
        ordinal = 0;
        // A null id is matched as empty and fails.
        var match = TargetIdPattern.Match(targetId ?? "");
        if (!match.Success || !int.TryParse(match.Groups[3].Value, out ordinal))
        {
            return false;
        }
        kind = match.Groups[1].Value;
        digest = match.Groups[2].Value;
        // An all-zero ordinal matches the pattern but is rejected here, since ordinals start at 1.
        return ordinal > 0;
    }

    /// <summary>
    /// BaseObject reads only Target, so a throwaway Node with an empty base key is enough.
    /// </summary>
    private static string BaseKey(ReviewedPrimitiveTarget target) => CanonicalJson.Write(BaseObject(new Node(target, "")));

    /// <summary>
    /// Deterministic JSON writer: object keys sorted ordinally, no whitespace, and only null,
    /// string, int, long, bool, dictionary and list values; anything else throws rather than being
    /// written in some other form.
    /// </summary>
    private static class CanonicalJson
    {
        public static string Write(IReadOnlyDictionary<string, object?> value)
        {
            var builder = new StringBuilder();
            AppendObject(builder, value);
            return builder.ToString();
        }

        private static void AppendValue(StringBuilder builder, object? value)
        {
            switch (value)
            {
                case null: builder.Append("null"); break;
                case string text: AppendString(builder, text); break;
                case int integer: builder.Append(integer.ToString(CultureInfo.InvariantCulture)); break;
                case long integer: builder.Append(integer.ToString(CultureInfo.InvariantCulture)); break;
                case bool boolean: builder.Append(boolean ? "true" : "false"); break;
                case IReadOnlyDictionary<string, object?> dictionary: AppendObject(builder, dictionary); break;
                case IReadOnlyList<object?> list: AppendArray(builder, list); break;
                default: throw new InvalidDataException("Unsupported hhl-v1 canonical JSON value.");
            }
        }

        private static void AppendObject(StringBuilder builder, IReadOnlyDictionary<string, object?> value)
        {
            builder.Append('{');
            var first = true;
            // Ordinal key order makes output independent of dictionary insertion order.
            foreach (var entry in value.OrderBy(entry => entry.Key, StringComparer.Ordinal))
            {
                if (!first)
                {
                    builder.Append(',');
                }
                first = false;
                AppendString(builder, entry.Key);
                builder.Append(':');
                AppendValue(builder, entry.Value);
            }
            builder.Append('}');
        }

        private static void AppendArray(StringBuilder builder, IReadOnlyList<object?> value)
        {
            builder.Append('[');
            // Array order is kept as given, so callers sort wherever order must not matter, as
            // with grid children.
            for (var index = 0; index < value.Count; index++)
            {
                if (index > 0)
                {
                    builder.Append(',');
                }
                AppendValue(builder, value[index]);
            }
            builder.Append(']');
        }

        private static void AppendString(StringBuilder builder, string value)
        {
            builder.Append('"');
            foreach (var character in value)
            {
                switch (character)
                {
                    case '"': builder.Append("\\\""); break;
                    case '\\': builder.Append("\\\\"); break;
                    case '\b': builder.Append("\\b"); break;
                    case '\f': builder.Append("\\f"); break;
                    case '\n': builder.Append("\\n"); break;
                    case '\r': builder.Append("\\r"); break;
                    case '\t': builder.Append("\\t"); break;
                    default:
                        // Other control characters below U+0020 become a backslash-u escape with
                        // four lowercase hex digits. Everything else, non-ASCII included, is
                        // written literally, so Parse rejects input that escapes such characters
                        // differently.
                        if (character < ' ')
                        {
                            builder.Append("\\u").Append(((int)character).ToString("x4", CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            builder.Append(character);
                        }
                        break;
                }
            }
            builder.Append('"');
        }
    }

    /// <summary>
    /// Requires an object whose property names are unique and exactly the required set, in any
    /// order; the same message is used for the root, targets and tiles.
    /// </summary>
    private static void EnsureProperties(JsonElement element, params string[] required)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("hhl-v1 root must be an object.");
        }
        var actual = element.EnumerateObject().Select(property => property.Name).ToArray();
        if (actual.Distinct(StringComparer.Ordinal).Count() != actual.Length || actual.Except(required, StringComparer.Ordinal).Any() || required.Except(actual, StringComparer.Ordinal).Any())
        {
            throw new InvalidDataException("hhl-v1 root properties are invalid.");
        }
    }
}
