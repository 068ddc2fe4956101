// Stands in for S1API's item wrappers (S1API.Items, S1API.Items.Storable) over the game's item registry.
using Il2CppScheduleOne;
using NativeDefinition = Il2CppScheduleOne.ItemFramework.ItemDefinition;
using NativeInstance = Il2CppScheduleOne.ItemFramework.ItemInstance;
using NativeStorable = Il2CppScheduleOne.ItemFramework.StorableItemDefinition;

namespace S1API.Items
{
    public class ItemDefinition
    {
        internal ItemDefinition(NativeDefinition native) => S1ItemDefinition = native;

        internal NativeDefinition S1ItemDefinition { get; }

        public ItemInstance CreateInstance(int quantity = 1) => new(S1ItemDefinition.GetDefaultInstance(quantity));
    }

    public class ItemInstance
    {
        internal readonly NativeInstance S1ItemInstance;

        internal ItemInstance(NativeInstance native) => S1ItemInstance = native;
    }

    public static class ItemManager
    {
        /// <summary>The definition with that id (storable ones as StorableItemDefinition), or null.</summary>
        public static ItemDefinition? GetDefinition(string id) => Registry.GetItem(id) switch
        {
            null => null,
            NativeStorable storable => new Storable.StorableItemDefinition(storable),
            var native => new ItemDefinition(native)
        };
    }
}

namespace S1API.Items.Storable
{
    public class StorableItemDefinition : ItemDefinition
    {
        internal StorableItemDefinition(NativeStorable native) : base(native) { }

        public float BasePurchasePrice => ((NativeStorable)S1ItemDefinition).BasePurchasePrice;
    }
}
