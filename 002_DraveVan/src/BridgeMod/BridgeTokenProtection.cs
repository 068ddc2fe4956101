/*
 * Encrypts and decrypts a bridge token with Windows DPAPI, using the current-user scope and fixed
 * entropy, and stores the result as Base64. Protect throws on bad input or on a non-Windows
 * system, while TryUnprotect turns those cases and decoding failures into false. The raw token and
 * its Base64 form are both held to the same length limit. Byte buffers are zeroed in finally
 * blocks.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace DraveVan.BridgeMod;

internal static class BridgeTokenProtection
{
    // Entropy is not secret; it merely binds this credential format to our app.
    private static readonly byte[] Entropy =
        Encoding.UTF8.GetBytes("DraveVan.BridgeToken.v1");
    /// <summary>
    /// Strict decoding throws on malformed bytes instead of substituting characters, so a corrupted
    /// payload fails instead of becoming a garbled token.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 =
        new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
    /// <summary>
    /// One limit covers both the plain token and the Base64 blob.
    /// </summary>
    public const int MaxProtectedTokenLength = 2048;

    /// <summary>
    /// Null and empty values are rejected, as is anything over the limit.
    /// </summary>
    private static bool IsBounded(string? value) =>
        !string.IsNullOrEmpty(value) && value.Length <= MaxProtectedTokenLength;

    public static string Protect(string token)
    {
        // DPAPI is only available on Windows.
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException(
                "Bridge credential protection requires Windows.");
        if (!IsBounded(token))
            throw new ArgumentException("Bridge token was invalid.", nameof(token));

        // The strict encoder can throw here on a lone surrogate, and that exception reaches the
        // caller.
        byte[] plaintext = StrictUtf8.GetBytes(token);
        byte[]? protectedBytes = null;
        try
        {
            // CurrentUser scope: the blob only decrypts for the same Windows account,
            // so a copied keystore can't be read by someone else's login.
            protectedBytes = ProtectedData.Protect(plaintext, Entropy,
                DataProtectionScope.CurrentUser);
            string encoded = Convert.ToBase64String(protectedBytes);
            // Base64 adds about a third, so a 1536-byte DPAPI blob already makes 2048 characters.
            if (encoded.Length > MaxProtectedTokenLength)
                throw new InvalidOperationException(
                    "Protected bridge token exceeded the local limit.");
            return encoded;
        }
        finally
        {
            // Only the byte copies are wiped. The token string itself stays in managed memory.
            CryptographicOperations.ZeroMemory(plaintext);
            if (protectedBytes is not null)
                CryptographicOperations.ZeroMemory(protectedBytes);
        }
    }

    public static bool TryUnprotect(string protectedToken, out string? token)
    {
        token = null;
        if (!OperatingSystem.IsWindows())
            return false;
        if (string.IsNullOrWhiteSpace(protectedToken)
            || protectedToken.Length > MaxProtectedTokenLength)
            return false;

        byte[]? protectedBytes = null, unprotectedBytes = null;
        try
        {
            // Any failure — corrupt blob, different account, malformed UTF-8 — just
            // means "no valid token".
            protectedBytes = Convert.FromBase64String(protectedToken);
            unprotectedBytes = ProtectedData.Unprotect(protectedBytes, Entropy,
                DataProtectionScope.CurrentUser);
            string decoded = StrictUtf8.GetString(unprotectedBytes);
            // The same bound as Protect applies, so a blob that decrypts to an empty string gives
            // false.
            if (!IsBounded(decoded))
                return false;
            token = decoded;
            return true;
        }
        catch (Exception ex) when (
            ex is FormatException or CryptographicException or DecoderFallbackException)
        {
            return false;
        }
        finally
        {
            if (protectedBytes is not null)
                CryptographicOperations.ZeroMemory(protectedBytes);
            if (unprotectedBytes is not null)
                CryptographicOperations.ZeroMemory(unprotectedBytes);
        }
    }
}
