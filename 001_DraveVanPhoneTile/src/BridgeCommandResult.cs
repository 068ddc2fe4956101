/*
 * Pairs a request id with a status string for one bridge command.
 */
namespace DraveVan.PhoneTile;

internal sealed record BridgeCommandResult(string RequestId, string Status);
