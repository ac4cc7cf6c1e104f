using System.Drawing;
using System.Drawing.Imaging;
using ZXing;
using ZXing.Common;
using ZXing.Rendering;

namespace lorverel.hardware.printer.util
{
    /// <summary>
    /// 条码写入器：编码结果画成 System.Drawing 位图（价签打印用）
    ///
    /// The ZXing.Net build for .NET (Core) has only the generic BarcodeWriter; this one draws the
    /// bars black on white, one matrix cell a pixel (the writer already scales the matrix to the
    /// Width and Height of the options).
    /// </summary>
    public class BarcodeBitmapWriter : BarcodeWriter<Bitmap>
    {
        public BarcodeBitmapWriter()
        {
            Renderer = new BitmapRenderer();
        }

        private class BitmapRenderer : IBarcodeRenderer<Bitmap>
        {
            public Bitmap Render(BitMatrix matrix, BarcodeFormat format, string content)
            {
                return Render(matrix, format, content, null);
            }

            public Bitmap Render(BitMatrix matrix, BarcodeFormat format, string content, EncodingOptions options)
            {
                var bitmap = new Bitmap(matrix.Width, matrix.Height, PixelFormat.Format32bppArgb);
                using (var g = Graphics.FromImage(bitmap))
                {
                    g.Clear(Color.White);
                }
                for (int y = 0; y < matrix.Height; y++)
                {
                    for (int x = 0; x < matrix.Width; x++)
                    {
                        if (matrix[x, y]) bitmap.SetPixel(x, y, Color.Black);
                    }
                }
                return bitmap;
            }
        }
    }
}
