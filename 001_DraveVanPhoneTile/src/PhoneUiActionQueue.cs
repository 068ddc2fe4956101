namespace DraveVan.PhoneTile;

/// <summary>
/// A UI-owned request consumed later by the queue's owner. The optional save
/// generation lets a save change discard stale save-scoped requests without
/// accidentally admitting a request recorded for another save.
/// </summary>
internal sealed record PhoneUiQueuedAction(
    PhoneUiActionKind Kind,
    string? RecipeId,
    string? SaveGeneration)
{
    /// <summary>
    /// Set only for legacy dismissals; its layout save fingerprint must match the loaded layout save
    /// when the action runs, while SaveGeneration scopes the request to the bridge save.
    /// </summary>
    internal Layouts.Engine.LayoutLegacyDescription? LegacyDescription { get; init; }
    internal bool ConfirmationAcknowledged { get; init; }
}

/// <summary>
/// The construction and execution path for a confirmed destructive legacy action.
/// </summary>
internal static class PhoneUiLegacyDismissalAction
{
    /// <summary>
    /// Returns null unless the user acknowledged and the description is still among the visible
    /// ones, which are those of the loaded save.
    /// </summary>
    internal static PhoneUiQueuedAction? CreateConfirmed(
        Layouts.Engine.LayoutLegacyDescription displayed,
        bool acknowledged,
        string saveGeneration,
        IReadOnlyList<Layouts.Engine.LayoutLegacyDescription> visible)
    {
        if (!acknowledged
            || !visible.Contains(displayed))
            return null;
        return new PhoneUiQueuedAction(
                PhoneUiActionKind.DismissLayoutLegacy, null, saveGeneration)
            {
                LegacyDescription = displayed,
                ConfirmationAcknowledged = true,
            };
    }

    internal static bool Execute(
        PhoneUiQueuedAction action, Layouts.Engine.LayoutApplyJournalStore store,
        bool isHost, string? loadedSave, string? selectedProperty,
        Func<string, bool> activeJob)
    {
        var queued = action.LegacyDescription;
        // Rechecks at execution time because the save may have changed or the job started since
        // enqueueing; any failed check skips the confirmation.
        return action.Kind == PhoneUiActionKind.DismissLayoutLegacy
            && queued is not null
            && queued.SaveFingerprint == loadedSave
            && !activeJob(queued.JobId)
            && Layouts.Engine.LayoutLegacyDismissalConfirmation.Confirm(
                store, queued, action.ConfirmationAcknowledged,
                isHost, loadedSave, selectedProperty);
    }
}

/// <summary>
/// Bounded queue with duplicate suppression; save-scoped requests are dropped
/// when the save generation changes.
/// </summary>
internal sealed class PhoneUiActionQueue
{
    internal const int Capacity = 32;

    private readonly Queue<PhoneUiQueuedAction> _pending = new();
    private readonly HashSet<PhoneUiQueuedAction> _inFlight = new();
    private string? _saveGeneration;

    internal int Count => _pending.Count;

    internal void SetSaveGeneration(string? generation)
    {
        // Same generation keeps the queue untouched; only a real change drops save-scoped work.
        if (string.Equals(_saveGeneration, generation, System.StringComparison.Ordinal))
            return;
        _saveGeneration = generation;
        var eligible = new List<PhoneUiQueuedAction>();
        while (_pending.Count > 0)
        {
            var action = _pending.Dequeue();
            // Only requests without a save generation survive a save change; their relative order
            // is preserved.
            if (action.SaveGeneration is null)
                eligible.Add(action);
        }
        // Rebuilt from the survivors so duplicate suppression matches exactly what is still
        // pending.
        _inFlight.Clear();
        foreach (var action in eligible)
        {
            _pending.Enqueue(action);
            _inFlight.Add(action);
        }
    }

    internal bool TryEnqueue(PhoneUiQueuedAction action)
    {
        if (action is null)
            throw new ArgumentNullException(nameof(action));
        // A dismissal lacking acknowledgement, description, or save generation is refused here as
        // well as at creation.
        if (action.Kind == PhoneUiActionKind.DismissLayoutLegacy
            && (!action.ConfirmationAcknowledged
                || action.LegacyDescription is null
                || action.SaveGeneration is null))
            return false;
        // Requests for another save are refused, including when no generation is set yet.
        if (action.SaveGeneration is not null
            && !string.Equals(action.SaveGeneration, _saveGeneration,
                System.StringComparison.Ordinal))
            return false;
        // Records compare by value, so an equal request already pending is a duplicate; a full
        // queue of 32 also refuses.
        if (_pending.Count >= Capacity || !_inFlight.Add(action))
            return false;
        _pending.Enqueue(action);
        return true;
    }

    internal bool TryDequeue(out PhoneUiQueuedAction? action)
    {
        if (_pending.Count == 0)
        {
            action = null;
            return false;
        }
        action = _pending.Dequeue();
        // Removing here lets the same request be queued again once it has been taken.
        _inFlight.Remove(action);
        return true;
    }
}
