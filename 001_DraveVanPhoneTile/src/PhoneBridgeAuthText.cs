/*
 * Reads a JSON pairing file and returns a token only when "paired" is true and
 * "protectedBridgeToken" is a string that BridgeTokenProtection can unprotect to a non-null value.
 * Every other outcome, including read or parse failures, yields an unpaired result with no token.
 */
using System;
using System.IO;
using System.Text.Json;
using DraveVan.BridgeMod;

namespace DraveVan.PhoneTile;

internal sealed record PhoneBridgeAuth(string? Token, bool Paired);

internal sealed class PhoneBridgeAuthReader {
    private readonly string _path;
    private readonly Func<string, string> _readAllText;

    public static string DefaultSeamPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "AppData", "LocalLow", "TVGS", "Schedule I", "DraveVan", "bridge-auth.json");

    /// <summary>
    /// The read delegate defaults to File.ReadAllText and can be replaced, for example in tests.
    /// </summary>
    public PhoneBridgeAuthReader(string seamPath, Func<string, string>? readAllText = null) {
        _path = seamPath;
        _readAllText = readAllText ?? File.ReadAllText;
    }

    public PhoneBridgeAuth Read() {
        // Only I/O, access and JSON errors are turned into an unpaired result; any other exception
        // reaches the caller.
        try {
            using var doc = JsonDocument.Parse(_readAllText(_path));
            var root = doc.RootElement;
            // "paired" must be the JSON literal true, so a string "true" or the number 1 counts as
            // unpaired.
            if (!root.TryGetProperty("paired", out var paired) ||
                paired.ValueKind != JsonValueKind.True) {
                return new PhoneBridgeAuth(null, false);
            }
            if (!root.TryGetProperty("protectedBridgeToken", out var protectedToken) ||
                protectedToken.ValueKind != JsonValueKind.String) {
                return new PhoneBridgeAuth(null, false);
            }
            return BridgeTokenProtection.TryUnprotect(protectedToken.GetString(), out var token) && token is not null
                ? new PhoneBridgeAuth(token, true)
                : new PhoneBridgeAuth(null, false);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) {
            return new PhoneBridgeAuth(null, false);
        }
    }
}
