/*
 * Records one layout apply job's state as an immutable record, covering identity, money movement
 * in cents, save and confirmation data, and created-GUID tracking. Every property is init-only, so
 * a changed state has to be produced as a new copy, for example with a with-expression.
 */
using System;
using System.Collections.Generic;

namespace DraveVan.PhoneTile.Layouts.Engine;

public sealed record LayoutApplyJournal
{
    public string JobId { get; init; } = "";

    /// <summary>
    /// Defaults to a tuple of seven empty strings, so a freshly constructed journal never holds a
    /// null tuple.
    /// </summary>
    public LayoutApplyRuntimeTuple RuntimeTuple { get; init; } = new LayoutApplyRuntimeTuple("", "", "", "", "", "", "");

    public LayoutRuntimeDiagnostics RuntimeDiagnostics { get; init; }

    public string SaveFingerprint { get; init; } = "";

    public string PropertyCode { get; init; } = "";

    public LayoutApplyState State { get; init; }

    public string ContentSha256 { get; init; } = "";

    public string CatalogRevision { get; init; } = "";

    public string LayoutRevision { get; init; } = "";

    public long DebitDeltaCents { get; init; }

    public long StartingBalanceCents { get; init; }

    /// <summary>
    /// Nullable so that a balance not yet captured (null) stays distinct from a real zero balance.
    /// </summary>
    public long? PostDebitBalanceCents { get; init; }

    public long? PreRefundBalanceCents { get; init; }

    public long? PostRefundBalanceCents { get; init; }

    public string ConfirmationBinding { get; init; } = "";

    /// <summary>
    /// Generated record equality compares these lists by reference, not by contents.
    /// </summary>
    public IReadOnlyList<long> ConfirmedPriceCents { get; init; } = Array.Empty<long>();

    public long PreSaveLoadGeneration { get; init; }

    public bool SaveCompleted { get; init; }

    public string SaveRequestSessionId { get; init; } = "";

    public string SaveIntentToken { get; init; } = "";

    public string SaveCompletedSessionId { get; init; } = "";

    public long SaveCompletedLoadGeneration { get; init; }

    public LayoutDebitOutcome DebitOutcome { get; init; }

    public bool DebitApplied { get; init; }

    public bool RefundApplied { get; init; }

    public LayoutRefundOutcome RefundOutcome { get; init; }

    public bool ReceiptCompleted { get; init; }

    public IReadOnlyList<Guid> PlannedGuids { get; init; } = Array.Empty<Guid>();

    public IReadOnlyList<Guid> ObservedCreatedGuids { get; init; } = Array.Empty<Guid>();

    public IReadOnlyList<Guid> RemovedCreatedGuids { get; init; } = Array.Empty<Guid>();

    public IReadOnlyList<LayoutJournalOperation> Operations { get; init; } = Array.Empty<LayoutJournalOperation>();

    /// <summary>
    /// Unlike the other strings, this has no initializer and is null unless set.
    /// </summary>
    public string FailureCode { get; init; }

    public long Sequence { get; init; }
}
