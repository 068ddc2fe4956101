/*
 * Immutable snapshot of an in-progress layout apply: progress counts, cent amounts and a nullable
 * failure reason.
 */
namespace DraveVan.PhoneTile;

internal sealed record LayoutActiveApplyViewModel(
    string LayoutId,
    string TargetPropertyCode,
    string Phase,
    int Placed,
    int Total,
    long AuthoritativeDebitCents,
    long BalanceAfterCents,

    string? FailureReason);
