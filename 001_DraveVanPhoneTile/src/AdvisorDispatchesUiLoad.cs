/*
 * Pairs a dispatch UI snapshot with StorageAvailable and Repaired flags.
 */
namespace DraveVan.PhoneTile;

public sealed record AdvisorDispatchesUiLoad(
    AdvisorDispatchesUiSnapshot State,
    bool StorageAvailable,
    bool Repaired);
