using DraveVan.BridgeMod;

namespace DraveVan.PhoneTile;

/// <summary>
/// Caches the discovered-files signature per save generation, rereading it
/// whenever the generation changes or the phone is visible.
/// </summary>
internal sealed class PhoneUiDiscoveredSignatureTracker
{
    private LocalFileSignature _signature = LocalFileSignature.Missing;
    private string? _generation;
    private bool _hasSignature;

    internal LocalFileSignature Observe(
        string? generation,
        bool visible,
        Func<string?, LocalFileSignature> readFullSignature)
    {
        ArgumentNullException.ThrowIfNull(readFullSignature);
        // While visible the signature is reread every call; hidden, it is reused until the
        // generation changes.
        if ((!_hasSignature || !string.Equals(_generation, generation,
                StringComparison.Ordinal)) || visible)
        {
            _signature = readFullSignature(generation);
            _generation = generation;
            _hasSignature = true;
        }

        return _signature;
    }

    internal void Reset()
    {
        // Clearing the flag forces the next Observe to read even for a null generation.
        _signature = LocalFileSignature.Missing;
        _generation = null;
        _hasSignature = false;
    }
}
