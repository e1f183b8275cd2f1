/*
 * Records, for each axis id, the distinct strings seen for that axis, and compares them with
 * another set of values.
 */
using System.Collections.Generic;
using System.Linq;
using DotNetUtils;


namespace AddinInterfaces.Models
{
    public class AxisFlatStringValues
    {
        private readonly Dictionary<int, HashSet<string>> _axisToStr = new Dictionary<int, HashSet<string>>();

        /// <summary>
        /// Add the value string for the axis if it does not exist yet
        /// </summary>
        public void Add(int axisId, string val)
        {
            if (!_axisToStr.ContainsKey(axisId)) _axisToStr[axisId] = new HashSet<string>();

            _axisToStr[axisId].AddIfNotExists(val);
        }

        /// <summary>
        /// Null when nothing was added for the axis. Otherwise it returns the values found in only
        /// one of the two sets, so stored {a,b} against {b,c} gives {a,c}, and an empty result
        /// means the sets match.
        /// </summary>
        public HashSet<string> CompareAxisValues(int axisId, HashSet<string> axisValues)
        {
            if (!_axisToStr.ContainsKey(axisId)) return null;

            return new HashSet<string>(_axisToStr[axisId].Except(axisValues).Concat(axisValues.Except(_axisToStr[axisId])));
        }
    }
}
