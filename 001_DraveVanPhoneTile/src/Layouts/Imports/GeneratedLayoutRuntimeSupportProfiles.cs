/*
 * Lists the game profiles built with ReviewedGameProfile. Both entries pass the same second value,
 * equal to GeneratedLayoutApplyCatalog.CatalogRevision, and the same third value; they differ only
 * in their first and last arguments.
 */
using DraveVan.PhoneTile.Layouts.Engine;

namespace DraveVan.PhoneTile.Layouts.Imports;

public static class GeneratedLayoutRuntimeSupportProfiles
{
    public static readonly ReviewedGameProfile[] Profiles = new[] {
        new ReviewedGameProfile(
            "0.4.6f13",
            "c1-58a008c160cf7255e6f3d2a03ec54d075dc0d607a6a5a683b03eb5d24edf5cb9",
            "g1-7b34d3b8a094343742351e1a89e697fdc49dc979117c30e416311233be3b4a90",
            "docs/superpowers/evidence/hh-366/2026-10-02-hh-368-stable-preservation.md"),
        new ReviewedGameProfile(
            "0.4.7f12",
            "c1-58a008c160cf7255e6f3d2a03ec54d075dc0d607a6a5a683b03eb5d24edf5cb9",
            "g1-7b34d3b8a094343742351e1a89e697fdc49dc979117c30e416311233be3b4a90",
            "docs/superpowers/evidence/hh-366/2026-10-11-hh-369-047f12-geometry.md")
    };
}
