/*
 * Collects bridge command results for request ids the caller has tracked, and once per fallback
 * interval also scans the directory for any result file. An id is untracked as soon as a result
 * for it is returned, whether from the direct lookup or from the scan.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DraveVan.PhoneTile;

/// <summary>
/// Takes the results of tracked requests directly on every call; at a slow fallback interval it
/// also re-reads every command result file in the directory.
/// </summary>
internal sealed class PendingBridgeCommandResultPoller
{
    private readonly string _directory;
    /// <summary>
    /// File listing called with the directory and a search pattern; it defaults to
    /// Directory.GetFiles.
    /// </summary>
    private readonly Func<string, string, string[]> _enumerateFiles;
    private readonly TimeSpan _fallbackInterval;
    private readonly HashSet<string> _pendingRequestIds = new(StringComparer.Ordinal);
    private DateTimeOffset? _nextFallbackAt;

    internal PendingBridgeCommandResultPoller(
        string directory,
        Func<string, string, string[]>? enumerateFiles = null,
        TimeSpan? fallbackInterval = null)
    {
        _directory = directory;
        _enumerateFiles = enumerateFiles ?? Directory.GetFiles;
        _fallbackInterval = fallbackInterval ?? TimeSpan.FromSeconds(15);
    }

    internal void Track(string? requestId)
    {
        if (!string.IsNullOrWhiteSpace(requestId))
        {
            _pendingRequestIds.Add(requestId!);
        }
    }

    internal IReadOnlyList<BridgeCommandResult> Take(string? activeSaveFingerprint, DateTimeOffset now)
    {
        var directResults = BridgeCommandResultReader.TakeKnown(_directory, _pendingRequestIds, activeSaveFingerprint);
        foreach (var result in directResults)
        {
            _pendingRequestIds.Remove(result.RequestId);
        }

        // The first call only schedules the scan, so the earliest fallback read comes one interval
        // (15 seconds by default) after polling starts.
        if (_nextFallbackAt is null)
        {
            _nextFallbackAt = now + _fallbackInterval;
            return directResults;
        }
        if (now < _nextFallbackAt.Value)
        {
            return directResults;
        }
        // The next scan time is set before the try, so a failing scan waits a full interval rather
        // than retrying on every call.
        _nextFallbackAt = now + _fallbackInterval;

        try
        {
            var fallbackResults = BridgeCommandResultReader.TakePaths(
                _enumerateFiles(_directory, "bridge-command-result-*.json"),
                activeSaveFingerprint);
            foreach (var result in fallbackResults)
            {
                _pendingRequestIds.Remove(result.RequestId);
            }
            return [.. directResults, .. fallbackResults];
        }
        catch
        {
            // Any scan failure is swallowed, and only the direct results are returned.
            return directResults;
        }
    }
}
