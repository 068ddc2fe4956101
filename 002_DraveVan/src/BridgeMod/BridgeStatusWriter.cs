/*
 * Turns an OverlaySnapshot into a hand-built JSON object and saves it to a status file for an
 * outside reader. Write calls Build with this instance's runtime session and compares the text
 * with the last one written. It replaces the file only when the text changed, going through a
 * temporary file and a move. Errors are logged with throttling and never thrown. The session id,
 * process id and process start ticks let a reader tell which running process produced the file.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace DraveVan.BridgeMod;

/// <summary>
/// Writes the bridge's observed state — status, pairing code, detected save, latest line —
/// to a small JSON file for an external launcher (the pairing helper) to read.
/// </summary>
internal sealed class BridgeStatusWriter
{
    private readonly MelonBridgeLogger _logger;
    private readonly string _path;
    private readonly string _runtimeSession;
    /// <summary>
    /// Read once per process, so every writer in the process reports the same id.
    /// </summary>
    private static readonly int RuntimeProcessId =
        Process.GetCurrentProcess().Id;
    /// <summary>
    /// Stored as UTC ticks, so the value does not depend on the machine's time zone.
    /// </summary>
    private static readonly long RuntimeProcessStartUtcTicks =
        Process.GetCurrentProcess().StartTime.ToUniversalTime().Ticks;
    /// <summary>
    /// Build always returns at least "{...}", never an empty string, so the first Write always
    /// reaches the disk.
    /// </summary>
    private string _lastJson = "";

    public BridgeStatusWriter(MelonBridgeLogger logger) : this(logger, DefaultPath) { }
    internal BridgeStatusWriter(MelonBridgeLogger logger, string path,
        string? runtimeSession = null)
    {
        _logger = logger;
        _path = path;
        // A null or whitespace session gets a fresh GUID in "N" form: 32 hex digits without
        // hyphens.
        _runtimeSession = string.IsNullOrWhiteSpace(runtimeSession)
            ? Guid.NewGuid().ToString("N")
            : runtimeSession;

        // Make sure the folder exists before the first write.
        var dir = Path.GetDirectoryName(path) ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "AppData", "LocalLow", "TVGS", "Schedule I", "DraveVan");
        // CreateDirectory does nothing if the folder already exists. If it fails, later writes
        // fail and get logged by Write.
        try { Directory.CreateDirectory(dir); } catch { /* the launcher simply won't see it */ }
    }

    internal string RuntimeSession => _runtimeSession;
    internal string StatusPath => _path;

    /// <summary>
    /// The game's LocalLow folder — the launcher and the bridge agree on this.
    /// </summary>
    internal static string DefaultPath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "AppData", "LocalLow", "TVGS", "Schedule I", "DraveVan", "bridge-status.json");

    public void Write(OverlaySnapshot snapshot)
    {
        try
        {
            var json = Build(snapshot, _runtimeSession);
            // _lastJson is updated only after WriteAtomic succeeds, so a failed write is tried
            // again with the same text on the next call.
            if (json == _lastJson) return; // only touch disk when something changed
            WriteAtomic(_path, json);
            _lastJson = json;
        }
        catch (Exception ex)
        {
            _logger.WarningThrottled("Bridge status file write failed.", ex);
        }
    }

    internal static void WriteAtomic(string path, string json)
    {
        // The temp file sits beside the target with a unique name, so two writers don't clash and
        // the move stays in the same folder.
        var temporaryPath = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllText(temporaryPath, json);
            // With overwrite, the existing status file is replaced whole, so a reader sees either
            // the old text or the new text.
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temp file no longer exists, so this deletes it only when
            // the write or move failed. That exception still reaches Write's catch.
            try
            {
                if (File.Exists(temporaryPath))
                    File.Delete(temporaryPath);
            }
            catch { /* leaving a temp file is mildly untidy but harmless */ }
        }
    }

    /// <summary>
    /// With no session, the runtimeSession, runtimeProcessId and runtimeProcessStartUtcTicks keys
    /// are left out completely.
    /// </summary>
    internal static string Build(OverlaySnapshot s) => Build(s, null);

    internal static string Build(OverlaySnapshot s, string? runtimeSession)
    {
        var sb = new StringBuilder(256);
        sb.Append('{');
        Field(sb, "status", s.Status); sb.Append(',');
        Field(sb, "pairingCode", s.PairingCode); sb.Append(',');
        // Both pairing keys appear together when either value exists, and the missing one is
        // written as null.
        if (s.PairingExpiresAt is not null || s.PairingQrDeadlineTick is not null)
        {
            // The "O" format gives a round-trip ISO 8601 timestamp.
            Field(sb, "pairingExpiresAt", s.PairingExpiresAt?.ToString("O")); sb.Append(',');
            sb.Append("\"pairingQrDeadlineTick\":")
                .Append(s.PairingQrDeadlineTick?.ToString(CultureInfo.InvariantCulture) ?? "null")
                .Append(',');
        }
        Field(sb, "saveLine", s.SaveLine); sb.Append(',');
        Field(sb, "latestLine", s.LatestLine); sb.Append(',');
        sb.Append("\"sequence\":").Append(s.Sequence).Append(',');
        sb.Append("\"canUnlink\":").Append(s.CanUnlink ? "true" : "false");
        // The leading comma is needed because canUnlink was written without a trailing separator.
        if (runtimeSession is not null)
        {
            sb.Append(',');
            Field(sb, "runtimeSession", runtimeSession);
            sb.Append(",\"runtimeProcessId\":").Append(RuntimeProcessId);
            sb.Append(",\"runtimeProcessStartUtcTicks\":")
                .Append(RuntimeProcessStartUtcTicks);
        }
        // When there is no challenge, the tileChallenge key is left out rather than written as
        // null.
        if (s.TileChallenge is not null)
        {
            sb.Append(",\"tileChallenge\":{");
            sb.Append("\"version\":").Append(s.TileChallenge.Version).Append(',');
            Field(sb, "challenge", s.TileChallenge.Challenge);
            sb.Append(',');
            sb.Append("\"protocolVersion\":")
                .Append(s.TileChallenge.ProtocolVersion);
            sb.Append('}');
        }
        sb.Append('}');
        return sb.ToString();
    }

    /// <summary>
    /// Writes only the key and value, and callers add the commas. Quotes and backslashes are
    /// escaped, and characters below 0x20 become spaces, so "a\nb" becomes "a b".
    /// </summary>
    private static void Field(StringBuilder sb, string key, string? value)
    {
        sb.Append('"').Append(key).Append("\":");
        if (value is null) { sb.Append("null"); return; }
        sb.Append('"');
        foreach (var c in value)
        {
            if (c == '"' || c == '\\') sb.Append('\\').Append(c);
            else if (c < 0x20) sb.Append(' ');   // strip control chars
            else sb.Append(c);
        }
        sb.Append('"');
    }
}
