/*
 * Parses a bare year such as "2024" or "24", with an optional "FY" prefix and separator. The
 * prefix only changes what matches. Either way, the range runs from YearBeginUtc to YearEndUtc.
 */
using System;
using System.Text.RegularExpressions;

namespace DotNetUtils.DateRanges.Parsers;

[DateParserAtt]
public class YearParser : DateRangeParser
{
	protected override Regex[] Regex =>
		new[] { new Regex("^(?:FY" + _matchSeperatorNonCapture + "?)?" + _matchYearAsVariable + "$", RegexOptions.IgnoreCase) };

	public override TimeStampRange OnMatch(MatchCollection matchCollection, string originalString)
	{
		// Only two groups here, the whole match and year, because the "FY" part does not capture.
		if (matchCollection[0].Groups.Count != 2) return null;

		var year = DateUtils.AlignYear(matchCollection[0].Groups["year"].Value.Trim());
		return new TimeStampRange(originalString, DateUtils.YearBeginUtc(year), DateUtils.YearEndUtc(year));
	}
}
