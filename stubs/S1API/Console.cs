// Stands in for S1API's console commands (S1API.Console.ConsoleHelper).
namespace S1API.Console;

public static class ConsoleHelper
{
    /// <summary>Raised when a mod asks the game to save; the host hooks it and saves.</summary>
    internal static event Action? SaveRequested;

    public static void SaveGame() => SaveRequested?.Invoke();
}
