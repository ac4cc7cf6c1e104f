/*
 * Models an image search reply whose data list holds image entries, each turning its middleURL
 * into a WPF BitmapImage for display.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media.Imaging;
using Newtonsoft.Json;

namespace lorverel.net.result
{
    public class BaiduProImgResult
    {
        public String queryEnc { get; set; }

        public String queryExt { get; set; }

        public String listNum { get; set; }
        public String displayNum { get; set; }

        public String gsm { get; set; }

        public String bdFmtDispNum { get; set; }

        public String bdSearchTime { get; set; }

        public String isNeedAsyncRequest { get; set; }

        public String bdIsClustered { get; set; }

        public List<BaiduProImg> data { get; set; }

    }
    public class BaiduProImg {
        public String middleURL { get; set;} //网络地址
        /// <summary>
        /// JsonIgnore keeps serializers from reading this property, which would otherwise build an
        /// image.
        /// </summary>
        [JsonIgnore]
        public BitmapImage UIPicUrl => GetPicUrl();//加载图片

        /// <summary>
        /// Builds a new BitmapImage on every read; a null or malformed middleURL throws from the
        /// Uri constructor.
        /// </summary>
        private BitmapImage GetPicUrl()
        {
            return new BitmapImage(new Uri(middleURL));
        }
    }
}
