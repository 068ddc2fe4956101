using System;
using S1API.UI;
using UnityEngine;
using UnityEngine.UI;

namespace DraveVan.PhoneTile;

internal sealed record AdvisorDispatchesDestinationCard(GameObject Root, Text UnreadText);

/// <summary>
/// The Home card that opens the Advisor Dispatches inbox, with an unread badge left of the arrow.
/// </summary>
internal static class AdvisorDispatchesDestinationCardUi
{
    public static AdvisorDispatchesDestinationCard Create(Transform parent, Action onClick)
    {
        var root = RecipeDestinationCardUi.Create(
            "AdvisorDispatchesDestination",
            "Advisor Dispatches",
            "Incoming messages for this save",
            parent,
            new Color(0.22f, 0.23f, 0.38f),
            onClick);
        var unread = UIFactory.Text(
            "AdvisorDispatchesDestinationUnread",
            "",
            root.transform,
            13,
            TextAnchor.MiddleRight);
        unread.color = new Color(1f, 0.82f, 0.35f);
        var unreadRect = unread.GetComponent<RectTransform>();
        unreadRect.anchorMin = Vector2.zero;
        unreadRect.anchorMax = Vector2.one;
        unreadRect.offsetMin = Vector2.zero;
        unreadRect.offsetMax = new Vector2(-32f, 0f);
        return new AdvisorDispatchesDestinationCard(root, unread);
    }

    /// <summary>
    /// Empty at zero, so the badge only shows when something is unread.
    /// </summary>
    public static void SetUnreadCount(Text unreadText, int count)
    {
        unreadText.text = count > 0 ? count + " unread" : "";
    }
}
