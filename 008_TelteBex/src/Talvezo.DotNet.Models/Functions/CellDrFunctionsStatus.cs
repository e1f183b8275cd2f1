namespace Talvezo.DotNet.Models.Functions
{
    /// <summary>
    /// What the DR functions of one cell returned during a refresh: null while none reported,
    /// true while every one returned a missing value, false once one returned a real value.
    /// </summary>
    public class CellDrFunctionsStatus
    {
        public bool? AreAllDrFunctionsMissingValues { get; set; }
    }
}
