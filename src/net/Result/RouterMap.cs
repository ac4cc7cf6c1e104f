/*
 * Routing data: main is a list of named URLs, and map holds one URL string per specific page, such
 * as handover, payment list, printer and scale settings, product pages and staff pages. Every
 * field is a settable string or list, so a JSON reply with matching names can fill them in.
 */
using System;
using System.Collections.Generic;

namespace lorverel.net.result
{
	public class RouterMap
	{
		public List<Router> main { get; set; }

		public OtherRootUrl map { get; set; }
	}

	public class Router
	{
		public string name { get; set; }

		public string url { get; set; }
	}

	public class OtherRootUrl
	{
		//交班
		public string handover { get; set; }

		public String payList { get; set; }

		public string printerSetting { get; set; }

		public string barcodeScaleDevice { get; set; }

		public string barcodeScaleGuide1 { get; set; }

		public string barcodeScaleGuide2 { get; set; }

		public string barcodeScaleGuide3 { get; set; }
		//定值电子秤
		public string valuationScaleDevice { get; set; }
		//打标机
		public string priceLabelDevice { get; set; }
		/**
         * 商品列表页，按类目展开
         */
		public string productGroup { get; set; }

		/**
         * 添加商品页面
         */
		public string addProduct { get; set; }

		/**
         * 编辑人员权限
         */
		public string editStaffPower { get; set; }

		/**
         * 员工管理列表页，
         */
		public string staffManagement { get; set; }
	}
}
