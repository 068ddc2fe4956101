/*
 * Throws an InvalidOperationException carrying the given failure code whenever the observed
 * condition is false.
 */
using System;

namespace DraveVan.PhoneTile.Layouts.Engine;

public static class LayoutVerifier
{
    public static void Require(bool observed, string failureCode)
    {
        if (!observed) throw new InvalidOperationException(failureCode);
    }
}
