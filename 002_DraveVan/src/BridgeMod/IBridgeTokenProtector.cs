/*
 * Contract for protecting a token and reversing it, where the reverse step reports failure through
 * its bool result.
 */
namespace DraveVan.BridgeMod;

internal interface IBridgeTokenProtector
{
    string Protect(string token);
    bool TryUnprotect(string protectedToken, out string token);
}
