namespace DraveVan.PhoneTile;

/// <summary>
/// A named user intent with an optional argument. It is not a Unity object and
/// carries no component or scene references.
/// </summary>
internal sealed record PhoneUiIntent(
    string Name,
    string? Argument
);
