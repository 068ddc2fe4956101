using System.Text.Json;

namespace DraveVan.BridgeMod;

/// <summary>
/// Keeps BridgeLocalSettings in DraveVan/bridge-settings.json, written atomically. The bridge token
/// is stored only protected; where protection refuses, it lives for the session only, nothing is
/// written for it and no bridge-auth.json (the tile's token seam) is published.
/// </summary>
internal sealed class BridgeSettingsStore
{
    private const long MaxSettingsBytes = 64 * 1024;
    private readonly MelonBridgeLogger _logger;
    private readonly IBridgeTokenProtector _protector;
    private readonly string _settingsPath;
    private readonly string _authPath;

    internal BridgeSettingsStore(MelonBridgeLogger logger, IBridgeTokenProtector protector, string directory)
    {
        _logger = logger;
        _protector = protector;
        _settingsPath = Path.Combine(directory, "bridge-settings.json");
        _authPath = Path.Combine(directory, "bridge-auth.json");
    }

    public static BridgeSettingsStore Create(MelonBridgeLogger logger) => new(
        logger,
        new WindowsBridgeTokenProtector(),
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "AppData", "LocalLow", "TVGS", "Schedule I", "DraveVan"));

    /// <summary>The stored settings, or fresh ones when the file is missing, oversized or unreadable.</summary>
    public BridgeLocalSettings Load()
    {
        try
        {
            var info = new FileInfo(_settingsPath);
            if (info.Exists && info.Length is > 0 and <= MaxSettingsBytes)
            {
                return JsonSerializer.Deserialize<BridgeLocalSettings>(File.ReadAllBytes(_settingsPath)) ?? new();
            }
        }
        catch (Exception ex)
        {
            _logger.WarningThrottled("Bridge settings were unreadable; starting unpaired.", ex);
        }
        return new();
    }

    public bool Save(BridgeLocalSettings settings)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath)!);
            BridgeStatusWriter.WriteAtomic(_settingsPath, JsonSerializer.Serialize(settings));
            return true;
        }
        catch (Exception ex)
        {
            _logger.WarningThrottled("Bridge settings write failed.", ex);
            return false;
        }
    }

    /// <summary>The stored token and its verified scope, when both can be recovered.</summary>
    public bool TryReadToken(BridgeLocalSettings settings, out string token, out PairingScope scope)
    {
        token = "";
        scope = settings.VerifiedScope!;
        return settings.ProtectedBridgeToken is { } protectedToken
            && settings.VerifiedScope?.IsValid() == true
            && _protector.TryUnprotect(protectedToken, out token);
    }

    /// <summary>
    /// Stores the claimed token protected with its scope and publishes bridge-auth.json; returns
    /// false when protection refuses, leaving the token to the session.
    /// </summary>
    public bool StoreToken(BridgeLocalSettings settings, string token, PairingScope scope)
    {
        string protectedToken;
        try
        {
            protectedToken = _protector.Protect(token);
        }
        catch (Exception ex)
        {
            _logger.Info("Bridge token kept for this session only: " + ex.Message);
            return false;
        }

        settings.ProtectedBridgeToken = protectedToken;
        settings.VerifiedScope = scope;
        if (!Save(settings))
        {
            return false;
        }
        try
        {
            BridgeStatusWriter.WriteAtomic(_authPath, JsonSerializer.Serialize(new
            {
                paired = true,
                protectedBridgeToken = protectedToken,
            }));
            return true;
        }
        catch (Exception ex)
        {
            _logger.WarningThrottled("Bridge auth seam write failed.", ex);
            return false;
        }
    }

    /// <summary>Forgets the token and its scope, and withdraws the tile's seam.</summary>
    public void ForgetToken(BridgeLocalSettings settings)
    {
        settings.ProtectedBridgeToken = null;
        settings.VerifiedScope = null;
        Save(settings);
        try
        {
            File.Delete(_authPath);
        }
        catch (Exception ex)
        {
            _logger.WarningThrottled("Bridge auth seam removal failed.", ex);
        }
    }
}
