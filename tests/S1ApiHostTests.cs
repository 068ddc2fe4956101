/*
 * Tests the recipe card that RecipeCardUiFactory builds for the S1API host. The first test checks
 * that each button reaches its own callback. It also checks that the retry button stays hidden
 * until ShowPhoneAction turns it on, and that SetSaved locks the primary button under the saved
 * label. The second test checks that after RefreshHeight a long status line ends above the phone
 * button rather than under it.
 */
using DraveVan.PhoneTile;
using UnityEngine;
using Xunit;

namespace DraveVan.Tests;

public sealed class S1ApiHostTests
{
    [Fact]
    public void Recipe_card_built_through_the_ui_factory_answers_its_buttons()
    {
        // Each counter belongs to one callback, so the tuple check below shows that every button
        // reached its own handler exactly once. It also shows that SetSaved invoked none of them.
        int primary = 0, retry = 0, details = 0;
        var card = RecipeCardUiFactory.Create(new GameObject("List").transform, "Card", "Sour Kush", true,
            RecipeCardPresentation.SaveAction, () => primary++, () => retry++, () => details++);

        card.PrimaryButton!.onClick.Invoke();
        card.DetailsButton!.onClick.Invoke();
        // The retry row exists from creation but stays inactive until ShowPhoneAction asks for it.
        Assert.False(card.RetryRoot!.activeInHierarchy);
        card.ShowPhoneAction(true, RecipeCardPresentation.RetryPhoneAction);
        Assert.True(card.RetryRoot.activeInHierarchy);
        card.RetryButton!.onClick.Invoke();
        card.SetSaved(true);

        // SetSaved ran after the three clicks and left every counter at 1, so marking the card
        // saved fires no callback.
        Assert.Equal((1, 1, 1), (primary, retry, details));
        Assert.False(card.PrimaryButton.interactable);
        Assert.Equal(RecipeCardPresentation.SavedAction, card.PrimaryLabel!.text);
    }

    [Fact]
    public void Recipe_card_with_save_and_details_keeps_its_status_above_the_phone_button()
    {
        var card = RecipeCardUiFactory.Create(new GameObject("List").transform, "Card", "Sour Kush", true,
            RecipeCardPresentation.SaveAction, () => { }, () => { }, () => { });
        // A long status text gives preferredHeight a real size, so the layout check below compares
        // against laid-out text.
        card.Status.text = "Saved here - Sent to phone [OK]";
        card.ShowPhoneAction(true, RecipeCardPresentation.RetryPhoneAction);

        card.RefreshHeight();

        // The status's anchoredPosition.y is negated to turn it into a distance down from the top.
        // Adding the text's preferred height then gives where the text ends.
        var statusBottom = -card.Status.GetComponent<RectTransform>().anchoredPosition.y + card.Status.preferredHeight;
        var button = card.RetryRoot!.GetComponent<RectTransform>();
        // The button's top is worked out as row height minus its y minus its height. This is a
        // distance down from the row's top, so it can be compared with statusBottom.
        var buttonTop = card.Row.GetComponent<UnityEngine.UI.LayoutElement>().preferredHeight
            - button.anchoredPosition.y - button.sizeDelta.y;
        Assert.True(statusBottom <= buttonTop, $"status ends at {statusBottom}, the button starts at {buttonTop}");
    }
}
