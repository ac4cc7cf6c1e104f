/*
 * Encodes text as a QR code with ZXing's pixel-data writer and copies the raw pixel buffer into a
 * GDI+ bitmap of the same size. The returned Bitmap is not disposed here, so the caller owns it.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using ZXing;
using ZXing.QrCode;

namespace lorverel.util
{
    /// <summary>
    /// 生成二维码图片
    /// </summary>
    public static class GenerateQrCodeUtlis
    {
        /// <summary>
        /// 把内容编码为 300×300 的二维码位图（UTF-8，边距 1）
        /// </summary>
        public static Bitmap GenerateQrCode(string content)
        {
            var writer = new BarcodeWriterPixelData
            {
                Format = BarcodeFormat.QR_CODE,
                Options = new QrCodeEncodingOptions
                {
                    Width = 300,
                    Height = 300,
                    Margin = 1,
                    CharacterSet = "UTF-8"
                }
            };
            var pixelData = writer.Write(content);
            // PixelData 为 32 位 BGRA，逐字节拷进同格式的位图
            var bitmap = new Bitmap(pixelData.Width, pixelData.Height, PixelFormat.Format32bppRgb);
            var bitmapData = bitmap.LockBits(new Rectangle(0, 0, pixelData.Width, pixelData.Height),
                ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
            try
            {
                // Copies the whole buffer in one block. With a 32-bit format each row is exactly
                // width × 4 bytes, so the bitmap rows line up with the packed buffer.
                Marshal.Copy(pixelData.Pixels, 0, bitmapData.Scan0, pixelData.Pixels.Length);
            }
            finally
            {
                // UnlockBits runs in finally, so the bitmap is unlocked even if the copy throws.
                bitmap.UnlockBits(bitmapData);
            }
            return bitmap;
        }
    }
}
