using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace DraveVan.PhoneTile.Layouts.Engine;

/// <summary>
/// Durable store of apply journals, one file per job id under one root, bound to the runtime tuple
/// it was opened for; journals of another tuple are outside its trusted namespace. Dismissals of
/// legacy journals are kept beside the journals, which are never deleted.
/// </summary>
public sealed class LayoutApplyJournalStore
{
    private const string JournalSuffix = ".journal.json";
    private const string DismissalSuffix = ".dismissal.json";
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly string _root;
    private readonly LayoutApplyRuntimeTuple _tuple;
    private readonly Func<LayoutApplyJournal, bool> _admission;

    public LayoutApplyJournalStore(string root, LayoutApplyRuntimeTuple observedTuple, Func<LayoutApplyJournal, bool> admission)
    {
        _root = Path.GetFullPath(root ?? throw new ArgumentNullException(nameof(root)));
        _tuple = observedTuple ?? throw new ArgumentNullException(nameof(observedTuple));
        _admission = admission ?? throw new ArgumentNullException(nameof(admission));
    }

    /// <summary>
    /// Nothing is left to do for a cancelled job or a terminal one whose receipt is written.
    /// </summary>
    public static bool IsCompletedHistory(LayoutApplyJournal journal) =>
        journal.State == LayoutApplyState.Cancelled
        || (journal.State is LayoutApplyState.Succeeded or LayoutApplyState.RolledBack && journal.ReceiptCompleted);

    /// <summary>
    /// Job ids are letters, digits and dashes only, so a path can never leave the root.
    /// </summary>
    public string JournalPath(string jobId) => Path.Combine(_root, CheckedId(jobId) + JournalSuffix);

    public LayoutApplyJournal Create(LayoutApplyJournal journal)
    {
        var path = JournalPath(journal.JobId);
        RequireTrusted(journal);
        if (journal.Sequence != 1 || File.Exists(path)) throw new InvalidDataException("JOURNAL_ALREADY_EXISTS");
        return Write(path, journal);
    }

    /// <summary>
    /// Overwrites only the next sequence of the same binding, through a legal state transition.
    /// </summary>
    public LayoutApplyJournal Save(LayoutApplyJournal journal)
    {
        RequireTrusted(journal);
        var stored = Load(journal.JobId);
        if (journal.Sequence != checked(stored.Sequence + 1) || !SameBinding(stored, journal))
            throw new InvalidDataException("JOURNAL_SEQUENCE_CONFLICT");
        LayoutApplyStateMachine.Move(stored.State, journal.State);
        return Write(JournalPath(journal.JobId), journal);
    }

    public LayoutApplyJournal Load(string jobId)
    {
        var path = JournalPath(jobId);
        if (!File.Exists(path))
            throw LayoutAdmissionErrors.Create(LayoutAdmissionFailure.MissingAuthority, "JOURNAL_MISSING");
        var journal = Parse(ReadBytes(path));
        if (!string.Equals(journal.JobId, jobId, StringComparison.Ordinal)) throw Untrusted();
        RequireTrusted(journal);
        return journal;
    }

    /// <summary>
    /// Parses the stored journal without any tuple or admission check; null when there is none.
    /// </summary>
    public LayoutApplyJournal? ReadStructural(string jobId)
    {
        var path = JournalPath(jobId);
        return File.Exists(path) ? Parse(ReadBytes(path)) : null;
    }

    public bool TryAdmitRecovery(LayoutApplyJournal journal, out string? failureCode)
    {
        failureCode = null;
        if (journal is null || journal.RuntimeTuple != _tuple) failureCode = "OUTSIDE_TRUSTED_NAMESPACE";
        else if (!LayoutRecoveryInvariants.TryValidateLoad(journal, out failureCode)) { }
        else if (!Admits(journal)) failureCode = "RECOVERY_ADMISSION_REJECTED";
        return failureCode is null;
    }

    /// <summary>
    /// Journals of the save (and property, when given) that still need work and were not
    /// dismissed. An unreadable file is kept on disk and only reported.
    /// </summary>
    public LayoutJournalDiscovery DiscoverRecoveryPending(string? saveFingerprint, string? propertyCode)
    {
        var pending = new List<LayoutApplyJournal>();
        var skipped = false;
        if (!Directory.Exists(_root)) return new LayoutJournalDiscovery(pending, false);
        foreach (var path in Directory.EnumerateFiles(_root, "*" + JournalSuffix).OrderBy(path => path, StringComparer.Ordinal))
        {
            LayoutApplyJournal journal;
            byte[] bytes;
            try
            {
                bytes = File.ReadAllBytes(path);
                journal = Parse(bytes);
            }
            catch
            {
                skipped = true;
                continue;
            }
            if (!string.Equals(Path.GetFileName(path), journal.JobId + JournalSuffix, StringComparison.Ordinal))
            {
                skipped = true;
                continue;
            }
            if (!string.Equals(journal.SaveFingerprint, saveFingerprint, StringComparison.Ordinal)
                || (propertyCode is not null && !string.Equals(journal.PropertyCode, propertyCode, StringComparison.Ordinal))
                || IsCompletedHistory(journal)
                || IsDismissed(journal.JobId, Sha256(bytes)))
                continue;
            pending.Add(journal);
        }
        return new LayoutJournalDiscovery(pending, skipped);
    }

    public IReadOnlyList<LayoutApplyJournal> LoadRecoveryPending(string saveFingerprint, string? propertyCode = null) =>
        DiscoverRecoveryPending(saveFingerprint, propertyCode).Pending;

    public IReadOnlyList<LayoutApplyJournal> LoadNonTerminal(string saveFingerprint) =>
        LoadRecoveryPending(saveFingerprint)
            .Where(journal => journal.State is not (LayoutApplyState.Succeeded or LayoutApplyState.RolledBack or LayoutApplyState.Cancelled))
            .ToArray();

    /// <summary>
    /// A job in progress is Active; one needing recovery, or a legacy journal recovery will not
    /// take, blocks the property as RecoveryRequired until it is dismissed.
    /// </summary>
    public LayoutJournalState GetPropertyJournalState(string saveFingerprint, string propertyCode)
    {
        var pending = LoadRecoveryPending(saveFingerprint, propertyCode);
        if (pending.Any(journal => journal.State == LayoutApplyState.RecoveryRequired || !TryAdmitRecovery(journal, out _)))
            return LayoutJournalState.RecoveryRequired;
        return pending.Count > 0 ? LayoutJournalState.Active : LayoutJournalState.None;
    }

    public LayoutLegacyDescription DescribeLegacy(string jobId)
    {
        var bytes = ReadBytes(JournalPath(jobId));
        var journal = Parse(bytes);
        return new LayoutLegacyDescription(
            journal.JobId,
            Sha256(bytes),
            journal.SaveFingerprint,
            journal.PropertyCode,
            journal.DebitApplied ? -journal.DebitDeltaCents : null,
            journal.ObservedCreatedGuids is null || journal.RemovedCreatedGuids is null
                ? null
                : journal.ObservedCreatedGuids.Count - journal.RemovedCreatedGuids.Count,
            journal.State);
    }

    /// <summary>
    /// Records the dismissal of exactly the journal bytes that were shown; the journal itself is
    /// kept, and nothing is refunded or removed.
    /// </summary>
    public void DismissLegacy(string jobId, string sourceJournalSha256, string? loadedSave, string? selectedProperty)
    {
        var bytes = ReadBytes(JournalPath(jobId));
        var journal = Parse(bytes);
        if (!string.Equals(Sha256(bytes), sourceJournalSha256, StringComparison.Ordinal)
            || !string.Equals(journal.JobId, jobId, StringComparison.Ordinal)
            || !string.Equals(journal.SaveFingerprint, loadedSave, StringComparison.Ordinal)
            || !string.Equals(journal.PropertyCode, selectedProperty, StringComparison.Ordinal)
            || TryAdmitRecovery(journal, out _))
            throw new InvalidOperationException("LEGACY_DISMISSAL_REJECTED");
        var dismissal = new LayoutLegacyDismissal(
            jobId, sourceJournalSha256, journal.SaveFingerprint, journal.PropertyCode, DateTimeOffset.UtcNow);
        AtomicJsonFile.Write(Path.Combine(_root, jobId + DismissalSuffix), JsonSerializer.SerializeToUtf8Bytes(dismissal, Json));
    }

    private bool IsDismissed(string jobId, string journalSha256)
    {
        var path = Path.Combine(_root, CheckedId(jobId) + DismissalSuffix);
        if (!File.Exists(path)) return false;
        var dismissal = JsonSerializer.Deserialize<LayoutLegacyDismissal>(File.ReadAllBytes(path), Json);
        return string.Equals(dismissal?.SourceJournalSha256, journalSha256, StringComparison.Ordinal);
    }

    private bool Admits(LayoutApplyJournal journal)
    {
        try { return _admission(journal); }
        catch { return false; }
    }

    private void RequireTrusted(LayoutApplyJournal journal)
    {
        if (journal.RuntimeTuple != _tuple) throw Untrusted();
    }

    private static InvalidDataException Untrusted() =>
        LayoutAdmissionErrors.Create(LayoutAdmissionFailure.OutsideTrustedNamespace, "JOURNAL_OUTSIDE_TRUSTED_NAMESPACE");

    private static string CheckedId(string jobId)
    {
        if (string.IsNullOrWhiteSpace(jobId) || jobId.Any(character => !char.IsAsciiLetterOrDigit(character) && character != '-'))
            throw Untrusted();
        return jobId;
    }

    private static bool SameBinding(LayoutApplyJournal stored, LayoutApplyJournal next) =>
        stored.JobId == next.JobId && stored.RuntimeTuple == next.RuntimeTuple
        && stored.SaveFingerprint == next.SaveFingerprint && stored.PropertyCode == next.PropertyCode
        && stored.ContentSha256 == next.ContentSha256 && stored.CatalogRevision == next.CatalogRevision
        && stored.LayoutRevision == next.LayoutRevision && stored.ConfirmationBinding == next.ConfirmationBinding
        && stored.DebitDeltaCents == next.DebitDeltaCents && stored.StartingBalanceCents == next.StartingBalanceCents
        && stored.ConfirmedPriceCents.SequenceEqual(next.ConfirmedPriceCents)
        && stored.PlannedGuids.SequenceEqual(next.PlannedGuids)
        && LayoutJournalOperationIdentity.SequenceEqual(stored.Operations, next.Operations);

    private static LayoutApplyJournal Write(string path, LayoutApplyJournal journal)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(journal, Json);
        AtomicJsonFile.Write(path, bytes);
        return Parse(bytes);
    }

    /// <summary>
    /// I/O and access failures are wrapped, so callers can tell an unavailable read from bad data.
    /// </summary>
    private static byte[] ReadBytes(string path)
    {
        try { return File.ReadAllBytes(path); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        { throw new InvalidDataException("JOURNAL_UNREADABLE", error); }
    }

    private static LayoutApplyJournal Parse(byte[] bytes)
    {
        try
        {
            return JsonSerializer.Deserialize<LayoutApplyJournal>(bytes, Json)
                ?? throw new InvalidDataException("JOURNAL_INVALID");
        }
        catch (JsonException error) { throw new InvalidDataException("JOURNAL_INVALID", error); }
    }

    private static string Sha256(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
}
