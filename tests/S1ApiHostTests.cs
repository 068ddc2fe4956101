using DraveVan.PhoneTile;
using UnityEngine;
using Xunit;

namespace DraveVan.Tests;

public sealed class S1ApiHostTests
{
    [Fact]
    public void Recipe_card_built_through_the_ui_factory_answers_its_buttons()
    {
        int primary = 0, retry = 0, details = 0;
        var card = RecipeCardUiFactory.Create(new GameObject("List").transform, "Card", "Sour Kush", true,
            RecipeCardPresentation.SaveAction, () => primary++, () => retry++, () => details++);

        card.PrimaryButton!.onClick.Invoke();
        card.DetailsButton!.onClick.Invoke();
        Assert.False(card.RetryRoot!.activeInHierarchy);
        card.ShowPhoneAction(true, RecipeCardPresentation.RetryPhoneAction);
        Assert.True(card.RetryRoot.activeInHierarchy);
        card.RetryButton!.onClick.Invoke();
        card.SetSaved(true);

        Assert.Equal((1, 1, 1), (primary, retry, details));
        Assert.False(card.PrimaryButton.interactable);
        Assert.Equal(RecipeCardPresentation.SavedAction, card.PrimaryLabel!.text);
    }
}
