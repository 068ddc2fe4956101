using System;

namespace DraveVan.PhoneTile.Layouts.Engine;

// Deterministic, production-safe test seam. No singleton—tests and operational entry
// code choose exactly which injector a controller receives.
public sealed class FaultInjector : ILayoutFaultInjector
{
    private readonly LayoutFaultPoint? _point;

    public FaultInjector(LayoutFaultPoint? point = null)
    {
        _point = point;
    }

    public void ThrowIfInjected(LayoutFaultPoint point)
    {
        // With no configured point nothing ever throws; only the single configured point fires, on
        // each hit.
        if (_point == point)
        {
            // Throwing this stands in for a process stop at that point, so callers exercise
            // recovery instead of ordinary error handling.
            throw new ProcessStopException(point.ToString());
        }
    }

    public sealed class ProcessStopException : Exception
    {
        public ProcessStopException(string point) : base($"simulated_process_stop:{point}")
        {
        }
    }
}
