/*
 * Converts the command rows of PrintData into one ESC/POS byte array for a given printer. Convert
 * resets the printer, then dispatches every non-empty row on its first element to a writer; text
 * is encoded with Global.TICKET_ENCODING and column layout counts encoded bytes, not characters.
 * The printer's spe sets both the characters per line (48, 42 or 32 through PrintData.LineWidth)
 * and the image width in dots (576, 512 or 384). Font size is set before each text row and reset
 * to normal after it, so no size leaks into the next row.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using lorverel.global;
using lorverel.hardware.printer.model;
using lorverel.util;

namespace lorverel.hardware.printer.util
{
    /// <summary>
    /// 打印数据转换类
    ///
    /// Turns the command list of PrintData into ESC/POS bytes for one printer; columns, lines and
    /// images are laid out for that printer's paper width (spe).
    /// </summary>
    public class PrintDataConverter
    {
        /// <summary>
        /// Created on the first Get call and reused afterwards.
        /// </summary>
        private static PrintDataConverter sInstance;

        /// <summary>
        /// ESC @ clears settings left in the printer by an earlier job before this ticket starts.
        /// </summary>
        private static readonly byte[] CMD_INIT = { 0x1B, 0x40 };
        private static readonly byte[] CMD_ALIGN_LEFT = { 0x1B, 0x61, 0x00 };
        private static readonly byte[] CMD_ALIGN_CENTER = { 0x1B, 0x61, 0x01 };
        /// <summary>
        /// GS V with function B: feed to the cutting position, then cut.
        /// </summary>
        private static readonly byte[] CMD_CUT = { 0x1D, 0x56, 0x42, 0x00 };
        private static readonly byte[] CMD_LF = { 0x0A };

        public static PrintDataConverter Get()
        {
            return sInstance ?? (sInstance = new PrintDataConverter());
        }

        public byte[] Convert(List<string[]> data, Printer printer)
        {
            // A null printer gives a null spe, which falls to the 32-character and 384-dot
            // defaults.
            string spe = printer?.spe;
            int width = PrintData.LineWidth(spe);
            using (var ms = new MemoryStream())
            {
                Write(ms, CMD_INIT);
                if (data != null)
                {
                    foreach (var item in data)
                    {
                        // Null or empty rows are skipped, so one broken row does not stop the
                        // ticket.
                        if (item == null || item.Length == 0) continue;
                        ConvertItem(ms, item, spe, width);
                    }
                }
                return ms.ToArray();
            }
        }

        private void ConvertItem(MemoryStream ms, string[] item, string spe, int width)
        {
            switch (item[0])
            {
                case PrintData.TEXT:
                {
                    // The size is cleared again after the text, so a following row without a size
                    // prints normal; with newline "0" the next row continues on the same line.
                    string size = Arg(item, 2);
                    Write(ms, SizeCmd(size));
                    WriteText(ms, Arg(item, 1));
                    if (Arg(item, 3) == "1") Write(ms, CMD_LF);
                    Write(ms, SizeCmd(""));
                    break;
                }
                case PrintData.TWO_STR:
                    // The line is split evenly, the left column taking the odd character: 32 gives
                    // 16 and 16, 42 gives 21 and 21, 48 gives 24 and 24.
                    WriteText(ms, Columns(new[] { Arg(item, 1), Arg(item, 2) }, new[] { width - width / 2, width / 2 }, width));
                    Write(ms, CMD_LF);
                    break;
                case PrintData.FOUR_STR:
                {
                    // 品名 takes what the three number columns leave.
                    int col = width >= 48 ? 10 : width >= 42 ? 9 : 7;
                    // Examples: width 48 gives columns 18, 10, 10, 10; width 42 gives 15, 9, 9, 9;
                    // width 32 gives 11, 7, 7, 7.
                    var widths = new[] { width - 3 * col, col, col, col };
                    WriteText(ms, Columns(new[] { Arg(item, 1), Arg(item, 2), Arg(item, 3), Arg(item, 4) }, widths, width));
                    Write(ms, CMD_LF);
                    break;
                }
                case PrintData.LINE:
                    WriteText(ms, new string('-', width));
                    Write(ms, CMD_LF);
                    break;
                case PrintData.FEED:
                {
                    // A count that does not parse or is zero feeds nothing; ESC d takes one byte,
                    // so larger counts are capped at 255 lines.
                    int.TryParse(Arg(item, 1), out int count);
                    if (count > 0) Write(ms, new byte[] { 0x1B, 0x64, (byte)Math.Min(count, 255) });
                    break;
                }
                case PrintData.CUT:
                    Write(ms, CMD_CUT);
                    break;
                case PrintData.IMG:
                    WriteImage(ms, Arg(item, 1), spe);
                    break;
                case PrintData.QR_CODE:
                    WriteQrCode(ms, Arg(item, 1), Arg(item, 2));
                    break;
                case PrintData.BARCODE:
                    WriteBarcode(ms, Arg(item, 1), Arg(item, 2) == "1");
                    break;
                default:
                    // A row that is no command (print data of the server given as plain text
                    // columns) prints as one line.
                    WriteText(ms, string.Join(" ", item.Where(s => s != null)));
                    // Null cells are dropped before joining, so they leave no double spaces.
                    Write(ms, CMD_LF);
                    break;
            }
        }

        /// <summary>
        /// 字号："中号" 倍高，"大号" 倍宽倍高，其他（"小号"、空）正常
        /// </summary>
        private static byte[] SizeCmd(string size)
        {
            // GS ! takes the size bits: 0x01 doubles height, 0x11 doubles width and height, 0x00
            // is normal; unknown size names print normal.
            byte n = 0x00;
            switch (size)
            {
                case "中号":
                    n = 0x01;
                    break;
                case "大号":
                    n = 0x11;
                    break;
            }
            return new byte[] { 0x1D, 0x21, n };
        }

        /// <summary>
        /// PrintData.Center uses this to halve the line width before centring, because a
        /// double-width character takes two places.
        /// </summary>
        public static bool IsDoubleWidth(string size)
        {
            return "大号".Equals(size);
        }

        /// <summary>
        /// Lays texts out in columns: the first left aligned, the others right aligned, each with
        /// at least one space before it. A column longer than its place takes room from the first
        /// column; a first column that then does not fit gets a line of its own.
        /// </summary>
        private static string Columns(string[] texts, int[] widths, int lineWidth)
        {
            // Example with width 32 and columns 16 and 16: "Total" and "12.50" give "Total" plus
            // 11 spaces, then 11 spaces and "12.50", 32 bytes in all.
            var enc = Global.TICKET_ENCODING;
            var right = new StringBuilder();
            int rightLen = 0;
            for (int i = 1; i < texts.Length; i++)
            {
                string t = texts[i];
                int len = enc.GetByteCount(t);
                // A text at least as long as its column gets a column one byte wider than itself,
                // so one space always separates it from the text before; e.g. a 20-byte value in a
                // 16 column takes 21 places.
                int w = len < widths[i] ? widths[i] : len + 1;
                right.Append(' ', w - len).Append(t);
                rightLen += w;
            }
            var sb = new StringBuilder();
            string first = texts[0];
            int firstLen = enc.GetByteCount(first);
            int room = lineWidth - rightLen;
            // When the widened right columns leave too little room, the first text goes on a line
            // of its own and the right part follows, padded to its place, on the next line.
            if (firstLen > room)
            {
                sb.Append(first).Append('\n');
                first = "";
                firstLen = 0;
            }
            // Math.Max keeps the padding at zero when the right part alone is wider than the line.
            sb.Append(first).Append(' ', Math.Max(0, room - firstLen)).Append(right);
            return sb.ToString();
        }

        private static void WriteQrCode(MemoryStream ms, string content, string text)
        {
            // Empty content prints nothing, not even the caption.
            if (string.IsNullOrEmpty(content)) return;
            byte[] data = Encoding.UTF8.GetBytes(content);
            Write(ms, CMD_ALIGN_CENTER);
            // Model 2, module size 6, error correction M.
            Write(ms, new byte[] { 0x1D, 0x28, 0x6B, 0x04, 0x00, 0x31, 0x41, 0x32, 0x00 });
            Write(ms, new byte[] { 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x43, 0x06 });
            Write(ms, new byte[] { 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x45, 0x31 });
            int len = data.Length + 3;
            // Store-data length counts the content plus the three function bytes, written low byte
            // first: 20 content bytes give 23, 0; 300 bytes give 303, i.e. 47, 1.
            Write(ms, new byte[] { 0x1D, 0x28, 0x6B, (byte)(len % 256), (byte)(len / 256), 0x31, 0x50, 0x30 });
            Write(ms, data);
            // Function 0x51 prints the symbol stored by the previous command, so the store must
            // come first.
            Write(ms, new byte[] { 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x51, 0x30 });
            Write(ms, CMD_LF);
            if (!string.IsNullOrEmpty(text))
            {
                WriteText(ms, text);
                Write(ms, CMD_LF);
            }
            Write(ms, CMD_ALIGN_LEFT);
        }

        private static void WriteBarcode(MemoryStream ms, string content, bool showHri)
        {
            if (string.IsNullOrEmpty(content)) return;
            // Encoding.ASCII turns any character outside ASCII into '?', so only ASCII content
            // prints as given.
            byte[] data = Encoding.ASCII.GetBytes(content);
            Write(ms, CMD_ALIGN_CENTER);
            Write(ms, new byte[] { 0x1D, 0x68, 0x50 }); // 高度
            Write(ms, new byte[] { 0x1D, 0x77, 0x02 }); // 模块宽度
            // HRI position 2 prints the content below the bars; 0 prints no text.
            Write(ms, new byte[] { 0x1D, 0x48, (byte)(showHri ? 0x02 : 0x00) });
            // CODE128, code set B.
            Write(ms, new byte[] { 0x1D, 0x6B, 0x49, (byte)(data.Length + 2), 0x7B, 0x42 });
            Write(ms, data);
            Write(ms, CMD_LF);
            // Alignment goes back to left so the rows after the code are not centred.
            Write(ms, CMD_ALIGN_LEFT);
        }

        /// <summary>
        /// Loads the picture (http(s) address or local file), scales it to the paper's dot width
        /// and prints it as a raster image (GS v 0).
        /// </summary>
        private static void WriteImage(MemoryStream ms, string url, string spe)
        {
            if (string.IsNullOrEmpty(url)) return;
            byte[] imgBytes;
            if (url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                using (var client = new WebClient())
                {
                    // A failed download or a missing file throws out of Convert, and the whole
                    // ticket is then not returned.
                    imgBytes = client.DownloadData(url);
                }
            }
            else
            {
                imgBytes = File.ReadAllBytes(url);
            }

            // Dots per line for each paper width; any unknown spe is treated as the narrowest
            // paper.
            int maxDots = "80mm".Equals(spe) ? 576 : "76mm".Equals(spe) ? 512 : 384;
            using (var src = new Bitmap(new MemoryStream(imgBytes)))
            {
                int w = Math.Min(src.Width, maxDots);
                // The width is capped at the paper's dots and the height scaled to match: an
                // 800×400 image on 80mm paper becomes 576×288, and a narrower image keeps its
                // size.
                int h = Math.Max(1, src.Height * w / Math.Max(1, src.Width));
                using (var bmp = new Bitmap(src, w, h))
                {
                    // Eight dots share a byte, rounded up, so 576 dots take 72 bytes and 385 dots
                    // take 49.
                    int bytesPerRow = (w + 7) / 8;
                    var raster = new byte[bytesPerRow * h];
                    for (int y = 0; y < h; y++)
                    {
                        for (int x = 0; x < w; x++)
                        {
                            Color c = bmp.GetPixel(x, y);
                            // Transparent counts as white; dark pixels are printed.
                            bool dark = c.A > 127 && (c.R * 299 + c.G * 587 + c.B * 114) / 1000 < 128;
                            // The leftmost dot of each byte is its highest bit.
                            if (dark) raster[y * bytesPerRow + x / 8] |= (byte)(0x80 >> (x % 8));
                        }
                    }
                    Write(ms, CMD_ALIGN_CENTER);
                    // GS v 0 in normal mode, followed by bytes per row and row count, each written
                    // low byte first.
                    Write(ms, new byte[]
                    {
                        0x1D, 0x76, 0x30, 0x00,
                        (byte)(bytesPerRow % 256), (byte)(bytesPerRow / 256),
                        (byte)(h % 256), (byte)(h / 256)
                    });
                    Write(ms, raster);
                    Write(ms, CMD_LF);
                    Write(ms, CMD_ALIGN_LEFT);
                }
            }
        }

        private static string Arg(string[] item, int index)
        {
            // A missing or null argument reads as an empty string, so short rows still print.
            return index < item.Length ? item[index] ?? "" : "";
        }

        private static void WriteText(MemoryStream ms, string text)
        {
            Write(ms, Global.TICKET_ENCODING.GetBytes(text ?? ""));
        }

        private static void Write(MemoryStream ms, byte[] bytes)
        {
            ms.Write(bytes, 0, bytes.Length);
        }
    }
}
