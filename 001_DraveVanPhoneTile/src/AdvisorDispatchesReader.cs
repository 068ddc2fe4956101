/*
 * Reads a JSON cache of advisor dispatches from disk, checks it strictly against the active save
 * fingerprint, and turns it into display messages for the phone tile. Read reuses its last result
 * while the fingerprint is unchanged and the refresh gate reports no refresh is needed for the
 * current file signature. ReadCurrent enforces size caps, exact field sets, version 2 and
 * per-dispatch bounds, and any single failure rejects the whole document as Malformed. Only
 * Unavailable results, which come from exceptions while reading the file, skip accepting the
 * signature, so a later call can retry the same file.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using DraveVan.BridgeMod;

namespace DraveVan.PhoneTile;

public sealed class AdvisorDispatchesReader
{
    /// <summary>
    /// Checked twice: once against the length in the file signature before reading, and again
    /// against the bytes actually read.
    /// </summary>
    public const int MaxCacheBytes = 65_536;
    public const int MaxDispatches = 20;
    public const int MaxScopeGenerationLength = 128;
    public const int MaxRevisionLength = 128;
    public const int MaxDispatchIdLength = 64;
    public const int MaxHeadlineLength = 60;
    public const int MaxBodyLength = 512;
    public const int MaxPersonaLength = 64;
    public const int MaxTimestampLength = 128;

    /// <summary>
    /// The second argument makes decoding throw on invalid UTF-8, and the parse block's catch turns
    /// that into Malformed.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    /// <summary>
    /// HasExactFields requires each of these names exactly once and no others, so an extra or
    /// missing field rejects the document.
    /// </summary>
    private static readonly HashSet<string> DocumentFields = new(StringComparer.Ordinal)
    {
        "version", "saveFingerprint", "scopeGeneration", "revision", "capturedAt", "dispatches",
    };
    private static readonly HashSet<string> DispatchFields = new(StringComparer.Ordinal)
    {
        "id", "createdAt", "headline", "body", "personaId", "voiceVersion", "triggerId",
    };

    private readonly string _path;
    private readonly Func<string, LocalFileSignature> _signatureReader;
    private readonly Func<string, byte[]> _readBytes;
    private readonly LocalFileRefreshGate _refreshGate;
    /// <summary>
    /// These two fields form the cache and are always set together after ReadCurrent, so switching
    /// saves forces a fresh read.
    /// </summary>
    private AdvisorDispatchesRead? _lastRead;
    private string? _lastSaveFingerprint;

    public AdvisorDispatchesReader(string path)
        : this(path, null, null, null)
    {
    }

    internal AdvisorDispatchesReader(
        string path,
        Func<string, LocalFileSignature>? signatureReader,
        Func<string, byte[]>? readBytes,
        TimeSpan? forcedRecovery)
    {
        _path = path;
        _signatureReader = signatureReader ?? ReadSignature;
        _readBytes = readBytes ?? File.ReadAllBytes;
        // The gate gets a 15-second forced-recovery window unless the internal constructor
        // supplies another.
        _refreshGate = new LocalFileRefreshGate(forcedRecovery ?? TimeSpan.FromSeconds(15));
    }

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        "AppData", "LocalLow", "TVGS", "Schedule I", "DraveVan",
        "advisor-dispatches-cache.json");

    public AdvisorDispatchesRead Read(DateTimeOffset now, string activeSaveFingerprint)
    {
        // An invalid active fingerprint returns Missing without touching the file, the gate or the
        // cached result.
        if (!SaveGenerationIdentity.IsV2Fingerprint(activeSaveFingerprint))
        {
            return Result(AdvisorDispatchesReadState.Missing, "No Advisor Dispatches available yet.");
        }

        // The signature is taken on every call, even when the cached result ends up being
        // returned.
        var signature = _signatureReader(_path);
        if (string.Equals(_lastSaveFingerprint, activeSaveFingerprint, StringComparison.Ordinal) &&
            _lastRead is not null &&
            !_refreshGate.ShouldRefresh(signature, now, false, out _))
        {
            return _lastRead;
        }

        // Do not consume a signature after transient failures; the next quiet retry may
        // be the first successful read of the same unchanged signature.
        var read = ReadCurrent(now, activeSaveFingerprint, signature);
        // Failures are cached too, so a Malformed result is returned again until the fingerprint
        // changes or the gate asks for a refresh.
        _lastRead = read;
        _lastSaveFingerprint = activeSaveFingerprint;
        if (read.State == AdvisorDispatchesReadState.Unavailable)
        {
            _refreshGate.RejectTransient();
        }
        else
        {
            _refreshGate.Accept(signature, now);
        }

        return read;
    }

    private AdvisorDispatchesRead ReadCurrent(
        DateTimeOffset now,
        string activeSaveFingerprint,
        LocalFileSignature signature)
    {
        if (!signature.Exists)
        {
            return Result(AdvisorDispatchesReadState.Missing, "No Advisor Dispatches available yet.");
        }

        byte[] bytes;
        try
        {
            // Metadata is only a lower bound; the actual read remains the source of truth.
            // Enforce the byte cap before allocating or parsing the whole payload.
            if (signature.Length <= 0 || signature.Length > MaxCacheBytes)
            {
                return Result(AdvisorDispatchesReadState.Malformed, "Advisor Dispatches unavailable right now.");
            }

            bytes = _readBytes(_path);
        }
        catch
        {
            // Exceptions here come from the byte read and are reported as Unavailable, which Read
            // treats as transient.
            return Result(AdvisorDispatchesReadState.Unavailable, "Advisor Dispatches unavailable right now.");
        }

        // The file can change between taking the signature and reading it, so the real byte count
        // is checked again.
        if (bytes.Length == 0 || bytes.Length > MaxCacheBytes)
        {
            return Result(AdvisorDispatchesReadState.Malformed, "Advisor Dispatches unavailable right now.");
        }

        try
        {
            using var document = JsonDocument.Parse(StrictUtf8.GetBytes(StrictUtf8.GetString(bytes)));
            var root = document.RootElement;
            // The order matters: GetProperty("dispatches") is reached only after HasExactFields
            // has proven the field exists. The fingerprint is capped at 67 characters and must
            // equal the active one, so a cache written for another save is rejected.
            if (root.ValueKind != JsonValueKind.Object || !HasExactFields(root, DocumentFields) ||
                !TryGetInt(root, "version", out var version) || version != 2 ||
                !TryGetBoundedString(root, "saveFingerprint", 67, out var saveFingerprint) ||
                !SaveGenerationIdentity.IsV2Fingerprint(saveFingerprint) ||
                !string.Equals(saveFingerprint, activeSaveFingerprint, StringComparison.Ordinal) ||
                !TryGetBoundedString(root, "scopeGeneration", MaxScopeGenerationLength, out var scopeGeneration) ||
                !TryGetBoundedString(root, "revision", MaxRevisionLength, out var revision) ||
                !TryGetTimestamp(root, "capturedAt", out var capturedAt) ||
                root.GetProperty("dispatches").ValueKind != JsonValueKind.Array)
            {
                return Malformed();
            }

            var dispatchesElement = root.GetProperty("dispatches");
            // More than 20 entries rejects the document instead of truncating it.
            if (dispatchesElement.GetArrayLength() > MaxDispatches)
            {
                return Malformed();
            }

            // Shared across every TryParseDispatch call, so a repeated id anywhere in the array
            // makes the whole document Malformed.
            var ids = new HashSet<string>(StringComparer.Ordinal);
            var retained = new List<ParsedDispatch>(dispatchesElement.GetArrayLength());
            foreach (var element in dispatchesElement.EnumerateArray())
            {
                if (!TryParseDispatch(element, capturedAt, ids, out var dispatch))
                {
                    return Malformed();
                }

                retained.Add(dispatch);
            }

            // A dispatch is visible while now is strictly before CreatedAt plus seven days. For
            // example, one created at 12:00 disappears exactly at 12:00 seven days later.
            var messages = retained
                .Where(dispatch => now < dispatch.CreatedAt + TimeSpan.FromDays(7))
                .Select(Project)
                .ToList();
            // Expiry is presentation state only: the mod remains the source of truth and
            // retains its full capped history even after every dispatch leaves the UI.
            var expired = retained.Count > 0 && messages.Count == 0;
            // A non-empty list with nothing visible gives Expired, an empty array gives Fresh with
            // a no-dispatches status, and any visible message gives Fresh with "Incoming only".
            var state = expired
                ? AdvisorDispatchesReadState.Expired
                : AdvisorDispatchesReadState.Fresh;
            var status = expired
                ? "Dispatches expired. New dispatches unavailable."
                : messages.Count == 0
                    ? "No Advisor Dispatches yet."
                    : "Incoming only";

            return new AdvisorDispatchesRead(
                state, scopeGeneration, revision, capturedAt, messages, status);
        }
        catch
        {
            // JSON and UTF-8 errors land here as Malformed rather than Unavailable, so Read
            // accepts the signature instead of treating the failure as transient.
            return Malformed();
        }
    }

    /// <summary>
    /// The signature combines existence, length and last-write ticks in UTC. Any exception while
    /// reading it reports Missing, which ReadCurrent turns into a Missing result.
    /// </summary>
    private static LocalFileSignature ReadSignature(string path)
    {
        try
        {
            var file = new FileInfo(path);
            return !file.Exists
                ? LocalFileSignature.Missing
                : new LocalFileSignature(true, file.Length, file.LastWriteTimeUtc.Ticks);
        }
        catch
        {
            return LocalFileSignature.Missing;
        }
    }

    /// <summary>
    /// CreatedAt is shown in local time using the current culture's short date and short time
    /// pattern ("g").
    /// </summary>
    private static AdvisorDispatchMessage Project(ParsedDispatch dispatch)
    {
        return new AdvisorDispatchMessage(
            dispatch.Id,
            PersonaLabel(dispatch.PersonaId),
            dispatch.CreatedAt.ToLocalTime().ToString("g", CultureInfo.CurrentCulture),
            dispatch.Headline,
            dispatch.Body);
    }

    /// <summary>
    /// Unknown persona ids fall back to "Advisor", the same label as "default".
    /// </summary>
    private static string PersonaLabel(string personaId)
    {
        // Use visible context labels, never the persona's private in-game display name.
        return personaId switch
        {
            "default" => "Advisor",
            "roast" => "Roast Master",
            "kingpin" => "Hardened Kingpin",
            "accountant" => "Nervous Accountant",
            "chemist" => "Shady Chemist",
            _ => "Advisor",
        };
    }

    /// <summary>
    /// CreatedAt must not be after capturedAt and must be at most seven days before it. For
    /// example, with capturedAt at 10:00, a dispatch created eight days earlier fails. voiceVersion
    /// and triggerId are validated but then discarded.
    /// </summary>
    private static bool TryParseDispatch(
        JsonElement element, DateTimeOffset capturedAt, HashSet<string> ids, out ParsedDispatch dispatch)
    {
        // This placeholder is only left in place on the false path, where callers ignore it.
        dispatch = null!;
        if (element.ValueKind != JsonValueKind.Object ||
            !HasExactFields(element, DispatchFields) ||
            !TryGetBoundedString(element, "id", MaxDispatchIdLength, out var id) ||
            !ids.Add(id) ||
            !TryGetTimestamp(element, "createdAt", out var createdAt) ||
            createdAt > capturedAt ||
            capturedAt - createdAt > TimeSpan.FromDays(7) ||
            !TryGetBoundedString(element, "headline", MaxHeadlineLength, out var headline) ||
            !TryGetBoundedString(element, "body", MaxBodyLength, out var body) ||
            !TryGetBoundedString(element, "personaId", MaxPersonaLength, out var personaId) ||
            !TryGetBoundedString(element, "voiceVersion", MaxPersonaLength, out _) ||
            !TryGetBoundedString(element, "triggerId", MaxDispatchIdLength, out _))
        {
            return false;
        }

        dispatch = new ParsedDispatch(id, createdAt, headline, body, personaId);
        return true;
    }

    /// <summary>
    /// Duplicate names are rejected explicitly, because JsonDocument allows repeated keys. For
    /// example, an object with "id" twice fails on the second one. SetEquals then catches any
    /// required name that is missing.
    /// </summary>
    private static bool HasExactFields(JsonElement element, HashSet<string> allowed)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in element.EnumerateObject())
        {
            if (!allowed.Contains(property.Name) || !seen.Add(property.Name))
            {
                return false;
            }
        }

        return seen.SetEquals(allowed);
    }

    /// <summary>
    /// Rejects numeric strings such as "2", fractional numbers such as 2.5, and values outside
    /// Int32.
    /// </summary>
    private static bool TryGetInt(JsonElement element, string name, out int value)
    {
        value = 0;
        return element.TryGetProperty(name, out var property) &&
            property.ValueKind == JsonValueKind.Number &&
            property.TryGetInt32(out value);
    }

    private static bool TryGetBoundedString(
        JsonElement element, string name, int maxLength, out string value)
    {
        value = "";
        if (!element.TryGetProperty(name, out var property) ||
            property.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        value = property.GetString() ?? "";
        // The projector only accepts concrete character counts; grapheme width, emoji,
        // bidi marks, and line-wrap behavior are deliberately left to the UI layer.
        return !string.IsNullOrWhiteSpace(value) && value.Length <= maxLength;
    }

    private static bool TryGetTimestamp(JsonElement element, string name, out DateTimeOffset value)
    {
        value = default;
        // With DateTimeStyles.None, a timestamp that has no offset is read as local time.
        return TryGetBoundedString(element, name, MaxTimestampLength, out var raw) &&
            DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.None, out value);
    }

    private static AdvisorDispatchesRead Malformed()
    {
        return Result(AdvisorDispatchesReadState.Malformed, "Advisor Dispatches unavailable right now.");
    }

    /// <summary>
    /// Failure and no-data results carry null scope generation, revision and capture time, and an
    /// empty message list.
    /// </summary>
    private static AdvisorDispatchesRead Result(AdvisorDispatchesReadState state, string text)
    {
        return new AdvisorDispatchesRead(
            state, null, null, null, Array.Empty<AdvisorDispatchMessage>(), text);
    }

    /// <summary>
    /// Keeps only the fields that Project uses.
    /// </summary>
    private sealed record ParsedDispatch(
        string Id,
        DateTimeOffset CreatedAt,
        string Headline,
        string Body,
        string PersonaId);
}
