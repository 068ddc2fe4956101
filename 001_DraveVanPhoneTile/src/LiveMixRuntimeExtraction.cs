/*
 * Reads mix data from arbitrary objects by member name through reflection, so recipe rows, product
 * IDs and effect lists can come from types not referenced at compile time. Readers go through
 * TryReadMember, which finds a property or field by exact name up the base-type chain and turns
 * any failure into false. IDs are read recursively under a depth limit and a per-call visited set.
 * Collections are enumerated as IEnumerable or through a reflected GetEnumerator pattern, capped
 * at 4096 items.
 */
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using DraveVan.BridgeContracts;
using DraveVan.BridgeMod;

namespace DraveVan.PhoneTile;

/// <summary>
/// Runtime-neutral reflection helpers for reading mix recipes, product IDs and
/// effects. This type does not reference Il2Cpp or game types.
/// </summary>
internal static class LiveMixRuntimeExtraction
{
    /// <summary>
    /// Upper bound on items copied from one collection; EnumerateBounded reports truncation when a
    /// further item exists past it.
    /// </summary>
    private const int MaxCollectionItems = 4096;
    /// <summary>
    /// Nesting limit for ReadId: objects at depth 4 or deeper yield null, but a string at that
    /// depth is still returned because the string check comes first.
    /// </summary>
    private const int MaxIdDepth = 4;

    internal readonly record struct BoundedEnumeration(
        IReadOnlyList<object> Items,
        bool Truncated);

    internal static IReadOnlyList<MixRecipeRow> FilterRowsToDiscoveredProducts(
        IEnumerable<MixRecipeRow> rows,
        IEnumerable<string> discoveredProductIds)
    {
        if (rows == null || discoveredProductIds == null)
            return Array.Empty<MixRecipeRow>();
        // Blank IDs are dropped, and both sides are canonicalized and compared case-insensitively,
        // so a row survives only if its canonical output ID is discovered; null rows are
        // discarded.
        var discovered = new HashSet<string>(
            discoveredProductIds
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Select(GameDatasetIds.Canonicalize),
            StringComparer.OrdinalIgnoreCase);
        return rows
            .Where(row => row != null &&
                discovered.Contains(GameDatasetIds.Canonicalize(row.Output)))
            .ToArray();
    }

    internal static bool TryReadRecipeRow(object recipe, out MixRecipeRow row)
    {
        row = null;
        if (recipe == null) return false;

        // Explicit source/mixer/output members are tried first.
        var source = ReadIdMember(
            recipe,
            "Product",
            "Ingredient",
            "IngredientId",
            "ProductId");
        var predecessor = ReadIdMember(
            recipe,
            "Mixer",
            "Predecessor",
            "MixerId",
            "PredecessorId");
        var output = ReadIdMember(
            recipe,
            "Output",
            "OutputProduct",
            "OutputProductId",
            "Result");
        // All three IDs must be non-blank for the explicit form; a partial match falls through to
        // the ingredient-list form below.
        if (!string.IsNullOrWhiteSpace(source) &&
            !string.IsNullOrWhiteSpace(predecessor) &&
            !string.IsNullOrWhiteSpace(output))
        {
            row = new MixRecipeRow(source, predecessor, output);
            return true;
        }

        // Otherwise an output plus exactly two ingredient IDs form the row.
        output = ReadIdMember(recipe, "Output", "OutputProduct", "OutputProductId", "Product");
        // In this form "Product" counts as an output name, and a missing or null Ingredients
        // member rejects the recipe.
        if (string.IsNullOrWhiteSpace(output) ||
            !TryReadMember(recipe, "Ingredients", out var ingredientCollection) ||
            ingredientCollection == null)
        {
            return false;
        }
        var ingredients = new List<string>(2);
        // Ingredients without a readable ID are skipped, so [A, unreadable, B] still yields source
        // A and mixer B in enumeration order; fewer than two IDs rejects the recipe.
        foreach (var ingredient in Enumerate(ingredientCollection))
        {
            var id = ReadId(ingredient);
            if (string.IsNullOrWhiteSpace(id)) continue;
            ingredients.Add(id);
            // Never copy an unexpected third element into the row.
            if (ingredients.Count > 2) return false;
        }
        if (ingredients.Count != 2) return false;
        row = new MixRecipeRow(ingredients[0], ingredients[1], output);
        return true;
    }

    /// <summary>
    /// Each top-level call starts a fresh identity-based visited set, shared by every branch of
    /// that one lookup.
    /// </summary>
    internal static string ReadId(object value)
    {
        var visited = new HashSet<object>(ReferenceObjectComparer.Instance);
        return ReadId(value, 0, visited);
    }

    internal static bool TryReadEffects(object product, out IReadOnlyList<string> effects)
    {
        effects = Array.Empty<string>();
        if (product == null) return false;
        try
        {
            object collection = null;
            var found = false;
            foreach (var name in new[] { "Properties", "Effects", "EffectProperties" })
            {
                // A string member is skipped even when found, since it would enumerate as
                // characters; the first non-null, non-string member among the three names is used.
                if (!TryReadMember(product, name, out collection) || collection == null)
                    continue;
                if (collection is string) continue;
                found = true;
                break;
            }
            if (!found) return false;
            var values = new List<string>();
            foreach (var value in Enumerate(collection))
            {
                // All-or-nothing: one element without a readable effect string fails the whole
                // read, and effects stays empty.
                if (!TryReadEffectValue(value, out var effect)) return false;
                values.Add(effect);
            }
            effects = values;
            return true;
        }
        catch
        {
            // Any exception from reflection or enumeration, such as a throwing getter, ends in
            // false with an empty list.
            effects = Array.Empty<string>();
            return false;
        }
    }

    /// <summary>
    /// Returns the first named member whose value is a non-blank string, trimmed; members holding
    /// non-string values are passed over, and null results when none qualify.
    /// </summary>
    internal static string ReadStringMember(object instance, params string[] names)
    {
        if (instance == null) return null;
        foreach (var name in names)
        {
            if (TryReadMember(instance, name, out var value) &&
                value is string text &&
                !string.IsNullOrWhiteSpace(text))
            {
                return text.Trim();
            }
        }
        return null;
    }

    /// <summary>
    /// A null instance or a throwing getter is reported as false with a null value; true means the
    /// member exists, even if its value is null.
    /// </summary>
    internal static bool TryReadMember(object instance, string name, out object value)
    {
        try
        {
            var member = FindMember(instance.GetType(), name, requireSetter: false);
            if (member == null)
            {
                value = null;
                return false;
            }
            value = ReadMemberValue(member, instance);
            return true;
        }
        catch
        {
            value = null;
            return false;
        }
    }

    internal static MemberInfo FindMember(
        Type type,
        string name,
        bool requireSetter,
        bool staticOnly = false)
    {
        // Walks up through base types because DeclaredOnly limits each query to one level; the
        // most derived match wins, and a property is preferred over a field on the same level.
        for (var owner = type; owner != null; owner = owner.BaseType)
        {
            PropertyInfo[] properties;
            FieldInfo[] fields;
            try
            {
                properties = owner.GetProperties(
                    BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static |
                    BindingFlags.Public | BindingFlags.NonPublic);
                fields = owner.GetFields(
                    BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static |
                    BindingFlags.Public | BindingFlags.NonPublic);
            }
            catch
            {
                continue;
            }
            // A property without a getter never matches; requireSetter also needs a setter, and
            // staticOnly needs a static getter.
            var property = Array.Find(properties, candidate =>
                string.Equals(candidate.Name, name, StringComparison.Ordinal) &&
                candidate.GetMethod != null &&
                (!requireSetter || candidate.SetMethod != null) &&
                (!staticOnly || candidate.GetMethod.IsStatic));
            if (property != null) return property;

            var field = Array.Find(fields, candidate =>
                string.Equals(candidate.Name, name, StringComparison.Ordinal) &&
                (!requireSetter || !candidate.IsInitOnly) &&
                (!staticOnly || candidate.IsStatic));
            if (field != null) return field;
        }
        return null;
    }

    internal static object ReadMemberValue(MemberInfo member, object instance)
    {
        // Static members are read with a null target, so the passed instance only matters for
        // instance members; other member kinds yield null.
        return member switch
        {
            PropertyInfo property => property.GetValue(
                property.GetMethod.IsStatic ? null : instance),
            FieldInfo field => field.GetValue(field.IsStatic ? null : instance),
            _ => null,
        };
    }

    internal static IEnumerable<object> Enumerate(object collection)
    {
        // Drops the truncation flag, so callers of this method silently see at most the first 4096
        // items.
        return EnumerateBounded(collection).Items;
    }

    internal static BoundedEnumeration EnumerateBounded(object collection)
    {
        var values = new List<object>();
        if (collection == null) return new BoundedEnumeration(values, false);
        // Example: a 4097-item sequence copies 4096 items, then the next element hits the cap and
        // returns Truncated true; exactly 4096 items returns false.
        if (collection is IEnumerable enumerable)
        {
            foreach (var value in enumerable)
            {
                if (values.Count >= MaxCollectionItems)
                    return new BoundedEnumeration(values, true);
                values.Add(value);
            }
            return new BoundedEnumeration(values, false);
        }

        // For objects that expose an enumerator pattern without implementing IEnumerable, the
        // enumerator members are found by reflection; if any piece is missing the result is empty
        // and not truncated.
        var getEnumerator = collection.GetType().GetMethod(
            "GetEnumerator",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
            null,
            Type.EmptyTypes,
            null);
        if (getEnumerator == null) return new BoundedEnumeration(values, false);
        var enumerator = getEnumerator.Invoke(collection, null);
        if (enumerator == null) return new BoundedEnumeration(values, false);
        var moveNext = enumerator.GetType().GetMethod("MoveNext");
        var current = enumerator.GetType().GetProperty("Current");
        if (moveNext == null || current == null)
            return new BoundedEnumeration(values, false);
        while ((bool)moveNext.Invoke(enumerator, null))
        {
            if (values.Count >= MaxCollectionItems)
                return new BoundedEnumeration(values, true);
            values.Add(current.GetValue(enumerator));
        }
        return new BoundedEnumeration(values, false);
    }

    /// <summary>
    /// Strings are trimmed and blank ones become null; other objects are searched through the
    /// ID-like names in order, one level deeper per step, then through an Item member.
    /// </summary>
    private static string ReadId(object value, int depth, HashSet<object> visited)
    {
        if (value is string text) return Normalize(text);
        if (value == null || depth >= MaxIdDepth) return null;
        // A reference object already seen in this lookup returns null to stop cycles; value types
        // are not tracked since each boxed read is a new object.
        if (!value.GetType().IsValueType && !visited.Add(value))
            return null;
        foreach (var name in new[]
        {
            "ID", "Id", "ProductID", "ProductId", "ItemID", "ItemId",
        })
        {
            if (!TryReadMember(value, name, out var member)) continue;
            var id = ReadId(member, depth + 1, visited);
            if (!string.IsNullOrWhiteSpace(id)) return id;
        }
        if (TryReadMember(value, "Item", out var item))
            return ReadId(item, depth + 1, visited);
        return null;
    }

    private static string ReadIdMember(object instance, params string[] names)
    {
        foreach (var name in names)
        {
            if (!TryReadMember(instance, name, out var value)) continue;
            var id = ReadId(value);
            if (!string.IsNullOrWhiteSpace(id)) return id;
        }
        return null;
    }

    private static bool TryReadEffectValue(object value, out string effect)
    {
        // A non-blank string element is used directly; any other element is searched for ID or
        // name string members in that order.
        effect = value is string text && !string.IsNullOrWhiteSpace(text)
            ? text.Trim()
            : ReadStringMember(value, "ID", "Id", "EffectID", "EffectId", "Name", "DisplayName");
        return !string.IsNullOrWhiteSpace(effect);
    }

    private static string Normalize(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Uses reference identity and the runtime identity hash, so overridden Equals or GetHashCode
    /// cannot merge distinct objects.
    /// </summary>
    private sealed class ReferenceObjectComparer : IEqualityComparer<object>
    {
        public static ReferenceObjectComparer Instance { get; } = new();

        public bool Equals(object x, object y) => ReferenceEquals(x, y);
        public int GetHashCode(object obj) => RuntimeHelpers.GetHashCode(obj);
    }
}
