/*
 * Display records for layout rows and owned properties. Amounts are whole cents in long fields;
 * PropertyCode defaults to empty and IsCloudBacked to false.
 */
namespace DraveVan.PhoneTile;

internal sealed record LayoutRowViewModel(
    string Id,
    string Name,
    string Source,
    string Summary,
    long EstCostCents,
    string PropertyCode = "",
    bool IsCloudBacked = false);

internal sealed record OwnedPropertyViewModel(
    string Code,
    string Name,
    bool IsOwnedHost,
    bool IsClear,
    long BalanceCents);
