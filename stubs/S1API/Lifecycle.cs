// Stands in for S1API's game lifecycle events (S1API.Lifecycle.GameLifecycle).
namespace S1API.Lifecycle;

public static class GameLifecycle
{
    public static event Action? OnSaveComplete;
    public static event Action? OnLoadComplete;

    internal static void RaiseSaveComplete() => OnSaveComplete?.Invoke();
    internal static void RaiseLoadComplete() => OnLoadComplete?.Invoke();
}
