using System;
using DotNetUtils;

namespace AddinMenu.MenuHandlers.Agent
{
    /// <summary>
    /// Null, zero and negative tags all map to null, so callers cannot tell an unset tag from an
    /// explicit zero. A positive tag keeps only its UTC calendar date, whatever the local time
    /// zone.
    /// </summary>
    public static class ReferenceDateDefault
    {
        /// <summary>
        /// The effective request date for an Excel table's stored <c>DateTag</c> (unix seconds).
        ///
        /// <para>
        /// <c>null</c> when the tag has never been set, or when it is zero or negative — meaning "no preference".
        /// </para>
        ///
        /// <para>
        /// Otherwise the tag's <b>UTC date</b>, with the time component dropped.
        /// </para>
        /// </summary>
        public static DateTime? Resolve(long? dateTagUnixSeconds) =>
            dateTagUnixSeconds is > 0
                ? DateUtils.ToDateOnlyUTC(DateUtils.UnixTimestampToUtcDateTime(dateTagUnixSeconds.Value))
                : null;
    }
}
