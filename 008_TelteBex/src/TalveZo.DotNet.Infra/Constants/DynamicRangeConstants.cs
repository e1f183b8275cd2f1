namespace Talvezo.DotNet.Infra.Constants
{
    public static class DynamicRangeConstants
    {
        /// <summary>
        /// Prefix of the name of a dynamic range's formula row, followed by the schema id (the name
        /// DynamicRangeDraw gives the formula range).
        /// </summary>
        public const string DR_DYNAMIC_RANGE_FORMULA = "DR_DYNT_RANGE_";
    }
}
