/*
 * Holds one rank reading: label, tier, XP and total XP.
 */
namespace DraveVan.BridgeMod;

internal sealed record RankQuartet(string Label, int Tier, int Xp, int TotalXp);
