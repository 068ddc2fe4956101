/*
 * Holds the bridge's fixed backend base address and version strings, plus its timing intervals.
 * Pairing is polled every 5 seconds, while snapshots and latest-state and phone recipe polls run
 * every 30 seconds. Failures back off for 10 seconds.
 */
using System;
namespace DraveVan.BridgeMod;

internal static class BridgeConstants
{
    public const string BackendBaseUrl = "https://bridge-backend.example";
    public const string ModVersion = "0.4.0";
    public const string TargetGameVersion = "0.4.7f12";
    public const string TargetMelonLoaderVersion = "0.7.3";
    public static readonly TimeSpan PairingPollInterval = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan SnapshotInterval = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan LatestPollInterval = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan PhoneRecipePollInterval = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan RetryBackoff = TimeSpan.FromSeconds(10);
}
