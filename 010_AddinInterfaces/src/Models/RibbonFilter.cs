/*
 * Wraps a filter so it can be shown and ordered on the ribbon, in three kinds: global filters,
 * table filters and filters owned by a widget. The constructor copies ids and names from a
 * FilterValues and derives the named range for its kind. Later calls use those stored ids to look
 * up the filter's current values through GetFilterValues, and the tooltip and applied checks build
 * on that lookup. Subclasses change only the type tag, the storage searched, the key and the
 * FilterBaseInfo shape.
 */
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models.Filters;
using AddinInterfaces.Models.Widgets;
using DotNetUtils;
using DotNetUtils.Annotations;
using System;
using System.Runtime.Serialization;

namespace AddinInterfaces.Models
{
    public class RibbonFilter : AddinInterfaces.Interfaces.IRibbonObject, IDisplayNameResolver
    {
        private const string _defaultUnknown = "Unknown";

        /// <summary>
        /// Virtual so each subclass sets its own tag; a plain RibbonFilter is tagged widgetFilter.
        /// </summary>
        public virtual RibbonObjectType RibbonObjectType { get; set; } = AddinInterfaces.Interfaces.RibbonObjectType.widgetFilter;

        public RibbonFilter()
        {
        }

        public RibbonFilter(FilterValues filterValues, [CanBeNull] string customName, int? customOrder)
        {
            // Hands this ribbon object to the filter as its DisplayNameResolver before the filter
            // is kept here.
            filterValues.Filter.DisplayNameResolver = this;
            Filter = filterValues.Filter;

            IsGlobal = filterValues.Filter.IsGlobal;
            Id = filterValues.Filter.Id;
            Name = filterValues.Filter.Name;

            CustomName = customName;
            CustomOrderOnRibbon = customOrder;
            TableId = filterValues.Filter.TableId;

            // The kind decides the named range: global filters derive it from the filter id alone,
            // table filters get no named range, and widget filters combine the widget key with the
            // filter id.
            if (filterValues.Filter.IsGlobal)
            {
                NamedRange = GlobalFilter.GenerateValueNamedRange(filterValues.Filter.Id);
            }
            else if (filterValues.Filter is TableFilter)
            {
                LogHelper.Info("RibbonFilter->Table filter");
            }

            else
            {
                if(filterValues.Widget == null)
                {
                    // Logs and leaves the widget-specific fields unset when Widget is null.
                    LogHelper.Error("filterValues.Widget is null!");
                    return;
                }
                // Only widget filters record WidgetIndex and WidgetSchemaId, which WidgetKey and
                // GetKey are later built from.
                NamedRange = Models.Filters.Filter.GenerateValueNamedRange(filterValues.Widget.Key, filterValues.Filter.Id);
                WidgetIndex = filterValues.Widget.Index;
                WidgetSchemaId = filterValues.Widget.SchemaId;
            }
        }

        /// <summary>
        /// Not serialized, so after loading it stays null until SetUnderlyingObject supplies it,
        /// and IsNewList reads false until then.
        /// </summary>
        [IgnoreDataMember] public Interfaces.IFilter Filter { get; set; }
        public bool IsGlobal { get; set; }
        public string CustomName { get; set; }
        public int Id { get; set; }

        public string Name { get; set; }

        public string NamedRange { get; set; }

        public int WidgetSchemaId { get; set; }

        public int TableId { get; set; }

        public int WidgetIndex { get; set; }

        public int? IndexOnRibbon { get; set; }
        public int? CustomOrderOnRibbon { get; set; }

        /// <summary>
        /// Requires IndexOnRibbon to be set whenever no custom order is given; a custom order
        /// always wins over the ribbon index.
        /// </summary>
        public int OrderKey => CustomOrderOnRibbon != null ? CustomOrderOnRibbon.Value : IndexOnRibbon.Value;

        /// <summary>
        /// A custom name that is null, empty or whitespace falls back to the filter's own Name.
        /// </summary>
        public string DisplayName => StringUtils.IsNullOrWhiteSpace(CustomName) ? Name : CustomName;

        /// <summary>
        /// Global filters are found by file and Id in the global storage; otherwise the owning
        /// widget is found by WidgetKey, and a missing widget gives null.
        /// </summary>
        public virtual FilterValues GetFilterValues([NotNull] ICallContext context, IWidgetDataProvider WP)
        {
            
            if (IsGlobal)
            {
                return WP.GlobalFilterStorage.FindById(context.RunningApp.File, Id);
            }
            var widget = WP.Widgets.For(context).GetWidgetByKey(WidgetKey);
            if (widget == null)
            {
                return null;
            }
            return widget?.CustomWidgetFilters.FindById(Id);
            
        }

        /// <summary>
        /// Returns "Unknown" when no values are found or the lookup throws, "No filter applied"
        /// when all values are selected, and otherwise the values' display string. A string longer
        /// than 100 characters is cut to 100 and gets " (more values)" appended.
        /// </summary>
        public string GetValuesOrDefaultTooltip(ICallContext context, [NotNull] IAddinManager addinManager)
        {
            var result = _defaultUnknown;

            const string defaultTooltip = "No filter applied";

            try
            {
                var filterValues = this.GetFilterValues(context, addinManager.WidgetDataProvider);
                if (filterValues == null)
                {
                    return result;
                }

                result = filterValues.IsAllSelected ? defaultTooltip : filterValues.CreateDisplayString(false);
                if (result.Length > 100)
                {
                    return StringUtils.CutStringAndTrimIfNeeded(result, 100) + " (more values)";
                }
            }
            catch (Exception ex)
            {
                ex.LogExceptionError(nameof(GetValuesOrDefaultTooltip));
            }

            return result;
        }

        /// <summary>
        /// True only when the values are found and not all of them are selected; a missing filter
        /// or an exception gives false.
        /// </summary>
        public bool IsApplied(ICallContext context, [NotNull] IAddinManager addinManager)
        {
            try
            {
                var filterValues = this.GetFilterValues(context, addinManager.WidgetDataProvider);
                if (filterValues == null)
                {
                    return false;
                }

                return !filterValues.IsAllSelected;
            }
            catch (Exception ex)
            {
                ex.LogExceptionError(nameof(IsApplied));
            }

            return false;
        }


        /// <summary>
        /// Joins the two numbers with an underscore, e.g. schema 12 and id 5 give "12_5".
        /// </summary>
        public static string GetKey(int schemaId, int id)
        {
            return $@"{schemaId}_{id}";
        }

        public virtual string GetKey()
        {
            return GetKey(WidgetSchemaId, Id);
        }

        /// <summary>
        /// Uses WidgetIndex in the second slot, so schema 12 with index 3 gives "12_3", while
        /// GetKey for filter 5 gives "12_5".
        /// </summary>
        public string WidgetKey => GetKey(WidgetSchemaId, WidgetIndex);

        public bool IsNewList => Filter != null && Filter is FilterBase && (Filter as FilterBase).IsNewListOnly;

        public virtual FilterBaseInfo ToFilterBaseInfo(string file)
        {
            return new FilterBaseInfo(new WidgetBaseInfo(file, WidgetSchemaId, WidgetIndex), Id, IsGlobal);
        }

        /// <summary>
        /// Anything that is not an IFilter leaves Filter null, just as a null argument does.
        /// </summary>
        public void SetUnderlyingObject(object o)
        {
            if (o == null)
            {
                Filter = null;
                return;
            }

            Filter = o as IFilter;
        }

        public bool IsValid()
        {
            return true;
        }
    }

    /// <summary>
    /// Changes only the type tag, so lookups still follow the base rule and go to global storage
    /// only when IsGlobal is set.
    /// </summary>
    public class RibbonGlobalFilterV2 : RibbonFilter
    {
        public override RibbonObjectType RibbonObjectType { get; set; } = RibbonObjectType.globalFilterV2;


        public RibbonGlobalFilterV2([NotNull] FilterValues filterValues, [CanBeNull] string customName, int? customOrder) : base(filterValues, customName, customOrder)
        {
        }

        public RibbonGlobalFilterV2()
        {
        }
    }

    public class RibbonGlobalFilter : RibbonFilter
    {
        public override RibbonObjectType RibbonObjectType { get; set; } = RibbonObjectType.globalFilter;

        public RibbonGlobalFilter()
        {
        }


        public RibbonGlobalFilter([NotNull] FilterValues filterValues, [CanBeNull] string customName = null, int? customOrder = null) : base(filterValues, customName, customOrder)
        {

        }

        /// <summary>
        /// Always searches global storage, whatever IsGlobal holds.
        /// </summary>
        public override FilterValues GetFilterValues([NotNull] ICallContext context, IWidgetDataProvider WP)
        {
            return WP.GlobalFilterStorage.FindById(context.RunningApp.File, Id);
        }
    }

    public class RibbonTableFilter : RibbonFilter
    {
        public override RibbonObjectType RibbonObjectType { get; set; } = RibbonObjectType.tableFilter;

        public RibbonTableFilter()
        {
        }

        public RibbonTableFilter([NotNull] FilterValues filterValues, [CanBeNull] string customName, int? customOrder) : base(filterValues, customName, customOrder)
        {
        }

        public override FilterValues GetFilterValues([NotNull] ICallContext context, IWidgetDataProvider WP)
        {
            return WP.TableFilterStorage.For(context.RunningApp.File).FindById(Id);
        }

        /// <summary>
        /// Keys table filters by TableId and filter id instead of widget schema id.
        /// </summary>
        public override string GetKey()
        {
            return GetKey(TableId, Id);
        }

        public override FilterBaseInfo ToFilterBaseInfo(string file)
        {
            // Puts the filter id in the schema slot and 0 as index, and marks the info IsTable.
            return new FilterBaseInfo(new WidgetBaseInfo(file, Id, 0), Id, false) { IsTable = true };
        }
    }
}
