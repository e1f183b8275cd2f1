using Microsoft.Office.Interop.Excel;

namespace AddinInterfaces.Models
{
    /// <summary>
    /// A workbook name together with the text of its value, as read once while scanning names.
    /// </summary>
    public class NameWithValue
    {
        public NameWithValue(Name name, string valueText)
        {
            Name = name;
            ValueText = valueText;
        }

        public Name Name { get; }

        public string ValueText { get; }
    }
}
