using System.Text;
using System.Text.Json;

namespace DraveVan.BridgeMod;

// Local, best-effort persistence of bridge preference flags, stored as
// LocalLow\TVGS\Schedule I\DraveVan\bridge-preferences.json. Any read
// failure yields the default (enabled).
internal sealed class BridgePreferencesStore
{
    public const int SchemaVersionCurrent = 1;

    // Files larger than this are ignored without any parse attempt.
    public const int MaxPreferencesBytes = 4096;

    private readonly string _path;

    internal static string DefaultPath
    {
        get
        {
            var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return Path.Combine(profile, "AppData", "LocalLow", "TVGS", "Schedule I", "DraveVan", "bridge-preferences.json");
        }
    }

    internal BridgePreferencesStore(string? path = null) => _path = path ?? DefaultPath;

    internal bool ReadLiveOverlayEnabled()
        => ReadEnabledFlag("liveOverlayEnabled");

    internal bool ReadAdaptiveCadenceEnabled()
        => ReadEnabledFlag("adaptiveCadenceEnabled");

    // Returns the persisted flag value, or true (the default) otherwise.
    //
    // Only an explicit JSON false disables. A missing, empty, oversized or
    // unreadable file, a non-object root, a missing property or any other
    // value keeps the default true.
    private bool ReadEnabledFlag(string property)
    {
        try
        {
            var info = new FileInfo(_path);
            // Size is checked before reading so a large file is never loaded.
            if (!info.Exists || info.Length <= 0 || info.Length > MaxPreferencesBytes) return true;
            var bytes = File.ReadAllBytes(_path);
            // Rechecked after reading, because the file can change between the stat and the read.
            if (bytes.Length == 0 || bytes.Length > MaxPreferencesBytes) return true;
            using var document = JsonDocument.Parse(bytes);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return true;
            if (!root.TryGetProperty(property, out var value)) return true;
            // A JSON true, string, number or null all keep the default true.
            return value.ValueKind != JsonValueKind.False;
        }
        catch
        {
            return true;
        }
    }

    // Writes {"schemaVersion":1,"liveOverlayEnabled":<value>} to a unique
    // sibling temp file and moves it over the target, overwriting any prior
    // file. The temp file is removed in any case. Returns false on failure.
    internal bool Save(bool liveOverlayEnabled)
    {
        try
        {
            var dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // Only liveOverlayEnabled is written, so after a save adaptiveCadenceEnabled is absent
            // and reads as true.
            var json = "{\"schemaVersion\":" + SchemaVersionCurrent + ",\"liveOverlayEnabled\":" + (liveOverlayEnabled ? "true" : "false") + "}";
            // A random name per save keeps concurrent saves from sharing a temp file.
            string tmp = $"{_path}.{Guid.NewGuid():N}.tmp";
            try
            {
                File.WriteAllBytes(tmp, Encoding.UTF8.GetBytes(json));
                File.Move(tmp, _path, overwrite: true);
            }
            finally
            {
                // After a successful move nothing is left to delete. After a failure this removes
                // a partial temp file.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            }
            return true;
        }
        catch
        {
            return false;
        }
    }
}
