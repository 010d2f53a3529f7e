namespace Cosmos.Questionare
{
    /// <summary>
    /// 逻辑计算比较符号
    /// </summary>
    public enum ConditionalStepRuleComparisonType
    {
        /// <summary>
        /// 等于
        /// </summary>
        Equals = 0,
        /// <summary>
        /// 小于
        /// </summary>
        LessThan = 1,
        /// <summary>
        /// 大于
        /// </summary>
        GreaterThan = 2,
        /// <summary>
        /// 小于等于
        /// </summary>
        LessThanOrEqualTo = 3,
        /// <summary>
        /// 大于等于
        /// </summary>
        GreaterThanOrEqualTo = 4,
        /// <summary>
        /// 不等于
        /// </summary>
        NotEqualTo = 5
    }
}
