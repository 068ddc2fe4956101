using System;

namespace DraveVan.BridgeMod;

/// <summary>
/// Production DPAPI implementation. DPAPI CurrentUser binds the blob to the
/// same Windows identity that reads it back, so a copied keystore cannot be
/// decrypted by another user.
/// </summary>
internal sealed class WindowsBridgeTokenProtector : IBridgeTokenProtector
{
    public const int MaxProtectedTokenLength = 2048;

    public string Protect(string token)
    {
        // Tighter 256 limit layered on the shared 2048 check, so a token accepted here always fits
        // both.
        if (!PairingScope.IsBounded(token, 256))
            throw new ArgumentException("Bridge token was invalid.", nameof(token));
        return BridgeTokenProtection.Protect(token);
    }

    public bool TryUnprotect(string protectedToken, out string? token)
    {
        token = null;
        // A token that decrypts but exceeds the 256 limit is rejected, matching what Protect
        // accepts.
        if (!BridgeTokenProtection.TryUnprotect(protectedToken, out string? decoded)
            || !PairingScope.IsBounded(decoded, 256))
            return false;
        token = decoded;
        return true;
    }
}
