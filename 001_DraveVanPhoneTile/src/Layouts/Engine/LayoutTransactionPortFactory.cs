/*
 * Builds S1ApiLayoutTransactionPort in three shapes: a full execution port, a recovery-only port
 * bound to a job, and a recovery-only receipt port without generation or session sources. Both
 * job-bound shapes construct with recoveryOnly true and then call BindRecovery, which throws
 * unless the job's runtime scope and stored journal check out, so those factories return a bound
 * port or nothing.
 */
using System;

namespace DraveVan.PhoneTile.Layouts.Engine;

/// <summary>
/// Constructs the concrete effect port for normal execution, recovery and
/// terminal receipt finalisation.
/// </summary>
public static class LayoutTransactionPortFactory
{
    /// <summary>
    /// Note the argument order: gateRoot is passed before currentSessionId, matching the
    /// constructor's parameter order.
    /// </summary>
    public static S1ApiLayoutTransactionPort Create(
        S1ApiLayoutGameRuntime runtime,
        LayoutApplyJournalStore journals,
        Func<long> currentLoadGeneration,
        Func<long> saveCompleteGeneration,
        Func<string?> currentSessionId,
        string gateRoot) =>
        new(runtime, journals, currentLoadGeneration, saveCompleteGeneration,
            gateRoot, currentSessionId);

    public static S1ApiLayoutTransactionPort CreateRecovery(
        LayoutPrimitiveJob job,
        S1ApiLayoutGameRuntime runtime,
        LayoutApplyJournalStore journals,
        Func<long> currentLoadGeneration,
        Func<long> saveCompleteGeneration,
        Func<string?> currentSessionId,
        string gateRoot)
    {
        var port = new S1ApiLayoutTransactionPort(
            runtime, journals, currentLoadGeneration,
            saveCompleteGeneration, gateRoot, currentSessionId, true);
        port.BindRecovery(job);
        return port;
    }

    /// <summary>
    /// The null generation and session sources fall back to the constructor defaults, which the
    /// port only exposes through its properties.
    /// </summary>
    public static S1ApiLayoutTransactionPort CreateTerminalReceipt(
        LayoutPrimitiveJob job,
        S1ApiLayoutGameRuntime runtime,
        LayoutApplyJournalStore journals,
        string gateRoot)
    {
        // Receipt finalisation needs job-bound verification, but remains
        // unable to debit or place.
        var port = new S1ApiLayoutTransactionPort(
            runtime, journals, null, null, gateRoot, null, true);
        port.BindRecovery(job);
        return port;
    }
}
