using System.Runtime.Serialization;
using AddinInterfaces.Models;

namespace AddinInterfaces.Models.Electron
{
    /// <summary>The desktop app's reply from the filter values dialog.</summary>
    [DataContract]
    public class UpdateFilterElectronResponse : WidgetExternalInfo
    {
        /// <summary>The filter whose values were chosen; null when the reply names none.</summary>
        [DataMember(Name = "filterId")]
        public int? FilterId { get; set; }

        /// <summary>The chosen values: an array of values and value objects, or one object.</summary>
        [DataMember(Name = "values")]
        public object Values { get; set; }

        [DataMember(Name = "isExcluded")]
        public bool IsExcluded { get; set; }

        [DataMember(Name = "isRestrictValues")]
        public bool IsRestrictValues { get; set; } = true;
    }
}
