/*
 * Builds a clickable destination row 52 high: a panel button with a title in its upper part, a
 * grey subtitle in its lower part and a ">" marker at the right edge. The click handler is
 * attached to the panel itself, so the whole row acts as one button.
 */
using System;
using S1API.Utils;
using S1API.UI;
using UnityEngine;
using UnityEngine.UI;

namespace DraveVan.PhoneTile;

internal static class RecipeDestinationCardUi
{
    public static GameObject Create(
        string name,
        string title,
        string subtitle,
        Transform parent,
        Color color,
        Action onClick)
    {
        var root = UIFactory.Panel(name, parent, color);
        var image = root.GetComponent<Image>();
        var button = root.AddComponent<Button>();
        // The panel image is the button's target graphic, so the button's state tints apply to the
        // whole row.
        button.targetGraphic = image;
        ButtonUtils.AddListener(button, onClick);

        var titleText = UIFactory.Text(
            name + "Title",
            title,
            root.transform,
            17,
            TextAnchor.UpperLeft);
        var titleRect = titleText.GetComponent<RectTransform>();
        titleRect.anchorMin = Vector2.zero;
        titleRect.anchorMax = Vector2.one;
        // Title and subtitle both stretch across the row with 18 side insets. The title keeps 19
        // clear at the bottom and the subtitle keeps 23 clear at the top, so they split the height
        // between them.
        titleRect.offsetMin = new Vector2(18f, 19f);
        titleRect.offsetMax = new Vector2(-18f, -5f);

        var subtitleText = UIFactory.Text(
            name + "Subtitle",
            subtitle,
            root.transform,
            11,
            TextAnchor.LowerLeft);
        subtitleText.color = new Color(0.68f, 0.72f, 0.79f);
        var subtitleRect = subtitleText.GetComponent<RectTransform>();
        subtitleRect.anchorMin = Vector2.zero;
        subtitleRect.anchorMax = Vector2.one;
        subtitleRect.offsetMin = new Vector2(18f, 5f);
        subtitleRect.offsetMax = new Vector2(-18f, -23f);

        var arrow = UIFactory.Text(
            name + "Arrow",
            ">",
            root.transform,
            20,
            TextAnchor.MiddleRight);
        var arrowRect = arrow.GetComponent<RectTransform>();
        arrowRect.anchorMin = Vector2.zero;
        arrowRect.anchorMax = Vector2.one;
        arrowRect.offsetMin = Vector2.zero;
        // The arrow spans the full row, right-aligned 12 in from the edge.
        arrowRect.offsetMax = new Vector2(-12f, 0f);

        // Min and preferred heights of 52 with no flex keep every destination row the same height.
        var layout = root.GetComponent<LayoutElement>() ?? root.AddComponent<LayoutElement>();
        layout.minHeight = 52f;
        layout.preferredHeight = 52f;
        layout.flexibleHeight = 0f;
        return root;
    }
}
