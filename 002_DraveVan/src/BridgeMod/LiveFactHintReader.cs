/*
 * Names four live fact domains and three read outcomes, with None as the default.
 */
namespace DraveVan.BridgeMod;

internal enum LiveFactDomain
{
    Rank,
    ElapsedDays,
    Properties,
    Money,
}

internal enum LiveOverlayReadStatus
{
    None,
    Accepted,
    Rejected,
}
