/*
 * Builds a recipe card row: a dark outlined panel with wrapping body text on the left and a
 * right-hand column on top of it. That column holds optional Details and primary buttons, a small
 * status text below them, and a hidden bottom-right phone action button. Create lays out every
 * child and then calls RefreshHeight, which fixes the row height to fit the text at that moment,
 * so later text changes resize the row only after another RefreshHeight. SetSaved and
 * ShowPhoneAction touch only the parts that were created, so on cards built without a primary
 * button they do nothing.
 */
using System;
using S1API.Utils;
using S1API.UI;
using UnityEngine;
using UnityEngine.UI;

namespace DraveVan.PhoneTile;

/// <summary>
/// Handles to one card's views. The nullable ones stay null when Create skipped that button.
/// </summary>
internal sealed class RecipeCardUi
{
    public GameObject Row = null!;
    public Text Body = null!;
    public GameObject? PrimaryRoot;
    public Button? PrimaryButton;
    public Text? PrimaryLabel;
    public Text Status = null!;
    public GameObject? RetryRoot;
    public Button? RetryButton;
    public Text? RetryLabel;
    public GameObject? DetailsRoot;
    public Button? DetailsButton;
    public Text? DetailsLabel;

    public void RefreshHeight()
    {
        // Forces a layout rebuild so preferredHeight reflects the current text before it is
        // measured.
        Canvas.ForceUpdateCanvases();
        // The status top is the negated y of its top-anchored position: with a primary and a
        // Details button that is 14 + 38 * 2 = 90.
        var height = RecipeCardPresentation.RequiredCardHeight(
            Body.preferredHeight,
            Status.preferredHeight,
            -Status.GetComponent<RectTransform>().anchoredPosition.y);
        // Equal min and preferred heights with zero flexible height pin the row to this size
        // inside its parent layout.
        var layout = Row.GetComponent<LayoutElement>() ?? Row.AddComponent<LayoutElement>();
        layout.minHeight = height;
        layout.preferredHeight = height;
        layout.flexibleHeight = 0f;
    }

    public void SetSaved(bool saved)
    {
        // Saved cards show the saved label and disable the button; passing false restores the save
        // label and re-enables it.
        if (PrimaryLabel != null)
            PrimaryLabel.text = saved
                ? RecipeCardPresentation.SavedAction
                : RecipeCardPresentation.SaveAction;
        if (PrimaryButton != null)
            PrimaryButton.interactable = !saved;
    }

    /// <summary>
    /// The phone action reuses the bottom Retry button. The label is set even while the button is
    /// hidden, so it is already correct when shown.
    /// </summary>
    public void ShowPhoneAction(bool visible, string label)
    {
        if (RetryLabel != null)
            RetryLabel.text = label;
        if (RetryRoot != null)
            RetryRoot.SetActive(visible);
    }
}

internal static class RecipeCardUiFactory
{
    public static RecipeCardUi Create(
        Transform parent,
        string name,
        string body,
        bool showPrimary,
        string primaryLabel,
        Action? onPrimary,
        Action? onRetry,
        Action? onDetails = null)
    {
        var row = UIFactory.Panel(
            name,
            parent,
            new Color(0.095f, 0.11f, 0.14f, 1f));
        var rowImage = row.GetComponent<Image>();
        // The panel background ignores raycasts, leaving clicks to the buttons on top of it.
        if (rowImage != null)
            rowImage.raycastTarget = false;
        var outline = row.AddComponent<Outline>();
        outline.effectColor = new Color(0.28f, 0.32f, 0.39f, 1f);
        outline.effectDistance = new Vector2(1f, -1f);

        var card = new RecipeCardUi { Row = row };
        card.Body = UIFactory.Text(name + "Body", body, row.transform, 14);
        card.Body.supportRichText = false;
        card.Body.raycastTarget = false;
        card.Body.horizontalOverflow = HorizontalWrapMode.Wrap;
        card.Body.verticalOverflow = VerticalWrapMode.Overflow;
        var bodyRect = card.Body.GetComponent<RectTransform>();
        bodyRect.anchorMin = Vector2.zero;
        bodyRect.anchorMax = Vector2.one;
        bodyRect.offsetMin = new Vector2(18f, 10f);
        // The right inset widens from 18 to 150 when the right-hand column will hold a button,
        // leaving room for the 112-wide buttons and their 14 margin.
        bodyRect.offsetMax = new Vector2(showPrimary || onDetails != null ? -150f : -18f, -10f);

        card.Status = UIFactory.Text(name + "Status", "", row.transform, 11, TextAnchor.UpperCenter);
        card.Status.raycastTarget = false;
        var statusRect = card.Status.GetComponent<RectTransform>();
        // Anchored at the top-right corner and pushed down past any buttons. Each button above it
        // takes 38 units, its 32 height plus a 6 gap, so with both buttons it starts 90 down.
        statusRect.anchorMin = new Vector2(1f, 1f);
        statusRect.anchorMax = new Vector2(1f, 1f);
        statusRect.pivot = new Vector2(1f, 1f);
        statusRect.sizeDelta = new Vector2(122f, 44f);
        // The status sits below the top buttons, in the same right column.
        statusRect.anchoredPosition = new Vector2(
            -14f,
            -14f - 38f * ((showPrimary ? 1 : 0) + (onDetails != null ? 1 : 0)));

        if (showPrimary)
        {
            var (primaryRoot, primaryButton, label) = UIFactory.RoundedButtonWithLabel(
                name + "Primary",
                primaryLabel,
                row.transform,
                new Color(0.20f, 0.42f, 0.55f),
                112f,
                32f,
                12,
                Color.white);
            card.PrimaryRoot = primaryRoot;
            card.PrimaryButton = primaryButton;
            card.PrimaryLabel = label;
            var rect = primaryRoot.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(1f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(1f, 1f);
            // With a Details button, the primary sits one slot lower at -52, because Details takes
            // the top slot at -14.
            rect.anchoredPosition = new Vector2(
                -14f,
                onDetails == null ? -14f : -52f);
            // Without onPrimary, the button is still shown but does nothing when clicked.
            if (onPrimary != null)
                ButtonUtils.AddListener(primaryButton, onPrimary);

            // The retry button exists only when the primary button does, which is why
            // ShowPhoneAction has no effect on cards without a primary.
            var (retryRoot, retry, retryLabel) = UIFactory.RoundedButtonWithLabel(
                name + "Retry",
                "Retry phone",
                row.transform,
                new Color(0.31f, 0.34f, 0.40f),
                112f,
                24f,
                10,
                Color.white);
            card.RetryRoot = retryRoot;
            card.RetryButton = retry;
            card.RetryLabel = retryLabel;
            var retryRect = retryRoot.GetComponent<RectTransform>();
            retryRect.anchorMin = new Vector2(1f, 0f);
            retryRect.anchorMax = new Vector2(1f, 0f);
            retryRect.pivot = new Vector2(1f, 0f);
            retryRect.anchoredPosition = new Vector2(-14f, 12f);
            if (onRetry != null)
                ButtonUtils.AddListener(retry, onRetry);
            // Starts hidden until ShowPhoneAction turns it on.
            retryRoot.SetActive(false);
        }

        if (onDetails != null)
        {
            var (detailsRoot, details, detailsLabel) = UIFactory.RoundedButtonWithLabel(
                name + "Details",
                "Details",
                row.transform,
                new Color(0.31f, 0.34f, 0.40f),
                112f,
                32f,
                12,
                Color.white);
            card.DetailsRoot = detailsRoot;
            card.DetailsButton = details;
            card.DetailsLabel = detailsLabel;
            var detailsRect = detailsRoot.GetComponent<RectTransform>();
            detailsRect.anchorMin = new Vector2(1f, 1f);
            detailsRect.anchorMax = new Vector2(1f, 1f);
            detailsRect.pivot = new Vector2(1f, 1f);
            detailsRect.anchoredPosition = new Vector2(-14f, -14f);
            ButtonUtils.AddListener(details, onDetails);
        }
        // Measures only after all children exist, because the status offset depends on which
        // buttons were added.
        card.RefreshHeight();
        return card;
    }
}
