/*
 * Contract for reaching the game: detect the current save, then build heartbeat or snapshot
 * envelopes from it with a given sequence number.
 */
using DraveVan.BridgeContracts;

namespace DraveVan.BridgeMod;

internal interface IBridgeGameAdapter
{
    DetectedSave DetectCurrentSave();
    BridgeEnvelope BuildHeartbeat(DetectedSave save, long sequence);
    BridgeEnvelope BuildSnapshot(DetectedSave save, long sequence);
}
