/*
 * Holds pending journals and whether any unidentifiable journal was skipped.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace DraveVan.PhoneTile.Layouts.Engine;

public sealed record LayoutJournalDiscovery(
    IReadOnlyList<LayoutApplyJournal> Pending,
    bool SkippedUnidentifiable);
