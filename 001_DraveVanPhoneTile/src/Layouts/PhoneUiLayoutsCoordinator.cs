/*
 * Holds the Layouts screen state between calls to an ILayoutEngineAdapter and rebuilds a view
 * model on each Project call. Refresh pulls the library and owned properties and repairs the
 * target and selection; Select and SetTarget change them. Preflight stores a pending confirmation
 * whose token Confirm consumes before Apply, then TickApply and RetryRecovery poll the adapter
 * until a stop or terminal phase clears the active handle. Rename and Delete allow one working
 * mutation at a time and finish through an adapter callback. The stub adapter returns fixed rows
 * and answers mutations with a not-wired code.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraveVan.PhoneTile.Layouts;

// Preview adapter for headless tests and running with no engine. Reports plain
// NOT_WIRED for mutations — never OFFLINE or REAUTH_REQUIRED (those imply assets existed).
internal sealed class StubLayoutEngineAdapter : ILayoutEngineAdapter
{
    /// <summary>
    /// Two "mine" rows and one community row, all with ids that Detail accepts, and sync state
    /// "fresh".
    /// </summary>
    public LayoutLibrary Library() => new LayoutLibrary(new[]
    {
        new LayoutRow("grow-a", "Grow Room A", LayoutSource.Portal, "Grow room · 12 objects", 430_000, "r1", "motel", false),
        new LayoutRow("cap-1", "Barn Backup", LayoutSource.Capture, "Full property · 24 objects", 0, "r1", "guest-house", false),
    }, new[]
    {
        new LayoutRow("comm-x", "Meta Grow (by Ava)", LayoutSource.Community, "Grow room · 16 objects", 610_000, "r1", "", false),
    }, "fresh");
    public IReadOnlyList<OwnedProperty> OwnedProperties() => new[]
    {
        new OwnedProperty("motel", "Motel Room", true, true, 1_200_000),
        new OwnedProperty("barn", "Barn", true, false, 1_200_000),
    };
    /// <summary>
    /// Only these three ids are known; any other id throws, so callers must pass ids taken from
    /// Library.
    /// </summary>
    public LayoutDetail Detail(string layoutId) => layoutId switch
    {
        "grow-a" => new LayoutDetail(6, 2, 2, 2, 12, 430_000, "r1"),
        "cap-1" => new LayoutDetail(12, 4, 4, 4, 24, 0, "r1"),
        "comm-x" => new LayoutDetail(8, 3, 2, 3, 16, 610_000, "r1"),
        _ => throw new ArgumentOutOfRangeException(nameof(layoutId)),
    };
    /// <summary>
    /// Reports the capture as finished at once, with no saving phase, returning the same row
    /// Library lists as "cap-1".
    /// </summary>
    public LayoutCaptureResult Capture(string propertyCode) => new(new LayoutRow("cap-1", "Barn Backup", LayoutSource.Capture, "Full property · 24 objects", 0, "r1", "guest-house", false), null, false);
    /// <summary>
    /// Always returns the fixed token "stub-token" with no error or instruction, whatever layout
    /// and target are passed.
    /// </summary>
    public LayoutPreflightResult Preflight(string layoutId, string targetPropertyCode) => new(layoutId, targetPropertyCode, "stub-token", 24, 0, 1_200_000, 1_200_000, null, null);
    public LayoutApplyHandle Apply(string layoutId, string targetPropertyCode) => new("stub-apply", layoutId, targetPropertyCode, null, null);
    /// <summary>
    /// Every poll reports phase "succeeded" with 24 of 24 placed, so the coordinator's first
    /// TickApply after Confirm clears the active handle.
    /// </summary>
    public LayoutApplyProgress Progress(LayoutApplyHandle handle) => new(handle.LayoutId, handle.TargetPropertyCode, "succeeded", 24, 24, 0, 1_200_000, null);
    public LayoutApplyProgress RetryRecovery(LayoutApplyHandle handle) => Progress(handle);
    /// <summary>
    /// The callback runs synchronously inside the call, so the coordinator's working state is
    /// replaced before its Rename or Delete returns; with the outcome NotWired and all three flags
    /// false it ends in the coordinator's default error branch.
    /// </summary>
    public void Rename(string layoutId, string name,
        Action<LayoutLibraryMutationCompletion>? onCompleted = null) =>
        onCompleted?.Invoke(new LayoutLibraryMutationCompletion(layoutId,
            LayoutSyncOutcome.NotWired, "LAYOUT_MUTATION_NOT_WIRED", false, false, false));
    public void Delete(string layoutId,
        Action<LayoutLibraryMutationCompletion>? onCompleted = null) =>
        onCompleted?.Invoke(new LayoutLibraryMutationCompletion(layoutId,
            LayoutSyncOutcome.NotWired, "LAYOUT_MUTATION_NOT_WIRED", false, false, false));
}

// The game-independent coordinator for the PHONE/UI/Layouts catalogue, preflight, apply monitor
// and caching.
internal sealed class PhoneUiLayoutsCoordinator
{
    private readonly ILayoutEngineAdapter _adapter;
    /// <summary>
    /// Chooses which stopped-apply instruction a job ID gets; without a delegate every job gets the
    /// "reload this save" wording.
    /// </summary>
    private readonly Func<string, bool> _isListedForDismissal;
    /// <summary>
    /// May name a layout that is not in the library until the next Refresh drops it.
    /// </summary>
    private string? _selectedLayoutId;
    /// <summary>
    /// Non-null only while an apply is being polled; it is cleared on an apply error, a stopped
    /// execution or a terminal phase, and it drives HasActiveApply and the rename/delete busy
    /// check.
    /// </summary>
    private LayoutApplyHandle? _activeApplyHandle;
    /// <summary>
    /// Last projected progress; it outlives the handle so the screen still shows the final phase
    /// after polling stops.
    /// </summary>
    private LayoutActiveApplyViewModel? _activeApply;
    /// <summary>
    /// Set only by a successful preflight; its token is single use and a failed preflight removes
    /// it.
    /// </summary>
    private LayoutPendingConfirmViewModel? _pendingConfirm;
    private string? _applyError;
    private string? _applyInstruction;
    /// <summary>
    /// Starts empty and "stale" until the first Refresh.
    /// </summary>
    private LayoutLibrary _library = new(Array.Empty<LayoutRow>(), Array.Empty<LayoutRow>(),
        "stale");
    private IReadOnlyList<OwnedProperty> _properties = Array.Empty<OwnedProperty>();
    /// <summary>
    /// Empty means no target; Refresh then picks the first owned property.
    /// </summary>
    private string _targetPropertyCode = "";
    private LayoutMutationViewModel? _layoutMutation;
    /// <summary>
    /// One of "idle", "saving" or "error", set only by ReportCaptureResult.
    /// </summary>
    private string _captureStatus = "idle";
    private string? _captureMessage;
    /// <summary>
    /// Cache key for _targetInspection; when it differs from the current target the next projection
    /// inspects the target again.
    /// </summary>
    private string? _targetInspectionCode;
    private OwnedProperty? _targetInspection;

    public PhoneUiLayoutsCoordinator(
        ILayoutEngineAdapter adapter,
        Func<string, bool>? isListedForDismissal = null)
    {
        _adapter = adapter ?? throw new ArgumentNullException(nameof(adapter));
        _isListedForDismissal = isListedForDismissal ?? (_ => false);
    }

    public bool HasActiveApply => _activeApplyHandle is not null;

    /// <summary>
    /// Reloads both lists from the adapter and repairs the target and selection against them.
    /// </summary>
    public void Refresh()
    {
        _library = _adapter.Library();
        _properties = _adapter.OwnedProperties();
        // Clearing the key forces a fresh InspectTarget on the next projection, even for the same
        // target.
        _targetInspectionCode = null;
        // Both branches pick the first property: when there is no target, or when the current one
        // is no longer owned. Example: target "barn" with owned list [motel] becomes "motel"; with
        // an empty list the target stays as it was.
        if (_targetPropertyCode.Length == 0 && _properties.Count > 0)
            _targetPropertyCode = _properties[0].Code;
        else if (_properties.All(property => !string.Equals(property.Code, _targetPropertyCode, StringComparison.Ordinal))
                 && _properties.Count > 0)
            _targetPropertyCode = _properties[0].Code;
        // A selection that is in neither list is dropped, which also hides its detail and
        // readiness.
        if (!string.IsNullOrWhiteSpace(_selectedLayoutId) && FindRow(_selectedLayoutId) is null)
            _selectedLayoutId = null;
    }

    /// <summary>
    /// The id is stored even when no row matches; the target follows the row's property code only
    /// when it has one, so community rows with an empty code leave it unchanged.
    /// </summary>
    public void Select(string layoutId)
    {
        if (string.IsNullOrWhiteSpace(layoutId))
            return;
        _selectedLayoutId = layoutId;
        var row = _library.Mine.Concat(_library.Community)
            .FirstOrDefault(candidate => string.Equals(candidate.Id, layoutId, StringComparison.Ordinal));
        // The code is not checked against owned properties. In the stub, selecting "cap-1" sets
        // target "guest-house", which is not owned and is replaced by the first property on the
        // next Refresh.
        if (row is not null && !string.IsNullOrEmpty(row.PropertyCode))
            _targetPropertyCode = row.PropertyCode;
    }

    public void SetTarget(string propertyCode)
    {
        // Unlike Select, a code that is not in the current owned list is ignored; before the first
        // Refresh that list is empty, so every call is ignored.
        if (_properties.Any(property => property.Code == propertyCode))
            _targetPropertyCode = propertyCode;
    }

    /// <summary>
    /// Reads the adapter through the detail and readiness projections, so each call can reach
    /// Detail and, after a target change or Refresh, InspectTarget.
    /// </summary>
    public LayoutsScreenViewModel Project()
    {
        var detail = ProjectSelectedDetail();
        var readiness = ProjectIndicativeReadiness(detail);
        return new LayoutsScreenViewModel(
            "mine",
            Mine: _library.Mine.Select(ToRow).ToArray(),
            Community: _library.Community.Select(ToRow).ToArray(),
            SyncState: _library.SyncState,
            OwnedProperties: _properties.Select(ToProperty).ToArray(),
            TargetPropertyCode: _targetPropertyCode,
            SelectedLayoutId: _selectedLayoutId,
            SelectedLayoutDetail: detail,
            IndicativeReadiness: readiness)
        {
            ActiveApply = _activeApply,
            PendingConfirm = _pendingConfirm,
            ApplyError = _applyError,
            ApplyInstruction = _applyInstruction,
            LayoutMutation = _layoutMutation,
            CaptureStatus = _captureStatus,
            CaptureMessage = _captureMessage
        };
    }

    /// <summary>
    /// Checks run in a fixed order: an empty id or a mutation already working is ignored with no
    /// state change, then the name is validated, then a running apply of the same layout is
    /// refused.
    /// </summary>
    public void Rename(string layoutId, string requestedName)
    {
        if (string.IsNullOrWhiteSpace(layoutId))
            return;
        if (HasWorkingMutation())
            return;
        // Trimming happens before both length checks; "  Grow  " is sent as "Grow", and the 80
        // limit counts UTF-16 characters after trimming.
        var normalized = (requestedName ?? string.Empty).Trim();
        if (normalized.Length == 0)
        {
            _layoutMutation = InvalidName(layoutId, "Name can't be empty.");
            return;
        }
        if (normalized.Length > 80)
        {
            _layoutMutation = InvalidName(layoutId, "Name can't be longer than 80 characters.");
            return;
        }
        if (IsSameLayoutApplyActive(layoutId))
        {
            _layoutMutation = Busy(layoutId, "rename");
            return;
        }
        // Working must be set before the adapter call, because a synchronous callback replaces it;
        // set afterwards it would overwrite the completion result.
        _layoutMutation = Working("rename", layoutId, "Renaming layout...");
        _adapter.Rename(layoutId, normalized,
            completion => HandleMutationCompletion("rename", completion));
    }

    /// <summary>
    /// Same guards as Rename except name validation; an apply of a different layout does not block
    /// deletion.
    /// </summary>
    public void Delete(string layoutId)
    {
        if (string.IsNullOrWhiteSpace(layoutId))
            return;
        if (HasWorkingMutation())
            return;
        if (IsSameLayoutApplyActive(layoutId))
        {
            _layoutMutation = Busy(layoutId, "delete");
            return;
        }
        _layoutMutation = Working("delete", layoutId, "Deleting layout...");
        _adapter.Delete(layoutId,
            completion => HandleMutationCompletion("delete", completion));
    }

    /// <summary>
    /// Records any capture error in the apply error fields, not the capture status, and refreshes
    /// on success so the captured row appears.
    /// </summary>
    public LayoutCaptureResult Capture(string propertyCode)
    {
        var result = _adapter.Capture(propertyCode);
        _applyError = result.Error;
        _applyInstruction = result.Error is null ? null : "Choose an owned property and try again.";
        if (result.Succeeded)
            Refresh();
        return result;
    }

    // Applies a capture completion to the screen state.
    public void ReportCaptureResult(LayoutCaptureResult result)
    {
        // Saving is checked first, so a result that is still saving shows the saving message
        // whatever its other fields hold.
        if (result.Saving)
        {
            _captureStatus = "saving";
            _captureMessage = "Saving your game to capture…";
        }
        else if (result.Succeeded)
        {
            _captureStatus = "idle";
            _captureMessage = null;
            Refresh();
        }
        else
        {
            _captureStatus = "error";
            // Codes without a mapping are shown raw; a null error leaves the message null.
            _captureMessage = result.Error switch
            {
                "CAPTURE_SAVE_FAILED" => "Couldn’t save the game to capture — are you the host?",
                "CAPTURE_SAVE_TIMEOUT" => "Saving timed out — try again.",
                "CAPTURE_EMPTY" => "Place something first.",
                "CAPTURE_APPLY_ACTIVE" or "CAPTURE_ALREADY_PENDING" => "Finish the current layout action first.",
                _ => result.Error,
            };
        }
    }

    /// <summary>
    /// Every branch goes through RememberPreflight, so each call replaces or removes the pending
    /// confirmation and overwrites the error text.
    /// </summary>
    public LayoutPreflightResult Preflight()
    {
        if (string.IsNullOrWhiteSpace(_selectedLayoutId))
        {
            // Reports an empty layout id because nothing is selected.
            var missing = new LayoutPreflightResult(
                "", _targetPropertyCode, null, 0, 0, 0, 0,
                "LAYOUT_REQUIRED", "Choose a layout first.");
            return RememberPreflight(missing);
        }
        // Community rows are refused without asking the adapter; a selection missing from the
        // library falls through to the adapter.
        if (FindRow(_selectedLayoutId!)?.Source == LayoutSource.Community)
        {
            var community = new LayoutPreflightResult(
                _selectedLayoutId!, _targetPropertyCode, null, 0, 0, 0, 0,
                "COMMUNITY_STUDIO_REQUIRED", "Open this in the Studio to save it to your library, then apply it from My Layouts.");
            return RememberPreflight(community);
        }
        var result = _adapter.Preflight(_selectedLayoutId!, _targetPropertyCode);
        return RememberPreflight(result);
    }

    /// <summary>
    /// The apply runs from the confirmed layout and target, not from the current selection, so
    /// changing selection after preflight does not change what is applied. A mismatched token
    /// leaves any pending confirmation in place and returns a handle with an empty id.
    /// </summary>
    public LayoutApplyHandle Confirm(string token)
    {
        if (_pendingConfirm is null || !string.Equals(_pendingConfirm.Token, token, StringComparison.Ordinal))
        {
            _applyError = "CONFIRMATION_STALE";
            _applyInstruction = "Live facts changed. Re-check the property and try again.";
            return new LayoutApplyHandle("", _selectedLayoutId ?? "", _targetPropertyCode, null, null);
        }
        // Consume the confirmation BEFORE Apply, so the same token can never start a second apply.
        var confirmed = _pendingConfirm!;
        _pendingConfirm = null;

        var handle = _adapter.Apply(confirmed.LayoutId, confirmed.TargetPropertyCode);
        // An apply error clears any previous active apply, so polling stops and the screen shows
        // the error instead.
        if (handle.Error is not null)
        {
            _applyError = handle.Error;
            _applyInstruction = handle.Instruction;
            _activeApplyHandle = null;
            _activeApply = null;
            return handle;
        }
        _activeApplyHandle = handle;
        // Polls once at once so the screen has a phase before the first TickApply.
        var progress = _adapter.Progress(handle);
        _activeApply = ProjectProgress(progress);
        // A stopped execution is never polled again; the projected phase stays on screen.
        if (progress.ExecutionStopped)
            _activeApplyHandle = null;
        // The instruction is only replaced for these two phases; otherwise it keeps the value
        // RememberPreflight set.
        if (_activeApply.Phase == "not_started")
            _applyInstruction = "This apply did not start. Re-check the property and try again.";
        if (_activeApply.Phase == "recovery_required")
            _applyInstruction = progress.ExecutionStopped
                ? StoppedInstruction(handle.Id)
                : "The outcome could not be confirmed. Retry cleanup or export diagnostics.";
        return handle;
    }

    /// <summary>
    /// Without a handle it returns an idle placeholder and leaves _activeApply as it was.
    /// </summary>
    public LayoutApplyProgress TickApply()
    {
        if (_activeApplyHandle is null)
            return new LayoutApplyProgress("", _targetPropertyCode, "idle", 0, 0, 0, 0, null);
        var handle = _activeApplyHandle;
        var progress = _adapter.Progress(handle);
        _activeApply = ProjectProgress(progress);
        // recovery_required is not terminal here, so the handle stays for RetryRecovery unless
        // execution stopped.
        if (progress.ExecutionStopped
            || _activeApply.Phase is "succeeded"
                or "rolled_back" or "cancelled")
            _activeApplyHandle = null;
        if (progress.ExecutionStopped)
            _applyInstruction = StoppedInstruction(handle.Id);
        return progress;
    }

    /// <summary>
    /// With no handle it falls back to TickApply's idle result. Terminal phases are not checked
    /// here; the next TickApply clears the handle for those.
    /// </summary>
    public LayoutApplyProgress RetryRecovery()
    {
        if (_activeApplyHandle is null)
            return TickApply();
        var handle = _activeApplyHandle;
        var progress = _adapter.RetryRecovery(handle);
        _activeApply = ProjectProgress(progress);
        if (progress.ExecutionStopped)
        {
            _activeApplyHandle = null;
            _applyInstruction = StoppedInstruction(handle.Id);
        }
        return progress;
    }

    // Cancel is only honored before placement starts; mid-placement cancellation must not look like it worked.
    public void CancelApply()
    {
        // Returns with no change while the apply is in a blocking phase; otherwise it only clears
        // the pending confirmation and messages and leaves the active handle and projection alone.
        if (_activeApply is not null
            && _activeApply.Phase is "placing" or "rolling_back" or "saving"
                or "recovery_required" or "waiting")
            return;
        _pendingConfirm = null;
        _applyError = null;
        _applyInstruction = null;
    }

    /// <summary>
    /// The delegate picks between reviewing a retained journal and reloading the save.
    /// </summary>
    private string StoppedInstruction(string jobId) =>
        _isListedForDismissal(jobId)
            ? "Apply stopped. Review the retained journal in layout recovery."
            : "Apply stopped. Reload this save so recovery can finish. Layout changes on this property stay blocked until then.";

    /// <summary>
    /// Overwrites error and instruction every time; a failed preflight drops any earlier
    /// confirmation, so its token then fails Confirm as stale.
    /// </summary>
    private LayoutPreflightResult RememberPreflight(LayoutPreflightResult result)
    {
        _applyError = result.Error;
        _applyInstruction = result.Instruction;
        _pendingConfirm = result.Succeeded
            ? new LayoutPendingConfirmViewModel(
                result.Token!, result.LayoutId, result.TargetPropertyCode, result.ObjectCount,
                result.AuthoritativeDebitCents, result.BalanceCents, result.BalanceAfterCents)
            : null;
        return result;
    }

    // Diagnostic summary of the coordinator's current apply projection as hand-built JSON.
    public string DescribeApplyDiagnostic()
    {
        // Reads the last projection, so it still reports a phase after polling has stopped.
        var apply = _activeApply;
        if (apply is null)
            return "{\"active\":false}";
        // String fields go through JsonQuote, and numbers are appended unquoted.
        return "{\"active\":true"
            + ",\"phase\":" + JsonQuote(apply.Phase)
            + ",\"failureReason\":" + JsonQuote(apply.FailureReason)
            + ",\"layoutId\":" + JsonQuote(apply.LayoutId)
            + ",\"targetPropertyCode\":" + JsonQuote(apply.TargetPropertyCode)
            + ",\"placed\":" + apply.Placed
            + ",\"total\":" + apply.Total
            + ",\"debitCents\":" + apply.AuthoritativeDebitCents
            + ",\"balanceAfterCents\":" + apply.BalanceAfterCents
            + "}";
    }

    /// <summary>
    /// Null becomes the bare literal null, not a quoted string.
    /// </summary>
    private static string JsonQuote(string? value)
    {
        if (value is null) return "null";
        var builder = new System.Text.StringBuilder(value.Length + 2);
        builder.Append('"');
        foreach (var character in value)
        {
            switch (character)
            {
                case '"': builder.Append("\\\""); break;
                case '\\': builder.Append("\\\\"); break;
                case '\n': builder.Append("\\n"); break;
                case '\r': builder.Append("\\r"); break;
                case '\t': builder.Append("\\t"); break;
                default:
                    if (character < ' ')
                        builder.Append("\\u").Append(((int)character).ToString("x4"));
                    else
                        builder.Append(character);
                    break;
            }
        }
        builder.Append('"');
        return builder.ToString();
    }

    private static LayoutActiveApplyViewModel ProjectProgress(LayoutApplyProgress progress) =>
        new(progress.LayoutId, progress.TargetPropertyCode, progress.Phase,
            progress.Placed, progress.Total, progress.AuthoritativeDebitCents,
            progress.BalanceAfterCents, progress.FailureReason);

    /// <summary>
    /// Detail is fetched from the adapter on every projection and is not cached.
    /// </summary>
    private LayoutDetailViewModel? ProjectSelectedDetail()
    {
        if (string.IsNullOrWhiteSpace(_selectedLayoutId))
            return null;
        // Any listed layout can be viewed; preflight refuses community layouts.
        var row = _library.Mine.Concat(_library.Community)
            .FirstOrDefault(candidate => string.Equals(candidate.Id, _selectedLayoutId, StringComparison.Ordinal));
        if (row is null)
            return null;
        var detail = _adapter.Detail(row.Id);
        return new LayoutDetailViewModel(
            detail.GrowingCount, detail.ChemistryCount, detail.StorageCount, detail.LogisticsCount,
            detail.TotalObjectCount, detail.EstCostCents, detail.Revision);
    }

    /// <summary>
    /// Checks run in order host, clear, funds, so only the first failing one is reported. Example:
    /// balance 1_200_000 with estimate 430_000 gives Ready; balance 400_000 gives NeedMore with
    /// 30_000 short.
    /// </summary>
    private LayoutReadinessViewModel? ProjectIndicativeReadiness(LayoutDetailViewModel? detail)
    {
        if (detail is null)
            return null;
        if (string.IsNullOrEmpty(_targetPropertyCode))
            return null;
        // The target facts are read once per selected target. Confirm takes the authoritative
        // preflight path regardless.
        if (!string.Equals(_targetInspectionCode, _targetPropertyCode, StringComparison.Ordinal))
        {
            _targetInspection = _adapter.InspectTarget(_targetPropertyCode);
            _targetInspectionCode = _targetPropertyCode;
        }
        var owned = _targetInspection;
        // A null inspection yields no readiness rather than a failure state.
        if (owned is null)
            return null;
        if (!owned.IsOwnedHost)
            return new LayoutReadinessViewModel("NotHost", 0);
        if (!owned.IsClear)
            return new LayoutReadinessViewModel("PropertyNotEmpty", 0);
        if (owned.BalanceCents < detail.EstCostCents)
            return new LayoutReadinessViewModel("NeedMore", detail.EstCostCents - owned.BalanceCents);
        return new LayoutReadinessViewModel("Ready", 0);
    }

    /// <summary>
    /// The source enum name is lowercased, for example Community becomes "community".
    /// </summary>
    private static LayoutRowViewModel ToRow(LayoutRow row) => new(
        Id: row.Id, Name: row.Name, Source: row.Source.ToString().ToLowerInvariant(),
        Summary: row.Summary, EstCostCents: row.EstCostCents, PropertyCode: row.PropertyCode,
        IsCloudBacked: row.IsCloudBacked);

    private static OwnedPropertyViewModel ToProperty(OwnedProperty property) => new(
        Code: property.Code, Name: property.Name, IsOwnedHost: property.IsOwnedHost,
        IsClear: property.IsClear, BalanceCents: property.BalanceCents);

    /// <summary>
    /// Searches "mine" before community, so a shared id resolves to the "mine" row.
    /// </summary>
    private LayoutRow? FindRow(string layoutId) =>
        string.IsNullOrWhiteSpace(layoutId)
            ? null
            : _library.Mine.Concat(_library.Community)
                .FirstOrDefault(row => string.Equals(row.Id, layoutId, StringComparison.Ordinal));

    /// <summary>
    /// Only "working" blocks new mutations; an error or completed state lets the next one start.
    /// </summary>
    private bool HasWorkingMutation() =>
        string.Equals(_layoutMutation?.Status, "working", StringComparison.Ordinal);

    /// <summary>
    /// Only an apply of the same layout counts as busy.
    /// </summary>
    private bool IsSameLayoutApplyActive(string layoutId) =>
        _activeApplyHandle is not null
        && string.Equals(_activeApplyHandle.LayoutId, layoutId, StringComparison.Ordinal);

    /// <summary>
    /// Plain success refreshes and clears the mutation state. AlreadyAbsent, even when Succeeded is
    /// also set, refreshes and reports a completed "already removed" state. Every other result maps
    /// the outcome to an error.
    /// </summary>
    private void HandleMutationCompletion(
        string operation,
        LayoutLibraryMutationCompletion completion)
    {
        if (completion.Succeeded && !completion.AlreadyAbsent)
        {
            Refresh();
            _layoutMutation = null;
            return;
        }

        if (completion.AlreadyAbsent)
        {
            Refresh();
            _layoutMutation = new LayoutMutationViewModel(operation, completion.LayoutId,
                "completed", completion.Code, "already removed", null,
                completion.LocalOnly, true);
            return;
        }

        // Retryable always shows LAYOUT_SYNC_OFFLINE, whatever code came back. NotFound only has
        // its own branch for rename; a delete NotFound takes the default branch with the raw code.
        _layoutMutation = completion.Outcome switch
        {
            LayoutSyncOutcome.Retryable => new LayoutMutationViewModel(
                operation, completion.LayoutId, "error", "LAYOUT_SYNC_OFFLINE",
                $"Couldn't {operation} this layout.", "try again when online",
                completion.LocalOnly, false),
            LayoutSyncOutcome.Rejected => new LayoutMutationViewModel(
                operation, completion.LayoutId, "error", PolicyCodeForRejected(completion.Code),
                MessageForRejected(completion.Code), InstructionForRejected(completion.Code),
                completion.LocalOnly, false),
            LayoutSyncOutcome.ReauthRequired => new LayoutMutationViewModel(
                operation, completion.LayoutId, "error", "LAYOUT_NOT_PAIRED",
                "Pair the phone tile, then try again.",
                "Pair the phone tile, then try again.", completion.LocalOnly, false),
            LayoutSyncOutcome.NotFound when string.Equals(operation, "rename", StringComparison.Ordinal)
                => RenameNotFound(completion),
            LayoutSyncOutcome.OwnerNotEstablished => new LayoutMutationViewModel(
                operation, completion.LayoutId, "error", "OWNER_NOT_ESTABLISHED",
                "This layout isn't ready to sync yet.",
                "Sync the current save once, then try again.", completion.LocalOnly, false),
            _ => new LayoutMutationViewModel(
                operation, completion.LayoutId, "error", completion.Code,
                $"Couldn't {operation} this layout.", "Try that change again.",
                completion.LocalOnly, false),
        };
    }

    private static LayoutMutationViewModel Working(
        string operation,
        string layoutId,
        string message) => new(
        operation, layoutId, "working", null, message, null, false, false);

    private static LayoutMutationViewModel InvalidName(string layoutId, string message) => new(
        "rename", layoutId, "error", "INVALID_NAME", message,
        "Trim the name and try again.", false, false);

    private static LayoutMutationViewModel Busy(string layoutId, string operation) => new(
        operation, layoutId, "error", "LAYOUT_MUTATION_BUSY",
        "Finish the current layout apply first.",
        "Finish the current layout apply first.", false, false);

    /// <summary>
    /// The refresh also clears the selection when the missing layout was selected.
    /// </summary>
    private LayoutMutationViewModel RenameNotFound(LayoutLibraryMutationCompletion completion)
    {
        // A concurrent deletion is terminal and must leave no stale editable row.
        Refresh();
        return new LayoutMutationViewModel(
            "rename", completion.LayoutId, "error", "LAYOUT_NOT_FOUND",
            "This layout is no longer available online.", "Refresh the library.",
            completion.LocalOnly, false);
    }

    /// <summary>
    /// Only UNPAIRED is renamed; every other rejection code is shown unchanged.
    /// </summary>
    private static string PolicyCodeForRejected(string code) =>
        string.Equals(code, "UNPAIRED", StringComparison.Ordinal)
            ? "LAYOUT_NOT_PAIRED"
            : code;

    private static string MessageForRejected(string code) =>
        string.Equals(code, "UNPAIRED", StringComparison.Ordinal)
            ? "Pair the phone tile, then try again."
            : "Couldn't save that layout change.";

    /// <summary>
    /// INVALID_NAME and UNPAIRED get their own instruction; any other code gets the generic retry
    /// text.
    /// </summary>
    private static string InstructionForRejected(string code) =>
        string.Equals(code, "INVALID_NAME", StringComparison.Ordinal)
            ? "Update the name and try again."
            : string.Equals(code, "UNPAIRED", StringComparison.Ordinal)
                ? "Pair the phone tile, then try again."
                : "Try that change again.";
}
