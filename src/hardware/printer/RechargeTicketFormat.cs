/*
 * Builds the plain-text slip of a member wallet recharge from a MemberRechargeResult and returns
 * it as one string, or an empty string when there is no order detail. Label and value lines and
 * separators are produced through a TextFormatUtil made for the device's paper setting (PrintSpe),
 * and each finished line is appended to one StringBuilder. Shop name, ticket title, cashier and
 * footer text are read from ShopConfigUtils and GlobalSetting at call time.
 */
using System.Text;
using lorverel.hardware.printer.util;
using lorverel.module;
using lorverel.module.member.model;
using lorverel.module.setting;
using lorverel.module.shop;
using lorverel.net.result;
using lorverel.util;

namespace lorverel.hardware.printer
{
    /// <summary>
    /// 会员充值小票格式
    ///
    /// Plain-text slip of a wallet recharge, laid out like the other TicketFormat slips for the
    /// paper width of the device setting.
    /// </summary>
    public static class RechargeTicketFormat
    {
        public static string MemberRechargeOrder(MemberRechargeResult data, bool isReprint = false)
        {
            MemberRechargeOrder order = data?.order_detail;
            // A null result or a result without order_detail gives an empty slip, not an
            // exception.
            if (order == null) return "";
            string spe = GlobalSetting.Get().DeviceSetting.PrintSpe;
            TextFormatUtil tfu = new TextFormatUtil(spe);
            StringBuilder sb = new StringBuilder();

            string shopName = data.shop_name;
            // The shop name in the result wins; the configured shop's name is only the fallback.
            if (string.IsNullOrEmpty(shopName)) shopName = ShopConfigUtils.Get().GetShop().name;
            string ticketName = ShopConfigUtils.Get().GetTicketTitleText();
            if (StringExtensions.NotEmpty(ticketName))
                shopName = System.Text.RegularExpressions.Regex.Replace(ticketName, "{\\$店名}", shopName);
            sb.AppendLine(tfu.Center(shopName));
            sb.AppendLine(tfu.Center(isReprint ? "会员充值单(重打单)" : "会员充值单"));
            sb.Append("\n");
            sb.Append("充值单号：" + order.no + "\n");
            sb.Append("充值时间：" + order.create_time + "\n");
            tfu.WriteLine();
            // Lines built on tfu only reach the slip when endLine's result is appended, so each
            // WriteLine or addLineElement pair is followed by an Append of endLine.
            sb.Append(tfu.endLine());

            // A null amount prints as an empty value instead of failing the concatenation.
            tfu.addLineElement("充值金额：", 1f).addLineElement(order.recharge_price ?? "", 1f, 2);
            sb.Append(tfu.endLine());
            tfu.addLineElement("实付金额：", 1f).addLineElement(order.real_price ?? "", 1f, 2);
            sb.Append(tfu.endLine());
            if (order.paydetail != null)
            {
                // Each payment of the recharge gets its own "method：amount" line.
                foreach (Pay pay in order.paydetail)
                {
                    tfu.addLineElement((pay.pay_method ?? "") + "：", 1f).addLineElement(pay.price ?? "", 1f, 2);
                    sb.Append(tfu.endLine());
                }
            }

            Member member = order.vip;
            if (member != null)
            {
                tfu.WriteLine();
                sb.Append(tfu.endLine());
                // Name and number are masked the same way as on the order receipts.
                string name = member.name ?? "";
                int nameLength = name.Length;
                // Examples: "张三" becomes "*三", "欧阳娜娜" becomes "欧*娜" (all middle characters
                // collapse into one star), and a one-character or empty name stays unchanged.
                name = nameLength switch
                {
                    2 => "*" + name.Substring(1),
                    >= 3 => name.Substring(0, 1) + "*" + name.Substring(nameLength - 1),
                    _ => name
                };
                // An empty vip_no falls back to card_no, and both missing gives an empty number.
                string vipNo = string.IsNullOrEmpty(member.vip_no) ? member.card_no ?? "" : member.vip_no;
                int noLength = vipNo.Length;
                // Examples: "13812345678" becomes "138****5678", "88001234" becomes "88****34",
                // and numbers shorter than four characters print unmasked.
                vipNo = noLength switch
                {
                    >= 11 => vipNo.Substring(0, 3) + "****" + vipNo.Substring(7, 4),
                    >= 4 => vipNo.Substring(0, 2) + "****" + vipNo.Substring(noLength - 2, 2),
                    _ => vipNo
                };
                sb.Append("会员姓名：" + name + "\n");
                sb.Append("会员号：" + vipNo + "\n");
                sb.Append("会员余额：" + member.wallet + "\n");
            }
            tfu.WriteLine();
            sb.Append(tfu.endLine());

            if (ShopConfigUtils.Get().GetShop().user_id != null)
                sb.Append("收银员：" + ShopConfigUtils.Get().GetShop().user_id + "\n");
            string bottomText = GlobalSetting.Get().DeviceSetting.ReceiptBottoInfo;
            if (!string.IsNullOrEmpty(bottomText))
                sb.Append(tfu.Center(bottomText) + "\n");
            return sb.ToString();
        }
    }
}
