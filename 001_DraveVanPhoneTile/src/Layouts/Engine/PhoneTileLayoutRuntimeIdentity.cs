/*
 * Reads the game version and six loaded assemblies into a diagnostics record, keeps that record in
 * a session, and judges whether a journal may be replayed. Each reader is a delegate: failures and
 * blank results become "unknown", and a missing optional component becomes "absent". The session
 * captures once with Initialize, may recapture when loading completes, and hands the snapshot to a
 * job only once it is complete. The support policy admits a journal only when the observed tuple
 * is complete, equals the journal's tuple, and the journal's revisions match a reviewed profile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DraveVan.RuntimeObservation;

namespace DraveVan.PhoneTile.Layouts.Engine;

public sealed record LayoutRuntimeComponentDiagnostics(
    string? AssemblyVersion,
    string? InformationalVersion,
    string? Sha256,
    string Availability)
{
    public string ObservedVersion =>
        !string.IsNullOrWhiteSpace(InformationalVersion)
            ? InformationalVersion
            : !string.IsNullOrWhiteSpace(AssemblyVersion) ? AssemblyVersion : Availability == "absent" ? "absent" : "unknown";
}

public sealed record LayoutRuntimeDiagnostics(
    string GameVersion,
    LayoutRuntimeComponentDiagnostics MelonLoader,
    LayoutRuntimeComponentDiagnostics S1Api,
    LayoutRuntimeComponentDiagnostics Sideload,
    LayoutRuntimeComponentDiagnostics CoreMod,
    LayoutRuntimeComponentDiagnostics PhoneMod,
    LayoutRuntimeComponentDiagnostics Spike)
{
    /// <summary>
    /// Hashes are not part of the tuple, so a capture that skipped hashing yields the same tuple.
    /// </summary>
    public LayoutApplyRuntimeTuple RuntimeTuple =>
        new(GameVersion, MelonLoader.ObservedVersion, S1Api.ObservedVersion, Sideload.ObservedVersion,
            CoreMod.ObservedVersion, PhoneMod.ObservedVersion, Spike.ObservedVersion);

    /// <summary>
    /// The required components must be "present". Sideload and Spike may also be "absent", but an
    /// "unknown" availability or an "unknown" game version makes the record incomplete.
    /// </summary>
    public bool IsComplete =>
        GameVersion != "unknown" &&
        MelonLoader.Availability == "present" &&
        S1Api.Availability == "present" &&
        CoreMod.Availability == "present" &&
        PhoneMod.Availability == "present" &&
        Sideload.Availability is "present" or "absent" &&
        Spike.Availability is "present" or "absent";
}

public sealed class LayoutRuntimeIdentityReader
{
    private readonly Func<string> _game;
    /// <summary>
    /// Fixed order: melon, s1Api, sideload, core, phone, spike. Capture depends on these positions.
    /// </summary>
    private readonly Func<Assembly>[] _assemblies;

    public LayoutRuntimeIdentityReader(
        Func<string> game,
        Func<Assembly> melon,
        Func<Assembly> s1Api,
        Func<Assembly> sideload,
        Func<Assembly> core,
        Func<Assembly> phone,
        Func<Assembly> spike)
    {
        _game = game ?? throw new ArgumentNullException(nameof(game));
        _assemblies = new[] { melon, s1Api, sideload, core, phone, spike };
        if (_assemblies.Any(reader => reader is null)) throw new ArgumentNullException(nameof(melon));
    }

    public LayoutRuntimeDiagnostics Capture() => Capture(true);
    /// <summary>
    /// Skips hashing, because the tuple only carries versions.
    /// </summary>
    public LayoutApplyRuntimeTuple ObserveTuple() => Capture(false).RuntimeTuple;

    private LayoutRuntimeDiagnostics Capture(bool includeHashes)
    {
        string game;
        // A throwing or blank game reader becomes "unknown", which keeps IsComplete false.
        try { game = _game(); } catch { game = "unknown"; }
        if (string.IsNullOrWhiteSpace(game)) game = "unknown";

        var components = _assemblies
            .Select((reader, index) => Observe(reader, index is 2 or 5, includeHashes))
            .ToArray();
        return new LayoutRuntimeDiagnostics(
            game, components[0], components[1], components[2], components[3], components[4], components[5]);
    }

    private static LayoutRuntimeComponentDiagnostics Observe(
        Func<Assembly> reader, bool optional, bool includeHashes)
    {
        Assembly? assembly;
        // A reader that throws yields "unknown" even for an optional component.
        try { assembly = reader(); } catch { return new(null, null, null, "unknown"); }
        if (assembly is null)
            return new(null, null, null, optional ? "absent" : "unknown");
        var version = LoadedAssemblyObservation.ReadAssemblyVersion(assembly);
        var informational = LoadedAssemblyObservation.ReadInformationalVersion(assembly);
        var hash = includeHashes ? LoadedAssemblyObservation.TryHashLoadedAssembly(assembly) : null;
        return new(
            version,
            informational,
            hash,
            string.IsNullOrWhiteSpace(version) && string.IsNullOrWhiteSpace(informational)
                ? "unknown"
                : "present");
    }

    internal static LayoutRuntimeIdentityReader CreateProduction() =>
        new(
            () => UnityEngine.Application.version,
            () => typeof(MelonLoader.MelonMod).Assembly,
            () => typeof(S1API.Items.ItemManager).Assembly,
            () => PhoneUiHostRuntime.ObservedSideloadAssembly,
            () => Loaded("DraveVan.BridgeMod"),
            () => typeof(PhoneTileMod).Assembly,
            () => Loaded("DraveVan.LayoutApplySpike"));

    /// <summary>
    /// Matches the simple assembly name exactly and by ordinal comparison, returning null when
    /// nothing matches. Observe then turns that null into "absent" or "unknown".
    /// </summary>
    private static Assembly? Loaded(string name) =>
        AppDomain.CurrentDomain.GetAssemblies()
            .FirstOrDefault(assembly => string.Equals(assembly.GetName().Name, name, StringComparison.Ordinal));
}

public sealed class LayoutRuntimeIdentitySession
{
    private readonly Func<LayoutRuntimeDiagnostics> _capture;
    /// <summary>
    /// Null until Initialize runs.
    /// </summary>
    public LayoutRuntimeDiagnostics Current { get; private set; }

    public LayoutRuntimeIdentitySession(Func<LayoutRuntimeDiagnostics> capture)
    {
        _capture = capture ?? throw new ArgumentNullException(nameof(capture));
    }

    public LayoutRuntimeDiagnostics Initialize() => Current = _capture();

    public LayoutRuntimeDiagnostics Initialize(Action<LayoutRuntimeDiagnostics> bind)
    {
        if (bind is null) throw new ArgumentNullException(nameof(bind));
        var diagnostics = Initialize();
        bind(diagnostics);
        return diagnostics;
    }

    /// <summary>
    /// Returns false and keeps the snapshot while a job is active or once a complete snapshot
    /// exists. Otherwise it recaptures and returns true.
    /// </summary>
    public bool RefreshAtLoadComplete(bool hasActiveJob)
    {
        if (hasActiveJob || Current?.IsComplete == true) return false;
        Current = _capture();
        return true;
    }

    public bool RefreshAtLoadComplete(bool hasActiveJob, Action<LayoutRuntimeDiagnostics> bind)
    {
        if (bind is null) throw new ArgumentNullException(nameof(bind));
        if (!RefreshAtLoadComplete(hasActiveJob)) return false;
        // Runs only after a recapture, so the callback never sees a stale snapshot.
        bind(Current!);
        return true;
    }

    public LayoutRuntimeDiagnostics FreezeForJob()
    {
        // Also throws when Initialize was never called, because Current is then null.
        if (Current?.IsComplete != true)
            throw new InvalidOperationException("RUNTIME_OBSERVATION_INCOMPLETE");
        return Current;
    }
}

public sealed record ReviewedGameProfile(
    string GameVersion, string CatalogRevision, string LayoutRevision, string EvidenceReference);

public sealed class LayoutRuntimeSupportPolicy
{
    private readonly ReviewedGameProfile[] _profiles;
    public LayoutRuntimeSupportPolicy(IEnumerable<ReviewedGameProfile> profiles)
    {
        _profiles = (profiles ?? throw new ArgumentNullException(nameof(profiles))).ToArray();
    }

    /// <summary>
    /// Both revisions must equal these fixed strings. A profile must also match all three values
    /// and carry a non-blank evidence reference.
    /// </summary>
    public bool IsSupported(string gameVersion, string catalogRevision, string layoutRevision)
        => catalogRevision == "c1-58a008c160cf7255e6f3d2a03ec54d075dc0d607a6a5a683b03eb5d24edf5cb9" &&
           layoutRevision == "g1-7b34d3b8a094343742351e1a89e697fdc49dc979117c30e416311233be3b4a90" && _profiles.Any(profile =>
              profile.GameVersion == gameVersion &&
              profile.CatalogRevision == catalogRevision &&
              profile.LayoutRevision == layoutRevision &&
              !string.IsNullOrWhiteSpace(profile.EvidenceReference));

    public static bool IsSupported(LayoutApplyJournal journal)
        => Reviewed.IsSupported(
            journal.RuntimeTuple.GameVersion, journal.CatalogRevision, journal.LayoutRevision);

    public static bool AdmitsJournal(LayoutApplyRuntimeTuple observed, LayoutApplyJournal journal)
        => LayoutRuntimeObservation.IsComplete(observed) &&
           observed == journal.RuntimeTuple && IsSupported(journal);

    /// <summary>
    /// Built once from the generated profile list when the type is first used.
    /// </summary>
    public static LayoutRuntimeSupportPolicy Reviewed { get; } = new(GeneratedLayoutRuntimeSupportProfiles.Profiles);
}
