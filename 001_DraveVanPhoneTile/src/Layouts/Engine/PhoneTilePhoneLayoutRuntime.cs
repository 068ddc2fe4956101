/*
 * Holds a bounded queue of actions for a caller to run in batches, and writes a JSON receipt that
 * pairs a primitive job with its journal outcome. The receipt is written through AtomicJsonFile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace DraveVan.PhoneTile.Layouts.Engine;

public sealed class MainThreadActionQueue
{
    private readonly int _capacity;
    private readonly object _gate = new();
    private readonly Queue<Action> _actions = new();
    public MainThreadActionQueue(int capacity = 32)
    {
        if (capacity < 1) throw new ArgumentOutOfRangeException(nameof(capacity));
        _capacity = capacity;
    }
    public bool TryEnqueue(Action action)
    {
        if (action is null) throw new ArgumentNullException(nameof(action));
        lock (_gate)
        {
            // A full queue rejects the action instead of growing, so callers must handle a false
            // result.
            if (_actions.Count >= _capacity) return false;
            _actions.Enqueue(action);
            return true;
        }
    }
    public void Drain(int maximum = 8)
    {
        if (maximum < 1) throw new ArgumentOutOfRangeException(nameof(maximum));
        for (var index = 0; index < maximum; index++)
        {
            Action? action;
            // Only the dequeue holds the lock, so other threads can enqueue while an action runs.
            // An action that throws ends the drain and leaves the rest queued.
            lock (_gate) action = _actions.Count > 0 ? _actions.Dequeue() : null;
            if (action is null) return;
            action();
        }
    }
}

public static class PrimitiveTransactionReceipt
{
    public static void WriteAtomic(string path, LayoutPrimitiveJob job, LayoutApplyJournal journal) =>
        AtomicJsonFile.Write(path, System.Text.Encoding.UTF8.GetBytes(Serialize(job, journal)));
    public static string Serialize(LayoutPrimitiveJob job, LayoutApplyJournal journal)
    {
        if (job is null) throw new ArgumentNullException(nameof(job));
        if (journal is null) throw new ArgumentNullException(nameof(journal));
        // Output is camelCase and indented, with a trailing newline. The raw save fingerprint is
        // replaced by its hash.
        return JsonSerializer.Serialize(new
        {
            job.JobId,
            RuntimeTuple = job.RuntimeTuple,
            SaveFingerprint = Sha256(job.SaveFingerprint),
            job.PropertyCode,
            job.CatalogRevision,
            job.LayoutRevision,
            DebitDeltaCents = checked(0L - journal.DebitDeltaCents),
            RefundDeltaCents = journal.RefundApplied ? checked(0L - journal.DebitDeltaCents) : 0L,
            Operations = job.Operations.Select(operation => new
            {
                operation.OperationGuid,
                operation.GridOrSurfaceId,
                operation.NativeX,
                operation.NativeY,
                operation.NativeRotation
            }),
            journal.State,
            FailureCode = LayoutFailureCode.Sanitize(journal.FailureCode)
        }, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true }) + "\n";
    }
    private static string Sha256(string value)
    {
        using var sha = SHA256.Create();
        // Returns the lowercase hex SHA-256 of the value's UTF-8 bytes.
        return Convert.ToHexString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    }
}
