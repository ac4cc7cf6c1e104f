using System;

using ZXing;
using ZXing.Aztec;
using ZXing.Common;
using ZXing.Datamatrix;
using ZXing.Datamatrix.Encoder;
using ZXing.OneD;
using ZXing.PDF417;
using ZXing.PDF417.Internal;
using ZXing.QrCode;
using ZXing.QrCode.Internal;

using obbetec.extend.rd;
using System.Runtime.InteropServices;

namespace obbetec.extend.rd
{
    /// <summary>
    /// 商品结构体
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PLU
    {
        public String Name;                        //102 名称
        public int LFCode;               //1 秤键 X + 1（X 代表PC键值，范围0-15）
        public String Code;                      //103 代码
        /// <summary>
        /// 条码链接方式:
        /// 0=PLU接部门；
        /// 1=手输条码倒数第5-8位：当前商品PLU代码
        /// 2=PLU接部门再用手输条码链接；
        /// 3=只用手输条码
        /// 4=后链接1=长度【手输+称重条码】【Byte1=0】
        /// 5=后链接2=长度【手输+称重条码】【Byte1=3】
        /// 6=后链接3=长度【手输+称重条码】【Byte1=6】
        /// 7=后链接4=长度【手输+称重条码】【Byte1=15】
        /// 8=后链接5=长度【手输+称重条码】【Byte1=14】
        /// 9=后链接6=长度【手输+称重条码】【Byte1=49】
        /// 10=后链接7=长度【手输+称重条码】【Byte1=26】
        /// 11=后链接8=长度【手输+称重条码】【Byte1=46】
        /// 12=后链接3=长度【手输+称重条码】【Byte1= 59】
        /// </summary>
        public int BarCode;//104 条码链接方式
        public int UnitPrice;                            //105 单价 隐藏下显示 X.XX元/公斤
        public int WeightUnit;                      //106 计价单位，0=称重，1=计件，2=散装
        public int Deptment;                        //107 部门 0=蔬菜 1=水果 2=肉 3=猪肉 4=南北干杂 5=海鲜 6=熟食 11=鲜花 12=特产
        public double Tare;                    //108 预设皮重  0.XXXkg
        public int ShlefTime;                          //109 保质期  (0-500)天
        public int PackageType;            //110 预设包装类型 0=手动 1=桶 2=袋 3=袋子
        public double PackageWeight;             //111 预设包装重量 0.XXXkg
        public int Tolerance;                            //112 允许超差 (00-99) = (X.0-X.X kg)
        public int Message1;                        //113 留言1 0代表无，1-80代表商品留言1-80
        /// <summary>
        /// Reserved fields hold the offsets of Message2, MultiLabel, Rebate and Account in place.
        /// </summary>
        public byte Reserved;                              //预留
        public short Reserved1;                          //预留
        public byte Message2;                        //114 留言2 0代表无，1-80代表商品留言81-160
        public byte Reserved2;                              //预留
        public byte MultiLabel;                          //115 多种标签 0代表1个标签，1代表2个标签0，2代表2个标签1
        public byte Rebate;                                 //116 折扣率 (00-99)= %（X.X0-X.X % ）
        public int Account;                          //117 计数 0=否 1=是
    }

    /// <summary>
    /// 单笔结账汇总结构体
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ScaleAccount
    {
        public int UserID;                         //【标签后3个有效数字】记录编号
        /// <summary>
        /// Inline buffer of 37 chars, so at most 36 characters plus the terminator; longer names
        /// are cut.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 37)]
        public String Name;                       //称名
        public int LFCode;                            //称键
        public double UnitPrice;              //单价
        public int WeightUnit;                      //计价单位，0=称重，1=计件，2=散装
        public double TotalPrice;             //总价
        public double Weight;                 //重量
        public DateTime SaleTime;                          //售出时间
        public int Rebate;                            //折扣（1-99），其他为不打折
        public DateTime OnlineTime;                        //上传时间
        public int Quantity;                         //数量
    }
}
