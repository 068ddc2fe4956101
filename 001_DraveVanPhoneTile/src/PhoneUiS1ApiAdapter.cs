/*
 * Wraps a render session for the S1API sink. On every Apply it first hands the sink the raw
 * catalog data and save generation, then lets the session decide whether to draw.
 */
namespace DraveVan.PhoneTile;

internal sealed class PhoneUiS1ApiAdapter
{
    private readonly IPhoneUiS1ApiRenderSink _sink;
    private readonly PhoneUiRenderSession _session;

    public PhoneUiS1ApiAdapter(IPhoneUiS1ApiRenderSink? sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        _sink = sink;
        _session = new PhoneUiRenderSession(sink);
    }

    public void Invalidate(PhoneUiRoute route) => _session.Invalidate(route);

    public bool Apply(
        PhoneAppViewModel snapshot,
        string? saveGeneration,
        IReadOnlyList<LocalMix> discovered,
        IReadOnlyList<LocalSavedRecipe> saved,
        PhoneRecipeAvailabilityRead phone)
    {
        // The catalog snapshot is pushed even when the session then skips drawing.
        _sink.SetPhoneUiCatalogSnapshot(
            saveGeneration,
            discovered,
            saved,
            phone);
        return _session.Apply(snapshot);
    }
}
