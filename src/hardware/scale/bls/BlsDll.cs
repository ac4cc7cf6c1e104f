/*
 * Declares stdcall, ANSI entry points into the vendor scale library: starting and stopping the
 * terminal, zeroing, reading one weight sample, fetching AI recognition candidates and feeding
 * back the chosen item. Every method returns an int status. Text comes back through StringBuilder
 * or char[] arguments that the caller creates. The library is loaded on the first call to any of
 * these methods, so a missing DLL surfaces as DllNotFoundException at that call and not at
 * startup.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace lorverel.hardware.scale.bls
{
    /// <summary>
    /// 佰伦斯秤与其AI识别的厂商库(extend\scale\bls)。配置/接收缓冲区由调用方分配；
    /// 返回的文本是 JSON。
    /// </summary>
    public class BlsDll
    {
        /// <summary>
        /// Relative path, so the loader resolves it when the library is first used. The runtime
        /// only marshals as many characters as a StringBuilder argument's capacity allows, so size
        /// it for the full JSON before the call.
        /// </summary>
        private const string DLL_PATH = @"extend\scale\bls\BlsScale.dll";

        /// <summary>
        /// 启动秤终端，0 为成功
        /// </summary>
        [DllImport(DLL_PATH, EntryPoint = "term_init", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int term_init(char[] config);

        /// <summary>
        /// Takes the same kind of config buffer as term_init and likewise returns an int status.
        /// </summary>
        [DllImport(DLL_PATH, EntryPoint = "close_term_init", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int close_term_init(char[] config);

        /// <summary>
        /// 置零
        /// </summary>
        [DllImport(DLL_PATH, EntryPoint = "zero_set_command", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int zero_set_command(char[] receive, char[] config);

        /// <summary>
        /// 取一次重量数据(JSON：symbolsSuttleWeight, meterageResult.stableState)
        /// </summary>
        [DllImport(DLL_PATH, EntryPoint = "get_term_weight_ad_call_back_data", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int get_term_weight_ad_call_back_data(StringBuilder receive, char[] config);

        /// <summary>
        /// AI 识别结果：候选商品列表 JSON [{id, score}]，无结果时为 "null"
        /// </summary>
        [DllImport(DLL_PATH, EntryPoint = "get_result", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int get_result(StringBuilder tagId, char[] tagRet);

        /// <summary>
        /// AI 学习：把收银员选定的商品({id, name})反馈给识别库
        /// </summary>
        [DllImport(DLL_PATH, EntryPoint = "result_feedback", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int result_feedback(StringBuilder tagId, StringBuilder tagName, char[] tagRet);
    }
}
