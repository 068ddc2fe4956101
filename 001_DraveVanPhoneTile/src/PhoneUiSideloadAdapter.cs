/*
 * Connects the phone UI to Sideload through a table of bridge delegates. Register declares the app
 * and its handlers once. Apply caches each new snapshot as a success envelope and registers its
 * pairing QR image. PublishRevision emits change events that carry only a revision. Detach stops
 * all of these and retires the registered image.
 */
using System.Reflection;

namespace DraveVan.PhoneTile;

internal sealed class PhoneUiSideloadAdapter
{
    internal const string AppId = "dravevan";
    internal const string AppTitle = "DraveVan";
    internal const string BundlePrefix = "DraveVan.PhoneTile.Assets.dravevan";
    internal const string Orientations = "landscape,portrait";
    internal const string StateChangedEvent = "state.changed";

    private readonly PhoneUiSideloadBinding _binding;
    private readonly PhoneUiSideloadHandlers _handlers;
    private readonly PhoneUiPageReadiness _readiness;
    private readonly PhoneUiSnapshotCache _cache;
    private readonly Assembly _hostAssembly;
    private bool _registered;
    private bool _detached;
    private long? _publishedRevision;
    private long? _appliedRevision;
    private string? _imageName;
    private string? _attemptedImageName;

    internal PhoneUiSideloadAdapter(
        PhoneUiSideloadBinding binding,
        PhoneUiSideloadHandlers handlers,
        PhoneUiPageReadiness readiness,
        PhoneUiSnapshotCache cache,
        Assembly hostAssembly)
    {
        _binding = binding ?? throw new ArgumentNullException(nameof(binding));
        _handlers = handlers ?? throw new ArgumentNullException(nameof(handlers));
        _readiness = readiness ?? throw new ArgumentNullException(nameof(readiness));
        _cache = cache ?? throw new ArgumentNullException(nameof(cache));
        _hostAssembly = hostAssembly ?? throw new ArgumentNullException(nameof(hostAssembly));
        // All eight bridge delegates must be present up front, because later calls invoke them
        // without null checks.
        if (binding.RegisterApp is null || binding.Handle is null
            || binding.Emit is null || binding.DeclareOrientations is null
            || binding.SetBadge is null || binding.Notify is null
            || binding.IsAppOnScreen is null || binding.SetImage is null)
        {
            throw new ArgumentException(
                "A complete Sideload bridge table is required.", nameof(binding));
        }
    }

    internal bool IsOnScreen => !_detached && _binding.IsAppOnScreen(AppId);

    internal void Register()
    {
        if (_registered)
            return;
        // The flag is set before the bridge calls, so a registration that throws partway is not
        // repeated.
        _registered = true;
        _binding.RegisterApp(AppId, AppTitle, AppTitle, BundlePrefix, _hostAssembly);
        _binding.DeclareOrientations(AppId, Orientations);
        foreach (var handlerName in PhoneUiSideloadHandlers.HandlerNames)
        {
            // Each handler closure captures its own name from the loop and forwards only the call
            // argument, ignoring the first callback parameter.
            _binding.Handle(AppId, handlerName,
                (_, argument) => _handlers.Handle(handlerName, argument));
        }
    }

    internal void Apply(PhoneAppViewModel snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // A repeated revision is skipped entirely, including the image and badge updates.
        if (_detached || _appliedRevision == snapshot.Revision)
            return;
        var imageName = snapshot.Pairing.QrImageName;
        // Image work happens only when the QR name differs from the last attempted one, so a name
        // that failed once is not retried until it changes.
        if (!string.Equals(imageName, _attemptedImageName, StringComparison.Ordinal))
        {
            _attemptedImageName = imageName;
            var previousImageName = _imageName;
            try
            {
                var dataUri = snapshot.Pairing.QrPngDataUri;
                const string prefix = "data:image/png;base64,";
                if (imageName is not null && dataUri is not null
                    && dataUri.StartsWith(prefix, StringComparison.Ordinal))
                {
                    // The data URI must carry the PNG base64 prefix; an empty decoded payload is
                    // rejected through FormatException so that it reaches the catch.
                    var bytes = Convert.FromBase64String(dataUri[prefix.Length..]);
                    if (bytes.Length == 0) throw new FormatException();
                    _binding.SetImage(AppId, imageName, bytes);
                    _imageName = imageName;
                }
                else
                {
                    _imageName = null;
                }
            }
            catch
            {
                // Pairing text remains usable without an image registration.
                _imageName = null;
            }
            // The previous image is retired with an empty byte array only once the new outcome is
            // known, and not when the same name stays registered.
            if (previousImageName is not null
                && !string.Equals(previousImageName, _imageName, StringComparison.Ordinal))
            {
                try { _binding.SetImage(AppId, previousImageName, []); }
                catch { /* Sideload image names are retired after their replacement is known. */ }
            }
        }
        if (_imageName is null)
        {
            // Without a registered image, the snapshot copy drops all QR fields, so the cached
            // page state never names an unregistered image.
            snapshot = snapshot with
            {
                Pairing = snapshot.Pairing with
                {
                    QrPngDataUri = null,
                    QrImageName = null,
                    QrDimension = null
                }
            };
        }
        _cache.Set(PhoneUiEnvelope.Success(snapshot.Revision, snapshot));
        // The revision is recorded only after the cache write, so a throwing cache write lets the
        // same revision be applied again.
        _appliedRevision = snapshot.Revision;
        _binding.SetBadge(AppId, snapshot.Advisor.UnreadCount);
    }

    internal void PublishRevision(long revision)
    {
        // Revisions already published, or not newer than the applied one, are dropped: with 7
        // applied, publishing 7 does nothing, 8 emits once, and 8 again does nothing.
        if (_detached || _publishedRevision == revision
            || _appliedRevision is not null && revision <= _appliedRevision.Value)
        {
            return;
        }
        _publishedRevision = revision;
        _binding.Emit(AppId, StateChangedEvent,
            PhoneUiEnvelope.Success(revision, new RevisionOnly(revision)));
    }

    internal string CachedEnvelope() => _cache.Current;
    internal void BeginReadiness(DateTimeOffset now) => _readiness.Begin(now);
    internal bool TickReadiness(DateTimeOffset now) => !_detached && _readiness.TryTakeTimeout(now);

    internal void Detach()
    {
        // Nothing resets this flag, and the registration flag stays set, so a detached instance
        // stays inert.
        _detached = true;
        if (_imageName is not null)
        {
            try { _binding.SetImage(AppId, _imageName, []); }
            catch { /* best-effort teardown; registration is already invalidated */ }
        }
        _imageName = null;
        _attemptedImageName = null;
    }

    /// <summary>
    /// Payload of the change event, carrying only the revision number.
    /// </summary>
    private sealed record RevisionOnly(long Revision);
}
