/*
 * Looks through the loaded assemblies for one named "Sideload" in any letter case and finds a
 * bridge type inside it by full name. It then reads delegates from that type's public static
 * fields by reflection. The result is a binding that holds each delegate, or null where none was
 * found. It also holds a probe recording whether the assembly was found, its version, the bridge
 * ABI number and which delegates were found. Any exception during the lookup returns the empty
 * binding instead of propagating, so callers check the probe flags or null delegates before
 * calling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace DraveVan.PhoneTile;

/// <summary>
/// Found becomes true once the assembly is located, even without a bridge type. Each Has flag is
/// true exactly when the matching delegate in the binding is non-null.
/// </summary>
internal sealed record PhoneUiSideloadProbe(
    bool Found,
    string? Version,
    int BridgeAbi,
    bool HasRegister,
    bool HasOnCall,
    bool HasEmit,
    bool HasOrientation,
    bool HasBadge,
    bool HasNotification,
    bool HasOnScreenState,
    bool HasRuntimeImagePublication);

internal sealed record PhoneUiSideloadBinding(
    PhoneUiSideloadProbe Probe,
    Action<string, string, string, string, Assembly?>? RegisterApp,
    Action<string, string, Func<string, string, string?>>? Handle,
    Action<string, string, string>? Emit,
    Action<string, string>? DeclareOrientations,
    Action<string, int>? SetBadge,
    Action<string, string, string>? Notify,
    Func<string, bool>? IsAppOnScreen,
    Action<string, string, byte[]>? SetImage)
{
    /// <summary>
    /// Set whenever the Sideload assembly was found, including when the bridge type is missing. It
    /// stays null in the empty binding.
    /// </summary>
    internal Assembly? HostAssembly { get; init; }
}

internal static class PhoneUiSideloadBridge
{
    private const string SideloadAssemblyName = "Sideload";
    private const string BridgeTypeName = "Sideload.Bridge.SideloadBridge";
    private static readonly PhoneUiSideloadProbe MissingProbe = new(
        false, null, 0, false, false, false, false, false, false, false, false);
    private static readonly PhoneUiSideloadBinding MissingBinding = new(
        MissingProbe, null, null, null, null, null, null, null, null);

    internal static PhoneUiSideloadBinding TryBind()
    {
        return TryBind(AppDomain.CurrentDomain.GetAssemblies());
    }

    internal static PhoneUiSideloadBinding TryBind(
        IEnumerable<Assembly>? assemblies)
    {
        // A null assembly list gets the same shared empty binding as a missing assembly.
        if (assemblies is null) return MissingBinding;
        try
        {
            // Only the first matching assembly is used if several share the name. Null entries
            // yield a null name and never match.
            var sideload = assemblies.FirstOrDefault(assembly =>
                string.Equals(assembly?.GetName().Name, SideloadAssemblyName,
                    StringComparison.OrdinalIgnoreCase));
            if (sideload is null) return MissingBinding;
            var bridge = sideload.GetType(BridgeTypeName, throwOnError: false);
            // The assembly is present but has no bridge type, so the result reports Found and the
            // version while every capability flag stays false.
            if (bridge is null) return MissingBinding with
            {
                HostAssembly = sideload,
                Probe = MissingProbe with { Found = true, Version = ReadVersion(sideload) }
            };

            // A field that is missing, not public static, or of a different delegate type comes
            // back null, so a signature mismatch counts as an absent capability.
            var register = Field<Action<string, string, string, string, Assembly?>>(bridge, "RegisterApp");
            var handle = Field<Action<string, string, Func<string, string, string?>>>(bridge, "Handle");
            var emit = Field<Action<string, string, string>>(bridge, "Emit");
            var orientation = Field<Action<string, string>>(bridge, "DeclareOrientations");
            var badge = Field<Action<string, int>>(bridge, "SetBadge");
            var notify = Field<Action<string, string, string>>(bridge, "Notify");
            var onScreen = Field<Func<string, bool>>(bridge, "IsAppOnScreen");
            var setImage = Field<Action<string, string, byte[]>>(
                bridge, "SetImage");
            return new PhoneUiSideloadBinding(new PhoneUiSideloadProbe(
                true, ReadVersion(sideload), ReadAbi(bridge),
                register is not null, handle is not null, emit is not null,
                orientation is not null, badge is not null, notify is not null,
                onScreen is not null, setImage is not null),
                register, handle, emit, orientation, badge, notify, onScreen,
                setImage) { HostAssembly = sideload };
        }
        catch
        {
            return MissingBinding;
        }
    }

    private static T? Field<T>(Type bridge, string name) where T : class
    {
        try
        {
            // The `as T` cast turns a value of the wrong type into null instead of throwing.
            return bridge.GetField(name, BindingFlags.Public | BindingFlags.Static)
                ?.GetValue(null) as T;
        }
        catch
        {
            return null;
        }
    }

    private static int ReadAbi(Type bridge)
    {
        try
        {
            // A missing or non-int AbiVersion reads as 0, the same value the empty probe carries.
            return bridge.GetField("AbiVersion", BindingFlags.Public | BindingFlags.Static)
                ?.GetValue(null) is int abi ? abi : 0;
        }
        catch
        {
            return 0;
        }
    }

    internal static string? ReadVersion(Assembly sideload)
    {
        try
        {
            var informational = sideload
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(informational))
            {
                // For example, "1.4.2-beta+abc" splits to "1.4.2", which parses and is returned.
                // Text that fails to parse, such as "v1", falls through to the assembly version.
                var semantic = informational.Split('+', '-')[0].Trim();
                if (Version.TryParse(semantic, out _)) return semantic;
            }
            // Returns null when the assembly name carries no version.
            return sideload.GetName().Version?.ToString();
        }
        catch
        {
            return null;
        }
    }
}
