/*
 * Lays out receipt text for a fixed character width chosen from the paper size. Callers queue
 * divider lines and columns; endLine then returns the queued dividers followed by one laid-out row
 * and clears both buffers. Layout splits the width among the columns by weight and pads each one
 * by its alignment. Width counts non-ASCII characters as two cells.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace lorverel.util
{
    /// <summary>
    /// 小票文本排版：按纸宽居中、画分隔线、把一行按权重分成若干列对齐。
    /// 宽度按打印机字符计：半角字符占 1，汉字等全角字符占 2。
    /// 用法：addLineElement 若干次（或 WriteLine）后，endLine 取出这一行的文本（含换行）。
    /// </summary>
    public class TextFormatUtil
    {
        /// <summary>
        /// 每行字符数：80mm 48，76mm 42，其它（58mm）32
        /// </summary>
        private readonly int mLineWidth;

        private readonly List<Element> mElements = new List<Element>();

        /// <summary>
        /// WriteLine 排入、尚未被 endLine 取走的分隔线
        /// </summary>
        private readonly StringBuilder mPending = new StringBuilder();

        public TextFormatUtil(string spe)
        {
            // Any other value, including null, gives 32 columns.
            switch (spe)
            {
                case "80mm":
                    mLineWidth = 48;
                    break;
                case "76mm":
                    mLineWidth = 42;
                    break;
                default:
                    mLineWidth = 32;
                    break;
            }
        }

        /// <summary>
        /// 在纸宽内居中（左侧补空格）；超宽的原样返回，null 返回 null
        /// </summary>
        public string Center(string text)
        {
            if (text == null) return null;
            int len = Width(text);
            if (len >= mLineWidth) return text;
            // Pads on the left only, using integer division. Example: width 32 and "TOTAL" (5
            // cells) gives (32 − 5) / 2 = 13 spaces.
            return new string(' ', (mLineWidth - len) / 2) + text;
        }

        /// <summary>
        /// 排入一条整行的分隔线，由下一次 endLine 取出
        /// </summary>
        public void WriteLine()
        {
            // Dividers add up, so two calls before endLine produce two divider lines.
            mPending.Append(new string('-', mLineWidth)).Append('\n');
        }

        /// <summary>
        /// 在当前行加一列。weight 为相对宽度；align 0 左对齐，1 居中，2 右对齐
        /// </summary>
        public TextFormatUtil addLineElement(string text, float weight, int align = 0)
        {
            // Null text is stored as empty, so the column still takes up its width.
            mElements.Add(new Element(text ?? "", weight, align));
            return this;
        }

        /// <summary>
        /// 取出排好的文本：先是排入的分隔线，再是由各列组成的一行（各带换行），并清空以便下一行
        /// </summary>
        public string endLine()
        {
            // With nothing queued, endLine returns an empty string.
            var sb = new StringBuilder(mPending.ToString());
            mPending.Clear();
            if (mElements.Count > 0)
            {
                sb.Append(Layout()).Append('\n');
                mElements.Clear();
            }
            return sb.ToString();
        }

        /// <summary>
        /// 按权重分列宽（最后一列取余下的宽度）。某列内容超出列宽时顺延，后面的列紧随其后并隔一个空格
        /// </summary>
        private string Layout()
        {
            float total = 0;
            foreach (var e in mElements) total += e.Weight;
            // 权重都不大于 0 时各列等宽
            bool equal = total <= 0;
            // When every weight is 0 or negative, each column counts as weight 1.
            if (equal) total = mElements.Count;

            var line = new StringBuilder();
            int pos = 0;
            int start = 0;
            float acc = 0;
            for (int i = 0; i < mElements.Count; i++)
            {
                var e = mElements[i];
                acc += equal ? 1 : e.Weight;
                // Ends come from the running sum, so rounding does not add up across columns, and
                // the last column always ends at the full width. Example: weights 1, 2, 1 on 32
                // give ends 8, 24 and 32.
                int end = i == mElements.Count - 1 ? mLineWidth : (int)Math.Round(mLineWidth * acc / total);
                int len = Width(e.Text);
                // 上一列顺延到本列起点之后时，至少隔一个空格
                int from = pos > start ? pos + 1 : start;
                // room can be zero or negative when overflow has used up the column; the padding
                // below is then clamped to 0 and the text simply follows.
                int room = end - from;
                int padLeft;
                switch (e.Align)
                {
                    case 2:
                        padLeft = Math.Max(room - len, 0);
                        break;
                    case 1:
                        // Centering uses integer division; room 10 and text 3 gives 3 spaces on
                        // the left.
                        padLeft = Math.Max((room - len) / 2, 0);
                        break;
                    default:
                        padLeft = 0;
                        break;
                }
                // Covers the gap from the current end to the column start, plus the alignment
                // padding. Text is never cut, so long text pushes later columns to the right and
                // the row can be wider than the line.
                int spaces = from - pos + padLeft;
                if (spaces > 0) line.Append(' ', spaces);
                line.Append(e.Text);
                pos += spaces + len;
                start = end;
            }
            // Removes trailing spaces left by an empty last column.
            return line.ToString().TrimEnd();
        }

        /// <summary>
        /// 打印宽度：ASCII 占 1，其余占 2
        /// </summary>
        private static int Width(string text)
        {
            int w = 0;
            // Counts each UTF-16 char: "合计" is 4 cells and "A1" is 2.
            foreach (char c in text) w += c < 0x80 ? 1 : 2;
            return w;
        }

        private class Element
        {
            public readonly string Text;
            public readonly float Weight;
            public readonly int Align;

            public Element(string text, float weight, int align)
            {
                Text = text;
                Weight = weight;
                Align = align;
            }
        }
    }
}
