/*
 * Defines the contracts and value sets the layout apply engine works with. Interfaces expose game
 * state, a frame counter and fault injection. Enums give the states an apply moves through, the
 * debit and refund outcomes, admission results and fault points. A static class holds fixed
 * recovery text. Only declarations and constants appear here, with no logic that runs.
 */
using System.Text.Json.Serialization;

namespace DraveVan.PhoneTile.Layouts.Engine;

public interface ILayoutGameRuntime
{
    LayoutApplyRuntimeTuple RuntimeTuple { get; }
    bool IsHost { get; }
    string SaveFingerprint { get; }
    float OnlineBalance { get; }
    LayoutJournalState GetJournalState(string propertyCode);
    LayoutRuntimeProperty InspectProperty(string propertyCode);
    /// <summary>
    /// The nullable return lets an implementation report an id with no live item as null, so
    /// callers must handle that case.
    /// </summary>
    LayoutLiveItem? FindItem(string gameItemId);
}

public interface ILayoutFrameClock
{
    /// <summary>
    /// Exposes the current frame number as a 64-bit count.
    /// </summary>
    long Frame { get; }
}

public interface ILayoutFaultInjector
{
    /// <summary>
    /// Receives the LayoutFaultPoint for the step just reached; whether anything is thrown depends
    /// on the implementation.
    /// </summary>
    void ThrowIfInjected(LayoutFaultPoint point);
}

/// <summary>
/// JSON reading and writing of these states goes through LayoutApplyStateJsonConverter instead of
/// System.Text.Json's default numeric form.
/// </summary>
[JsonConverter(typeof(LayoutApplyStateJsonConverter))]
public enum LayoutApplyState
{
    /// <summary>
    /// Values are implicit, starting at 0 in declaration order, so inserting or reordering members
    /// renumbers every later state.
    /// </summary>
    Planned,
    AwaitingConfirmation,
    Journaled,
    Debited,
    Placing,
    Verifying,
    Saving,
    Succeeded,
    RollingBack,
    RolledBack,
    RecoveryRequired,
    Cancelled,
}

/// <summary>
/// NotApplied and VerifyPending share NotObserved's value 1, and ApplyOutcomeUnknown shares
/// Applied's value 3. Aliases compare equal to their targets and cannot be separate switch case
/// labels.
/// </summary>
public enum LayoutDebitOutcome { Unknown, NotObserved, NoDebitCertain, Applied, NotApplied = NotObserved, VerifyPending = NotObserved, ApplyOutcomeUnknown = Applied }

/// <summary>
/// NotAttempted, NotApplied and NotRequired all equal NotIssued (0), which is also the default of
/// an unset field.
/// </summary>
public enum LayoutRefundOutcome { NotIssued, IssuedPending, Applied, NotAttempted = NotIssued, NotApplied = NotIssued, NotRequired = NotIssued }

public enum LayoutPlacementClass { Unknown, Grid, Surface, Dependent }

/// <summary>
/// Expected is another name for After (1), so the two cannot be told apart once stored.
/// </summary>
public enum LayoutEffectObservation { Before, After, Unknown, Expected = After }

public enum LayoutJournalState { None, Active, RecoveryRequired }

public enum LayoutExecutionAdmission
{
    Admitted,
    Rejected,
    Unavailable,
}

/// <summary>
/// Internal visibility keeps these reasons out of this assembly's public signatures.
/// </summary>
internal enum LayoutAdmissionFailure
{
    RuntimeScopeDrift,
    ExecutionPolicyRejected,
    MissingAuthority,
    OutsideTrustedNamespace,
}

public enum LayoutFaultPoint
{
    AfterJournal,
    AfterDebit,
    AfterDebitAccepted,
    AfterParentPlacement,
    AfterSurfacePlacement,
    AfterDependentPlacement,
    AfterVerification,
    AfterSaveRequest,
    AfterRollbackRemoval,
    AfterRefundAccepted,
    AfterItemPlacement,
    AfterStructurePlacement,
}

/// <summary>
/// Each const string is copied into its callers at compile time, so callers in other assemblies
/// keep the old text until they are rebuilt.
/// </summary>
public static class LayoutRecoveryCopy
{
    public const string Introduction =
        "A layout apply was interrupted and cannot resume safely. Review its recorded progress before dismissing it.";

    public const string Confirmation =
        "Dismiss this interrupted apply? This does not refund money or remove objects. Existing objects stay as they are.";

    public const string Waiting =
        "Waiting to check this apply safely. It will continue when the check is available, or stop if the wait takes too long. Do not start another apply on this property.";

    public const string IntegrityWarning =
        "An interrupted layout record could not be read and was kept. Layout changes are not blocked by this record. Contact support if a layout apply was interrupted recently.";

    public const string DiscoveryUnavailable =
        "Layout recovery could not be checked. The records were kept. Try again after loading your save, or contact support.";

    public const string ReloadAfterStop =
        "Apply stopped. Reload this save so recovery can finish. Layout changes on this property stay blocked until then.";

    public const string DismissAfterStop =
        "Apply stopped. Review the retained journal in layout recovery.";

}
