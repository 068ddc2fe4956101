// Stands in for S1API's money wrapper (S1API.Money.Money); the host fills the balances.
namespace S1API.Money;

public static class Money
{
    internal static float CashBalance { get; set; }
    internal static float OnlineBalance { get; set; }

    public static float GetCashBalance() => CashBalance;
    public static float GetOnlineBalance() => OnlineBalance;
    public static float GetNetWorth() => CashBalance + OnlineBalance;

    /// <summary>Posts unitAmount × quantity to the online balance (a negative amount debits it).</summary>
    public static void CreateOnlineTransaction(string transactionName, float unitAmount, float quantity, string transactionNote) =>
        OnlineBalance += unitAmount * quantity;
}
