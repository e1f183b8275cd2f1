/*
 * Puts a data selector on the ribbon beside the filters, sharing the IRibbonObject shape. Its
 * tooltip and applied state come from the selector value stored as active for the current file; it
 * has no FilterBaseInfo and ignores underlying objects.
 */
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models.Filters;
using DotNetUtils;
using System.Runtime.Serialization;

namespace AddinInterfaces.Models
{
    public class RibbonSelector : Interfaces.IRibbonObject
    {
        [IgnoreDataMember] public DataSelector DataSelector { get; set; }
        public RibbonObjectType RibbonObjectType { get; set; } = RibbonObjectType.selectorValue;

        public int Id { get; set; }
        public string Name { get; set; }
        public int? CustomOrderOnRibbon { get; set; }
        public int? IndexOnRibbon { get; set; }
        public string CustomName { get; set; }
        /// <summary>
        /// Requires IndexOnRibbon to be set when there is no custom order.
        /// </summary>
        public int OrderKey => CustomOrderOnRibbon != null ? CustomOrderOnRibbon.Value : IndexOnRibbon.Value;
        public string DisplayName => StringUtils.IsNullOrWhiteSpace(CustomName) ? Name : CustomName;
        /// <summary>
        /// A selector's widget key is its own key, so removing by widget key also reaches
        /// selectors.
        /// </summary>
        public string WidgetKey => GetKey();
        public bool IsNewList => false;

        public string GetKey()
        {
            return GetKey(Id, Name);
        }

        /// <summary>
        /// Concatenates without a separator, e.g. id 7 and name "Region" give "selector_7Region".
        /// </summary>
        public static string GetKey(int id, string name)
        {
            return $@"selector_{id}{name}";
        }

        /// <summary>
        /// Shows the active value's name for this file, or the selector's DisplayName when none is
        /// active; null without a DataSelector.
        /// </summary>
        public string GetValuesOrDefaultTooltip(ICallContext context, IAddinManager addinManager)
        {
            if (DataSelector == null)
            {
                return null;
            }

            var current = addinManager.DataSelectorStorage.GetActiveSelectorValuesByFile(DataSelector.Id, context.FilePath);
            if (current != null)
            {
                return current.Name;
            }

            return DataSelector.DisplayName;
        }

        public bool IsApplied(ICallContext context, IAddinManager addinManager)
        {
            if (DataSelector == null)
            {
                return false;
            }
            var current = addinManager.DataSelectorStorage.GetActiveSelectorValuesByFile(DataSelector.Id, context.FilePath);

            // Applied only when an active value exists and its id differs from the selector's
            // default field.
            return current != null && current.Id != DataSelector.DefaultField.Id;
        }

        public FilterBaseInfo ToFilterBaseInfo(string path)
        {
            return null;
        }

        public void SetUnderlyingObject(object o)
        {
            return;
        }

        public bool IsValid()
        {
            return true;
        }
    }
}
