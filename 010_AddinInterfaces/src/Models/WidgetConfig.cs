/*
 * Holds per-widget settings: table or function mode, kind, refresh times and table version, keyed
 * by a widget key from which the numeric Id is derived. The WidgetHelpers extensions answer mode
 * questions with false for a null config and decide when two keys name the same widget.
 * WidgetConfigs uses that match to look up, merge and filter configs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AddinInterfaces.Models.Widgets;
using DotNetUtils;
using ExcelDna.Integration;

namespace AddinInterfaces.Models
{
	/// <summary>
	///     this represents <see cref="WidgetBaseInfo" /> that has config data
	/// </summary>
	public class WidgetConfig
	{
		/// <summary>
		/// Defaults to true, so a new config counts as an old-style table until set otherwise.
		/// </summary>
		public bool TableMode { get; set; } = true;
		public WidgetConfig()
		{
		}
		public string Key { get; set; }
		public bool NewFormula { get; set; }
		public bool NewTable { get; set; }
		/// <summary>The widget's kind as stored with its config (a metric is told apart by it).</summary>
		public Talvezo.DotNet.ServerModels.WidgetKind Kind { get; set; }
		/// <summary>Marks the config as a metric's (its kind); not stored on its own.</summary>
		[Newtonsoft.Json.JsonIgnore]
		public bool Metric
		{
			get => Kind == Talvezo.DotNet.ServerModels.WidgetKind.Metric;
			// Setting false leaves Kind as it is; only true writes it.
			set { if (value) Kind = Talvezo.DotNet.ServerModels.WidgetKind.Metric; }
		}
		public long LastRefresh { get; set; }
		/// <summary>When the server's data for the widget was last taken in (unix time).</summary>
		public long ServerUpdateTime { get; set; }

		/// <summary>
		/// Not unique!!!!!
		/// </summary>
		public string WidgetName { get; set; }

		/// <summary>
		/// Set through SetTemplateUpdated; SetTemplateUpdatedNow stores the current UTC time as a
		/// unix timestamp.
		/// </summary>
		public long LastTemplateRefresh { get; set; }

		public TableVersion TableVersion { get; set; }

		public void SetTemplateUpdated(long time)
		{
			LastTemplateRefresh = time;
		}

		public void SetTemplateUpdatedNow()
		{
			SetTemplateUpdated(DotNetUtils.DateUtils.UnixTimestampLong(DateTime.UtcNow));
		}

		/// <summary>
		/// Recomputed from Key on every read, so it follows any change to Key.
		/// </summary>
		public int Id => WidgetBaseInfo.IdOrZeroFromKey(Key);
	}

	public static class WidgetHelpers
	{
		public static int SafeSchemaId(this WidgetBaseInfo widget)
		{
			return widget?.SchemaId ?? 0;
		}

		public static string SafeSchemaName(this WidgetBaseInfo widget)
		{
			return widget?.SchemaName;
		}

		public static string SafeIdName(this WidgetBaseInfo widget)
		{
            // With a null widget this gives "0 ", since SafeSchemaName returns null and
            // interpolation writes null as nothing.
            return $"{widget.SafeSchemaId()} {widget.SafeSchemaName()}";
		}

		/// <summary>Function and metric widgets get their data through the function-data call.</summary>
		public static bool UsesFunctionDataCall(this WidgetConfig widgetConfig) => widgetConfig.IsNewFormula() || widgetConfig.IsMetric();

		public static bool IsNewFormula(this WidgetConfig widgetConfig)
		{
			if (widgetConfig == null)
			{
				return false;
			}
			return widgetConfig.NewFormula;
		}

		public static bool IsMetric(this WidgetConfig widgetConfig) => widgetConfig?.Kind == Talvezo.DotNet.ServerModels.WidgetKind.Metric;

		public static bool IsNewTable(this WidgetConfig widgetConfig)
		{
			if (widgetConfig == null)
			{
				return false;
			}
			return widgetConfig.NewTable;
        }

		public static bool IsOldTable(this WidgetConfig widgetConfig)
        {
			if (widgetConfig == null)
            {
				return false;
            }
			return widgetConfig.TableMode;
        }

		public static bool IsAnyTableVersion(this WidgetConfig widgetConfig)
        {
			if (widgetConfig == null)
            {
				return false;
            }
			return widgetConfig.NewTable || widgetConfig.TableMode;
        }

		public static bool IsSameWidget(this WidgetBaseInfo widget, string otherKey)
        {
			return IsSameWidget(widget.Key, otherKey);
        }

		/// <summary>Same key, and the same kind unless the config's kind was never set.</summary>
		public static bool IsSameWidget(this WidgetConfig widget, string otherKey, Talvezo.DotNet.ServerModels.WidgetKind kind)
			=> widget.IsSameWidget(otherKey) && (widget.Kind == Talvezo.DotNet.ServerModels.WidgetKind.Unset || widget.Kind == kind);

		public static bool IsSameWidget(this WidgetConfig widget, string otherKey)
        {
			return IsSameWidget(widget.Key, otherKey);
        }

		public static bool IsSameWidget(string key1, string key2)
        {
			// Equal keys match at once; otherwise the id is read from key2 and key1 must equal one
			// of the keys BuildWidgetKey makes for that id with second argument 0, 1 or 2, so the
			// test is not symmetric in its arguments.
			if (key1 == key2)
            {
				return true;
            }
			var id = WidgetBaseInfo.IdOrZeroFromKey(key2);
			var keys = new HashSet<string>() { WidgetBaseInfo.BuildWidgetKey(id, 0), WidgetBaseInfo.BuildWidgetKey(id, 1), WidgetBaseInfo.BuildWidgetKey(id, 2) };
			return keys.Contains(key1);
        }
	}

	public class WidgetConfigs : List<WidgetConfig>
	{
		public WidgetConfigs()
		{
		}

		public WidgetConfigs(IEnumerable<WidgetConfig> add) : base(add)
		{
		}

		/// <summary>
		/// Matching is by IsSameWidget, so a config under another key form of the same id is
		/// updated rather than added; only table mode, last refresh, formula and table flags, name
		/// and template refresh are copied, while the existing entry's Key, Kind, ServerUpdateTime
		/// and TableVersion stay.
		/// </summary>
		public void AddOrUpdate(WidgetConfig config)
		{
			if (config == null)
			{
				return;
			}
			var existing = GetForWidget(config.Key);
			if (existing == null)
			{
				Add(config);
			}
			else
			{
				existing.TableMode = config.TableMode;
				existing.LastRefresh = config.LastRefresh;
				existing.NewFormula = config.NewFormula;
				existing.WidgetName = config.WidgetName;
				existing.NewTable = config.NewTable;
				existing.SetTemplateUpdated(config.LastTemplateRefresh);
			}
		}

		public void AddOrUpdate(WidgetConfigs configs)
		{
			if (configs.IsNullOrEmpty())
			{
				return;
			}
			foreach (var widgetConfig in configs)
			{
				AddOrUpdate(widgetConfig);
			}
		}

		/// <summary>
		/// Returns the first config whose key matches by IsSameWidget, or null; the id is taken
		/// from the searched key.
		/// </summary>
		public WidgetConfig GetForWidget(string key)
		{
			if (Count == 0)
			{
				return null;
			}
			return this.FirstOrDefault(a => a.IsSameWidget(key));
		}

		/// <summary>
		/// The returned lists hold the same config objects, so changes made through them reach this
		/// list.
		/// </summary>
		public WidgetConfigs GetFunctions()
		{
			if (Count == 0)
			{
				return new WidgetConfigs();
			}
			return new WidgetConfigs(this.Where(a => a.IsNewFormula()));
		}

		public WidgetConfigs GetMetrics()
		{
			return new WidgetConfigs(this.Where(a => a.IsMetric()));
		}

		/// <summary>
		/// These configs, plus the metric configs of the stored ones that they lack (metrics are
		/// registered apart from the functions and tables a full save holds).
		/// </summary>
		public WidgetConfigs WithMetricsFrom(WidgetConfigs stored)
		{
			// The result starts as a copy of this list, so adding stored metrics leaves this list
			// unchanged; a metric is skipped when any config here already matches its key.
			var result = new WidgetConfigs(this);
			if (stored == null)
			{
				return result;
			}
			foreach (var metric in stored.GetMetrics())
			{
				if (result.GetForWidget(metric.Key) == null)
				{
					result.Add(metric);
				}
			}
			return result;
		}

		/// <summary>Stamps the table config of this key with the new table implementation; false when no such config.</summary>
		public bool TryMarkTableNewImpl(string key)
		{
			var config = GetForWidget(key);
			if (config == null)
			{
				return false;
			}
			config.TableVersion = TableVersion.NewImpl;
			return true;
		}

		public WidgetConfigs GetNewTables()
		{
			if (Count == 0)
			{
				return new WidgetConfigs();
			}
			return new WidgetConfigs(this.Where(a => a.IsNewTable()));
		}

		public WidgetConfig GetById(int id)
		{
			return this.FirstOrDefault(a => a.Id == id);
		}

		/// <summary>
		/// Built anew on each read; keeps configs that are neither functions nor new tables.
		/// </summary>
		public WidgetConfigs OldWidgetsOnly => new WidgetConfigs(this.Where(w => !w.IsNewFormula() && !w.IsNewTable()));

		public List<int> AllIds
		{
			get
			{
				if (Count == 0)
				{
					return new List<int>();
				}
				return this.Select(a => a.Id).ToList();
			}
		}

		public List<int> AllIdsFromKey
		{
			get
			{
				if (Count == 0)
				{
					return new List<int>();
				}
				// Id is itself IdOrZeroFromKey(Key), so this yields the same list as AllIds.
				return this.Select(a => WidgetBaseInfo.IdOrZeroFromKey(a.Key)).ToList();
			}
		}
	}
}
