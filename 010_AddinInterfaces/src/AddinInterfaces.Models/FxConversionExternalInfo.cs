namespace AddinInterfaces.Models
{
    /// <summary>The desktop app's reply from the FX conversion dialog.</summary>
    public class FxConversionExternalInfo : WidgetExternalInfo
    {
        /// <summary>The reporting currency chosen; blank for none.</summary>
        [System.Runtime.Serialization.DataMember(Name = "currencyCode")]
        public string CurrencyCode { get; set; }
    }
}
