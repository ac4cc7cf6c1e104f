namespace lorverel.util
{
    /// <summary>
    /// 调试与定制版本开关。debug 只在 Debug 编译时打开，发布版全部关闭。
    /// </summary>
    public static class Debug
    {
        /// <summary>
        /// 调试模式：预发布接口、调试日志、缩短上报间隔等
        /// </summary>
#if DEBUG
        public static bool debug = true;
#else
        public static bool debug = false;
#endif

        /// <summary>
        /// 天阙（支付网关直连）版本：扫码登录、直连收款
        /// </summary>
        public static bool isSyviRio = false;

        /// <summary>
        /// SY 定制版本
        /// </summary>
        public static bool Is_SY = false;

        /// <summary>
        /// Yzf 定制版本
        /// </summary>
        public static bool Is_Yzf = false;

        /// <summary>
        /// Lorriro 定制版本
        /// </summary>
        public static bool Is_Lorriro = false;

        /// <summary>
        /// 测试环境：接口指向内网测试服务器
        /// </summary>
        public static bool Is_Test = false;
    }
}
