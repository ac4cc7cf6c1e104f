/*
 * Contract for turning a URL or a barcode value into a Bitmap.
 */
using System.Drawing;

namespace lorverel.hardware.printer.util
{

    public interface BitmapEncode
    {
        Bitmap url2Bitmap(string url);
        Bitmap barcode2Bitmap(string barcode, bool showHri);
    }

}
