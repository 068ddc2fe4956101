/*
 * Finds one owned property or business in a save directory and turns its placed objects into
 * layout facts. ReadOwnedProperty first needs a non-blank GameVersion from the save's metadata. It
 * then scans the Properties and Businesses folders in ordinal file-name order and compares each
 * file's PropertyCode, or its file name, with the requested code after both are reduced to
 * lowercase letters and digits. One match that is version-compatible and owned goes to
 * ReadMatchedProperty, which runs each object through TryParseLayoutObject and
 * ClassifyLayoutObject and counts the rejects. Failures come back as an outcome with a short
 * reason string, not as an exception.
 */
using System.Text.Json;

namespace DraveVan.BridgeContracts;

/// <summary>
/// Succeeded is true only for Captured and CapturedPartial, so NothingBuilt and NoSupportedObjects
/// still attach a Property but count as failures.
/// </summary>
public sealed class BridgeLayoutCaptureResult
{
    public BridgeLayoutCaptureResult(
        BridgeLayoutCaptureOutcome outcome,
        string reason,
        BridgeLayoutProperty? property = null)
    {
        Outcome = outcome;
        Reason = reason;
        Property = property;
    }

    public BridgeLayoutCaptureOutcome Outcome { get; }
    public string Reason { get; }
    public BridgeLayoutProperty? Property { get; }
    /// <summary>
    /// Falls back to 0 when no property was built, for example with save_unavailable.
    /// </summary>
    public int SkippedObjectCount => Property?.SkippedObjectCount ?? 0;
    public bool Succeeded => Outcome is BridgeLayoutCaptureOutcome.Captured
        or BridgeLayoutCaptureOutcome.CapturedPartial;
}

public static class BridgeLayoutSaveCapture
{
    /// <summary>
    /// Caps how many array entries are scanned for one property; going past it rejects the whole
    /// property with scope_limit_exceeded instead of returning a shortened list.
    /// </summary>
    private const int MaxLayoutObjectsPerProperty = 5000;
    /// <summary>
    /// Bounds the requested code, the matched code, each parsed DataType and each identifier taken
    /// from BaseData.
    /// </summary>
    private const int MaxContractStringLength = 128;
    // Real ownership/layout JSON is far below this. A huge file is an
    // unavailable capture, never a reason to allocate/parse it.
    private const long MaxSaveJsonBytes = 1L * 1024 * 1024;

    /// <summary>
    /// property is non-null only on success, so a partial capture returns true with its skipped
    /// objects, and the outcome reason is dropped.
    /// </summary>
    public static bool TryReadOwnedProperty(
        string saveDirectory,
        string propertyCode,
        out BridgeLayoutProperty? property)
    {
        var result = ReadOwnedProperty(saveDirectory, propertyCode);
        property = result.Succeeded ? result.Property : null;
        return result.Succeeded;
    }

    public static BridgeLayoutCaptureResult ReadOwnedProperty(
        string saveDirectory,
        string propertyCode)
    {
        // These argument checks run before any file is read; an over-long code is reported like a
        // missing save, not a missing target.
        if (string.IsNullOrWhiteSpace(saveDirectory) ||
            string.IsNullOrWhiteSpace(propertyCode) ||
            propertyCode.Length > MaxContractStringLength ||
            !Directory.Exists(saveDirectory))
        {
            return Result(BridgeLayoutCaptureOutcome.SaveUnavailable, "save_unavailable");
        }

        // The version read here is later compared with the matched file's own GameVersion.
        if (!TryReadSaveGameVersion(saveDirectory, out var gameVersion))
            return Result(BridgeLayoutCaptureOutcome.SaveUnavailable, "save_unavailable");

        // Normalization keeps only letters and digits, lowercased, so "Motel-Room 2" and
        // "motelroom2" compare equal. A code with no letters or digits, such as "--", becomes ""
        // and can match nothing.
        var expected = NormalizePropertyIdentity(propertyCode);
        if (string.IsNullOrWhiteSpace(expected))
            return Result(BridgeLayoutCaptureOutcome.TargetNotFound, "target_not_found");

        // Stays null until one file passes every check; a second file reaching that point aborts
        // the scan.
        BridgeLayoutCaptureResult? matched = null;
        // Each source folder accepts only its listed DataType values, so a file in Businesses that
        // declares PropertyData is rejected.
        var sources = new[]
        {
            new LayoutSource("Properties", new[] { "PropertyData", "ManorData" }),
            new LayoutSource("Businesses", new[] { "BusinessData" })
        };

        foreach (var source in sources)
        {
            var directory = Path.Combine(saveDirectory, source.DirectoryName);
            if (!Directory.Exists(directory)) continue;

            string[] files;
            try
            {
                // Ordinal sorting makes the scan order independent of the order the file system
                // lists files in.
                files = Directory.EnumerateFiles(directory, "*.json")
                    .OrderBy(path => path, StringComparer.Ordinal)
                    .ToArray();
            }
            catch (IOException)
            {
                return Result(BridgeLayoutCaptureOutcome.SaveUnavailable, "save_unavailable");
            }
            catch (UnauthorizedAccessException)
            {
                return Result(BridgeLayoutCaptureOutcome.SaveUnavailable, "save_unavailable");
            }

            foreach (var path in files)
            {
                // The file-name code decides whether a read failure is fatal. A failure on the
                // target's own file ends the search as target_unreadable, while a failure on any
                // other file is skipped.
                var candidateCode = NormalizePropertyIdentity(
                    Path.GetFileNameWithoutExtension(path));

                JsonDocument document;
                try
                {
                    document = ReadDocument(path);
                }
                catch (IOException)
                {
                    if (string.Equals(candidateCode, expected, StringComparison.Ordinal))
                        return Result(BridgeLayoutCaptureOutcome.TargetUnreadable, "target_unreadable");
                    continue;
                }
                catch (UnauthorizedAccessException)
                {
                    if (string.Equals(candidateCode, expected, StringComparison.Ordinal))
                        return Result(BridgeLayoutCaptureOutcome.TargetUnreadable, "target_unreadable");
                    continue;
                }
                catch (JsonException)
                {
                    if (string.Equals(candidateCode, expected, StringComparison.Ordinal))
                        return Result(BridgeLayoutCaptureOutcome.TargetUnreadable, "target_unreadable");
                    continue;
                }

                // The document is disposed at the end of this block. ReadMatchedProperty is done
                // with root before then, because the objects it builds hold only strings and ints.
                using (document)
                {
                    var root = document.RootElement;
                    if (root.ValueKind != JsonValueKind.Object)
                    {
                        if (string.Equals(candidateCode, expected, StringComparison.Ordinal))
                            return Result(
                                BridgeLayoutCaptureOutcome.TargetUnreadable,
                                "target_unreadable");
                        continue;
                    }

                    var dataType = GetString(root, "DataType");
                    // A missing DataType becomes "", so it fails the membership test instead of
                    // passing null to it.
                    if (!source.DataTypes.Contains(dataType ?? "", StringComparer.Ordinal))
                    {
                        if (string.Equals(candidateCode, expected, StringComparison.Ordinal))
                            return Result(
                                BridgeLayoutCaptureOutcome.TargetUnreadable,
                                "target_unreadable");
                        continue;
                    }

                    // An empty or absent PropertyCode falls back to the file name, so a file
                    // identified only by its name can still match.
                    var actualCode = GetString(root, "PropertyCode");
                    if (string.IsNullOrWhiteSpace(actualCode))
                        actualCode = Path.GetFileNameWithoutExtension(path);

                    if (!string.Equals(
                        NormalizePropertyIdentity(actualCode),
                        expected,
                        StringComparison.Ordinal))
                    {
                        continue;
                    }

                    if (matched != null)
                    {
                        // The contract names exactly one target. JSON order is
                        // therefore not allowed to choose between two sources
                        // or two files claiming the same identity.
                        return Result(
                            BridgeLayoutCaptureOutcome.TargetUnreadable,
                            "target_unreadable");
                    }

                    // A version mismatch ends the search as unreadable without looking at the
                    // remaining files.
                    if (!IsVersionCompatible(root, gameVersion))
                    {
                        return Result(
                            BridgeLayoutCaptureOutcome.TargetUnreadable,
                            "target_unreadable");
                    }

                    // A missing or non-boolean IsOwned counts as not owned.
                    if (GetBool(root, "IsOwned") != true)
                    {
                        return Result(BridgeLayoutCaptureOutcome.TargetUnowned, "target_unowned");
                    }

                    // The scan goes on after a match so that a later duplicate can still be
                    // caught; the match is returned only after both sources are exhausted.
                    matched = ReadMatchedProperty(root, actualCode);
                }
            }
        }

        return matched ?? Result(BridgeLayoutCaptureOutcome.TargetNotFound, "target_not_found");
    }

    /// <summary>
    /// Returns false only when the element is not an object or has no string BaseData. Otherwise it
    /// returns true, even if parsing failed partway: errors inside BaseData or ItemString are
    /// caught, and the fields they would have set stay null, so ClassifyLayoutObject rejects the
    /// object. layoutObject is never null on return.
    /// </summary>
    public static bool TryParseLayoutObject(
        JsonElement item,
        out BridgeLayoutObject? layoutObject,
        out bool mountedChildInvalid)
    {
        mountedChildInvalid = false;
        var dataType = item.ValueKind == JsonValueKind.Object
            ? GetString(item, "DataType") ?? ""
            : "";
        // DataType is cut to 128 characters rather than dropped, unlike identifiers, which become
        // null when they are too long.
        if (dataType.Length > MaxContractStringLength)
            dataType = dataType[..MaxContractStringLength];
        layoutObject = new BridgeLayoutObject { DataType = dataType };

        if (item.ValueKind != JsonValueKind.Object ||
            !item.TryGetProperty("BaseData", out var baseElement) ||
            baseElement.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        try
        {
            // BaseData is JSON text nested inside a string, so it is parsed as a second document;
            // a null string parses as an empty object.
            using var baseDocument = JsonDocument.Parse(
                baseElement.GetString() ?? "{}",
                new JsonDocumentOptions());
            var root = baseDocument.RootElement;
            layoutObject.ObjectGuid = BoundedIdentifier(GetString(root, "GUID"));
            layoutObject.GridGuid = BoundedIdentifier(GetString(root, "GridGUID"));
            // Rotation and the coordinates must be whole numbers within int range: 90.0 becomes
            // 90, while 1.5 or 3e10 becomes null.
            layoutObject.Rotation = GetIntegralInt(root, "Rotation");

            if (root.TryGetProperty("OriginCoordinate", out var origin) &&
                origin.ValueKind == JsonValueKind.Object)
            {
                layoutObject.X = GetIntegralInt(origin, "x");
                layoutObject.Y = GetIntegralInt(origin, "y");
            }

            if (root.TryGetProperty("ItemString", out var itemString) &&
                itemString.ValueKind == JsonValueKind.String)
            {
                // ItemString is a third level of nested JSON, and only its ID is read from it.
                using var itemDocument = JsonDocument.Parse(
                    itemString.GetString() ?? "{}",
                    new JsonDocumentOptions());
                // Quality / Quantity are intentionally not liftable from here.
                layoutObject.ItemId = BoundedIdentifier(GetString(itemDocument.RootElement, "ID"));
            }

            // A footprint failure on a ProceduralGridItemData is reported through
            // mountedChildInvalid rather than the return value, so the caller still counts the
            // object as skipped.
            if (IsMountedChild(layoutObject.DataType))
            {
                if (!TryReadProceduralFootprint(
                    root,
                    out var hostTileOwner,
                    out var footprint))
                {
                    mountedChildInvalid = true;
                }
                else
                {
                    layoutObject.HostTileOwnerGuid = hostTileOwner;
                    layoutObject.Footprint = footprint;
                }
            }
        }
        catch (Exception)
        {
            // The caller turns nulls into an unsupported/skipped object. No
            // exception details are logged (they can embed file content).
        }

        // This runs outside the try, so it also applies when parsing threw partway. Grid position
        // fields are cleared for every mounted child, valid or not.
        if (IsMountedChild(layoutObject.DataType))
        {
            layoutObject.GridGuid = null;
            layoutObject.X = null;
            layoutObject.Y = null;
            // Hosted items are intentionally dependent owner refs, not ordinary
            // covered grid objects. A malformed dependent fact must not appear
            // grid-shaped merely because its BaseData had useful IDs.
            if (mountedChildInvalid)
            {
                layoutObject.HostTileOwnerGuid = null;
                layoutObject.Footprint = null;
            }
        }
        return true;
    }

    /// <summary>
    /// A grid object needs an ItemId, non-empty object and grid GUIDs, and X, Y and Rotation. A
    /// mounted child needs an ItemId, an object GUID, a Rotation, a non-empty host owner GUID and a
    /// non-empty footprint of distinct, non-negative tile indices; these repeat the rules in
    /// TryReadProceduralFootprint. Anything else, including null, is Unsupported.
    /// </summary>
    public static BridgeLayoutObjectKind ClassifyLayoutObject(
        BridgeLayoutObject? layoutObject)
    {
        if (layoutObject == null)
            return BridgeLayoutObjectKind.Unsupported;

        if (IsMountedChild(layoutObject.DataType))
        {
            return !string.IsNullOrWhiteSpace(layoutObject.ItemId) &&
                IsNonEmptyGuid(layoutObject.ObjectGuid) &&
                layoutObject.Rotation != null &&
                IsNonEmptyGuid(layoutObject.HostTileOwnerGuid) &&
                layoutObject.Footprint?.Count > 0 &&
                layoutObject.Footprint.All(tile => tile != null && tile.TileIndex >= 0) &&
                layoutObject.Footprint.Select(tile => tile.TileIndex).Distinct().Count()
                    == layoutObject.Footprint.Count
                ? BridgeLayoutObjectKind.Dependent
                : BridgeLayoutObjectKind.Unsupported;
        }

        return !string.IsNullOrWhiteSpace(layoutObject.ItemId) &&
            IsNonEmptyGuid(layoutObject.ObjectGuid) &&
            IsNonEmptyGuid(layoutObject.GridGuid) &&
            layoutObject.X != null &&
            layoutObject.Y != null &&
            layoutObject.Rotation != null
            ? BridgeLayoutObjectKind.Grid
            : BridgeLayoutObjectKind.Unsupported;
    }

    /// <summary>
    /// Builds the property from the Objects array. For example, three entries where one lacks an
    /// ItemId give two objects, SkippedObjectCount 1, Truncated true and CapturedPartial.
    /// </summary>
    private static BridgeLayoutCaptureResult ReadMatchedProperty(
        JsonElement root,
        string code)
    {
        // code here is the raw PropertyCode or file name, not the requested code, so its length is
        // checked again.
        if (string.IsNullOrWhiteSpace(code) ||
            code.Length > MaxContractStringLength ||
            !root.TryGetProperty("Objects", out var objects) ||
            objects.ValueKind != JsonValueKind.Array)
        {
            return Result(BridgeLayoutCaptureOutcome.TargetUnreadable, "target_unreadable");
        }

        var parsed = new BridgeLayoutProperty { PropertyCode = code };
        var objectScanCount = 0;

        foreach (var item in objects.EnumerateArray())
        {
            objectScanCount++;
            // The 5001st entry fails the whole capture, and nothing partial is returned.
            if (objectScanCount > MaxLayoutObjectsPerProperty)
            {
                return Result(
                    BridgeLayoutCaptureOutcome.TargetUnreadable,
                    "scope_limit_exceeded");
            }

            var parsedOk = TryParseLayoutObject(item, out var layoutObject, out var mountedChildInvalid);
            // An object is skipped when it has no BaseData, has a bad footprint, or lacks a field
            // its kind needs. Only the count of skipped objects is kept, not the reasons.
            if (!parsedOk || mountedChildInvalid ||
                ClassifyLayoutObject(layoutObject) == BridgeLayoutObjectKind.Unsupported)
            {
                parsed.SkippedObjectCount++;
                continue;
            }

            parsed.Objects.Add(layoutObject!);
        }

        parsed.Truncated = parsed.SkippedObjectCount > 0;
        // An empty Objects array and an array whose entries were all skipped give different
        // outcomes, and both still attach the parsed property.
        if (objectScanCount == 0)
            return Result(BridgeLayoutCaptureOutcome.NothingBuilt, "nothing_built", parsed);
        if (parsed.Objects.Count == 0)
            return Result(
                BridgeLayoutCaptureOutcome.NoSupportedObjects,
                "no_supported_objects",
                parsed);
        return parsed.Truncated
            ? Result(BridgeLayoutCaptureOutcome.CapturedPartial, "partial_skipped", parsed)
            : Result(BridgeLayoutCaptureOutcome.Captured, "captured", parsed);
    }

    /// <summary>
    /// Metadata.json is tried first; Game.json is read only if that file is missing, unreadable,
    /// malformed or has no non-blank GameVersion.
    /// </summary>
    private static bool TryReadSaveGameVersion(string directory, out string? gameVersion)
    {
        gameVersion = null;
        foreach (var fileName in new[] { "Metadata.json", "Game.json" })
        {
            try
            {
                using var document = ReadDocument(Path.Combine(directory, fileName));
                var candidate = GetString(document.RootElement, "GameVersion");
                if (!string.IsNullOrWhiteSpace(candidate))
                {
                    gameVersion = candidate;
                    return true;
                }
            }
            catch (IOException)
            {
                // One unavailable metadata file is not enough proof of an
                // available save. Never log the path or file contents here.
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (JsonException)
            {
            }
        }

        return false;
    }

    /// <summary>
    /// Size is checked before opening, so a missing file or one larger than 1 MiB raises
    /// IOException and is handled like any other unreadable file. The wide FileShare lets the open
    /// succeed while another process has the file open for writing or deletion.
    /// </summary>
    private static JsonDocument ReadDocument(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists || info.Length > MaxSaveJsonBytes)
            throw new IOException("save_json_unavailable");

        using var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete);
        // Parse reads the whole stream before returning, so the stream can be disposed when this
        // method exits.
        return JsonDocument.Parse(stream, new JsonDocumentOptions());
    }

    private static bool IsVersionCompatible(JsonElement root, string? gameVersion)
    {
        var candidate = GetString(root, "GameVersion");
        // Pre-version fixtures remain readable. When the save declares a
        // version, the one owned property must match it exactly.
        return string.IsNullOrWhiteSpace(candidate) ||
            string.Equals(candidate, gameVersion, StringComparison.Ordinal);
    }

    /// <summary>
    /// Only this exact, case-sensitive DataType is treated as a hosted item.
    /// </summary>
    private static bool IsMountedChild(string? dataType) =>
        string.Equals(dataType, "ProceduralGridItemData", StringComparison.Ordinal);

    // Reads the FootprintMatches array: each entry pairs a TileOwnerGUID and a
    // TileIndex with a FootprintCoordinate. All entries must name the same
    // host owner and distinct tile indices.
    private static bool TryReadProceduralFootprint(
        JsonElement root,
        out string? hostTileOwnerGuid,
        out List<BridgeLayoutFootprintTile>? footprint)
    {
        hostTileOwnerGuid = null;
        footprint = null;
        if (!root.TryGetProperty("FootprintMatches", out var matches) ||
            matches.ValueKind != JsonValueKind.Array)
        {
            return false;
        }

        var parsed = new List<BridgeLayoutFootprintTile>();
        foreach (var match in matches.EnumerateArray())
        {
            if (match.ValueKind != JsonValueKind.Object ||
                !match.TryGetProperty("FootprintCoordinate", out var coordinate) ||
                coordinate.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            var owner = BoundedIdentifier(GetString(match, "TileOwnerGUID"));
            var tileIndex = GetIntegralInt(match, "TileIndex");
            var x = GetIntegralInt(coordinate, "x");
            var y = GetIntegralInt(coordinate, "y");
            if (!IsNonEmptyGuid(owner) || tileIndex == null || tileIndex < 0 ||
                x == null || y == null)
            {
                return false;
            }
            // Owner GUIDs are compared ignoring case, and the spelling from the last entry is the
            // one kept.
            if (hostTileOwnerGuid != null &&
                !string.Equals(hostTileOwnerGuid, owner, StringComparison.OrdinalIgnoreCase))
            {
                // The contract has one ownerGuid for a hosted item. Multiple
                // distinct host owners would otherwise collapse into one
                // ambiguous value.
                return false;
            }

            hostTileOwnerGuid = owner;
            parsed.Add(new BridgeLayoutFootprintTile
            {
                TileIndex = tileIndex.Value,
                X = x.Value,
                Y = y.Value
            });
        }

        // An empty FootprintMatches array fails here, and so do duplicate tile indices such as 0,
        // 1, 1.
        if (hostTileOwnerGuid == null || parsed.Count == 0 ||
            parsed.Select(tile => tile.TileIndex).Distinct().Count() != parsed.Count)
        {
            return false;
        }

        footprint = parsed;
        return true;
    }

    /// <summary>
    /// Values longer than 128 characters become null rather than truncated, so they later fail the
    /// GUID or ItemId checks.
    /// </summary>
    private static string? BoundedIdentifier(string? value) =>
        value != null && value.Length <= MaxContractStringLength
            ? value
            : null;

    /// <summary>
    /// Any format that Guid.TryParse accepts passes, but Guid.Empty does not count.
    /// </summary>
    private static bool IsNonEmptyGuid(string? value) =>
        Guid.TryParse(value, out var guid) && guid != Guid.Empty;

    /// <summary>
    /// Non-string values, including numbers, give null rather than their text.
    /// </summary>
    private static string? GetString(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Only JSON true or false counts; a string such as "true" gives null.
    /// </summary>
    private static bool? GetBool(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean()
            : null;

    private static int? GetIntegralInt(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value) || !value.TryGetDecimal(out var number))
            return null;

        // Coordinates and rotation are C# integral ints. Do not
        // wrap out-of-range values or positions such as 1.5; it is invalid
        // input, not rounding-compatible data.
        if (number != decimal.Truncate(number) ||
            number < int.MinValue ||
            number > int.MaxValue)
        {
            return null;
        }
        return (int)number;
    }

    /// <summary>
    /// char.IsLetterOrDigit keeps non-ASCII letters too, and they are lowercased with the invariant
    /// culture.
    /// </summary>
    private static string NormalizePropertyIdentity(string value) =>
        string.IsNullOrWhiteSpace(value)
            ? ""
            : new string(value.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    /// <summary>
    /// Pairs a save subfolder with the DataType values allowed in it.
    /// </summary>
    private sealed record LayoutSource(string DirectoryName, string[] DataTypes);

    private static BridgeLayoutCaptureResult Result(
        BridgeLayoutCaptureOutcome outcome,
        string reason,
        BridgeLayoutProperty? property = null) =>
        new(outcome, reason, property);
}
