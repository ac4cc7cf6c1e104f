/*
 * Reply carrying its payload in result as a single string.
 */
using lorverel.net.Result;

namespace lorverel.net.result
{
    //生成商品条码
    public class GetProBarCodeResult: BaseResult
    {
        public string result { get; set; }//具体数据
    }
}
