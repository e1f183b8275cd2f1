/*
 * Decodes a URL-encoded tag string and extracts its value. A chart value is tried first and, only
 * when none is found, a publish-object value, typed as picture or publishObject according to
 * asPicture. Type keeps its default when neither matches. The format value is read independently
 * of both, and any found value is split on semicolons into Params.
 */
using DotNetUtils;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace PowerPointExtensions.Common
{
    public class ObjectMetaData
    {
        public ObjectMetaData(string raw, bool asPicture = true)
        {
            RawString = WebUtility.UrlDecode(raw);
            Value = ValuesRefreshUtils.GetChartValue(RawString);
            if (!Value.IsNullOrWhiteSpace())
            {
                Type = ObjectMetaValueType.chartId;
            }
            else
            {
                Value = ValuesRefreshUtils.GetPublishObjectValue(RawString);
                if (!Value.IsNullOrWhiteSpace())
                {
                    Type = asPicture ? ObjectMetaValueType.picture : ObjectMetaValueType.publishObject;
                }
            }
            Format = ValuesRefreshUtils.GetFormatValue(RawString);
            TryInitParams();
        }

        private void TryInitParams()
        {
            // Params stays null when no value was found; a value of "a;b" gives the list "a", "b".
            if (!Value.IsNullOrWhiteSpace())
                Params = Value.Split(';').ToList();
        }

        public bool HasManualSize { get; set; }

        public ObjectMetaValueType Type { get; private set; }

        public string RawString { get; private set; }

        public string Value { get; set; }

        public string Format { get; set; }

        public List<string> Params { get; set; }
    }
}
