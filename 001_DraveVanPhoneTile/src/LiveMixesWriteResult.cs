/*
 * Outcomes of a live mixes write, from not dirty to written.
 */
using UnityEngine;
using BridgeContracts = DraveVan.BridgeContracts;

namespace DraveVan.PhoneTile;

internal enum LiveMixesWriteResult
{
    NotDirty,
    InvalidScope,
    SourceUnavailable,
    Unchanged,
    FailedWrite,
    Written
}
