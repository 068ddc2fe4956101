/*
 * Raises Invalidated with a refresh surface value and exposes the surfaces currently pending.
 */
using System;

namespace DraveVan.BridgeMod;

internal interface ILocalRefreshInvalidationSource
{
    event Action<LocalRefreshSurface> Invalidated;
    LocalRefreshSurface Pending { get; }
}
