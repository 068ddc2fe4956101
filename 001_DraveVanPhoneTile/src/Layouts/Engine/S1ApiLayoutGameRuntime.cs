/*
 * Adapts the game's property, money, build and save APIs to the layout engine's runtime interface.
 * Capture methods find the single or named owned property and the loaded save directory, then pass
 * both to the bridge save reader; any exception becomes an Unavailable result. Inspection,
 * placement and GUID-reading methods clear a culled property's content culling, work on the native
 * Property's grids and buildable items, and restore culling in a finally block. Money methods post
 * signed online transactions tagged with the job id. Journal state is read only after a journal
 * store has been supplied, either to the constructor or through BindJournalStore.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppFishNet;
using DraveVan.BridgeContracts;
using Il2CppInterop.Runtime.InteropTypes;
using S1API.Building;
using S1API.Console;
using S1API.Items;
using S1API.Items.Storable;
using S1API.Lifecycle;
using S1API.Money;
using S1API.Property;
using UnityEngine;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.DevUtilities;
using Il2CppFishNet.Object;

namespace DraveVan.PhoneTile.Layouts.Engine;

public sealed class S1ApiLayoutGameRuntime : ILayoutGameRuntime
{
    /// <summary>
    /// Stays null until a store is passed to the constructor or to BindJournalStore; while null,
    /// GetJournalState returns None without reading the save fingerprint.
    /// </summary>
    private LayoutApplyJournalStore? _journals;
    private readonly LayoutRuntimeIdentityReader _identityReader;
    public LayoutRuntimeIdentitySession IdentitySession { get; }

    public S1ApiLayoutGameRuntime(LayoutApplyJournalStore? journals = null, LayoutRuntimeIdentityReader? identityReader = null)
    {
        _journals = journals;
        // Without an injected reader the production reader is used, and the session is built over
        // that same reader's Capture, so session snapshots and RuntimeDiagnostics come from one
        // source.
        _identityReader = identityReader ?? LayoutRuntimeIdentityReader.CreateProduction();
        IdentitySession = new LayoutRuntimeIdentitySession(_identityReader.Capture);
    }

    public void BindJournalStore(LayoutApplyJournalStore journals)
    { _journals = journals ?? throw new ArgumentNullException(nameof(journals)); }

    /// <summary>
    /// Captures anew on every get, while FreezeRuntimeDiagnostics goes through the identity
    /// session's FreezeForJob.
    /// </summary>
    public LayoutRuntimeDiagnostics RuntimeDiagnostics => _identityReader.Capture();
    public LayoutRuntimeDiagnostics FreezeRuntimeDiagnostics() => IdentitySession.FreezeForJob();
    public LayoutApplyRuntimeTuple RuntimeTuple => _identityReader.ObserveTuple();
    public bool IsHost => InstanceFinder.IsServer;

    public string SaveFingerprint
    {
        get
        {
            // Throws rather than returning a fallback, so every caller of this property, including
            // GetJournalState when a store is bound, fails while no save directory can be read.
            if (!TryReadLoadedSaveDirectory(out string directory) || !LayoutSaveFingerprint.TryCreate(directory, out string fingerprint))
                throw new InvalidOperationException("active_save_fingerprint_unavailable");
            return fingerprint;
        }
    }

    public float OnlineBalance => Money.GetOnlineBalance();

    public void CreateLayoutDebit(string jobId, long totalCents)
    {
        // A blank jobId also throws ArgumentOutOfRangeException, named after totalCents. The cents
        // become a negative float amount: 12345 cents posts -123.45.
        if (string.IsNullOrWhiteSpace(jobId) || totalCents <= 0) throw new ArgumentOutOfRangeException(nameof(totalCents));
        Money.CreateOnlineTransaction(
            "DraveVan Layout Gate 0", -(totalCents / 100f), 1f, jobId);
    }

    public void CreateLayoutRefund(string jobId, long totalCents)
    {
        if (string.IsNullOrWhiteSpace(jobId) || totalCents <= 0) throw new ArgumentOutOfRangeException(nameof(totalCents));
        // Posts the positive amount, tagged with jobId plus "/refund" so it carries a different
        // tag from the matching debit.
        Money.CreateOnlineTransaction(
            "DraveVan Layout Gate 0", totalCents / 100f, 1f, jobId + "/refund");
    }

    /// <summary>
    /// Requires exact equality in cents. It returns false if the float balance cannot be converted,
    /// and also when the balance differs by a single cent.
    /// </summary>
    public bool HasOnlineBalanceCents(long expectedCents) =>
        LayoutPreflight.TryToCents(OnlineBalance, out long currentCents)
        && currentCents == expectedCents;

    public LayoutCurrentPropertyCaptureResult CaptureCurrentProperty()
    {
        try
        {
            // Only non-null, non-culled properties with a non-blank code count, and duplicate
            // codes collapse to one.
            string[] owned = PropertyManager.GetOwnedProperties()
                .Where(property => property != null && !string.IsNullOrWhiteSpace(property.PropertyCode) && !property.IsContentCulled)
                .Select(property => property.PropertyCode)
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            // Exactly one candidate is required. Zero or two loaded properties both report
            // NoOwnedProperty.
            if (owned.Length != 1)
                return new LayoutCurrentPropertyCaptureResult(LayoutCaptureOutcome.NoOwnedProperty, "no_owned_property");
            if (!TryReadLoadedSaveDirectory(out string directory))
                return new LayoutCurrentPropertyCaptureResult(LayoutCaptureOutcome.SaveUnavailable, "save_unavailable", null, owned[0]);
            string propertyCode = owned[0];
            return LayoutCurrentPropertyCaptureResult.FromBridge(
                BridgeLayoutSaveCapture.ReadOwnedProperty(directory, propertyCode),
                propertyCode);
        }
        catch
        {
            // Any exception, including one from the bridge reader, maps to Unavailable with no
            // property code attached.
            return new LayoutCurrentPropertyCaptureResult(LayoutCaptureOutcome.Unavailable, "capture_unavailable");
        }
    }

    public LayoutCurrentPropertyCaptureResult CaptureProperty(string? propertyCode)
    {
        try
        {
            // A blank code falls back to capturing the single current property.
            if (string.IsNullOrWhiteSpace(propertyCode)) return CaptureCurrentProperty();
            // Unlike CaptureCurrentProperty, culled properties are accepted here; ownership is
            // checked by ordinal code equality.
            if (!PropertyManager.GetOwnedProperties().Any(property => property != null &&
                string.Equals(property.PropertyCode, propertyCode, StringComparison.Ordinal)))
                return new LayoutCurrentPropertyCaptureResult(LayoutCaptureOutcome.NoOwnedProperty, "property_not_owned", null, propertyCode);
            if (!TryReadLoadedSaveDirectory(out string directory))
                return new LayoutCurrentPropertyCaptureResult(LayoutCaptureOutcome.SaveUnavailable, "save_unavailable", null, propertyCode);
            return LayoutCurrentPropertyCaptureResult.FromBridge(
                BridgeLayoutSaveCapture.ReadOwnedProperty(directory, propertyCode),
                propertyCode);
        }
        catch
        {
            return new LayoutCurrentPropertyCaptureResult(LayoutCaptureOutcome.Unavailable, "capture_unavailable", null, propertyCode);
        }
    }

    public LayoutJournalState GetJournalState(string propertyCode) => _journals?.GetPropertyJournalState(SaveFingerprint, propertyCode) ?? LayoutJournalState.None;

    /// <summary>
    /// An unowned code yields an all-false record with zero blocking items and no grids.
    /// </summary>
    public LayoutRuntimeProperty InspectProperty(string propertyCode) =>
        PropertyManager.GetOwnedProperties()
            .FirstOrDefault(property => string.Equals(property.PropertyCode, propertyCode, StringComparison.Ordinal)) is { } owned
            ? InspectOwnedProperty(owned, propertyCode)
            : new LayoutRuntimeProperty(propertyCode, false, false, false, 0, Array.Empty<string>());

    private static LayoutRuntimeProperty InspectOwnedProperty(PropertyWrapper owned, string propertyCode)
    {
        // Culling is cleared only if it was set, and the finally block sets it again even when
        // inspection throws.
        bool wasCulled = owned.IsContentCulled;
        try
        {
            if (wasCulled) owned.IsContentCulled = false;
            var property = FindNativeProperty(propertyCode);
            // The wrapper is owned but no native Property matched, so the result is found but not
            // consistent, with no counts.
            if (property is null)
                return new LayoutRuntimeProperty(propertyCode, true, wasCulled, false, 0, Array.Empty<string>());
            var grids = new List<string>();
            for (int index = 0; index < property.Grids.Count; index++)
            {
                var grid = property.Grids[index];
                if (grid is not null) grids.Add(grid.GUID.ToString());
            }
            var items = property.BuildableItems;
            // Items are read while culling is cleared. The consistency flag below is true only
            // when this native count equals the wrapper's BuildableItemCount.
            int nativeCount = items.Count;
            int nativeBlockingCount = 0;
            for (int index = 0; index < nativeCount; index++)
                if (BlocksApply(items[index])) nativeBlockingCount++;
            return new LayoutRuntimeProperty(
                propertyCode,
                true,
                wasCulled,
                nativeCount == owned.BuildableItemCount,
                nativeBlockingCount,
                grids);
        }
        finally
        { if (wasCulled) owned.IsContentCulled = true; }
    }

    /// <summary>
    /// Returns null for definitions that are not storable. The id fills both identity fields, and
    /// the price comes from BasePurchasePrice.
    /// </summary>
    public LayoutLiveItem? FindItem(string gameItemId)
    {
        var definition = ItemManager.GetDefinition(gameItemId);
        if (definition is not StorableItemDefinition storable) return null;
        var placement = Classify(ReadBuiltItem(definition));
        return new LayoutLiveItem(gameItemId, gameItemId, placement, storable.BasePurchasePrice);
    }

    /// <summary>
    /// Direct pass-through. Unlike PlaceGridItem, it does not touch content culling.
    /// </summary>
    public GameObject? CreateGridItem(ItemInstance instance, Il2CppScheduleOne.Tiles.Grid nativeGrid, Vector2 origin, int rotation, string operationGuid) =>
        BuildManager.CreateGridItem(instance, nativeGrid, origin, rotation, operationGuid);

    public GameObject? CreateSurfaceItem(ItemInstance instance, Il2CppScheduleOne.Building.Surface parentSurface, Vector3 relativePosition, Quaternion relativeRotation, string operationGuid) =>
        BuildManager.CreateSurfaceItem(instance, parentSurface, relativePosition, relativeRotation, operationGuid);

    public void RequestSave() => ConsoleHelper.SaveGame();
    /// <summary>
    /// Subscribe and unsubscribe must receive the same delegate instance for removal to take
    /// effect.
    /// </summary>
    public void SubscribeSaveComplete(Action handler) => GameLifecycle.OnSaveComplete += handler;
    public void UnsubscribeSaveComplete(Action handler) => GameLifecycle.OnSaveComplete -= handler;

    public Guid? PlaceGridItem(LayoutPrimitiveOperation operation, string propertyCode)
    {
        // Only Grid-class operations are handled; every other class returns null.
        if (operation is null || operation.PlacementClass != LayoutPlacementClass.Grid) return null;
        var definition = ItemManager.GetDefinition(operation.GameItemId);
        var property = PropertyManager.GetOwnedProperties().FirstOrDefault(p => string.Equals(p.PropertyCode, propertyCode, StringComparison.Ordinal));
        var declaredNativeHome = FindNativeProperty(propertyCode);
        // The target grid must belong to the named property; GridOrSurfaceId is matched against
        // grid GUIDs without regard to case.
        var declaredGrid = declaredNativeHome is null ? null : FindGrid(declaredNativeHome, operation.GridOrSurfaceId);
        if (definition is null || property is null || declaredGrid is null) return null;
        bool wasCulled = property.IsContentCulled;
        GameObject? gameObject = null;
        try
        {
            if (wasCulled) property.IsContentCulled = false;
            gameObject = BuildManager.CreateGridItem(
                definition.CreateInstance(1), declaredGrid,
                new Vector2(operation.NativeX, operation.NativeY),
                operation.NativeRotation,
                operation.OperationGuid.ToString());
        }
        finally { if (wasCulled) property.IsContentCulled = true; }
        // The returned GUID is the created entity's own, not the operation GUID. It is null if
        // creation returned nothing, the component is missing or the GUID does not parse.
        var entity = gameObject?.GetComponent<BuildableItem>();
        return entity is not null && Guid.TryParse(entity.GUID.ToString(), out Guid guid) ? guid : null;
    }

    public Guid? PlaceProceduralGridItem(LayoutPrimitiveOperation operation, string propertyCode)
    {
        // Requires a Dependent operation with a parent operation GUID, a HostTileOwnerGuid that
        // parses as a Guid, and a valid footprint; failing any of these returns null before any
        // game lookup.
        if (operation is null || operation.PlacementClass != LayoutPlacementClass.Dependent ||
            operation.ParentOperationGuid is not { } parentOperationGuid ||
            !Guid.TryParse(operation.HostTileOwnerGuid, out _) ||
            !HasValidProceduralFootprint(operation.ProceduralFootprint)) return null;

        var definition = ItemManager.GetDefinition(operation.GameItemId);
        var property = PropertyManager.GetOwnedProperties().FirstOrDefault(p => string.Equals(p.PropertyCode, propertyCode, StringComparison.Ordinal));
        var nativeProperty = FindNativeProperty(propertyCode);
        // The host is found by matching ParentOperationGuid against the GUIDs of the property's
        // buildable items, so the parent must already be placed under that GUID.
        var host = nativeProperty is null ? null : FindEntity(nativeProperty, parentOperationGuid);
        var instance = definition is null ? null : ReadNativeItemInstance(definition.CreateInstance(1));
        var hostNetworkObject = host?.NetworkObject;
        if (property is null || host is null || hostNetworkObject is null || instance is null) return null;

        // Each footprint tile becomes a coordinate/tile-index pair parented to the host's network
        // object.
        var pairs = new Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Tiles.CoordinateProceduralTilePair>();
        foreach (var tile in operation.ProceduralFootprint)
            pairs.Add(new Il2CppScheduleOne.Tiles.CoordinateProceduralTilePair
            {
                coord = new Il2CppScheduleOne.Tiles.Coordinate(tile.X, tile.Y),
                tileParent = hostNetworkObject,
                tileIndex = tile.TileIndex
            });

        bool wasCulled = property.IsContentCulled;
        ProceduralGridItem? placed = null;
        try
        {
            if (wasCulled) property.IsContentCulled = false;
            placed = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Building.BuildManager>.Instance
                .CreateProceduralGridItem(instance, operation.NativeRotation, pairs, operation.OperationGuid.ToString());
            // The same rotation and pairs are applied again to the created item when it is
            // non-null.
            placed?.SetProceduralGridData(operation.NativeRotation, pairs);
        }
        finally { if (wasCulled) property.IsContentCulled = true; }
        return placed is not null && Guid.TryParse(placed.GUID.ToString(), out Guid guid) ? guid : null;
    }

    /// <summary>
    /// All-or-nothing. It returns false with an empty list if the counts disagree, if any item is
    /// null or has an unparseable GUID, or on any exception.
    /// </summary>
    public bool TryReadPlacedGuids(string propertyCode, out IReadOnlyList<Guid> guids)
    {
        guids = Array.Empty<Guid>();
        var owned = PropertyManager.GetOwnedProperties().FirstOrDefault(p => string.Equals(p.PropertyCode, propertyCode, StringComparison.Ordinal));
        if (owned is null) return false;
        bool wasCulled = owned.IsContentCulled;
        try
        {
            if (wasCulled) owned.IsContentCulled = false;
            var property = FindNativeProperty(propertyCode);
            if (property is null) return false;
            var result = new List<Guid>();
            var items = property.BuildableItems;
            // A mismatch with the wrapper's count is treated as an unreliable read rather than as
            // a partial result.
            if (items.Count != owned.BuildableItemCount) return false;
            for (int index = 0; index < items.Count; index++)
            {
                var item = items[index];
                if (item is null || !Guid.TryParse(item.GUID.ToString(), out Guid guid)) return false;
                result.Add(guid);
            }
            guids = result;
            return true;
        }
        catch { return false; }
        finally { if (wasCulled) owned.IsContentCulled = true; }
    }

    public bool RemovePlacedGuid(Guid placedGuid, string propertyCode)
    {
        // Only the host removes items; an empty GUID or blank code returns false.
        if (!IsHost || placedGuid == Guid.Empty || string.IsNullOrWhiteSpace(propertyCode)) return false;
        var property = FindNativeProperty(propertyCode);
        var entity = property is null ? null : FindEntity(property, placedGuid);
        // The parsed entity GUID must equal the requested one before the server-side destroy is
        // issued.
        if (entity is null || !Guid.TryParse(entity.GUID.ToString(), out Guid guid) || guid != placedGuid) return false;
        entity.Destroy_Server();
        return true;
    }

    private static Il2CppScheduleOne.Tiles.Grid? FindGrid(
        Property property,
        string gridGuid)
    {
        var grids = property.Grids;
        for (int index = 0; index < grids.Count; index++)
        {
            var grid = grids[index];
            if (grid is null) continue;
            var identity = grid.GUID.ToString();
            if (string.Equals(identity, gridGuid, StringComparison.OrdinalIgnoreCase))
                return grid;
        }
        return null;
    }

    /// <summary>
    /// Linear scan that skips null items and returns the first item whose parsed GUID matches.
    /// </summary>
    private static BuildableItem? FindEntity(Property property, Guid guid)
    {
        var items = property.BuildableItems;
        for (int index = 0; index < items.Count; index++)
        {
            var item = items[index];
            if (item is null) continue;
            if (Guid.TryParse(item.GUID.ToString(), out Guid current) && current == guid) return item;
        }
        return null;
    }

    private static bool BlocksApply(BuildableItem? item)
    {
        // A null item or a failed cast or read counts as blocking, so uncertainty prevents an
        // apply.
        if (item is null) return true;
        try
        {
            return LayoutClearPolicy.BlocksApply(
                item.TryCast<SurfaceItem>() is not null,
                item.ItemInstance?.ID);
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Searches the native static owned-property list rather than the wrapper list, comparing codes
    /// by ordinal equality.
    /// </summary>
    private static Property? FindNativeProperty(string propertyCode)
    {
        var properties = Property.OwnedProperties;
        for (int index = 0; index < properties.Count; index++)
        {
            var property = properties[index];
            if (property is not null && string.Equals(property.PropertyCode, propertyCode, StringComparison.Ordinal))
                return property;
        }
        return null;
    }

    private static Il2CppObjectBase? ReadBuiltItem(ItemDefinition definition)
    {
        try
        {
            // Reads the wrapped definition through reflection (any visibility), then its public
            // BuiltItem. A missing member or any failure yields null, which Classify maps to
            // Unknown.
            object? native = definition.GetType().GetProperty("S1ItemDefinition", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.GetValue(definition);
            return native?.GetType().GetProperty("BuiltItem", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)?.GetValue(native) as Il2CppObjectBase;
        }
        catch { return null; }
    }

    private static Il2CppScheduleOne.ItemFramework.ItemInstance? ReadNativeItemInstance(ItemInstance instance)
    {
        try
        {
            // Reflection on the S1ItemInstance field. A missing field or a value of another type
            // yields null, which makes procedural placement return null.
            object? native = instance.GetType().GetField("S1ItemInstance", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.GetValue(instance);
            return native as Il2CppScheduleOne.ItemFramework.ItemInstance;
        }
        catch { return null; }
    }

    private static bool HasValidProceduralFootprint(IReadOnlyList<LayoutProceduralFootprintTile>? footprint)
    {
        // Tile indices must be non-negative and unique. For example, [0, 2] passes, [0, 1, 1]
        // fails on the distinct count, and an empty footprint fails.
        if (!(footprint is { Count: > 0 })) return false;
        if (!footprint.All(tile => tile is not null && tile.TileIndex >= 0))
            return false;
        return footprint.Select(tile => tile.TileIndex).Distinct().Count() == footprint.Count;
    }

    private static LayoutPlacementClass Classify(Il2CppObjectBase? builtItem)
    {
        if (builtItem is null) return LayoutPlacementClass.Unknown;
        // The third argument is always passed as true.
        return LayoutNativePlacementClassifier.Classify(
            builtItem.TryCast<GridItem>() is not null,
            builtItem.TryCast<SurfaceItem>() is not null,
            true);
    }

    private static bool TryReadLoadedSaveDirectory(out string directory)
    {
        // The path is null when the reader returns nothing, and the method reports that as false.
        directory = DraveVan.BridgeMod.RuntimeActiveSaveReader.TryRead()?.SavePath!;
        return directory is not null;
    }
}
