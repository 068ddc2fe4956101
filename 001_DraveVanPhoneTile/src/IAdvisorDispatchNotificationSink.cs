/*
 * Single-method notification contract; TryShow reports whether the given text was shown.
 */
using UnityEngine;
using BridgeContracts = DraveVan.BridgeContracts;

namespace DraveVan.PhoneTile;

public interface IAdvisorDispatchNotificationSink
{
    bool TryShow(string text);
}
