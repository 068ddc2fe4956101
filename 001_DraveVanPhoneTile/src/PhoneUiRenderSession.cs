/*
 * Draws view-model snapshots through a sink. It skips a snapshot whose revision was already
 * applied, or whose visible route content matches the last applied one, unless Invalidate marked
 * that route to force one redraw.
 */
namespace DraveVan.PhoneTile;

internal sealed class PhoneUiRenderSession
{
    private readonly IPhoneUiRenderSink _sink;
    private long? _appliedRevision;
    private PhoneAppViewModel? _appliedSnapshot;
    private readonly HashSet<PhoneUiRoute> _invalidatedRoutes = [];

    public PhoneUiRenderSession(IPhoneUiRenderSink sink)
    {
        _sink = sink ?? throw new ArgumentNullException(nameof(sink));
    }

    public void Invalidate(PhoneUiRoute route)
    {
        if (!Enum.IsDefined(route))
            throw new ArgumentOutOfRangeException(nameof(route));
        _invalidatedRoutes.Add(route);
    }

    public bool Apply(PhoneAppViewModel snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // A forced route bypasses both skip checks below.
        var forced = _invalidatedRoutes.Contains(snapshot.Route);
        if (!forced && _appliedRevision == snapshot.Revision)
            return false;
        // Unchanged visible content still advances the stored revision and snapshot: if revision 5
        // is applied and revision 6 has equal Home content, Apply returns false and records 6.
        if (!forced
            && _appliedSnapshot is not null
            && PhoneUiRenderer.RouteVisibleEquals(_appliedSnapshot, snapshot))
        {
            _appliedRevision = snapshot.Revision;
            _appliedSnapshot = snapshot;
            return false;
        }

        PhoneUiRenderer.Dispatch(snapshot, _sink);
        // The invalidation is cleared only after Dispatch returns, so a throwing draw leaves the
        // route forced.
        if (forced)
            _invalidatedRoutes.Remove(snapshot.Route);
        _appliedRevision = snapshot.Revision;
        _appliedSnapshot = snapshot;
        return true;
    }
}
