namespace lorverel.module.product.model
{
    /// <summary>
    /// 无码(非标/生鲜)商品, 按分组挑选后加入购物车
    /// </summary>
    public class NoCodePro : Product
    {
        /// <summary>
        /// 所属非标分组id, 空为未分组
        /// </summary>
        public string group_id { get; set; }
        public string group_name { get; set; }

        /// <summary>
        /// 1=常用商品
        /// </summary>
        public int is_used_often { get; set; }

        public new NoCodePro Copy()
        {
            return (NoCodePro)base.Copy();
        }
    }
}
