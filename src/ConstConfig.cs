namespace FileModule
{
    /// <summary>
    /// 常量配置
    /// </summary>
    public class ConstConfig
    {
        /// <summary>
        /// 时间格式。
        /// </summary>
        public static readonly string TempDateTimeFormat = "yyyy_MM_dd_HH_mm_ss_ff";
    }
}
