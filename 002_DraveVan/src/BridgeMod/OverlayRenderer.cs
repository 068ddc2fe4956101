/*
 * Draws the bridge status box in the top-left corner with IMGUI from a single OverlayState
 * snapshot, so it must run inside Unity's GUI pass. The box shows the status, an optional QR
 * image, an optional pairing code, the save line, the snapshot sequence and the latest line,
 * stacked down from y = 40. Each text line is 24 pixels below the one above.
 */
#nullable enable
namespace DraveVan.BridgeMod;

using System;
using MelonLoader;
using UnityEngine;

/// <summary>IMGUI renderer for small corner-only Bridge status text.</summary>
internal static class OverlayRenderer
{
    public static void Draw(OverlayState state, Texture2D? qrTexture = null, string? qrCode = null, long? qrDeadline = null)
    {
        var snapshot = state.Snapshot();
        // The caller's texture is dropped unless its code and deadline match the snapshot. This
        // keeps a QR image made for an older pairing from being shown.
        if (!string.Equals(qrCode, snapshot.PairingCode, StringComparison.Ordinal) || qrDeadline != snapshot.PairingQrDeadlineTick) qrTexture = null;

        // The height is 120 without a pairing code and 150 with one. A valid texture adds its
        // height plus 8, so a 100-pixel QR gives 258 with a code.
        var height = string.IsNullOrWhiteSpace(snapshot.PairingCode) ? 120f : 150f;
        if (qrTexture != null) height += qrTexture.height + 8;
        GUI.Box(new Rect(12, 12, 380, height), "DraveVan Bridge");

        var y = 40f;
        GUI.Label(new Rect(24, y, 356, 22), snapshot.Status);
        y += 24;
        // The QR image is also hidden once TickCount64 reaches the deadline.
        if (qrTexture != null && snapshot.PairingCode is not null && snapshot.PairingQrDeadlineTick is { } deadline && Environment.TickCount64 < deadline)
        {
            var oldColor = GUI.color;
            // A white tint draws the texture in its own colours. The previous GUI colour is
            // restored afterwards.
            GUI.color = Color.white;
            GUI.DrawTexture(new Rect(24, y, qrTexture.width, qrTexture.height), qrTexture);
            GUI.color = oldColor;
            y += qrTexture.height + 8;
        }
        if (!string.IsNullOrWhiteSpace(snapshot.PairingCode))
        {
            GUI.Label(new Rect(24, y, 356, 22), "Pairing code: " + snapshot.PairingCode);
            y += 24;
        }
        GUI.Label(new Rect(24, y, 356, 22), snapshot.SaveLine);
        y += 24;
        // A sequence of 0 or below shows as pending.
        string sequence = snapshot.Sequence > 0
            ? $"Last snapshot sequence: {snapshot.Sequence}"
            : "Last snapshot sequence: pending";
        GUI.Label(new Rect(24, y, 356, 22), sequence);
        y += 24;
        GUI.Label(new Rect(24, y, 356, 22), snapshot.LatestLine);
    }
}
