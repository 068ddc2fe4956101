/*
 * Reads a one-shot command file that another process drops in the game's LocalLow data folder,
 * checks it strictly, and returns either the parsed command or an unlink signal. TakeUnlink and
 * TakeCommand both read the same path. TakeUnlink leaves a fully valid saveMix file in place so a
 * later TakeCommand can consume it, and tries to delete every other file it finds. Parsing runs in
 * two stages: TryParseCommand checks the JSON shape and the exact field set for the command kind,
 * then IsSupported checks every value. Read or parse failures are logged through the throttled
 * warning and reported as no command.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using DraveVan.BridgeContracts;
namespace DraveVan.BridgeMod;

internal sealed class BridgeCommandReader
{
    /// <summary>
    /// Files larger than 8192 bytes are discarded without being read; a file of exactly 8192 bytes
    /// is still accepted.
    /// </summary>
    private const long MaxCommandBytes = 8 * 1024;
    private static readonly Regex IsoTimestampPattern = new(
        @"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}(?:\.\d{1,9})?(?:Z|[+-]\d{2}:\d{2})$",
        RegexOptions.CultureInvariant);
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };
    private readonly MelonBridgeLogger _logger;
    private readonly string _path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        "AppData",
        "LocalLow",
        "TVGS",
        "Schedule I",
        "DraveVan",
        "bridge-command.json");

    public BridgeCommandReader(MelonBridgeLogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Returns the checked command or null. Once the file exists, it tries to delete it whatever
    /// the content was, including oversize, unreadable or rejected content. Delete errors are
    /// swallowed, so a file that cannot be deleted is read again on the next call.
    /// </summary>
    public BridgeCommand? TakeCommand()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return null;
            }

            BridgeCommand? parsed = null;
            try
            {
                // Invalid JSON makes JsonDocument.Parse throw, which lands in the catch below and
                // is logged as unreadable.
                long length = new FileInfo(_path).Length;
                if (length > MaxCommandBytes)
                {
                    _logger.WarningThrottled("Bridge command file exceeded the safety limit; discarding.", null);
                }
                else if (!TryParseCommand(File.ReadAllText(_path), out parsed))
                {
                    parsed = null;
                }
            }
            catch (Exception exception)
            {
                _logger.WarningThrottled("Bridge command file was unreadable; discarding.", exception);
            }

            try
            {
                File.Delete(_path);
            }
            catch
            {
            }

            return parsed;
        }
        catch (Exception exception)
        {
            _logger.WarningThrottled("Bridge command check failed.", exception);
            return null;
        }
    }

    /// <summary>
    /// Returns true only for a valid unlink command. A valid saveMix file is left on disk and false
    /// is returned. Anything else, including a valid syncNow or unreadable content, is deleted and
    /// gives false.
    /// </summary>
    public bool TakeUnlink()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return false;
            }

            string? command = null;
            BridgeCommand? parsed = null;
            try
            {
                long length = new FileInfo(_path).Length;
                if (length <= MaxCommandBytes && TryParseCommand(File.ReadAllText(_path), out parsed))
                {
                    command = parsed?.Command;
                }
            }
            catch (Exception exception)
            {
                _logger.WarningThrottled("Bridge command file was unreadable; discarding.", exception);
            }

            if (IsSupported(parsed)
                && string.Equals(command, "saveMix", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            try
            {
                File.Delete(_path);
            }
            catch
            {
            }

            return string.Equals(command, "unlink", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception)
        {
            _logger.WarningThrottled("Bridge unlink command check failed.", exception);
            return false;
        }
    }

    /// <summary>
    /// Command names compare case-insensitively here. unlink needs nothing beyond its name, while
    /// syncNow and saveMix both need a v2 save fingerprint. syncNow must be version 1 with a
    /// 32-character id, a UTC timestamp and no mix. saveMix needs a request id and a mix of one to
    /// MaxChainSteps ingredients. The mix source must be exactly inGameTile, and the mix needs one
    /// step per ingredient.
    /// </summary>
    private static bool IsSupported(BridgeCommand? command)
    {
        if (command is null || string.IsNullOrWhiteSpace(command.Command))
        {
            return false;
        }

        if (string.Equals(command.Command, "unlink", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!SaveGenerationIdentity.IsV2Fingerprint(command.SaveFingerprint))
        {
            return false;
        }

        if (string.Equals(command.Command, "syncNow", StringComparison.OrdinalIgnoreCase))
        {
            return command.Version == 1
                && IsSafeSyncRequestId(command.RequestId)
                && IsUtcIsoTimestamp(command.RequestedAt)
                && command.Mix is null;
        }

        if (!string.Equals(command.Command, "saveMix", StringComparison.OrdinalIgnoreCase)
            || !IsSafeRequestId(command.RequestId)
            || command.Mix is null)
        {
            return false;
        }

        BridgePendingMix mix = command.Mix;
        if (!IsBoundedString(mix.ProductId)
            || mix.IngredientIds is null
            || mix.IngredientIds.Count == 0
            || mix.IngredientIds.Count > PendingMixLimits.MaxChainSteps
            || mix.IngredientIds.Any(id => !IsBoundedString(id))
            || mix.Name is not null && mix.Name.Length > PendingMixLimits.MaxStringLength
            || !IsIsoTimestamp(mix.CapturedAt)
            || !string.Equals(mix.Source, "inGameTile", StringComparison.Ordinal)
            || mix.Steps is null
            || mix.Steps.Count != mix.IngredientIds.Count)
        {
            return false;
        }

        // Each step must name the same ingredient as the ingredient list at its index, compared
        // case-insensitively. It also needs a bounded output product and at most MaxEffectsPerStep
        // bounded effects; an empty effect list is allowed.
        for (var index = 0; index < mix.Steps.Count; index++)
        {
            BridgePendingMixStep? step = mix.Steps[index];
            if (step is null
                || !IsBoundedString(step.IngredientId)
                || !string.Equals(step.IngredientId, mix.IngredientIds[index], StringComparison.OrdinalIgnoreCase)
                || !IsBoundedString(step.OutputProductId)
                || step.OutputEffects is null
                || step.OutputEffects.Count > PendingMixLimits.MaxEffectsPerStep
                || step.OutputEffects.Any(effect => !IsBoundedString(effect)))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The root must be an object whose command property is a string, and the lowercased command
    /// picks the only property set allowed. Only after that is the text deserialized and
    /// value-checked.
    /// </summary>
    private static bool TryParseCommand(string json, out BridgeCommand? command)
    {
        command = null;
        using JsonDocument document = JsonDocument.Parse(json);
        JsonElement root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("command", out JsonElement commandElement)
            || commandElement.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        // Command values match in any case, but the property names in each set are compared
        // case-sensitively. For example, a key spelled Command or SaveFingerprint is rejected.
        var expected = commandElement.GetString()?.ToLowerInvariant() switch
        {
            "unlink" => new[] { "command" },
            "syncnow" => new[] { "command", "version", "saveFingerprint", "requestId", "requestedAt" },
            "savemix" => new[] { "command", "saveFingerprint", "requestId", "mix" },
            _ => Array.Empty<string>(),
        };
        if (expected.Length == 0 || !HasExactFields(root, expected))
        {
            return false;
        }

        command = JsonSerializer.Deserialize<BridgeCommand>(json, JsonOptions);
        return IsSupported(command);
    }

    private static bool HasExactFields(
        JsonElement root,
        IReadOnlyCollection<string> expected)
    {
        // Each property name must remove one remaining entry, so an unexpected or repeated name
        // fails at once. Any entry left over means a required field is missing. Example: for
        // unlink, {command} passes and {command, mix} fails.
        var remaining = new HashSet<string>(expected, StringComparer.Ordinal);
        foreach (JsonProperty property in root.EnumerateObject())
        {
            if (!remaining.Remove(property.Name))
            {
                return false;
            }
        }

        return remaining.Count == 0;
    }

    /// <summary>
    /// saveMix request ids are 1 to 64 characters of letters, digits, hyphen or underscore;
    /// char.IsLetterOrDigit also admits non-ASCII letters and digits.
    /// </summary>
    private static bool IsSafeRequestId(string? requestId)
    {
        if (string.IsNullOrWhiteSpace(requestId) || requestId.Length > 64)
        {
            return false;
        }

        foreach (var character in requestId)
        {
            if (!char.IsLetterOrDigit(character)
                && character != '-'
                && character != '_')
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// syncNow ids are stricter: exactly 32 letters or digits, with no hyphen or underscore.
    /// </summary>
    private static bool IsSafeSyncRequestId(string? requestId)
    {
        if (requestId is null || requestId.Length != 32)
        {
            return false;
        }

        foreach (var character in requestId)
        {
            if (!char.IsLetterOrDigit(character))
            {
                return false;
            }
        }

        return true;
    }

    private static bool IsBoundedString(string? value)
    {
        return !string.IsNullOrWhiteSpace(value) && value.Length <= PendingMixLimits.MaxStringLength;
    }

    /// <summary>
    /// The pattern allows whole seconds, up to nine fraction digits, and either Z or a ±hh:mm
    /// offset. Matching strings therefore run from 20 characters (no fraction, Z) to 35. TryParse
    /// then rejects values the pattern allows but the calendar does not, such as month 13.
    /// </summary>
    private static bool IsIsoTimestamp(string? value)
    {
        return !string.IsNullOrWhiteSpace(value)
            && value.Length is >= 20 and <= 40
            && IsoTimestampPattern.IsMatch(value)
            && DateTimeOffset.TryParse(
                value,
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out _);
    }

    /// <summary>
    /// Only a literal Z suffix counts as UTC; the same instant written with +00:00 is rejected.
    /// </summary>
    private static bool IsUtcIsoTimestamp(string? value)
    {
        return IsIsoTimestamp(value)
            && value!.EndsWith("Z", StringComparison.Ordinal);
    }
}
