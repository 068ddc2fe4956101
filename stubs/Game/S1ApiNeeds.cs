// Stands in for the game's businesses (Il2CppScheduleOne.Property.Business), which S1API's BusinessManager lists.
namespace Il2CppScheduleOne.Property
{
    /// <summary>An owned business is also among Property.OwnedProperties.</summary>
    public class Business : Property
    {
        public static Il2CppSystem.Collections.Generic.List<Business> OwnedBusinesses { get; } = new();
    }
}
