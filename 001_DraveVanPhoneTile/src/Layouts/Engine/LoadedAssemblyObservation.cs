using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace DraveVan.RuntimeObservation;

/// <summary>
/// Version and file facts of a loaded assembly; every read answers null instead of throwing.
/// </summary>
internal static class LoadedAssemblyObservation
{
    public static string? ReadAssemblyVersion(Assembly assembly)
    {
        try { return assembly.GetName().Version?.ToString(); }
        catch { return null; }
    }

    public static string? ReadInformationalVersion(Assembly assembly) =>
        DraveVan.PhoneTile.PhoneUiSideloadBridge.ReadVersion(assembly);

    /// <summary>
    /// Lowercase SHA-256 of the assembly file; null for an in-memory assembly or an unreadable file.
    /// </summary>
    public static string? TryHashLoadedAssembly(Assembly assembly)
    {
        try
        {
            var location = assembly.Location;
            return string.IsNullOrEmpty(location)
                ? null
                : Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(location))).ToLowerInvariant();
        }
        catch { return null; }
    }
}
