/*
 * Derives a repeatable GUID from a job ID, a stable object ID and an operation index, so the same
 * three inputs give the same GUID in every process.
 */
using System;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Globalization;

namespace DraveVan.PhoneTile.Layouts.Engine;

// The engine's original object instance is a process-local runtime reference; the stable
// object ID is therefore part of the operation's durable identity.
public static class DeterministicOperationGuid
{
    private const string Namespace = "dravevan-layout-apply-v1";

    public static Guid Create(string jobId, string stableObjectId, int zeroBasedIndex)
    {
        // NUL separates the fields in the hashed text, so forbidding it keeps field boundaries
        // unambiguous; otherwise job "a\0b" with object "c" and job "a" with object "b\0c" would
        // hash alike.
        if (string.IsNullOrWhiteSpace(jobId) || jobId.Contains('\0'))
            throw new ArgumentException("A non-empty job ID without NUL bytes is required.", nameof(jobId));
        if (string.IsNullOrWhiteSpace(stableObjectId) || stableObjectId.Contains('\0'))
            throw new ArgumentException("A non-empty stable object ID without NUL bytes is required.", nameof(stableObjectId));
        if (zeroBasedIndex < 0)
            throw new ArgumentOutOfRangeException(nameof(zeroBasedIndex), "The operation index cannot be negative.");

        // Invariant culture keeps the index text, and so the GUID, independent of the machine's
        // locale.
        var identity = $"{Namespace}\0{jobId}\0{stableObjectId}\0{zeroBasedIndex.ToString(CultureInfo.InvariantCulture)}";
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(identity)).AsSpan(0, 16).ToArray();
        // Takes the first 16 SHA-256 bytes and sets the RFC 9562 version nibble to 8 and the
        // variant bits to binary 10.
        digest[6] = (byte)((digest[6] & 0x0F) | 0x80);
        digest[8] = (byte)((digest[8] & 0x3F) | 0x80);
        // Big-endian reads make the GUID's printed form follow the digest's byte order.
        return new Guid(
            BinaryPrimitives.ReadInt32BigEndian(digest.AsSpan(0, 4)),
            BinaryPrimitives.ReadInt16BigEndian(digest.AsSpan(4, 2)),
            BinaryPrimitives.ReadInt16BigEndian(digest.AsSpan(6, 2)),
            digest[8], digest[9], digest[10], digest[11],
            digest[12], digest[13], digest[14], digest[15]);
    }
}
