namespace Talvezo.DotNet.Infra.Constants
{
    public static class CellAddressConstants
    {
        /// <summary>The sign that fixes a column or row in an A1 address ($C$5).</summary>
        public const string AnchorSign = "$";
    }
}
