/*
 * Holds the read and notified dispatch ids for one save fingerprint and scope generation.
 */
namespace DraveVan.PhoneTile;

public sealed record AdvisorDispatchesUiSnapshot(
    string SaveFingerprint,
    string ScopeGeneration,
    IReadOnlyList<string> ReadIds,
    IReadOnlyList<string> NotifiedIds);
