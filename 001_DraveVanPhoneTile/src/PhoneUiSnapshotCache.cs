/*
 * Holds the most recent envelope string for state polling. Until the first Set it returns a
 * retryable CATALOG_UNAVAILABLE failure at revision 0. Null or empty envelopes are refused.
 */
namespace DraveVan.PhoneTile;

using System;

/// <summary>Last-good frontend snapshot for status polling.</summary>
internal sealed class PhoneUiSnapshotCache
{
    internal string Current => _current;

    internal void Set(string envelope)
    {
        if (string.IsNullOrEmpty(envelope))
        {
            throw new ArgumentException("A cached envelope cannot be empty.", nameof(envelope));
        }

        _current = envelope;
    }

    private string _current = PhoneUiEnvelope.Failure(
        0,
        new PhoneUiError(
            "CATALOG_UNAVAILABLE",
            "Recipes are unavailable.",
            Retryable: true));
}
