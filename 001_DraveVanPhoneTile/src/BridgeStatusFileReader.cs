using System.Diagnostics;
using System.Text.Json;
using DraveVan.BridgeMod;

namespace DraveVan.PhoneTile;

/// <summary>
/// One read of bridge-status.json. RuntimeSession is set only when the file was written by the
/// bridge running in this process; TileChallenge is the bare challenge string.
/// </summary>
internal sealed record BridgeStatusFileRead(
    BridgeStatus? Status,
    string? RuntimeSession,
    LocalFileSignature Signature,
    bool Changed,
    string? TileChallenge);

/// <summary>
/// Reads the bridge status file when its signature changes (or the gate forces a recheck) and hands
/// back the last read otherwise, so callers never see an unchanged file as missing.
/// </summary>
internal sealed class BridgeStatusFileReader
{
    private static readonly int CurrentProcessId = Environment.ProcessId;
    private static readonly long CurrentProcessStartUtcTicks =
        Process.GetCurrentProcess().StartTime.ToUniversalTime().Ticks;

    private readonly string _path;
    private readonly LocalFileRefreshGate _gate = new(TimeSpan.FromSeconds(15));
    private BridgeStatusFileRead? _last;

    internal BridgeStatusFileReader(string statusPath)
    {
        _path = statusPath;
    }

    internal BridgeStatusFileRead ReadIfDue(DateTimeOffset now)
    {
        var signature = AdvisorDispatchesUiState.ReadSignature(_path);
        if (_last is not null && !_gate.ShouldRefresh(signature, now, false, out _))
        {
            return _last with { Changed = false };
        }

        if (!signature.Exists)
        {
            _gate.Accept(signature, now);
            return _last = new BridgeStatusFileRead(null, null, signature, true, null);
        }

        try
        {
            if (signature.Length <= 0 || signature.Length > TileChallengeHandshakeWriter.MaxStatusBytes)
            {
                throw new InvalidDataException("Bridge status size out of bounds.");
            }
            var bytes = File.ReadAllBytes(_path);
            if (bytes.Length == 0 || bytes.Length > TileChallengeHandshakeWriter.MaxStatusBytes)
            {
                throw new InvalidDataException("Bridge status size out of bounds.");
            }
            using var document = JsonDocument.Parse(bytes);
            var root = document.RootElement;
            var status = root.Deserialize<BridgeStatus>()
                         ?? throw new InvalidDataException("Bridge status is empty.");
            var challenge = TileChallengeHandshakeWriter.TryReadChallenge(root, out var accepted) ? accepted : null;
            _gate.Accept(signature, now);
            return _last = new BridgeStatusFileRead(status, ReadOwnSession(root), signature, true, challenge);
        }
        catch
        {
            // A file that cannot be read or parsed is retried on the next poll; meanwhile the
            // last good read stands.
            _gate.RejectTransient();
            return _last is null ? new BridgeStatusFileRead(null, null, signature, false, null) : _last with { Changed = false };
        }
    }

    private static string? ReadOwnSession(JsonElement root)
    {
        if (!root.TryGetProperty("runtimeSession", out var session) || session.ValueKind != JsonValueKind.String ||
            !root.TryGetProperty("runtimeProcessId", out var processId) || !processId.TryGetInt32(out var id) ||
            !root.TryGetProperty("runtimeProcessStartUtcTicks", out var start) || !start.TryGetInt64(out var ticks))
        {
            return null;
        }
        return id == CurrentProcessId && ticks == CurrentProcessStartUtcTicks && !string.IsNullOrWhiteSpace(session.GetString())
            ? session.GetString()
            : null;
    }
}
