namespace DraveVan.PhoneTile;

/// <summary>
/// Immutable failure presented by the generic phone renderer.
/// </summary>
internal sealed record PhoneUiError(
    string Code,
    string Message,
    bool Retryable
);
