using System;
using System.Collections.Generic;
using System.Linq;
using AddinInterfaces;
using AddinInterfaces.Models.Functions;

namespace AddinMenu.MenuHandlers.Agent
{
    /// <summary>
    /// An agent's metric call in the form the worksheet functions take it: the metric function of the
    /// time frame (DR.METRIC, DR.METRIC.YTD ...), its aggregation, and the parameter pairs (date or date
    /// range, scenario, then the conditions in input order).
    /// </summary>
    public sealed class MetricCallRequest
    {
        /// <summary>The plain metric call, with no time window.</summary>
        private const string NoTimeFrame = "NONE";

        // Time frame name -> (function suffix, aggregation), as the DR.METRIC functions pass them.
        private static readonly List<KeyValuePair<string, KeyValuePair<string, string>>> TimeFrames = new List<KeyValuePair<string, KeyValuePair<string, string>>>
        {
            Frame(NoTimeFrame, null, DataProcessingExtensions.DefaultAgg),
            Frame("MTD", "MTD", "MTD"),
            Frame("QTD", "QTD", "QTD"),
            Frame("YTD", "YTD", "YTD"),
            Frame("ROLLINGMONTHS", "ROLLINGMONTHS", "RM"),
            Frame("MTG", "MTG", "MTG"),
            Frame("QTG", "QTG", "QTG"),
            Frame("YTG", "YTG", "YTG"),
        };

        private static KeyValuePair<string, KeyValuePair<string, string>> Frame(string name, string suffix, string agg)
            => new KeyValuePair<string, KeyValuePair<string, string>>(name, new KeyValuePair<string, string>(suffix, agg));

        /// <summary>The time frame names a call accepts.</summary>
        public static IEnumerable<string> TimeFrameNames => TimeFrames.Select(f => f.Key);

        /// <summary>The time frame's name as listed (NONE when none was given).</summary>
        public string TimeFrameName { get; private set; }

        /// <summary>The aggregation the time frame's function passes.</summary>
        public string AggType { get; private set; }

        /// <summary>The parameter pairs, in the order the formula passes them.</summary>
        public List<KeyValuePair<string, object>> Pairs { get; private set; }

        /// <summary>The worksheet formula that makes the same call.</summary>
        public string Formula { get; private set; }

        /// <summary>
        /// The listed name of a time frame, matched without regard to case; a blank time frame is the plain
        /// call. False (name untouched) for a name not listed.
        /// </summary>
        public static bool TryParseTimeFrame(string timeFrame, ref string timeFrameName)
        {
            string wanted = string.IsNullOrWhiteSpace(timeFrame) ? NoTimeFrame : timeFrame.Trim();
            string found = TimeFrames.Select(f => f.Key).FirstOrDefault(n => string.Equals(n, wanted, StringComparison.OrdinalIgnoreCase));
            if (found == null)
            {
                return false;
            }
            timeFrameName = found;
            return true;
        }

        /// <summary>Builds the call of the metric named <paramref name="token"/>; the time frame must parse.</summary>
        public static MetricCallRequest Build(string token, string timeFrame, string date, string dateFrom, string dateTo, string scenario, IEnumerable<KeyValuePair<string, string>> conditions)
        {
            string name = null;
            if (!TryParseTimeFrame(timeFrame, ref name))
            {
                throw new ArgumentException("unknown time frame '" + timeFrame + "'", nameof(timeFrame));
            }
            KeyValuePair<string, string> frame = TimeFrames.First(f => f.Key == name).Value;

            var pairs = new List<KeyValuePair<string, object>>();
            Add(pairs, "date", date);
            Add(pairs, "dateFrom", dateFrom);
            Add(pairs, "dateTo", dateTo);
            Add(pairs, "scenario", scenario);
            foreach (KeyValuePair<string, string> condition in conditions ?? Enumerable.Empty<KeyValuePair<string, string>>())
            {
                pairs.Add(new KeyValuePair<string, object>(condition.Key, condition.Value ?? string.Empty));
            }

            string function = frame.Key == null ? MetricFunctions.Metric : MetricFunctions.Metric + "." + frame.Key;
            string arguments = string.Concat(pairs.Select(p => "," + Quote(p.Key) + "," + Quote(Convert.ToString(p.Value))));
            return new MetricCallRequest
            {
                TimeFrameName = name,
                AggType = frame.Value,
                Pairs = pairs,
                Formula = "=" + function + "(" + token + arguments + ")"
            };
        }

        // Only given values are passed.
        private static void Add(List<KeyValuePair<string, object>> pairs, string name, string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                pairs.Add(new KeyValuePair<string, object>(name, value.Trim()));
            }
        }

        private static string Quote(string s) => "\"" + (s ?? string.Empty).Replace("\"", "\"\"") + "\"";
    }
}
