using Sideload.Bridge;

namespace DraveVan.Example;

/// <summary>The Sideload add-on's part, touched only with --sideload so its assembly is loaded only then.</summary>
internal static class SideloadHost
{
    private const string AppId = "dravevan";

    internal static void Load() =>
        Console.WriteLine($"[host] Sideload add-on loaded ({typeof(SideloadBridge).Assembly.GetName().Version}, ABI {SideloadBridge.AbiVersion})");

    /// <summary>Puts the app's page on screen and describes it.</summary>
    internal static void ShowPage()
    {
        if (!SideloadBridge.Apps.TryGetValue(AppId, out var app))
        {
            Console.WriteLine("  [Sideload] no app registered");
            return;
        }
        SideloadBridge.AppOnScreen = AppId;
        Console.WriteLine($"  [Sideload] page '{app.Title}' on screen ({app.BundleResources.Count} bundle resources, " +
            $"{app.Handlers.Count} handlers, orientations {app.Orientations}, badge {app.Badge}, images {app.Images.Count})");
    }

    /// <summary>Calls a handler as the page does, runs a frame, then prints the reply and what the tile emitted and set.</summary>
    internal static void Call(string name, string argument, Action frame)
    {
        if (!SideloadBridge.Apps.TryGetValue(AppId, out var app))
        {
            Console.WriteLine("  [Sideload] no app registered");
            return;
        }
        SideloadBridge.AppOnScreen = AppId;
        var reply = SideloadBridge.Call(AppId, name, argument);
        frame();
        Console.WriteLine("  reply: " + reply);
        foreach (var emitted in SideloadBridge.TakeEvents()) Console.WriteLine($"  event {emitted.Name}: {emitted.Payload}");
        Console.WriteLine($"  badge {app.Badge}; images: " + (app.Images.Count == 0 ? "none" : string.Join(", ", app.Images.Select(i => $"{i.Key} ({i.Value.Length} bytes)"))));
        foreach (var (_, title, body) in SideloadBridge.Notifications) Console.WriteLine($"  notification {title}: {body}");
        SideloadBridge.Notifications.Clear();
    }
}
