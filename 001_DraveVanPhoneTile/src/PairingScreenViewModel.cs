/*
 * Holds pairing screen state: an optional code and QR data URI, with the QR name and dimension
 * defaulting to null.
 */
namespace DraveVan.PhoneTile;

internal sealed record PairingScreenViewModel(
    PhoneUiLoadState State,
    PhoneUiError? Error,
    string? PairingCode,
    string? QrPngDataUri,
    bool CanContinueWithoutPairing,
    string? QrImageName = null,
    int? QrDimension = null);
