/*
 * Tags InvalidDataException with a LayoutAdmissionFailure reason that callers can read back, maps
 * LayoutApplyState to fixed snake_case JSON strings, and builds refund amounts from a journal's
 * recorded debit. The converter's one name table drives both Read and Write, so a state missing
 * from it fails in both directions. A LayoutRefundCommand can only come from ForDebit, which
 * checks the journal before negating the debit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraveVan.PhoneTile.Layouts.Engine;

internal static class LayoutAdmissionErrors
{
    /// <summary>
    /// A private object key means only this class can store or read the reason, and no string key
    /// set elsewhere in Exception.Data can collide with it.
    /// </summary>
    private static readonly object ReasonKey = new();

    public static InvalidDataException Create(
        LayoutAdmissionFailure reason,
        string message)
    {
        return new InvalidDataException(message)
        {
            Data = { [ReasonKey] = reason },
        };
    }

    public static LayoutAdmissionFailure? Reason(InvalidDataException error)
    {
        // Yields null for exceptions not built by Create, because the key is then absent.
        return error.Data[ReasonKey] is LayoutAdmissionFailure value ? value : null;
    }
}

public sealed class LayoutApplyStateJsonConverter : JsonConverter<LayoutApplyState>
{
    private static readonly IReadOnlyDictionary<LayoutApplyState, string> Names =
        new Dictionary<LayoutApplyState, string>()
        {
            [LayoutApplyState.Planned] = "planned",
            [LayoutApplyState.AwaitingConfirmation] = "awaiting_confirmation",
            [LayoutApplyState.Journaled] = "journaled",
            [LayoutApplyState.Debited] = "debited",
            [LayoutApplyState.Placing] = "placing",
            [LayoutApplyState.Verifying] = "verifying",
            [LayoutApplyState.Saving] = "saving",
            [LayoutApplyState.Succeeded] = "succeeded",
            [LayoutApplyState.RollingBack] = "rolling_back",
            [LayoutApplyState.RolledBack] = "rolled_back",
            [LayoutApplyState.RecoveryRequired] = "recovery_required",
            [LayoutApplyState.Cancelled] = "cancelled",
        };

    public override LayoutApplyState Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // A JSON null gives null here, which matches no name and reaches the exception below;
        // other non-string tokens make GetString itself throw.
        string? value = reader.GetString();
        foreach (KeyValuePair<LayoutApplyState, string> candidate in Names)
        {
            // Ordinal matching accepts only the exact lowercase names, so "Planned" or "PLANNED"
            // is rejected.
            if (string.Equals(candidate.Value, value, StringComparison.Ordinal))
            {
                return candidate.Key;
            }
        }

        throw new JsonException(
            $"Unknown layout apply state: {value ?? "<null>"}");
    }

    public override void Write(
        Utf8JsonWriter writer,
        LayoutApplyState value,
        JsonSerializerOptions options)
    {
        if (!Names.TryGetValue(value, out string? name))
        {
            throw new JsonException(
                $"Unknown layout apply state value: {value}");
        }

        writer.WriteStringValue(name);
    }
}

public sealed record LayoutApplyRuntimeTuple(
    string GameVersion,
    string MelonLoaderVersion,
    string S1ApiVersion,
    string SideloadVersion,
    string CoreModVersion,
    string PhoneModVersion,
    string SpikeVersion);

public sealed record LayoutApplyTransitionResult(
    LayoutApplyState State,
    bool Changed);

public sealed record LayoutRefundCommand
{
    /// <summary>
    /// Private, so the non-negative delta rule in ForDebit cannot be bypassed.
    /// </summary>
    private LayoutRefundCommand(long deltaCents)
    {
        DeltaCents = deltaCents;
    }

    public long DeltaCents { get; }

    public static LayoutRefundCommand ForDebit(
        LayoutApplyJournal journal)
    {
        if (!journal.DebitApplied)
        {
            throw new InvalidOperationException(
                "Cannot refund a debit that was not applied.");
        }

        if (journal.RefundApplied)
        {
            throw new InvalidOperationException(
                "The debit has already been refunded.");
        }

        // A zero delta is also refused, since there would be nothing to refund.
        if (journal.DebitDeltaCents >= 0)
        {
            throw new InvalidOperationException(
                "A debit delta must be negative.");
        }

        // A debit of -1250 becomes a refund of 1250; checked makes long.MinValue throw
        // OverflowException instead of wrapping back to a negative.
        return new LayoutRefundCommand(checked(0 - journal.DebitDeltaCents));
    }
}
