// Stands in for S1API's property wrappers (S1API.Property: PropertyManager, BusinessManager) over the game's owned properties.
using NativeBusiness = Il2CppScheduleOne.Property.Business;
using NativeProperty = Il2CppScheduleOne.Property.Property;

namespace S1API.Property;

public class PropertyWrapper
{
    internal PropertyWrapper(NativeProperty native) => Native = native;

    internal NativeProperty Native { get; }
    public string PropertyCode => Native.PropertyCode;
    public bool IsContentCulled
    {
        get => Native.IsContentCulled;
        set => Native.IsContentCulled = value;
    }
    public int BuildableItemCount => Native.BuildableItems.Count;
}

public sealed class BusinessWrapper : PropertyWrapper
{
    internal BusinessWrapper(NativeBusiness native) : base(native) { }
}

public static class PropertyManager
{
    public static List<PropertyWrapper> GetOwnedProperties() =>
        NativeProperty.OwnedProperties.Select(property => new PropertyWrapper(property)).ToList();
}

public static class BusinessManager
{
    public static List<BusinessWrapper> GetOwnedBusinesses() =>
        NativeBusiness.OwnedBusinesses.Select(business => new BusinessWrapper(business)).ToList();
}
