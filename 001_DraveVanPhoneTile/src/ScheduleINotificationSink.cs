/*
 * Shows a text notification through the game's NotificationsManager for five seconds. It returns
 * false instead of throwing when no manager instance exists or the call fails.
 */
using Il2CppScheduleOne.UI;
using UnityEngine;

namespace DraveVan.PhoneTile;

public sealed class ScheduleINotificationSink : IAdvisorDispatchNotificationSink
{
    public bool TryShow(string text)
    {
        try
        {
            if (!NotificationsManager.InstanceExists)
                return false;
            NotificationsManager.Instance.SendNotification(
                text,
                "",
                null,
                5f,
                false);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
