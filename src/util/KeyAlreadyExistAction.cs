namespace lorverel.util
{
    /// <summary>
    /// REPLACE is 0, the default of the enum, so an unset field behaves as REPLACE.
    /// </summary>
    public enum KeyAlreadyExistAction
    {
        /// <summary>
        /// 替换
        /// </summary>
        REPLACE = 0,

        /// <summary>
        /// 忽略
        /// </summary>
        IGNORE = 1
    }

}
