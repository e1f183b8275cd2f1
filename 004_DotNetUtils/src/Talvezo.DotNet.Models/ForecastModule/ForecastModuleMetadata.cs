namespace Talvezo.DotNet.Models.ForecastModule
{
    /// <summary>
    /// The function of a forecast module as the user wrote it, and what it applies to.
    /// </summary>
    public class ForecastModuleMetadata
    {
        public string RawFunction { get; set; }

        public string ApplyTo { get; set; }
    }
}
