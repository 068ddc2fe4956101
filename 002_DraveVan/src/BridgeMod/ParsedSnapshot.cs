using DraveVan.BridgeContracts;

namespace DraveVan.BridgeMod;

/// <summary>
/// A snapshot and its capability slices as read from the save; post-processors edit it in place.
/// </summary>
internal sealed class ParsedSnapshot
{
    public BridgeSnapshot Snapshot { get; set; } = new();
    public BridgeCapabilities Capabilities { get; set; } = new();
}
