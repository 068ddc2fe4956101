using System.Diagnostics;
using System.Reflection;
using MelonLoader;
using S1API.PhoneApp;
using UnityEngine;
using UnityEngine.UI;

namespace DraveVan.Example;

/// <summary>The host's part: MelonLoader loading the two mods, the game's frames and save, and S1API's phone.</summary>
internal static class Program
{
    /// <summary>
    /// The load order here is also the order of every per-frame callback.
    /// </summary>
    private static readonly string[] ModAssemblies = { "DraveVan.BridgeMod", "DraveVan.PhoneTile" };
    private static readonly List<MelonMod> Mods = new();
    private static readonly List<PhoneApp> Apps = new();
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    /// <summary>
    /// The previous frame's GUI draw list, printed by "overlay".
    /// </summary>
    private static List<GUI.Drawn> _lastGui = new();
    private static GameObject? _phone;
    /// <summary>
    /// A requested save runs at the end of the next Frame, outside the mods' callbacks.
    /// </summary>
    private static bool _saveRequested;
    private static bool _sideload;
    private static World _world = null!;
    private static string _slot = "";

    private static int Main(string[] args)
    {
        string? save = Option(args, "--save"), worldPath = Option(args, "--world");
        _sideload = args.Contains("--sideload");
        if (save is null)
        {
            Console.Error.WriteLine("usage: dotnet run --project example -- --save <save slot folder> [--world <world.json>] [--sideload]");
            return 2;
        }
        // Must run before World.Load: the default world path reads HOME, which UseHome sets.
        _slot = UseHome(Path.GetFullPath(save));
        _world = World.Load(worldPath ?? Path.Combine(Environment.GetEnvironmentVariable("HOME")!, "dravevan-world.json"));
        _world.Apply(_slot);
        // An existing slot is only written when the world is first applied, never at start-up.
        if (!File.Exists(Path.Combine(_slot, "Metadata.json"))) SaveWriter.Write(_slot, _world);
        Console.WriteLine($"[host] HOME={Environment.GetEnvironmentVariable("HOME")}; loaded save {_slot} (game {Application.version})");
        if (_sideload) SideloadHost.Load();
        S1API.Console.ConsoleHelper.SaveRequested += () => _saveRequested = true;

        foreach (var name in ModAssemblies)
        {
            // A mod without MelonInfo stops the host; this step is not guarded.
            var info = Assembly.Load(name).GetCustomAttribute<MelonInfoAttribute>()
                ?? throw new InvalidOperationException($"{name} has no MelonInfo.");
            Console.WriteLine($"[host] loading melon {info.Name} v{info.Version} by {info.Author}");
            Mods.Add((MelonMod)Activator.CreateInstance(info.SystemType)!);
        }
        // The mods get one update and GUI pass before OnLoadComplete is raised.
        foreach (var mod in Mods) Guard("OnInitializeMelon", mod.OnInitializeMelon);
        Frame();
        Guard("OnLoadComplete", S1API.Lifecycle.GameLifecycle.RaiseLoadComplete);

        string? line;
        while ((line = Console.ReadLine()) is not null)
        {
            // Split into the command and the rest of the line at the first space; blank lines are
            // ignored.
            var parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) continue;
            var rest = parts.Length > 1 ? parts[1] : "";
            Console.WriteLine("> " + line.Trim());
            try
            {
                // Only "quit" ends the loop early. A command's exception is printed and the loop
                // goes on, and end of input also stops it.
                if (!Run(parts[0], rest)) break;
            }
            catch (Exception exception)
            {
                Console.WriteLine($"[host] {parts[0]} failed: {exception}");
            }
        }
        // Apps are destroyed before the mods are deinitialized.
        foreach (var app in Apps) app.Destroy();
        foreach (var mod in Mods) Guard("OnDeinitializeMelon", mod.OnDeinitializeMelon);
        return 0;
    }

    private static bool Run(string command, string rest)
    {
        switch (command)
        {
            case "wait":
                // Real time, with an invariant-culture number, e.g. "wait 0.5". Frames run about
                // every 16 ms until it has elapsed.
                var until = Clock.Elapsed + TimeSpan.FromSeconds(double.Parse(rest, System.Globalization.CultureInfo.InvariantCulture));
                while (Clock.Elapsed < until)
                {
                    Frame();
                    Thread.Sleep(16);
                }
                break;
            case "frames":
                for (var i = int.Parse(rest); i > 0; i--) Frame();
                break;
            case "phone":
                OpenPhone();
                break;
            case "screen":
                PrintScreen();
                break;
            case "tap":
                Tap(rest);
                break;
            case "overlay":
                foreach (var drawn in _lastGui)
                    Console.WriteLine(drawn.Texture is { } texture ? $"  [texture {texture.width}x{texture.height}]" : $"  {drawn.Kind}: {drawn.Text}");
                if (_lastGui.Count == 0) Console.WriteLine("  (nothing drawn)");
                break;
            case "save":
                Save();
                break;
            case "load":
                Guard("OnLoadComplete", S1API.Lifecycle.GameLifecycle.RaiseLoadComplete);
                Console.WriteLine("  OnLoadComplete raised");
                break;
            case "notifications":
                var shown = Il2CppScheduleOne.UI.NotificationsManager.Instance!.Shown;
                foreach (var notification in shown) Console.WriteLine($"  {notification.Title} | {notification.Subtitle}");
                if (shown.Count == 0) Console.WriteLine("  (none)");
                break;
            case "sideload":
                if (!_sideload) Console.WriteLine("  start with --sideload to use the Sideload page");
                else
                {
                    var call = rest.Split(' ', 2);
                    SideloadHost.Call(call[0], call.Length > 1 ? Unquote(call[1]) : "", Frame);
                }
                break;
            case "mix":
                Mix(rest.Split(' ', StringSplitOptions.RemoveEmptyEntries));
                break;
            case "rankup":
                RankUp(rest.Length > 0 ? int.Parse(rest) : 100);
                break;
            case "quit":
                return false;
            default:
                Console.WriteLine("  commands: wait S | frames N | phone | screen | tap LABEL | overlay | save | load | notifications | sideload NAME ARG | mix PRODUCT MIXER OUTPUT | rankup [XP] | quit");
                break;
        }
        return true;
    }

    /// <summary>One game frame: the clock, each mod's OnUpdate then OnGUI, then a save the mods asked for.</summary>
    private static void Frame()
    {
        // Time.time tracks the stopwatch by advancing it by the difference.
        Time.Advance((float)Clock.Elapsed.TotalSeconds - Time.time);
        foreach (var mod in Mods) Guard("OnUpdate", mod.OnUpdate);
        // Cleared before OnGUI so the list holds only this frame's draws.
        GUI.DrawnThisFrame.Clear();
        foreach (var mod in Mods) Guard("OnGUI", mod.OnGUI);
        _lastGui = GUI.DrawnThisFrame.ToList();
        if (_saveRequested)
        {
            // Cleared before Save, so a request raised during Save's callbacks waits for the next
            // frame instead of recursing.
            _saveRequested = false;
            Save();
        }
    }

    /// <summary>The game's mixing station: the output product is discovered and the recipe added, each raising its callback.</summary>
    private static void Mix(string[] ids)
    {
        var products = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Product.ProductManager>.Instance!;
        // An unknown id makes First throw; the command loop prints the error.
        var product = products.AllProducts.First(p => p.ID == ids[0]);
        var output = products.AllProducts.First(p => p.ID == ids[2]);
        products.DiscoverProduct(output);
        products.AddMixRecipe(new Il2CppScheduleOne.Product.MixRecipe(product, Il2CppScheduleOne.Registry.GetItem(ids[1])!, output));
        Console.WriteLine($"  mixed {product.Name} + {ids[1]} -> {output.Name}");
    }

    /// <summary>The player earns xp that takes them to the next tier (after tier 5, the next rank), and the game raises OnRankUp.</summary>
    private static void RankUp(int xp)
    {
        var old = new S1API.Leveling.FullRank(S1API.Leveling.LevelManager.Rank, S1API.Leveling.LevelManager.Tier);
        // Tiers run from 1 to 5, e.g. rank 2 tier 5 goes to rank 3 tier 1.
        var next = old.Tier < 5 ? old with { Tier = old.Tier + 1 } : new S1API.Leveling.FullRank(old.Rank + 1, 1);
        (S1API.Leveling.LevelManager.Rank, S1API.Leveling.LevelManager.Tier) = (next.Rank, next.Tier);
        S1API.Leveling.LevelManager.XP = 0;
        S1API.Leveling.LevelManager.TotalXP += xp;
        S1API.Leveling.LevelManager.RaiseRankUp(old, next);
        Console.WriteLine($"  rank {old.Rank} {old.Tier} -> {next.Rank} {next.Tier} (total xp {S1API.Leveling.LevelManager.TotalXP})");
    }

    private static void Save()
    {
        var written = SaveWriter.Write(_slot, _world);
        Console.WriteLine($"  saved {_slot}: {string.Join(", ", written)}");
        Guard("OnSaveComplete", S1API.Lifecycle.GameLifecycle.RaiseSaveComplete);
    }

    /// <summary>Opens the phone: S1API creates the mods' PhoneApps the first time, then the DraveVan app is shown.</summary>
    private static void OpenPhone()
    {
        // The phone and its apps are built only on the first open.
        if (_phone is null)
        {
            _phone = new GameObject("Phone");
            var appsRoot = new GameObject("AppsCanvas");
            appsRoot.transform.SetParent(_phone.transform, false);
            var appTypes = Mods.SelectMany(mod => mod.GetType().Assembly.GetTypes())
                .Where(type => type.IsSubclassOf(typeof(PhoneApp)) && !type.IsAbstract);
            foreach (var type in appTypes)
            {
                try
                {
                    var app = (PhoneApp)Activator.CreateInstance(type)!;
                    app.Create(appsRoot.transform);
                    Apps.Add(app);
                    Console.WriteLine($"  [S1API] created app '{app.Title}' (icon '{app.Label}', {app.Icon})");
                }
                catch (TargetInvocationException exception)
                {
                    Console.WriteLine($"  [S1API] skipped app {type.Name}: {exception.InnerException?.Message}");
                }
            }
        }
        _phone.SetActive(true);
        // The app titled "DraveVan" is preferred; otherwise the first app created is used.
        var shown = Apps.FirstOrDefault(app => app.Title == "DraveVan") ?? Apps.FirstOrDefault();
        // Only the shown app's container stays active, which is how PrintScreen and Tap find it.
        foreach (var app in Apps) app.Container!.SetActive(app == shown);
        if (_sideload) SideloadHost.ShowPage();
        Frame();
        Frame();
        if (shown is not null) PrintScreen();
    }

    private static void PrintScreen()
    {
        var container = Apps.Select(app => app.Container).FirstOrDefault(c => c != null && c.activeInHierarchy);
        if (container is null)
        {
            Console.WriteLine("  (no app on screen)");
            return;
        }
        foreach (var (text, _) in Visible(container.transform)) Console.WriteLine("  " + text.Replace("\n", "\n    "));
    }

    /// <summary>The visible UI in tree order: each Text, each Button as [label], each image with a sprite.</summary>
    private static IEnumerable<(string Text, Button? Button)> Visible(Transform node)
    {
        var go = node.gameObject;
        // A hidden node hides its whole subtree, since the walk stops there.
        if (!go.activeSelf || go.GetComponent<CanvasGroup>() is { alpha: <= 0f }) yield break;
        // A button's texts are folded into one line, e.g. "[Buy] · $20", and its subtree is not
        // walked further.
        if (go.GetComponent<Button>() is { } button)
        {
            var texts = go.GetComponentsInChildren<Text>().Select(t => t.text).Where(t => !string.IsNullOrWhiteSpace(t)).ToList();
            yield return ($"[{texts.FirstOrDefault() ?? go.name}]" + (button.interactable ? "" : " (disabled)") +
                string.Concat(texts.Skip(1).Select(t => " · " + t)), button);
            yield break;
        }
        if (go.GetComponent<Text>() is { } text && !string.IsNullOrWhiteSpace(text.text)) yield return (text.text, null);
        if (go.GetComponent<Image>() is { sprite: { } sprite }) yield return ($"<image {sprite.texture.width}x{sprite.texture.height}>", null);
        foreach (Transform child in node)
            foreach (var item in Visible(child)) yield return item;
    }

    private static void Tap(string label)
    {
        var container = Apps.Select(app => app.Container).FirstOrDefault(c => c != null && c.activeInHierarchy);
        var buttons = container is null ? new List<(string, Button?)>() : Visible(container.transform).Where(v => v.Button is not null).ToList();
        // Exact case is tried first, then any case. The bracket keeps "Buy" from matching
        // "[Buyer]".
        var match = buttons.FirstOrDefault(b => b.Item1.StartsWith($"[{label}]", StringComparison.Ordinal));
        if (match.Item2 is null) match = buttons.FirstOrDefault(b => b.Item1.StartsWith($"[{label}]", StringComparison.OrdinalIgnoreCase));
        if (match.Item2 is not { } button)
        {
            Console.WriteLine($"  no visible button '{label}'");
            return;
        }
        // A frame still runs and the screen is still printed after tapping a disabled button.
        if (!button.interactable) Console.WriteLine($"  '{label}' is disabled");
        else button.onClick.Invoke();
        Frame();
        PrintScreen();
    }

    /// <summary>HOME is the folder above AppData/LocalLow/TVGS/Schedule I/Saves/&lt;account&gt;/&lt;slot&gt;; a save elsewhere
    /// gets a HOME of its own with a link to it at that place. Returns the save path the game reports.</summary>
    private static string UseHome(string save)
    {
        Directory.CreateDirectory(save);
        // For a save at …/Saves/<account>/<slot>, this is the Saves folder.
        var root = Path.GetDirectoryName(Path.GetDirectoryName(save));
        string home;
        var slot = save;
        if (root is not null && Path.GetFileName(root) == "Saves" && Path.GetDirectoryName(root) is { } game &&
            game.EndsWith(Path.Combine("AppData", "LocalLow", "TVGS", "Schedule I"), StringComparison.Ordinal))
        {
            home = Path.GetFullPath(Path.Combine(game, "..", "..", "..", ".."));
        }
        else
        {
            // The first 12 hex characters of the path's SHA-256, so the same save path reuses the
            // same HOME across runs.
            home = Path.Combine(Path.GetTempPath(), "dravevan-home-" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(save)))[..12].ToLowerInvariant());
            var name = Path.GetFileName(save);
            // The slot keeps its own name only when it already looks like a save slot; otherwise
            // it becomes SaveGame_1.
            slot = Path.Combine(home, "AppData", "LocalLow", "TVGS", "Schedule I", "Saves", "account",
                name.StartsWith("SaveGame_", StringComparison.OrdinalIgnoreCase) ? name : "SaveGame_1");
            // A link left from an earlier run is reused as it is.
            if (!Directory.Exists(slot))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(slot)!);
                // A symbolic link, so the game's writes land in the original folder.
                Directory.CreateSymbolicLink(slot, save);
            }
        }
        // Process-wide, so it affects every later read of HOME.
        Environment.SetEnvironmentVariable("HOME", home);
        return slot;
    }

    /// <summary>As MelonLoader and the game do, an exception from a mod's callback or an event handler is logged and the host goes on.</summary>
    private static void Guard(string what, Action call)
    {
        try
        {
            call();
        }
        catch (Exception exception)
        {
            Console.WriteLine($"[host] {what} failed: {exception.Message}");
        }
    }

    private static string? Option(string[] args, string name)
    {
        var index = Array.IndexOf(args, name);
        // A name given as the last argument, with no value after it, counts as absent.
        return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
    }

    private static string Unquote(string value) =>
        value.Length >= 2 && value[0] == '"' && value[^1] == '"' ? value[1..^1] : value;
}
