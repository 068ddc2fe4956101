// Stands in for S1API's game clock (S1API.GameTime: TimeManager, Day); the host fills it.
namespace S1API.GameTime;

public enum Day
{
    Monday,
    Tuesday,
    Wednesday,
    Thursday,
    Friday,
    Saturday,
    Sunday
}

public static class TimeManager
{
    public static int ElapsedDays { get; internal set; }
    public static Day CurrentDay { get; internal set; }
    /// <summary>Time of day as hhmm.</summary>
    internal static int CurrentTime { get; set; }
}
