/*
 * Groups the card app id, sub-merchant, ISV app id, signing merchant id and card template id as
 * strings.
 */
namespace lorverel.module.shop.model
{
    public class ServiceParams
    {
        public string cardAppId { set; get; }//小程序领卡appid（公众号AppId）
        public string cardProviderId { set; get; }//子商户
        public string isvAppId { set; get; }//AppID
        public string isvPid { set; get; }//签约商户号
        public string templateId { set; get; }//卡模版id
    }
}
