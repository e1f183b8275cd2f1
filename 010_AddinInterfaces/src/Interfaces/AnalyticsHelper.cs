using System;
using AddinInterfaces.Models;

namespace AddinInterfaces.Interfaces
{
    public class AnalyticsDataExcel : AnalyticsData
    {
        public AnalyticsDataExcel(string action, ICallContext context)
        {
            Action = action;
            FileBoxId = context.FileBoxId();
            UITriggered = context?.UITriggered ?? false;
        }

        /// <summary>
        /// Whether a user's click started the action (from the call), whether code ran it on its
        /// own, and where in the UI it was started.
        /// </summary>
        public bool UITriggered { get; set; }
        public bool Programmatic { get; set; }
        public string EntryPoint { get; set; }

        public override string Source => AnalyticsConstants.EXCEL_SOURCE;
    }

    public class AnalyticsDataPowerPoint : AnalyticsData
    {
        public AnalyticsDataPowerPoint(string action, ICallContext context)
        {
            Action = action;
            FileBoxId = context.FileBoxId();
        }

        public override string Source => AnalyticsConstants.POWERPOINT_SOURCE;
    }

    public abstract class AnalyticsData
    {
        public abstract string Source { get; }

        public string Action { get; set; }

        public int? FileBoxId { get; set; }

        public int? FileVersionId { get; set; }

        /// <summary>
        /// The product-analytics event name and properties, when the action is also sent there.
        /// </summary>
        public string MixpanelEvent { get; set; }

        public System.Collections.Generic.Dictionary<string, object> MixpanelProperties { get; set; }


        /// <summary>
        /// The file box id is added only when it has a value.
        /// </summary>
        public virtual string QueryString => $"log_source={Source}&log_action={Action}"
                                             + (FileBoxId.HasValue ? $"&log_fileboxid={FileBoxId}" : "");
    }

    public static class AnalyticsHelper
    {
        /// <summary>
        /// Adds the tracking parameters with '?' when the link has no query yet, otherwise with
        /// '&amp;'. A null data object returns the link unchanged.
        /// </summary>
        public static string BuildUrl(this AnalyticsData data, string url)
        {
            if (data == null)
            {
                return url;
            }

            var urlSymbol = '&';
            if (url.IndexOf('?') == -1)
            {
                urlSymbol = '?';
            }

            return $"{url}{urlSymbol}{data.QueryString}";
        }
    }
}
