/*
 * Decodes barcode text from a bitmap with ZXing, returning an empty string when nothing is read.
 */
using System;
using System.Drawing;
using ZXing;
using ZXing.Windows.Compatibility;

namespace Quadelio.Blackreef.Core.Helpers;

public class QrCodeHelper
{
    public static string ReadQrCodeFromBitmap(Bitmap bitmap)
    {
        try
        {
            var source = new BitmapLuminanceSource(bitmap);
            var reader = new BarcodeReaderGeneric
            {
                AutoRotate = true
            };
            var result = reader.Decode(source);
            // Decode gives null when no code is found.
            return result?.Text ?? string.Empty;
        }
        catch (Exception ex)
        {
            // Failures are logged and also return empty, so callers cannot tell them from an image
            // without a code.
            ExceptionHelper.LogException(ex);
            return string.Empty;
        }
    }
}
