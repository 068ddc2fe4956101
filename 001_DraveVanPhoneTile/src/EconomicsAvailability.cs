/*
 * Two state sets: economics readiness, and the manual sync progression from idle through queued
 * and syncing.
 */
using System.Net.Http;
using System.Text.Json;
using UnityEngine;
using BridgeContracts = DraveVan.BridgeContracts;

namespace DraveVan.PhoneTile;

internal enum EconomicsState
{
    Ready,
    Calculating,
    Unavailable
}

internal enum ManualSyncState
{
    Idle,
    Queued,
    Syncing,
    Success,
    Unavailable
}
