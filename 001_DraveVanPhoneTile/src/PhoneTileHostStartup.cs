/*
 * Syncs the challenge handshake first, then arms runtime state, and returns the sync result.
 */
using System;

namespace DraveVan.PhoneTile;

public static class PhoneTileHostStartup
{
    public static TileChallengeSyncResult Initialize(
        TileChallengeHandshakeWriter writer,
        Action armRuntimeState)
    {
        var syncResult = writer.Sync();

        // Runs only after Sync returns, so an exception from Sync skips arming.
        armRuntimeState();

        return syncResult;
    }
}
