/*
 * Reports which tile screen is visible by writing a small JSON document to a file, scoped to the
 * current runtime session and playthrough generation. ScreenActivityProjection turns container
 * visibility and the current route into an optional screen. ScreenActivityWriter.Tick is called
 * repeatedly with that value and writes only when the scope or the screen changes or a keepalive
 * is due. Each write goes to a temporary file that is then moved over the target.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.Json;
using DraveVan.BridgeMod;

namespace DraveVan.PhoneTile;

internal static class ScreenActivityProjection
{
    /// <summary>
    /// Returns null when the container is hidden; if both flags are set, PhoneRecipes wins over
    /// AdvisorDispatches.
    /// </summary>
    internal static ScreenActivityScreen? Project(
        bool containerVisible,
        bool isPhoneRecipes,
        bool isAdvisorDispatches) =>
        !containerVisible ? null :
        isPhoneRecipes ? ScreenActivityScreen.PhoneRecipes :
        isAdvisorDispatches ? ScreenActivityScreen.AdvisorDispatches : null;

    internal static ScreenActivityScreen? FromRoute(bool visible, PhoneUiRoute route) =>
        Project(
            visible,
            route == PhoneUiRoute.PhoneRecipes,
            route == PhoneUiRoute.AdvisorDispatches);
}

internal sealed class ScreenActivityWriter
{
    internal static readonly TimeSpan KeepaliveInterval = TimeSpan.FromSeconds(15);

    private readonly Func<string?> _runtimeSession;
    private readonly Func<string?> _generation;
    private readonly string _path;
    private readonly Action<string, byte[]> _writeAtomic;

    private ScreenActivityScreen? _lastScreen;
    private string? _lastSession;
    private string? _lastGeneration;
    private DateTimeOffset _lastWrite;
    private long _sequence;
    private bool _written;

    internal static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        "AppData",
        "LocalLow",
        "TVGS",
        "Schedule I",
        "DraveVan",
        "bridge-screen-activity.json");

    internal ScreenActivityWriter(
        Func<string?> runtimeSession,
        Func<string?> playthroughGeneration,
        string? path = null,
        Action<string, byte[]>? writeAtomic = null)
    {
        _runtimeSession = runtimeSession;
        _generation = playthroughGeneration;
        _path = path ?? DefaultPath;
        _writeAtomic = writeAtomic ?? WriteAtomic;
        TileInstanceId = Guid.NewGuid().ToString("N");
    }

    internal string TileInstanceId { get; }

    internal void Tick(ScreenActivityScreen? visibleScreen, DateTimeOffset now)
    {
        var session = _runtimeSession();
        var generation = _generation();
        // Without a session or a V2 generation nothing is written and no state changes, so the
        // first valid tick still counts as a change.
        if (string.IsNullOrWhiteSpace(session) ||
            !SaveGenerationIdentity.IsV2Fingerprint(generation))
            return;

        var scopeChanged = !_written ||
            session != _lastSession || generation != _lastGeneration;
        var screenChanged = !_written || visibleScreen != _lastScreen;
        // Keepalives run only while a screen is visible: after the screen becomes null, one write
        // records that, and nothing more is written until something changes.
        var dueKeepalive = visibleScreen.HasValue &&
            now - _lastWrite >= KeepaliveInterval;
        if (!scopeChanged && !screenChanged && !dueKeepalive)
            return;

        // A new session or generation restarts numbering, so its first document carries Sequence
        // 1. For example, three writes numbered 1, 2 and 3 under one session are followed by 1
        // after a session switch.
        if (scopeChanged)
            _sequence = 0;

        var document = new ScreenActivityDocument
        {
            PlaythroughGeneration = generation!,
            RuntimeSession = session!,
            TileInstanceId = TileInstanceId,
            Sequence = _sequence + 1,
            UpdatedAt = now.UtcDateTime
                .ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture),
            VisibleScreen = visibleScreen switch
            {
                ScreenActivityScreen.PhoneRecipes => "phoneRecipes",
                ScreenActivityScreen.AdvisorDispatches => "advisorDispatches",
                _ => null
            }
        };
        // If serialization or the write fails, the remembered state is left as it was, so the same
        // change is retried on the next tick.
        if (!ScreenActivitySerializer.TrySerialize(document, out var bytes, out _))
            return;
        try { _writeAtomic(_path, bytes); } catch { return; }
        _sequence++;
        _lastScreen = visibleScreen;
        _lastSession = session;
        _lastGeneration = generation;
        _lastWrite = now;
        _written = true;
    }

    private static void WriteAtomic(string path, byte[] bytes)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);
        // The random suffix keeps concurrent writers from sharing a temporary file; the finally
        // block removes that file when the move did not happen.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temporary, bytes);
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            try { if (File.Exists(temporary)) File.Delete(temporary); }
            catch { }
        }
    }
}
