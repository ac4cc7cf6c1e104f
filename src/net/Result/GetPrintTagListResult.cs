/*
 * Models label template replies for printing. GetPrintTagListResult returns a counted list of
 * saved templates, each holding raw config_value text next to a parsed config and
 * android_config_value. GetPrintTagResult returns one template as a ConfigResult page setup plus a
 * list of LabelsResult elements. ConfigResult gives label and page sizes, column count and page
 * count, and LabelsResult gives one element's text or binding, style and position.
 */
using System;
using System.Collections.Generic;
using lorverel.net.Result;

namespace lorverel.net.result
{
    public class GetPrintTagListResult : BaseResult
    {
        public PrintTagListResult result { get; set; }
    }

    public class PrintTagListResult
    {
        
        public int total_num { get; set; }
        /// <summary>
        /// total_num is sent separately from data, so it can differ from the number of entries in
        /// this page.
        /// </summary>
        public List<PrintTagList> data { get; set; }
    }

    public class PrintTagList
    {
        public string id { get; set; }
        public string type { get; set; }
        public string name { get; set; }
        public string config_value { get; set; }
        public string custom_tag { get; set; }
        public string preview_pic { get; set; }
        public string label_pic { get; set; }
        public string create_time { get; set; }
        public string remark { get; set; }
        public string company_id { get; set; }
        public string shop_id { get; set; }
        public ConfigResult config { get; set; }
        /// <summary>
        /// Uses the same LabelsResult type as PrintTagResult.labels, so one drawing routine can
        /// handle both shapes.
        /// </summary>
        public List<LabelsResult> android_config_value { get; set; }
    }

    public class GetPrintTagResult : BaseResult
    {
        public PrintTagResult result { get; set; }
    }

    public class PrintTagResult
    {
        public ConfigResult config { get; set; }
        public List<LabelsResult> labels { get; set; }
    }

    public class ConfigResult
    {
        public float height { get; set; }
        public float width { get; set; }
        public float pageWidth { get; set; }
        public float pageHeight { get; set; }
        /// <summary>
        /// column and pageNum are ints, while every size in this class is a float.
        /// </summary>
        public int column { get; set; }
        public int pageNum { get; set; }
        public bool isIdentical { get; set; }
        public String backgroundColor { get; set; }
        public string pro_unit_auto_jin { get; set; }
        public string pro_unit_name { get; set; }
        public int pro_unit_amount { get; set; }
    }

    public class LabelsResult
    {
        public string name { get; set; }
        public string type { get; set; }
        public string bind { get; set; }
        public string text { get; set; }
        public float width { get; set; }
        public float height { get; set; }
        public string backgroundColor { get; set; }
        public string color { get; set; }
        public int font { get; set; }
        public string fontFamily { get; set; }
        public string align { get; set; }
        public string weight { get; set; }
        public string decoration { get; set; }
        public string fontStyle { get; set; }
        /// <summary>
        /// deleteMark and border are plain flags that default to false when absent from the JSON.
        /// </summary>
        public bool deleteMark { get; set; }
        public bool border { get; set; }
        /// <summary>
        /// Position appears in three forms: float left/top, float x/y, and int new_left/new_top
        /// with new_angle, new_width and new_height; this class does not convert between them.
        /// </summary>
        public float left { get; set; }
        public float top { get; set; }
        public string key { get; set; }
        public float x { get; set; }
        public float y { get; set; }
        public int new_left { get; set; }
        public int new_top { get; set; }
        public int new_angle { get; set; }
        public int new_width { get; set; }
        public int new_height { get; set; }
    }
}
