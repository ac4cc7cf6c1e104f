using RestSharp;
using lorverel.module.webview;

namespace lorverel.net.result
{
    /**
     * 自定义value
     */
    public class CustomPagePrintModel : PriceLabelConfigModel
    {
        //页面数据
        public PrintTagList page { get; set; }
    }
}
