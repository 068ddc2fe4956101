/*
 * Bundles the delegates that recipe actions use for lookups, local saving, command writing,
 * request ids and time.
 */
namespace DraveVan.PhoneTile;

internal sealed record PhoneRecipeActionEnvironment(
    Func<string, LocalMix?> FindDiscovered,
    Func<string, LocalMix?> FindSaved,
    Func<LocalMix, bool> SaveLocally,
    Func<string?> SaveFingerprint,
    Func<bool> CommandBusy,
    Func<object, bool> WriteCommand,
    Func<string> NewRequestId,
    Func<DateTimeOffset> Now);
