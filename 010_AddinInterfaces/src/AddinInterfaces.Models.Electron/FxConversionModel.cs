namespace AddinInterfaces.Models.Electron
{
    /// <summary>The desktop app's command that opens the FX conversion.</summary>
    public class FxConversionModel : ElectronModel
    {
        public FxConversionModel() { }

        public FxConversionModel(string guid) : base(guid) { }

        /// <summary>The workbook's reporting currency now; null for none.</summary>
        [System.Runtime.Serialization.DataMember(Name = "currentCurrencyCode")]
        public string CurrentCurrencyCode { get; set; }

        /// <summary>The ids of the workbook's functions.</summary>
        [System.Runtime.Serialization.DataMember(Name = "functionIds")]
        public System.Collections.Generic.List<int> FunctionIds { get; set; }
    }
}
