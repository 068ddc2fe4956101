// Stands in for the Sideload add-on's bridge table, through which a mod serves its phone page.
using System.Reflection;

namespace Sideload.Bridge;

public sealed record SideloadApp(string Id, string Title, string Label, string BundlePrefix, IReadOnlyList<string> BundleResources)
{
    public string Orientations { get; internal set; } = "";
    public int Badge { get; internal set; }
    public Dictionary<string, Func<string, string, string?>> Handlers { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, byte[]> Images { get; } = new(StringComparer.Ordinal);
}

public sealed record SideloadEvent(string AppId, string Name, string Payload);

public static class SideloadBridge
{
    public static readonly int AbiVersion = 1;

    public static Dictionary<string, SideloadApp> Apps { get; } = new(StringComparer.Ordinal);
    public static List<SideloadEvent> Events { get; } = new();
    public static List<(string AppId, string Title, string Body)> Notifications { get; } = new();
    /// <summary>The app whose page the phone shows, if any.</summary>
    public static string? AppOnScreen { get; set; }

    public static Action<string, string, string, string, Assembly?> RegisterApp = (id, title, label, bundlePrefix, assembly) =>
        Apps[id] = new SideloadApp(id, title, label, bundlePrefix,
            assembly?.GetManifestResourceNames().Where(name => name.StartsWith(bundlePrefix, StringComparison.Ordinal)).ToArray() ?? []);

    public static Action<string, string, Func<string, string, string?>> Handle = (id, name, handler) =>
        App(id).Handlers[name] = handler;

    public static Action<string, string, string> Emit = (id, name, payload) =>
        Events.Add(new SideloadEvent(id, name, payload));

    public static Action<string, string> DeclareOrientations = (id, orientations) => App(id).Orientations = orientations;

    public static Action<string, int> SetBadge = (id, count) => App(id).Badge = count;

    public static Action<string, string, string> Notify = (id, title, body) => Notifications.Add((id, title, body));

    public static Func<string, bool> IsAppOnScreen = id => string.Equals(AppOnScreen, id, StringComparison.Ordinal);

    /// <summary>Empty bytes retire the image.</summary>
    public static Action<string, string, byte[]> SetImage = (id, name, bytes) =>
    {
        if (bytes.Length == 0) App(id).Images.Remove(name);
        else App(id).Images[name] = bytes;
    };

    /// <summary>Calls a registered handler as the app's page does.</summary>
    public static string? Call(string id, string name, string argument) =>
        App(id).Handlers.TryGetValue(name, out var handler)
            ? handler(name, argument)
            : throw new KeyNotFoundException($"App '{id}' has no handler '{name}'.");

    public static List<SideloadEvent> TakeEvents()
    {
        var taken = Events.ToList();
        Events.Clear();
        return taken;
    }

    private static SideloadApp App(string id) =>
        Apps.TryGetValue(id, out var app) ? app : throw new InvalidOperationException($"App '{id}' is not registered.");
}
