/*
 * Records for the advisor screen. Each dispatch carries display strings and a read flag. The
 * screen record pairs the dispatch list with the load state, an optional error, an unread count
 * and the delivery capability.
 */
using System.Collections.Generic;

namespace DraveVan.PhoneTile;

internal sealed record AdvisorDispatchViewModel(
    string Id,
    string Persona,
    string TimestampLabel,
    string Headline,
    string Body,
    bool IsRead);

internal sealed record AdvisorScreenViewModel
{
    public AdvisorScreenViewModel(
        PhoneUiLoadState state,
        PhoneUiError? error,
        IReadOnlyList<AdvisorDispatchViewModel> dispatches,
        int unreadCount,
        AdvisorDeliveryCapability deliveryCapability)
    {
        State = state;
        Error = error;
        // Only the dispatch list goes through PhoneViewModelCollections.Freeze, with its parameter
        // name; the other values are stored as passed.
        Dispatches = PhoneViewModelCollections.Freeze(dispatches, nameof(dispatches));
        // UnreadCount is taken as given and is not counted from the dispatches' IsRead flags.
        UnreadCount = unreadCount;
        DeliveryCapability = deliveryCapability;
    }

    public PhoneUiLoadState State { get; }
    public PhoneUiError? Error { get; }
    public IReadOnlyList<AdvisorDispatchViewModel> Dispatches { get; }
    public int UnreadCount { get; }
    public AdvisorDeliveryCapability DeliveryCapability { get; }
}
