/*
 * Immutable pending-confirmation data: token, object count, debit and balances before and after,
 * in cents.
 */
namespace DraveVan.PhoneTile;

internal sealed record LayoutPendingConfirmViewModel(
    string Token,
    string LayoutId,
    string TargetPropertyCode,
    int ObjectCount,
    long AuthoritativeDebitCents,
    long BalanceCents,
    long BalanceAfterCents);
