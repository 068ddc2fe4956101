using System.Text.Json;
using BridgeContracts = DraveVan.BridgeContracts;

namespace DraveVan.PhoneTile;

// Finite outcome of reading the mod's Advisor dispatches file.
public enum AdvisorDispatchesReadState
{
    /// <summary>
    /// Missing and Unavailable are distinct from Malformed content.
    /// </summary>
    Missing,
    Fresh,
    Expired,
    Malformed,
    Unavailable,
}
