namespace Cosmos.Questionare
{
    /// <summary>
    /// 日期运算类型
    /// </summary>
    public enum DateTimeOperationPart
    {
        /// <summary>
        /// 秒
        /// </summary>
        Second = 0,
        /// <summary>
        /// 分钟
        /// </summary>
        Minute = 1,
        /// <summary>
        /// 小时
        /// </summary>
        Hour = 2,
        /// <summary>
        /// 天
        /// </summary>
        Day = 3,
        /// <summary>
        /// 月
        /// </summary>
        Month = 4,
        /// <summary>
        /// 年
        /// </summary>
        Year = 5
    }
}
