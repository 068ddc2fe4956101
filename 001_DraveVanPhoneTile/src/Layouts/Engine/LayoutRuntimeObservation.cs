/*
 * Reports whether a runtime tuple is fully known: five versions must be non-blank and neither
 * unknown nor absent, while sideload and spike versions must be non-blank and not unknown, so
 * absent passes there.
 */
namespace DraveVan.PhoneTile.Layouts.Engine;
public static class LayoutRuntimeObservation
{
    public static bool IsComplete(LayoutApplyRuntimeTuple? tuple)
    {
        if(tuple==null)return false;
        foreach(var value in new[]{tuple.GameVersion,tuple.MelonLoaderVersion,tuple.S1ApiVersion,tuple.CoreModVersion,tuple.PhoneModVersion})
            if(string.IsNullOrWhiteSpace(value)||value=="unknown"||value=="absent")return false;
        return !string.IsNullOrWhiteSpace(tuple.SideloadVersion)&&tuple.SideloadVersion!="unknown"&&
            !string.IsNullOrWhiteSpace(tuple.SpikeVersion)&&tuple.SpikeVersion!="unknown";
    }
}
