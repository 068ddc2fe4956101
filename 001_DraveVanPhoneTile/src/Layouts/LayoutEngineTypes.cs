/*
 * Defines the result records exchanged with a layout engine and the adapter interface that engines
 * implement. Implementers must supply Library, OwnedProperties and Detail; every other member has
 * a default that reports the operation as unavailable or not wired. Apply returns a handle, which
 * Progress and RetryRecovery take back to report on that apply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DraveVan.PhoneTile.Layouts.Engine;

namespace DraveVan.PhoneTile.Layouts
{
    internal sealed record LayoutPreflightResult(
        string LayoutId,
        string TargetPropertyCode,
        string Token,
        int ObjectCount,
        long AuthoritativeDebitCents,
        long BalanceCents,
        long BalanceAfterCents,
        string Error = null,
        string Instruction = null)
    {
        /// <summary>
        /// Success needs both no error and a non-blank token, so the default preflight result fails
        /// on both counts.
        /// </summary>
        public bool Succeeded => Error == null && !string.IsNullOrWhiteSpace(Token);
        public LayoutPreflightSnapshot Snapshot { get; init; }
    }

    internal sealed record LayoutApplyHandle(
        string Id,
        string LayoutId,
        string TargetPropertyCode,
        string Error = null,
        string Instruction = null);

    internal sealed record LayoutApplyProgress(
        string LayoutId,
        string TargetPropertyCode,
        string Phase,
        int Placed,
        int Total,
        long AuthoritativeDebitCents,
        long BalanceAfterCents,
        string FailureReason)
    {
        public bool ExecutionStopped { get; init; }
    }

    internal sealed record LayoutLibraryMutationCompletion(
        string LayoutId,
        LayoutSyncOutcome Outcome,
        string Code = null,
        bool Deleted = false,
        bool LocalOnly = false,
        bool AlreadyAbsent = false)
    {
        /// <summary>
        /// AlreadyAbsent counts as success whatever the outcome, so a layout that is already gone
        /// is not reported as a failure.
        /// </summary>
        public bool Succeeded => Outcome == LayoutSyncOutcome.Synced || AlreadyAbsent;
    }

    internal interface ILayoutEngineAdapter
    {
        LayoutLibrary Library();
        IReadOnlyList<OwnedProperty> OwnedProperties();
        LayoutDetail Detail(string layoutId);

        /// <summary>
        /// Matches the exact, case-sensitive code and yields default when no owned property has it.
        /// </summary>
        OwnedProperty InspectTarget(string propertyCode)
            => OwnedProperties().FirstOrDefault(property =>
                string.Equals(property.Code, propertyCode, StringComparison.Ordinal));

        LayoutCaptureResult Capture(string propertyCode)
            => new(null, "CAPTURE_UNAVAILABLE", false);

        LayoutPreflightResult Preflight(string layoutId, string targetPropertyCode)
            => new(layoutId, targetPropertyCode, null, 0, 0, 0, 0,
                "PREFLIGHT_UNAVAILABLE", null);

        /// <summary>
        /// The default handle has an empty Id and carries both an error code and instruction text.
        /// </summary>
        LayoutApplyHandle Apply(string layoutId, string targetPropertyCode)
            => new("", layoutId, targetPropertyCode,
                "APPLY_UNAVAILABLE", "Apply is not available.");

        /// <summary>
        /// A null handle is tolerated because both ids fall back to empty strings. Phase is
        /// "recovery_required" and all counts are zero.
        /// </summary>
        LayoutApplyProgress Progress(LayoutApplyHandle handle)
            => new(handle?.LayoutId ?? "", handle?.TargetPropertyCode ?? "", "recovery_required",
                0, 0, 0, 0, "APPLY_UNAVAILABLE");

        /// <summary>
        /// By default a retry just re-reads Progress, so it returns the same unavailable result
        /// unless one of the two is overridden.
        /// </summary>
        LayoutApplyProgress RetryRecovery(LayoutApplyHandle handle) => Progress(handle);

        /// <summary>
        /// The callback is optional. Without one, the default rename does nothing. With one, it is
        /// invoked synchronously with a NotWired completion.
        /// </summary>
        void Rename(string layoutId, string name, Action<LayoutLibraryMutationCompletion> onCompleted = null)
            => onCompleted?.Invoke(new LayoutLibraryMutationCompletion(
                layoutId, LayoutSyncOutcome.NotWired, "LAYOUT_MUTATION_NOT_WIRED"));

        /// <summary>
        /// Deletion follows the same default as rename. Deleted stays false, so a caller cannot
        /// mistake this completion for a removal.
        /// </summary>
        void Delete(string layoutId, Action<LayoutLibraryMutationCompletion> onCompleted = null)
            => onCompleted?.Invoke(new LayoutLibraryMutationCompletion(
                layoutId, LayoutSyncOutcome.NotWired, "LAYOUT_MUTATION_NOT_WIRED"));
    }
}
