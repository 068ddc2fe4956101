/*
 * Reads an HTTP response body into a byte array under a byte limit. The limit is checked first
 * against a declared positive Content-Length and then against the bytes actually streamed, so a
 * missing or understated header cannot get past the cap.
 */
using System.Net.Http;

namespace DraveVan.PhoneTile;

internal static class BoundedHttpResponse
{
    public static async Task<byte[]> ReadBytesAsync(
        HttpResponseMessage response,
        int maxBytes,
        CancellationToken cancellationToken)
    {
        if (maxBytes <= 0)
            throw new ArgumentOutOfRangeException(nameof(maxBytes));
        if (response.Content.Headers.ContentLength is > 0
            and var declaredLength
            && declaredLength > maxBytes)
            throw new InvalidDataException("Backend response exceeded the local byte limit.");

        await using Stream source = await response.Content.ReadAsStreamAsync(cancellationToken)
            .ConfigureAwait(false);
        using var destination = new MemoryStream();
        byte[] buffer = new byte[Math.Min(8192, maxBytes + 1)];
        while (true)
        {
            int read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken)
                .ConfigureAwait(false);
            if (read == 0)
                break;
            // Checked before copying, so a body of exactly maxBytes passes: with a limit of 100,
            // after 100 bytes are stored, one more byte throws.
            if (destination.Length + read > maxBytes)
                throw new InvalidDataException("Backend response exceeded the local byte limit.");
            destination.Write(buffer, 0, read);
        }
        return destination.ToArray();
    }
}
