/*
 * Keeps at most one current attachment with its teardown callback; Attach replaces it by tearing
 * down the old one, running reopen and then attach, and only then recording the new pair.
 */
namespace DraveVan.PhoneTile;

internal sealed class PhoneUiRenderLifecycle
{
    private object? _attachment;
    private Action? _detach;

    public bool Attach(object attachment, Action detach, Action reopen, Action attach)
    {
        ArgumentNullException.ThrowIfNull(attachment);
        ArgumentNullException.ThrowIfNull(detach);
        ArgumentNullException.ThrowIfNull(reopen);
        ArgumentNullException.ThrowIfNull(attach);
        // Passing the same instance again does nothing and returns false, and neither reopen nor
        // attach runs.
        if (ReferenceEquals(_attachment, attachment))
            return false;
        Detach();
        reopen();
        attach();
        _attachment = attachment;
        _detach = detach;
        return true;
    }

    public void Detach()
    {
        var detach = _detach;
        if (detach is null)
            return;
        // The fields are cleared before the callback runs, so a reentrant or throwing teardown
        // leaves nothing stored to run twice.
        _attachment = null;
        _detach = null;
        detach();
    }
}
