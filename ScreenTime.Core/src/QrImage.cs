using QRCoder;
using QRCoder.Exceptions;

namespace ScreenTime.Core;

// Shared by the QR web endpoint and the enrollment bundle: one encoder everywhere.
public static class QrImage
{
    // PNG bytes for <url>, or null if the URL is too long for one code.
    // ECC medium + auto version: the onboarding URL is short.
    public static byte[]? TryCreatePng(string url)
    {
        // An empty or blank URL yields no image rather than a code for empty text.
        if (string.IsNullOrWhiteSpace(url)) return null;
        try
        {
            using var generator = new QRCodeGenerator();
            // Medium error correction keeps the code smaller than higher levels would.
            using var data = generator.CreateQrCode(url, QRCodeGenerator.ECCLevel.M);
            // Ten pixels per module, and quiet zones so scanners can find the code's edges.
            return new PngByteQRCode(data).GetGraphic(10, drawQuietZones: true);
        }
        catch (DataTooLongException)
        {
            // Too long for the largest QR version at this level; the caller gets null instead of
            // an exception.
            return null;
        }
    }
}
