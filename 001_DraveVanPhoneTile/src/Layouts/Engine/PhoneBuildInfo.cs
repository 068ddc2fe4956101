/*
 * Holds compile-time constants naming the assembly and its version string.
 */
namespace DraveVan.PhoneTile.Layouts.Engine;

internal static class PhoneBuildInfo
{
    public const string AssemblyName = "DraveVan.PhoneTile";
    public const string Version = "0.4.0";
 }
