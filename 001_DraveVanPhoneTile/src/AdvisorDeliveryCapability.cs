namespace DraveVan.PhoneTile;

// How Advisor dispatches can reach the player: the tile inbox alone, or
// also native phone messages when they are available.
internal enum AdvisorDeliveryCapability
{
    TileInboxOnly,
    NativeMessagesAvailable,
    NativeMessagesUnavailable,
}
