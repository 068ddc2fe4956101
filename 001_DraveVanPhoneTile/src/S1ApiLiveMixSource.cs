/*
 * Reads the game's mix recipes and discovered products by reflection from a ProductManager
 * singleton, and signals changes through callbacks added to that manager's runtime delegates.
 * TryRead finds the manager and arms the subscription coordinator with it. It then enumerates
 * mixRecipes, DiscoveredProducts and optional product maps, and applies guards for truncated
 * collections and for filtered rows before building a LiveMixSnapshot. Every failure becomes a
 * Diagnostic and a false return with an empty snapshot rather than an escaping exception. The
 * combine and remove helpers build IL2CPP delegates that call the dirty action and track them per
 * manager, so later removal subtracts exactly the delegates this instance added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using DraveVan.BridgeMod;
using Il2CppInterop.Runtime;

namespace DraveVan.PhoneTile;

internal sealed class S1ApiLiveMixSource : ILiveMixSource, IDisposable
{
    private const string ProductManagerTypeName =
        "Il2CppScheduleOne.Product.ProductManager";

    /// <summary>
    /// Drives arming, reset and disposal. Its four callbacks add and remove handlers on
    /// onMixRecipeAdded and onProductDiscovered.
    /// </summary>
    private readonly LiveMixSubscriptionCoordinator<object> _subscriptions;
    /// <summary>
    /// Maps each manager, held weakly, to the runtime delegate this instance combined under each
    /// member name. Removal needs that exact converted delegate, not the managed handler.
    /// </summary>
    private readonly ConditionalWeakTable<object, Dictionary<string, object>> _ownedDelegates = new();

    public LiveMixSourceDiagnostic Diagnostic { get; private set; } = LiveMixSourceDiagnostic.None;

    public S1ApiLiveMixSource(Action dirty)
    {
        if (dirty is null) throw new ArgumentNullException(nameof(dirty));
        // The remove lambdas ignore their handler argument and look up the stored runtime delegate
        // instead. The value combined into the slot is a converted IL2CPP delegate, not the
        // handler itself.
        _subscriptions = new LiveMixSubscriptionCoordinator<object>(
            (manager, handler) => CombineRuntimeDelegate(manager, "onMixRecipeAdded", handler),
            (manager, handler) => RemoveRuntimeDelegate(manager, "onMixRecipeAdded"),
            (manager, handler) => CombineRuntimeDelegate(manager, "onProductDiscovered", handler),
            (manager, handler) => RemoveRuntimeDelegate(manager, "onProductDiscovered"),
            dirty);
    }

    public bool TryRead(out LiveMixSnapshot snapshot)
    {
        // The snapshot and the diagnostic are reset first. As a result, every false return leaves
        // an empty snapshot, and a successful read clears any earlier diagnostic.
        snapshot = EmptySnapshot();
        Diagnostic = LiveMixSourceDiagnostic.None;
        try
        {
            var manager = FindLoadedProductManager();
            if (manager is null)
                return Fail(
                    LiveMixSourceDiagnosticKind.ManagerUnavailable,
                    "ProductManager");
            // Arming happens before any data is read. A failure here aborts the read with its own
            // diagnostic kind.
            try { _subscriptions.Arm(manager); }
            catch (Exception exception)
            {
                return Fail(
                    LiveMixSourceDiagnosticKind.SubscriptionArmFailure,
                    LiveMixExceptionDetails.Describe(exception, "callback arm"));
            }

            // Both core members must exist and be non-null. A missing one means the runtime shape
            // is not what this reader expects, and its member name becomes the detail.
            if (!LiveMixRuntimeExtraction.TryReadMember(manager, "mixRecipes", out var recipesValue) ||
                recipesValue is null)
                return Fail(
                    LiveMixSourceDiagnosticKind.RuntimeShapeUnavailable,
                    "mixRecipes");
            if (!LiveMixRuntimeExtraction.TryReadMember(manager, "DiscoveredProducts", out var productsValue) ||
                productsValue is null)
                return Fail(
                    LiveMixSourceDiagnosticKind.RuntimeShapeUnavailable,
                    "DiscoveredProducts");

            var rows = new List<MixRecipeRow>();
            // Ids are compared ignoring case here and in the products dictionary, so "Foo" and
            // "foo" name the same product.
            var discoveredIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<string> truncatedCollections = new();

            var recipeValues = LiveMixRuntimeExtraction.EnumerateBounded(recipesValue);
            if (recipeValues.Truncated) truncatedCollections.Add("mixRecipes");
            // Each row has its own try/catch. A row that throws or fails to parse is dropped, and
            // the remaining rows are still read.
            foreach (var row in recipeValues.Items)
            {
                try
                {
                    if (LiveMixRuntimeExtraction.TryReadRecipeRow(row, out var parsed))
                        rows.Add(parsed);
                }
                catch { }
            }

            var products = new Dictionary<string, MixProductRecord>(StringComparer.OrdinalIgnoreCase);
            var discoveredValues = LiveMixRuntimeExtraction.EnumerateBounded(productsValue);
            if (discoveredValues.Truncated) truncatedCollections.Add("DiscoveredProducts");
            foreach (var item in discoveredValues.Items)
            {
                try
                {
                    // An item with a blank id of its own is tried as a key/value pair through its
                    // Key member, and items with no id either way are skipped. Discovered products
                    // are added with no raw object, so they carry no name from this pass.
                    var directId = LiveMixRuntimeExtraction.ReadId(item);
                    if (string.IsNullOrWhiteSpace(directId) &&
                        item is not null &&
                        LiveMixRuntimeExtraction.TryReadMember(item, "Key", out var keyValue))
                        directId = LiveMixRuntimeExtraction.ReadId(keyValue);
                    if (string.IsNullOrWhiteSpace(directId)) continue;
                    discoveredIds.Add(directId);
                    AddProduct(products, directId, null);
                }
                catch { }
            }

            // All three maps are optional, and an absent member reads as null and adds nothing.
            // Each map only enriches existing records or adds new ones, and a truncated map is
            // recorded by its member name.
            if (AddProductMap(products, TryReadOptionalMember(manager, "ProductNames")))
                truncatedCollections.Add("ProductNames");
            if (AddProductMap(products, TryReadOptionalMember(manager, "createdProducts")))
                truncatedCollections.Add("createdProducts");
            if (AddProductMap(products, TryReadOptionalMember(manager, "AllProducts")))
                truncatedCollections.Add("AllProducts");
            // Any truncation is reported to the guard with the collection names joined by ", ". If
            // the guard rejects the read, its diagnostic replaces the cleared one and the snapshot
            // stays empty.
            if (!LiveMixSourceGuard.TryAcceptBoundedCollections(
                    truncatedCollections.Count > 0,
                    string.Join(", ", truncatedCollections),
                    out var boundaryDiagnostic))
            {
                Diagnostic = boundaryDiagnostic;
                return false;
            }

            // Recipe rows are kept only for discovered ids. The guard then compares the filtered
            // rows against the unfiltered rows and may reject the read.
            var discoveredRows = LiveMixRuntimeExtraction.FilterRowsToDiscoveredProducts(
                rows,
                discoveredIds);
            if (!LiveMixSourceGuard.TryAcceptFilteredRows(
                    rows,
                    discoveredRows,
                    out var filteredDiagnostic))
            {
                Diagnostic = filteredDiagnostic;
                return false;
            }
            // The product dictionary holds every id seen, from the discovered list and the
            // optional maps, not only ids referenced by the kept rows.
            snapshot = new LiveMixSnapshot(discoveredRows, products);
            return true;
        }
        catch (Exception exception)
        {
            // Any other exception yields an empty snapshot, and only the exception's type name is
            // kept as the detail.
            snapshot = EmptySnapshot();
            return Fail(
                LiveMixSourceDiagnosticKind.ReadFailure,
                exception.GetType().Name);
        }
    }

    /// <summary>
    /// Resets the coordinator and clears the diagnostic. A failure is stored as a LoadResetFailure
    /// diagnostic instead of being thrown.
    /// </summary>
    internal void NotifyLoadComplete()
    {
        try
        {
            _subscriptions.Reset();
            Diagnostic = LiveMixSourceDiagnostic.None;
        }
        catch (Exception exception)
        {
            Diagnostic = LiveMixSourceDiagnostic.Create(
                LiveMixSourceDiagnosticKind.LoadResetFailure,
                LiveMixExceptionDetails.Describe(exception, "load reset"));
        }
    }

    /// <summary>
    /// A failure is recorded as a DisposeFailure diagnostic, not thrown. The owned-delegate table
    /// is cleared only when the coordinator disposes without throwing.
    /// </summary>
    public void Dispose()
    {
        try
        {
            _subscriptions.Dispose();
            _ownedDelegates.Clear();
        }
        catch (Exception exception)
        {
            Diagnostic = LiveMixSourceDiagnostic.Create(
                LiveMixSourceDiagnosticKind.DisposeFailure,
                LiveMixExceptionDetails.Describe(exception, "dispose"));
        }
    }

    private bool Fail(LiveMixSourceDiagnosticKind kind, string detail)
    {
        Diagnostic = LiveMixSourceDiagnostic.Create(kind, detail);
        return false;
    }

    /// <summary>
    /// Builds an IL2CPP delegate of the member's type that calls dirty and combines it with the
    /// slot's current value, which may be null. It writes the result back and records the owned
    /// delegate under the member name. A second combine for the same member overwrites that record,
    /// so only the latest owned delegate can be removed later.
    /// </summary>
    private void CombineRuntimeDelegate(
        object manager,
        string memberName,
        Action dirty)
    {
        var type = manager.GetType();
        var slot = FindDelegateSlot(type, memberName);
        var owned = CreateRuntimeDelegate(slot.DelegateType, dirty);
        var current = slot.Get(manager);
        var combined = InvokeDelegateOperation(
            "Combine",
            slot.DelegateType,
            current,
            owned);
        slot.Set(manager, combined);
        var byMember = _ownedDelegates.GetOrCreateValue(manager);
        byMember[memberName] = owned;
    }

    private void RemoveRuntimeDelegate(object manager, string memberName)
    {
        // If nothing is recorded for this manager and member, there is nothing to subtract, so a
        // remove without a prior combine does nothing.
        if (!_ownedDelegates.TryGetValue(manager, out var byMember) ||
            !byMember.TryGetValue(memberName, out var owned))
            return;

        var slot = FindDelegateSlot(manager.GetType(), memberName);
        var current = slot.Get(manager);
        var remaining = InvokeDelegateOperation(
            "Remove",
            slot.DelegateType,
            current,
            owned);
        slot.Set(manager, remaining);
        byMember.Remove(memberName);
        // Dropping an emptied map keeps the weak table free of entries for managers that no longer
        // hold any owned delegates.
        if (byMember.Count == 0)
            _ownedDelegates.Remove(manager);
    }

    /// <summary>
    /// Prefers a binary operator with this name that LiveMixRuntimeDelegateOperations finds on the
    /// delegate type itself. Otherwise it uses Il2CppSystem.Delegate's public static method of that
    /// name taking exactly two Il2CppSystem.Delegate parameters, and throws MissingMethodException
    /// if there is none.
    /// </summary>
    private static object? InvokeDelegateOperation(
        string name,
        Type runtimeDelegateType,
        object? current,
        object owned)
    {
        var binaryOperator = LiveMixRuntimeDelegateOperations.FindBinaryOperator(
            runtimeDelegateType,
            name);
        if (binaryOperator != null)
            return binaryOperator.Invoke(null, [current, owned]);

        // Fall back to the public static Combine / Remove overload on
        // Il2CppSystem.Delegate that takes exactly two delegates.
        var operators = typeof(Il2CppSystem.Delegate)
            .GetMethods(BindingFlags.Public | BindingFlags.Static);
        var candidate = operators.FirstOrDefault(method =>
        {
            if (!string.Equals(method.Name, name, StringComparison.Ordinal) ||
                method.IsGenericMethodDefinition)
                return false;
            var parameters = method.GetParameters();
            return parameters.Length == 2 &&
                   parameters.All(parameter => parameter.ParameterType == typeof(Il2CppSystem.Delegate));
        });
        if (candidate == null)
            throw new MissingMethodException(
                typeof(Il2CppSystem.Delegate).FullName,
                name);
        return candidate.Invoke(null, [current, owned]);
    }

    /// <summary>
    /// Compiles a managed lambda whose parameters match the runtime delegate's Invoke but are
    /// ignored, and whose body calls dirty. It then converts that lambda with
    /// DelegateSupport.ConvertDelegate&lt;T&gt;, found by reflection. Example: for Invoke(Product
    /// p) it builds a void delegate taking one Product and converts it to the runtime type. Types
    /// that are not IL2CPP delegates, that return a value, or that take by-ref parameters are
    /// rejected with InvalidOperationException.
    /// </summary>
    private static object CreateRuntimeDelegate(
        Type runtimeDelegateType,
        Action dirty)
    {
        if (!typeof(Il2CppSystem.Delegate).IsAssignableFrom(runtimeDelegateType))
            throw new InvalidOperationException(
                "Member is not an IL2CPP delegate: " + runtimeDelegateType.FullName);

        var invoke = runtimeDelegateType.GetMethod(
            "Invoke",
            BindingFlags.Instance | BindingFlags.Public);
        if (invoke is null ||
            invoke.ReturnType != typeof(void))
            throw new InvalidOperationException(
                "Unsupported IL2CPP callback shape: " + runtimeDelegateType.FullName);

        var parameters = invoke.GetParameters();
        if (parameters.Any(parameter => parameter.ParameterType.IsByRef))
            throw new InvalidOperationException(
                "By-ref IL2CPP callback shape is unsupported: " + runtimeDelegateType.FullName);

        var expressionParameters = parameters
            .Select(parameter => Expression.Parameter(parameter.ParameterType, parameter.Name))
            .ToArray();
        var invocation = Expression.Call(
            Expression.Constant(dirty),
            typeof(Action).GetMethod("Invoke", Type.EmptyTypes)!);
        // GetDelegateType takes the parameter types with the return type last. Appending
        // typeof(void) yields an Action-shaped type that matches Invoke.
        var invokeType = Expression.GetDelegateType(parameters
            .Select(parameter => parameter.ParameterType)
            .Concat(new[] { typeof(void) })
            .ToArray());
        var managed = Expression.Lambda(invokeType, invocation, expressionParameters)
            .Compile();

        var convert = typeof(DelegateSupport)
            .GetMethods(BindingFlags.Public | BindingFlags.Static)
            .FirstOrDefault(method =>
                string.Equals(method.Name, "ConvertDelegate", StringComparison.Ordinal) &&
                method.IsGenericMethodDefinition &&
                method.GetGenericArguments().Length == 1 &&
                method.GetParameters().Length == 1);
        if (convert is null)
            throw new MissingMethodException(
                typeof(DelegateSupport).FullName,
                "ConvertDelegate");
        // The converted value must be an instance of the runtime type, or the later slot write and
        // combine could not accept it.
        var converted = convert.MakeGenericMethod(runtimeDelegateType)
            .Invoke(null, [managed]);
        if (converted is null ||
            !runtimeDelegateType.IsInstanceOfType(converted))
            throw new InvalidOperationException(
                "IL2CPP delegate conversion returned an incompatible type for " +
                runtimeDelegateType.FullName);
        return converted;
    }

    /// <summary>
    /// The setter is required because the combined or remaining delegate must be written back to
    /// the same member.
    /// </summary>
    private static RuntimeDelegateSlot FindDelegateSlot(Type type, string memberName)
    {
        var member = LiveMixRuntimeExtraction.FindMember(
            type,
            memberName,
            requireSetter: true);
        if (member is null)
            throw new MissingMemberException(type.FullName, memberName);
        return new RuntimeDelegateSlot(member);
    }

    /// <summary>
    /// Wraps either a property or a field so delegates can be read and written in one way. Static
    /// members are accessed with a null target.
    /// </summary>
    private sealed class RuntimeDelegateSlot
    {
        private readonly PropertyInfo? _property;
        private readonly FieldInfo? _field;

        public RuntimeDelegateSlot(MemberInfo member)
        {
            _property = member as PropertyInfo;
            _field = member as FieldInfo;
            DelegateType = _property?.PropertyType
                ?? _field?.FieldType
                ?? throw new InvalidOperationException(
                    "Runtime callback member has no type.");
        }

        public Type DelegateType { get; }

        public object? Get(object instance)
        {
            if (_property != null)
                return _property.GetValue(
                    _property.GetMethod.IsStatic ? null : instance);
            return _field!.GetValue(_field.IsStatic ? null : instance);
        }

        public void Set(object instance, object? value)
        {
            // Null passes the type check, so a slot can be cleared when removal leaves no
            // delegates.
            if (value != null && !DelegateType.IsInstanceOfType(value))
                throw new InvalidOperationException(
                    "Combined delegate type " + value.GetType().FullName +
                    " is not assignable to " + DelegateType.FullName);
            if (_property != null)
                _property.SetValue(
                    _property.SetMethod.IsStatic ? null : instance,
                    value);
            else
                _field!.SetValue(_field.IsStatic ? null : instance, value);
        }
    }

    /// <summary>
    /// Scans every loaded assembly for the type by full name. It returns the first non-null value
    /// among the static members Instance, instance, Singleton and Current. Assemblies that throw on
    /// lookup are skipped, and null is returned when none has a live instance.
    /// </summary>
    private static object? FindLoadedProductManager()
    {
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type? type;
            try { type = assembly.GetType(ProductManagerTypeName, throwOnError: false); }
            catch { continue; }
            if (type is null) continue;

            var value =
                FindStaticMemberValue(type, "Instance") ??
                FindStaticMemberValue(type, "instance") ??
                FindStaticMemberValue(type, "Singleton") ??
                FindStaticMemberValue(type, "Current");
            if (value != null) return value;
        }
        return null;
    }

    private static object? FindStaticMemberValue(Type type, string name)
    {
        var member = LiveMixRuntimeExtraction.FindMember(
            type,
            name,
            requireSetter: false,
            staticOnly: true);
        if (member is null) return null;
        return LiveMixRuntimeExtraction.ReadMemberValue(member, null);
    }

    private static object? TryReadOptionalMember(object instance, string name)
        => LiveMixRuntimeExtraction.TryReadMember(instance, name, out var value)
            ? value
            : null;

    /// <summary>
    /// Takes each entry's id from its Key member when present, otherwise from the value or the
    /// entry itself. The value part, or the whole entry, is the raw product. Returns whether the
    /// enumeration was truncated, not whether anything was added.
    /// </summary>
    private static bool AddProductMap(
        IDictionary<string, MixProductRecord> products,
        object? rawMap)
    {
        if (rawMap is null) return false;
        var values = LiveMixRuntimeExtraction.EnumerateBounded(rawMap);
        foreach (var raw in values.Items)
        {
            try
            {
                if (raw is null) continue;
                var id = LiveMixRuntimeExtraction.TryReadMember(raw, "Key", out var keyValue)
                    ? LiveMixRuntimeExtraction.ReadId(keyValue)
                    : null;
                var rawProduct =
                    LiveMixRuntimeExtraction.TryReadMember(raw, "Value", out var valueValue)
                        ? valueValue
                        : raw;
                id ??= LiveMixRuntimeExtraction.ReadId(rawProduct) ??
                       LiveMixRuntimeExtraction.ReadId(raw);
                if (string.IsNullOrWhiteSpace(id)) continue;

                AddProduct(products, id, rawProduct);
            }
            catch { }
        }
        return values.Truncated;
    }

    /// <summary>
    /// The first record for an id is kept. Later records only fill in a blank name, or supply
    /// effects when none were available yet. Example: a discovered id first stored with no name,
    /// then seen in a map with Name "X", keeps its effects and gains the name "X". A raw product
    /// that is itself a string is used as the name after trimming, and a blank string gives a null
    /// name.
    /// </summary>
    private static void AddProduct(
        IDictionary<string, MixProductRecord> products,
        string id,
        object? rawProduct)
    {
        var name = rawProduct is string text
            ? string.IsNullOrWhiteSpace(text) ? null : text.Trim()
            : LiveMixRuntimeExtraction.ReadStringMember(
                rawProduct,
                "Name",
                "ProductName",
                "DisplayName");
        var availability = LiveMixRuntimeExtraction.TryReadEffects(
            rawProduct,
            out var effects);
        var record = new MixProductRecord(id, name, effects, availability);

        if (!products.TryGetValue(id, out var existing))
        {
            products[id] = record;
            return;
        }

        if (string.IsNullOrWhiteSpace(existing.Name) &&
            !string.IsNullOrWhiteSpace(record.Name))
            existing = new MixProductRecord(
                existing.Id,
                record.Name,
                existing.Effects,
                existing.EffectsAvailable);

        if (!existing.EffectsAvailable && record.EffectsAvailable)
            existing = new MixProductRecord(
                existing.Id,
                existing.Name,
                record.Effects,
                true);

        products[id] = existing;
    }

    /// <summary>
    /// Uses the same case-insensitive comparer as the live products dictionary, so lookups behave
    /// the same on empty and filled snapshots.
    /// </summary>
    private static LiveMixSnapshot EmptySnapshot()
        => new(Array.Empty<MixRecipeRow>(),
            new Dictionary<string, MixProductRecord>(StringComparer.OrdinalIgnoreCase));
}
