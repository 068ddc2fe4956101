/*
 * Defines the apply driver contract and a frame-based implementation that forwards every member
 * unchanged to a LayoutApplyFrameDriver. The interface defaults CheckAdmission to null, meaning
 * admission may proceed, and Placed to zero, so other implementations need not supply them.
 */
namespace DraveVan.PhoneTile.Layouts;

using DraveVan.PhoneTile.Layouts.Engine;

/// <summary>
/// The production apply driver: a thin wrapper over LayoutApplyFrameDriver.
/// </summary>
internal interface ILayoutApplyDriver
{
    LayoutApplyExecutionResult Start(LayoutPrimitiveJob job);
    LayoutApplyExecutionResult Tick();
    LayoutApplyExecutionResult NotifySaveComplete();

    /// <summary>Admission/timeout block, or null when apply admission may proceed.</summary>
    LayoutApplyExecutionResult? CheckAdmission() => null;

    int Placed => 0;
}

internal sealed class FrameLayoutApplyDriver : ILayoutApplyDriver
{
    private readonly LayoutApplyFrameDriver _inner;

    public FrameLayoutApplyDriver(LayoutApplyFrameDriver inner)
    {
        _inner = inner;
    }

    public LayoutApplyExecutionResult Start(LayoutPrimitiveJob job) => _inner.Start(job);
    public LayoutApplyExecutionResult Tick() => _inner.Tick();
    public LayoutApplyExecutionResult NotifySaveComplete() => _inner.NotifySaveComplete();
    /// <summary>
    /// Forwarding replaces the interface default, so admission and timeout blocks from the inner
    /// driver take effect.
    /// </summary>
    public LayoutApplyExecutionResult? CheckAdmission() => _inner.CheckAdmission();
    public int Placed => _inner.Placed;
}
