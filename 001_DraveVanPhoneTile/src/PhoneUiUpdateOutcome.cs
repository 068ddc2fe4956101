/*
 * Result of one UI update: its status and whether to log the failure.
 */
namespace DraveVan.PhoneTile;

internal readonly record struct PhoneUiUpdateOutcome(
    PhoneUiUpdateStatus Status,
    bool ShouldLogFailure);
