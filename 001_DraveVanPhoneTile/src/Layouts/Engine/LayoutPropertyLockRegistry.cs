/*
 * Tracks which job id holds each property code so that one job at a time owns a property, with
 * every read and write taken under a single lock.
 */
namespace DraveVan.PhoneTile.Layouts.Engine;

public static class LayoutPropertyLockRegistry
{
    private static readonly object Gate = new();
    /// <summary>
    /// Keys compare case-sensitively, so differently cased codes are separate locks.
    /// </summary>
    private static readonly Dictionary<string, string> Holders = new(StringComparer.Ordinal);

    public static bool TryAcquire(string propertyCode, string jobId)
    {
        if (string.IsNullOrEmpty(propertyCode) || string.IsNullOrEmpty(jobId))
        {
            return false;
        }

        lock (Gate)
        {
            if (Holders.TryGetValue(propertyCode, out string existing))
            {
                // The current holder acquiring again gets true, while any other job gets false at
                // once without waiting.
                return string.Equals(existing, jobId, StringComparison.Ordinal);
            }

            Holders[propertyCode] = jobId;
            return true;
        }
    }

    public static void Release(string propertyCode, string jobId)
    {
        if (string.IsNullOrEmpty(propertyCode) || string.IsNullOrEmpty(jobId))
        {
            return;
        }

        lock (Gate)
        {
            // A release from a job that is not the holder is ignored, so it cannot free another
            // job's lock.
            if (Holders.TryGetValue(propertyCode, out string existing) && string.Equals(existing, jobId, StringComparison.Ordinal))
            {
                Holders.Remove(propertyCode);
            }
        }
    }

    public static bool IsHeld(string propertyCode)
    {
        lock (Gate)
        {
            return Holders.ContainsKey(propertyCode);
        }
    }
}
