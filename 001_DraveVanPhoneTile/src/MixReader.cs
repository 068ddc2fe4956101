using System.Collections.Generic;
using MelonLoader;

namespace DraveVan.PhoneTile;

/// <summary>Snapshot read-only copy of one live ordered mix definition.</summary>
public sealed class LocalMix
{
    public string Name = "";
    public string ProductId = "";
    public string GameName = "";   // RegisteredAssetName - the in-game blue localized label
    public string Base = "";       // first entry id
    public List<string> Ingredients = new();  // in order, ids only
    public List<LocalMixStep> Steps = new();
    /// <summary>
    /// Null unless saving this mix is disabled; holds the reason text.
    /// </summary>
    public string SaveDisabledReason;   // same-position coherent snapshot = {id,result,transform,effects} lacks a stable recipe key
}

public sealed class LocalMixStep
{
    public string IngredientId = "";
    public string OutputProductId = "";
    public List<string> OutputEffects = new();
    /// <summary>
    /// When false, OutputEffects holds no read data and should not be taken to mean no effects.
    /// </summary>
    public bool EffectsAvailable;
}
