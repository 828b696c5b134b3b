// Stand-in for the ZXing.Net.Bindings.Windows.Compatibility package, which no registry here serves:
// a luminance source built from the pixels of a System.Drawing.Bitmap.
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace ZXing.Windows.Compatibility;

public class BitmapLuminanceSource : BaseLuminanceSource
{
    public BitmapLuminanceSource(Bitmap bitmap)
        : base(bitmap.Width, bitmap.Height)
    {
        // The pixels are read as 32-bit BGRA whatever the bitmap's own format; a transparent
        // pixel counts as white.
        var data = bitmap.LockBits(new Rectangle(0, 0, Width, Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            var row = new byte[Width * 4];
            for (var y = 0; y < Height; y++)
            {
                Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                for (var x = 0; x < Width; x++)
                {
                    var p = x * 4;
                    luminances[y * Width + x] = row[p + 3] == 0
                        ? (byte)255
                        : (byte)((RChannelWeight * row[p + 2] + GChannelWeight * row[p + 1] + BChannelWeight * row[p]) >> ChannelWeight);
                }
            }
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
    }

    private BitmapLuminanceSource(byte[] luminanceArray, int width, int height)
        : base(luminanceArray, width, height)
    {
    }

    protected override LuminanceSource CreateLuminanceSource(byte[] newLuminances, int width, int height)
    {
        return new BitmapLuminanceSource(newLuminances, width, height);
    }
}
