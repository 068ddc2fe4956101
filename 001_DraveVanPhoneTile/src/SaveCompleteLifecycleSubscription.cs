/*
 * Ties one handler to a subscribe/unsubscribe pair. The constructor subscribes immediately, and
 * Dispose unsubscribes that same handler once, because clearing the field makes later calls do
 * nothing.
 */
namespace DraveVan.PhoneTile;

internal sealed class SaveCompleteLifecycleSubscription : IDisposable
{
    private readonly Action<Action> _unsubscribe;
    private Action? _handler;

    public SaveCompleteLifecycleSubscription(
        Action<Action> subscribe,
        Action<Action> unsubscribe,
        Action handler)
    {
        _unsubscribe = unsubscribe;
        _handler = handler;
        subscribe(handler);
    }

    public void Dispose()
    {
        var handler = _handler;
        if (handler is null)
            return;
        _handler = null;
        _unsubscribe(handler);
    }
}
