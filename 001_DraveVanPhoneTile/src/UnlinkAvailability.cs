/*
 * Decides whether unlinking is offered from a bridge status. An explicit CanUnlink wins, a pairing
 * code rules unlinking out, and otherwise the legacy status text must contain a synced or paired
 * token.
 */
using System;
using DraveVan.BridgeMod;

namespace DraveVan.PhoneTile;

public static class UnlinkAvailability
{
    public static bool IsAvailable(BridgeStatus status)
    {
        if (status.CanUnlink.HasValue)
            return status.CanUnlink.Value;

        if (!string.IsNullOrEmpty(status.PairingCode))
            return false;

        return ContainsLegacyStateToken(status.Status, "synced") ||
            ContainsLegacyStateToken(status.Status, "paired");
    }

    private static bool ContainsLegacyStateToken(string? status, string expected)
    {
        if (string.IsNullOrEmpty(status))
            return false;

        var tokenStart = -1;
        // Tokens are runs of letters, digits, '-' and '_', compared ignoring case, and the loop
        // runs up to Length so a final token is checked too. "Paired, ok" matches, but "unpaired"
        // and "not-paired" do not.
        for (var i = 0; i <= status.Length; i++)
        {
            var tokenCharacter = i < status.Length &&
                (char.IsLetterOrDigit(status[i]) || status[i] == '-' || status[i] == '_');
            if (tokenCharacter)
            {
                if (tokenStart < 0)
                    tokenStart = i;
                continue;
            }

            if (tokenStart >= 0)
            {
                if (string.Equals(
                        status.Substring(tokenStart, i - tokenStart),
                        expected,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                tokenStart = -1;
            }
        }
        return false;
    }
}
