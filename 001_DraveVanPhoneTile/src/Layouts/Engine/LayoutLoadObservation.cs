/*
 * Immutable record describing one observed layout load; SessionId defaults when not supplied.
 */
namespace DraveVan.PhoneTile.Layouts.Engine
{
    public sealed record LayoutLoadObservation(
        bool IsHost,
        string JobId,
        string SaveFingerprint,
        string PropertyCode,
        long Generation,
        bool IsComplete,
        string SessionId = "portable-session");
}
