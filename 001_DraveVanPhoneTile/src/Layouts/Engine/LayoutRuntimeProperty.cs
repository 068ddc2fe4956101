/*
 * Holds the runtime state of one property: ownership, culling, buildable enumeration completeness
 * and count, and its grid GUIDs.
 */
namespace DraveVan.PhoneTile.Layouts.Engine;

public sealed record LayoutRuntimeProperty(
    string PropertyCode,
    bool Owned,
    bool IsContentCulled,
    bool BuildableEnumerationComplete,
    int BuildableCount,
    IReadOnlyList<string> GridGuids);
