/*
 * Binds a confirmation to one exact preflight snapshot. Create hashes the snapshot to a SHA-256
 * hex digest and builds a phrase from the property code and the digest's first twelve characters.
 * TryConfirm sets the receipt confirmed only when the phrase matches exactly and the given
 * snapshot still hashes to the same digest. Any change to the save, prices, runtime versions, host
 * role, sequence or planned operations therefore invalidates the receipt.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace DraveVan.PhoneTile.Layouts.Engine;

public sealed class LayoutConfirmationReceipt
{
    private LayoutConfirmationReceipt(string bindingHash, string phrase)
    {
        BindingHash = bindingHash;
        ConfirmationPhrase = phrase;
    }

    public string BindingHash { get; }
    public string ConfirmationPhrase { get; }
    public bool IsConfirmed { get; private set; }

    public static LayoutConfirmationReceipt Create(LayoutPreflightSnapshot snapshot)
    {
        if (snapshot is null) throw new ArgumentNullException(nameof(snapshot));
        var hash = Hash(snapshot);
        // Example: property code "A1" with a digest starting "3f2a9c01b7de" gives the phrase
        // "confirm A1 3f2a9c01b7de apply".
        return new(hash, $"confirm {snapshot.PropertyCode} {hash[..12]} apply");
    }

    public bool Matches(LayoutPreflightSnapshot snapshot) =>
        snapshot is not null && string.Equals(BindingHash, Hash(snapshot), StringComparison.Ordinal);

    public bool TryConfirm(string phrase, LayoutPreflightSnapshot snapshot)
    {
        // Both comparisons are ordinal and case-sensitive. A failed attempt leaves IsConfirmed
        // unchanged, and nothing here ever resets it.
        if (!Matches(snapshot) || !string.Equals(phrase, ConfirmationPhrase, StringComparison.Ordinal)) return false;
        IsConfirmed = true;
        return true;
    }

    /// <summary>
    /// Each field becomes one string, and the strings are joined with newlines before hashing, so
    /// field order is part of the binding. Counts and cents use the parameterless ToString, while
    /// prices, coordinates and rotation use invariant culture.
    /// </summary>
    private static string Hash(LayoutPreflightSnapshot snapshot)
    {
        var runtime = snapshot.RuntimeTuple;
        var values = new List<string>
        {
            snapshot.SaveFingerprint,
            snapshot.PropertyCode,
            snapshot.ObjectCount.ToString(),
            string.Join(",", snapshot.OrderedOperationGuids),
            string.Join(",", snapshot.OrderedLayoutObjectIds),
            snapshot.CatalogRevision,
            snapshot.LayoutRevision,
            snapshot.ContentSha256,
            snapshot.TotalCents.ToString(),
            snapshot.BalanceCents.ToString(),
            string.Join(",", snapshot.Items.Select(item => PriceCents(item.Price).ToString(CultureInfo.InvariantCulture))),
            runtime.GameVersion,
            runtime.MelonLoaderVersion,
            runtime.S1ApiVersion,
            runtime.SideloadVersion,
            runtime.CoreModVersion,
            runtime.PhoneModVersion,
            runtime.SpikeVersion,
            snapshot.IsHost ? "host" : "client",
            snapshot.PreflightSequence.ToString(),
        };
        // Each durable operation adds one pipe-joined line, in order, followed by one line per
        // footprint tile. A missing parent GUID or host owner GUID becomes an empty field.
        foreach (var operation in snapshot.OrderedDurableOperations)
        {
            values.Add(string.Join(
                "|",
                "operation",
                operation.OperationGuid.ToString("D"),
                operation.LayoutObjectId,
                operation.GameItemId,
                operation.PlacementClass.ToString(),
                operation.GridOrSurfaceId,
                operation.NativeX.ToString(CultureInfo.InvariantCulture),
                operation.NativeY.ToString(CultureInfo.InvariantCulture),
                operation.NativeRotation.ToString(CultureInfo.InvariantCulture),
                operation.RequiredConfiguration,
                operation.ParentOperationGuid?.ToString("D") ?? "",
                operation.HostTileOwnerGuid ?? ""));
            foreach (var footprint in operation.ProceduralFootprint)
            {
                values.Add(string.Join(
                    "|",
                    "footprint",
                    footprint.TileIndex.ToString(CultureInfo.InvariantCulture),
                    footprint.X.ToString(CultureInfo.InvariantCulture),
                    footprint.Y.ToString(CultureInfo.InvariantCulture)));
            }
        }
        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("\n", values)))).ToLowerInvariant();
    }

    /// <summary>
    /// Throws instead of hashing a price that does not convert to exact cents or converts to zero
    /// or less, so no receipt can be created for such a snapshot.
    /// </summary>
    private static long PriceCents(float price)
    {
        if (!LayoutPreflight.TryToCents(price, out var cents) || cents <= 0)
            throw new InvalidOperationException("Confirmation prices must be exact positive cents.");
        return cents;
    }
}
