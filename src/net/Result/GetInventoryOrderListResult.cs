/*
 * Paged stocktake order list. result holds total, per_page, current_page and last_page plus one
 * page of InventoryOrder rows. Each row carries the backend record as strings: ids, number, type,
 * warehouse, operator and checker, status, times, reason and remark, range and remaining counts,
 * and amounts with gain and loss figures.
 */
using System.Collections.Generic;
using lorverel.module.product.model;
using lorverel.net.Result;

namespace lorverel.net.result
{
    /// <summary>
    /// 盘点列表
    /// </summary>
    public class GetInventoryOrderListResult : BaseResult
    {
        public InventoryOrderList result { get;set; }//数据记录
    }

    public class InventoryOrderList
    {
        public int total { get; set; }
        public int per_page { get; set; }
        public int current_page { get; set; }
        public int last_page { get; set; }
        public List<InventoryOrder> data { get; set; }
    }

    /// <summary>
    /// Every field is a string, so amounts such as document_amount, gain_loss_amount and pd_amount
    /// must be parsed, and any field missing from the JSON stays null.
    /// </summary>
    public class InventoryOrder
    {
        
	public string id {get;set;}
	
	public string company_id {get;set;}
	
	public string shop_id {get;set;}
	
	public string no {get;set;}

    public string document_amount { get; set; }
	
	public string type {get;set;}
	
	public string stock_update_type {get;set;}
	
	public string warehouse_id {get;set;}
	
	public string op_user_id {get;set;}
	
	public string op_user_name {get;set;}
	
	public string status {get;set;}
	
	public string check_time {get;set;}
	
	public string check_user_id {get;set;}
	
	public string check_user_name {get;set;}
	
	public string reason {get;set;}
	
	public string remark {get;set;}
	
	public string range {get;set;}
	
	public string left_num {get;set;}
	
	public string warn_left {get;set;}
	
	public string leak_clear_zero {get;set;}
	
	public string source {get;set;}
	
	public string diff_order {get;set;}
	
	public string create_time {get;set;}
	
	public string detail_count {get;set;}
		
	public string gain_loss {get;set;}
	
	public string gain_loss_amount {get;set;}
	
	public string pd_amount {get;set;}
	
	public string pre_to_pss {get;set;}
	
	public string shop_name {get;set;}
    }
}
