/*
 * Writes messages to an optional sink and then to the MelonLoader logger; exceptions from the
 * logger are swallowed, but exceptions from the sink are not caught.
 */
using MelonLoader;

namespace DraveVan.BridgeMod;

/// <summary>Status/diagnostic sink that mirrors messages and throttles repeated warnings.</summary>
internal sealed class MelonBridgeLogger
{
    private readonly MelonLogger.Instance _logger;
    private readonly Action<string>? _sink;
    private readonly Dictionary<string, DateTimeOffset> _nextWarningAtByMessage = [];

    internal MelonBridgeLogger(MelonLogger.Instance logger, Action<string>? sink = null)
    {
        _logger = logger;
        _sink = sink;
    }

    public void Info(string message)
    {
        _sink?.Invoke(message);
        try
        {
            _logger.Msg(message);
        }
        catch
        {
            // Logging must not change a provider result.
        }
    }

    public void WarningThrottled(string message, Exception? exception = null)
    {
        var now = DateTimeOffset.UtcNow;
        // Throttling is keyed on the message text alone, so the same message with different
        // exceptions appears at most once every 30 seconds, and each distinct message keeps its
        // own entry.
        if (_nextWarningAtByMessage.TryGetValue(message, out var nextWarningAt) && now < nextWarningAt)
        {
            return;
        }
        // The deadline is set before writing, so a failing write still starts the 30 s quiet
        // period.
        _nextWarningAtByMessage[message] = now.AddSeconds(30);
        _sink?.Invoke(exception is null ? message : $"{message} {exception.Message}");
        try
        {
            _logger.Warning(exception is null ? message : $"{message} {exception.Message}");
        }
        catch
        {
            // Logging must not change a provider result.
        }
    }
}
