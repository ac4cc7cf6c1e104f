using System;
using System.Collections.Generic;
using lorverel.global;

namespace lorverel.hardware.printer.util
{
    /// <summary>
    /// 打印数据构建类
    ///
    /// Collects a ticket as a list of commands, one string array each, first element the command:
    /// ["text", 内容, 字号, 换行"1"/"0"], ["2str", 左, 右], ["4str", 品名, 数量, 单价, 小计], ["line"],
    /// ["feed", 行数], ["cut"], ["img", 图片地址], ["qrcode", 内容, 说明], ["barcode", 内容, 显示文字"1"/"0"].
    /// The list is stored as JSON (order print data) and turned into printer bytes by
    /// PrintDataConverter for the paper width of the printer that prints it.
    /// </summary>
    public class PrintData
    {
        public const string TEXT = "text";
        public const string TWO_STR = "2str";
        public const string FOUR_STR = "4str";
        public const string LINE = "line";
        public const string FEED = "feed";
        public const string CUT = "cut";
        public const string IMG = "img";
        public const string QR_CODE = "qrcode";
        public const string BARCODE = "barcode";

        private readonly List<string[]> mData = new List<string[]>();

        /// <summary>
        /// 打印文本，newLine 为 true 时文本后换行
        /// </summary>
        public PrintData print(string text, bool newLine = false)
        {
            mData.Add(new[] { TEXT, text ?? "", "", newLine ? "1" : "0" });
            return this;
        }

        /// <summary>
        /// 居中打印一行：按纸张规格和字号的字符宽度在左侧补空格
        /// </summary>
        public PrintData Center(string text, string spe, string size = "")
        {
            text = text ?? "";
            int width = LineWidth(spe);
            // Double-width sizes fit half as many characters on a line.
            if (PrintDataConverter.IsDoubleWidth(size)) width /= 2;
            int len = Global.TICKET_ENCODING.GetByteCount(text);
            if (len < width) text = new string(' ', (width - len) / 2) + text;
            mData.Add(new[] { TEXT, text, size ?? "", "1" });
            return this;
        }

        public PrintData print2Str(string left, string right)
        {
            mData.Add(new[] { TWO_STR, left ?? "", right ?? "" });
            return this;
        }

        public PrintData print4Str(string s1, string s2, string s3, string s4)
        {
            mData.Add(new[] { FOUR_STR, s1 ?? "", s2 ?? "", s3 ?? "", s4 ?? "" });
            return this;
        }

        /// <summary>
        /// 打印分割线
        /// </summary>
        public PrintData printLine()
        {
            mData.Add(new[] { LINE });
            return this;
        }

        /// <summary>
        /// 走纸 count 行
        /// </summary>
        public PrintData feedLine(int count)
        {
            mData.Add(new[] { FEED, count.ToString() });
            return this;
        }

        /// <summary>
        /// 切纸
        /// </summary>
        public PrintData paperCut()
        {
            mData.Add(new[] { CUT });
            return this;
        }

        /// <summary>
        /// 打印网络图片
        /// </summary>
        public PrintData printImg(string url)
        {
            mData.Add(new[] { IMG, url ?? "" });
            return this;
        }

        /// <summary>
        /// 打印二维码，text 为二维码下方的说明文字
        /// </summary>
        public PrintData printQrCode(string content, string text)
        {
            mData.Add(new[] { QR_CODE, content ?? "", text ?? "" });
            return this;
        }

        /// <summary>
        /// 打印条码，showHri 为 true 时条码下方打印条码内容
        /// </summary>
        public PrintData printBarcode(string content, bool showHri)
        {
            mData.Add(new[] { BARCODE, content ?? "", showHri ? "1" : "0" });
            return this;
        }

        public PrintData AddRange(IEnumerable<string[]> data)
        {
            if (data != null) mData.AddRange(data);
            return this;
        }

        public List<string[]> getPrintData()
        {
            return mData;
        }

        /// <summary>
        /// 每行可打印的字符数（GBK 字节数，汉字占两个）
        /// </summary>
        public static int LineWidth(string spe)
        {
            switch (spe)
            {
                case "80mm":
                    return 48;
                case "76mm":
                    return 42;
                default:
                    return 32;
            }
        }
    }
}
