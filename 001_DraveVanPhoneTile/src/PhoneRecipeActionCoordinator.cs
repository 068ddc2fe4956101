/*
 * Handles the two recipe actions on the phone: saving a discovered recipe locally and then sending
 * it, or sending an already saved recipe. Each action is checked first against the current save
 * generation. A send writes a command through the environment and records its request id.
 * ApplyCommandResult later matches a reported result to that id and turns its status into a final
 * outcome. SetSaveGeneration must be called with a non-null generation before any action is
 * accepted, and changing the generation discards all pending requests and the local-save memory.
 */
namespace DraveVan.PhoneTile;

internal sealed class PhoneRecipeActionCoordinator
{
    private static readonly string LocalSaveFailedMessage = "Couldn't save here - Try again";
    private readonly PhoneRecipeActionEnvironment _environment;
    /// <summary>
    /// Null until SetSaveGeneration is called; while null, IsCurrent rejects every action.
    /// </summary>
    private string? _saveGeneration;
    /// <summary>
    /// Maps each written command's request id to its recipe id. An entry is added only after
    /// WriteCommand succeeds and is removed when its result is applied.
    /// </summary>
    private readonly Dictionary<string, string> _pendingByRequestId = new(
        StringComparer.Ordinal);
    /// <summary>
    /// Recipe ids already saved locally in this generation, so a repeated SaveDiscovered skips the
    /// local save and only sends again.
    /// </summary>
    private readonly HashSet<string> _savedLocally = new(StringComparer.Ordinal);

    internal PhoneRecipeActionCoordinator(PhoneRecipeActionEnvironment environment)
    {
        _environment = environment ?? throw new ArgumentNullException(nameof(environment));
    }

    /// <summary>
    /// A recipe appears once for each outstanding request, so it can be listed more than once.
    /// </summary>
    internal IReadOnlyCollection<string> PendingRecipeIds => _pendingByRequestId.Values;

    internal void SetSaveGeneration(string? generation)
    {
        // Setting the same generation again keeps pending requests. A new one clears them, so late
        // results from the old save no longer match any request id and yield null.
        if (string.Equals(_saveGeneration, generation, StringComparison.Ordinal))
            return;
        _saveGeneration = generation;
        _pendingByRequestId.Clear();
        _savedLocally.Clear();
    }

    internal PhoneRecipeActionOutcome? SaveDiscovered(string recipeId, string generation)
    {
        if (!IsCurrent(recipeId, generation))
            return null;
        LocalMix? mix = _environment.FindDiscovered(recipeId);
        if (mix is null || RecipeCardPresentation.HasInvalidSteps(mix))
            return null;
        bool saveFailed;
        try
        {
            // Add returns false for a recipe saved earlier, which short-circuits SaveLocally and
            // leaves saveFailed false. The save is attempted only on the first call for that
            // recipe.
            saveFailed = _savedLocally.Add(recipeId) && !_environment.SaveLocally(mix);
        }
        catch
        {
            saveFailed = true;
        }
        if (saveFailed)
        {
            // Undoes the Add so a later call retries the local save. No command is sent, and both
            // flags in the outcome are false.
            _savedLocally.Remove(recipeId);
            return new PhoneRecipeActionOutcome(
                recipeId,
                LocalSaveFailedMessage,
                false,
                false,
                RecipePhoneDeliveryState.None);
        }
        return Send(recipeId, mix);
    }

    internal PhoneRecipeActionOutcome? SendSaved(string recipeId, string generation)
    {
        if (!IsCurrent(recipeId, generation))
            return null;
        LocalMix? mix = _environment.FindSaved(recipeId);
        if (mix is null || RecipeCardPresentation.HasInvalidSteps(mix))
            return null;
        return Send(recipeId, mix);
    }

    internal PhoneRecipeActionOutcome? ApplyCommandResult(
        string? requestId,
        string status)
    {
        // An unknown or already applied request id gives null, so a duplicate result is applied
        // only once.
        if (requestId is null ||
            !_pendingByRequestId.TryGetValue(requestId, out string? recipeId))
            return null;
        _pendingByRequestId.Remove(requestId);
        // Statuses are matched without regard to case, and any status that isn't recognised
        // becomes Unavailable. For example, "SENT" maps to Sent and "timeout" maps to Unavailable.
        RecipePhoneDeliveryState delivery = status switch
        {
            _ when string.Equals(
                status,
                "sent",
                StringComparison.OrdinalIgnoreCase) => RecipePhoneDeliveryState.Sent,
            _ when string.Equals(
                status,
                "alreadySent",
                StringComparison.OrdinalIgnoreCase) => RecipePhoneDeliveryState.AlreadySent,
            _ when string.Equals(
                status,
                "unauthorized",
                StringComparison.OrdinalIgnoreCase) => RecipePhoneDeliveryState.Unauthorized,
            _ => RecipePhoneDeliveryState.Unavailable
        };
        return new PhoneRecipeActionOutcome(
            recipeId!,
            RecipeCardPresentation.FormatSaveStatus(saved: true, delivery),
            delivery is RecipePhoneDeliveryState.Sent or
                RecipePhoneDeliveryState.AlreadySent,
            true,
            delivery);
    }

    private PhoneRecipeActionOutcome Send(string recipeId, LocalMix mix)
    {
        try
        {
            string saveFingerprint =
                _environment.SaveFingerprint();
            // A save fingerprint in any format other than V2 is refused before a request id is
            // created.
            if (!DraveVan.BridgeMod.SaveGenerationIdentity
                .IsV2Fingerprint(saveFingerprint))
                return Rejected(recipeId, RecipePhoneDeliveryState.Unavailable);
            if (_environment.CommandBusy())
                return Rejected(recipeId, RecipePhoneDeliveryState.Busy);
            string requestId = _environment.NewRequestId();
            object command = ScopedSaveTrackCommand.Create(
                saveFingerprint,
                mix,
                requestId,
                _environment.Now());
            if (!_environment.WriteCommand(command))
            {
                // Busyness is checked again after a failed write to tell a bus that became busy
                // apart from a plain write failure.
                return Rejected(recipeId, _environment.CommandBusy()
                    ? RecipePhoneDeliveryState.Busy
                    : RecipePhoneDeliveryState.CommandWriteFailed);
            }
            _pendingByRequestId[requestId] = recipeId;
            return new PhoneRecipeActionOutcome(
                recipeId,
                RecipeCardPresentation.FormatSaveStatus(
                    saved: true,
                    RecipePhoneDeliveryState.Pending),
                true,
                true,
                RecipePhoneDeliveryState.Pending);
        }
        catch
        {
            // Any exception from the environment or from building the command becomes Unavailable,
            // and nothing is left pending.
            return Rejected(recipeId, RecipePhoneDeliveryState.Unavailable);
        }
    }

    private bool IsCurrent(string recipeId, string generation) =>
        !string.IsNullOrWhiteSpace(recipeId) &&
        _saveGeneration is not null &&
        string.Equals(generation, _saveGeneration, StringComparison.Ordinal);

    /// <summary>
    /// Rejections still report saved as true in the status text. Only the third argument is false.
    /// </summary>
    private static PhoneRecipeActionOutcome Rejected(
        string recipeId,
        RecipePhoneDeliveryState delivery) =>
        new(recipeId, RecipeCardPresentation.FormatSaveStatus(true, delivery), false, true, delivery);
}
