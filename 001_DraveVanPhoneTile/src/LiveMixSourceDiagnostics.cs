namespace DraveVan.PhoneTile;

/// <summary>
/// Scalar-only diagnostics for the fail-closed live-mix source boundary.
/// The detail text is trimmed and bounded in length.
/// </summary>
internal readonly struct LiveMixSourceDiagnostic
{
    /// <summary>
    /// Detail text longer than this is cut to its first 96 characters.
    /// </summary>
    internal const int MaxDetailLength = 96;

    private LiveMixSourceDiagnostic(LiveMixSourceDiagnosticKind kind, string detail)
    {
        Kind = kind;
        Detail = Bound(detail);
    }

    public LiveMixSourceDiagnosticKind Kind { get; }
    public string Detail { get; }
    public bool IsFailure => Kind != LiveMixSourceDiagnosticKind.None;
    /// <summary>
    /// The default value has kind None and null detail, so it reports no failure.
    /// </summary>
    public static LiveMixSourceDiagnostic None => default;

    public static LiveMixSourceDiagnostic Create(
        LiveMixSourceDiagnosticKind kind,
        string detail = null)
    {
        return new LiveMixSourceDiagnostic(
            kind,
            kind == LiveMixSourceDiagnosticKind.None ? null : detail);
    }

    private static string Bound(string detail)
    {
        if (string.IsNullOrWhiteSpace(detail)) return null;
        var clean = detail.Trim();
        return clean.Length <= MaxDetailLength
            ? clean
            : clean.Substring(0, MaxDetailLength);
    }
}

/// <summary>
/// Success-to-failure transition guard for extracted live-mix data. An empty
/// graph remains a valid clear; bounded-collection truncation and a lossy
/// filter from source rows to zero rows are not.
/// </summary>
internal static class LiveMixSourceGuard
{
    internal static bool TryAcceptBoundedCollections(
        bool truncated,
        string detail,
        out LiveMixSourceDiagnostic diagnostic)
    {
        if (truncated)
        {
            diagnostic = LiveMixSourceDiagnostic.Create(
                LiveMixSourceDiagnosticKind.CollectionTruncated,
                detail);
            return false;
        }
        diagnostic = LiveMixSourceDiagnostic.None;
        return true;
    }

    internal static bool TryAcceptFilteredRows(
        IReadOnlyList<DraveVan.BridgeMod.MixRecipeRow> sourceRows,
        IReadOnlyList<DraveVan.BridgeMod.MixRecipeRow> filteredRows,
        out LiveMixSourceDiagnostic diagnostic)
    {
        // Zero source rows is a valid empty graph; losing every non-empty row to the filter is
        // not.
        if (sourceRows.Count > 0 && filteredRows.Count == 0)
        {
            diagnostic = LiveMixSourceDiagnostic.Create(
                LiveMixSourceDiagnosticKind.RowsFilteredToEmpty,
                $"rows={sourceRows.Count}; filtered=0");
            return false;
        }
        diagnostic = LiveMixSourceDiagnostic.None;
        return true;
    }
}

/// <summary>
/// Coalesces repeated failures while preserving immediate first logs and
/// transitions between distinct failure kinds.
/// </summary>
internal sealed class LiveMixDiagnosticLogGate
{
    private readonly TimeSpan _interval;
    private LiveMixSourceDiagnosticKind _lastKind = LiveMixSourceDiagnosticKind.None;
    private DateTimeOffset _lastLoggedAt;
    private bool _hasLogged;

    public LiveMixDiagnosticLogGate(TimeSpan interval)
    {
        if (interval <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(interval));
        _interval = interval;
    }

    public bool ShouldLog(LiveMixSourceDiagnostic diagnostic, DateTimeOffset now)
    {
        if (!diagnostic.IsFailure) return false;
        // Logs the first failure, any change of kind, or a repeat once the interval has passed
        // since the last log.
        if (!_hasLogged ||
            diagnostic.Kind != _lastKind ||
            now - _lastLoggedAt >= _interval)
        {
            // Only logged failures move the timestamp, so repeats cannot keep postponing the next
            // log forever.
            _hasLogged = true;
            _lastKind = diagnostic.Kind;
            _lastLoggedAt = now;
            return true;
        }
        return false;
    }
}
